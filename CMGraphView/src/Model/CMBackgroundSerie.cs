using System;
using System.Collections.Generic;
using System.Linq;
using CymeTec;

namespace CMGraphView.Model
{
    /// <summary>
    /// The editable background of an observed serie: its nodes as they are on screen (an anchor
    /// and two handles each), selection, moving, adding and deleting of nodes, and the curve
    /// through them. Node points keep both their data point (what is saved and what the curve is
    /// made from) and their screen point (what the mouse works on).
    /// </summary>
    internal class CMBackgroundSerie
    {
        /// <summary>
        /// Distance in pixels from the anchor to each handle of a node added on screen.
        /// </summary>
        public const double HandleRadius = 25;
        /// <summary>
        /// A node point counts as under the mouse within this many pixels.
        /// </summary>
        public const double HitRadius = 6;

        public List<CMScreenBackgroundNode> Nodes { get; } = new List<CMScreenBackgroundNode>();
        public bool PointSelected => Nodes.Any(n => n.Selected);

        /// <summary>
        /// The saved form of the nodes, copied, in x order.
        /// </summary>
        public List<CMBackgroundNode> BackgroundNodes => Nodes.Select(n => new CMBackgroundNode
        {
            Anchor = SavedPoint(n.Anchor),
            LeftHandle = SavedPoint(n.LeftHandle),
            RightHandle = SavedPoint(n.RightHandle)
        }).ToList();

        /// <summary>
        /// Replaces the nodes by the saved ones; a missing handle starts on its anchor.
        /// </summary>
        public void SetNodes(IEnumerable<CMBackgroundNode> nodes)
        {
            Nodes.Clear();
            foreach (var node in (nodes ?? Enumerable.Empty<CMBackgroundNode>()).Where(n => n?.Anchor?.DataPoint != null))
            {
                var complete = new CMBackgroundNode
                {
                    Anchor = node.Anchor,
                    LeftHandle = node.LeftHandle?.DataPoint != null ? node.LeftHandle : node.Anchor,
                    RightHandle = node.RightHandle?.DataPoint != null ? node.RightHandle : node.Anchor
                };
                Nodes.Add(new CMScreenBackgroundNode(complete, this));
            }

            SortNodes();
        }

        /// <summary>
        /// Places every node point on screen from its data point.
        /// </summary>
        public void UpdateScreenPoints(Func<DataPoint, CMScreenPoint> toScreen)
        {
            foreach (var point in Nodes.SelectMany(NodePoints))
            {
                point.Point = toScreen(point.DataPoint);
            }
        }

        /// <summary>
        /// Selects the node point nearest to p within HitRadius, and only that one; returns it, or
        /// null (and nothing selected) when none is that near.
        /// </summary>
        public CMScreenBackgroundNodePoint Select(CMScreenPoint p)
        {
            CMScreenBackgroundNodePoint found = null;
            double best = HitRadius;
            foreach (var point in Nodes.SelectMany(NodePoints))
            {
                point.Selected = false;
                double distance = point.Point.DistanceTo(p);
                if (distance <= best)
                {
                    best = distance;
                    found = point;
                }
            }

            if (found != null)
            {
                found.Selected = true;
            }

            return found;
        }

        /// <summary>
        /// Moves a node point to p on screen (the handles follow as CMScreenBackgroundNode rules)
        /// and takes the node's data points back from the screen.
        /// </summary>
        public void Move(CMScreenBackgroundNodePoint point, CMScreenPoint p, Func<CMScreenPoint, DataPoint> toData)
        {
            point.Parent.SetNodePoint(point, p);
            foreach (var nodePoint in NodePoints(point.Parent))
            {
                nodePoint.DataPoint = toData(nodePoint.Point);
            }

            SortNodes();
        }

        /// <summary>
        /// Adds a node at p with level handles HandleRadius pixels to each side, and selects it.
        /// </summary>
        public void AddNode(CMScreenPoint p, Func<CMScreenPoint, DataPoint> toData)
        {
            var node = new CMScreenBackgroundNode(p, HandleRadius, this);
            foreach (var nodePoint in NodePoints(node))
            {
                nodePoint.DataPoint = toData(nodePoint.Point);
            }

            foreach (var point in Nodes.SelectMany(NodePoints))
            {
                point.Selected = false;
            }

            node.Selected = true;
            Nodes.Add(node);
            SortNodes();
        }

        public void DeleteSelected()
        {
            Nodes.RemoveAll(n => n.Selected);
        }

        public static IEnumerable<CMScreenBackgroundNodePoint> NodePoints(CMScreenBackgroundNode node)
        {
            return new[] { node.Anchor, node.LeftHandle, node.RightHandle };
        }

        private void SortNodes()
        {
            Nodes.Sort((a, b) => a.Anchor.DataPoint.X.CompareTo(b.Anchor.DataPoint.X));
        }

        private static CMBackgroundNodePoint SavedPoint(CMScreenBackgroundNodePoint point)
        {
            return new CMBackgroundNodePoint { DataPoint = new DataPoint(point.DataPoint.X, point.DataPoint.Y), Selected = point.Selected };
        }
    }

    /// <summary>
    /// The background curve's arithmetic on saved nodes and data points, free of WPF types.
    /// </summary>
    internal static class CMBackgroundCurve
    {
        /// <summary>
        /// The curve through the nodes, one point for each x. Between two anchors (in x order) it
        /// is the cubic Bézier from the first anchor through its right handle and the next
        /// anchor's left handle to the next anchor; the parameter where the curve reaches x is
        /// found by bisection, the curve's x being taken to grow along it (handles are held
        /// between their anchors for that). Before the first and after the last anchor the curve
        /// stays level. Without nodes it is zero.
        /// </summary>
        public static List<DataPoint> Calculate(IList<CMBackgroundNode> nodes, IEnumerable<double> xs)
        {
            var sorted = (nodes ?? new List<CMBackgroundNode>()).Where(n => n?.Anchor?.DataPoint != null)
                .OrderBy(n => n.Anchor.DataPoint.X).ToList();
            return xs.Select(x => new DataPoint(x, sorted.Count == 0 ? 0 : YAt(sorted, x))).ToList();
        }

        private static double YAt(List<CMBackgroundNode> sorted, double x)
        {
            DataPoint first = sorted[0].Anchor.DataPoint, last = sorted[sorted.Count - 1].Anchor.DataPoint;
            if (x <= first.X)
            {
                return first.Y;
            }

            if (x >= last.X)
            {
                return last.Y;
            }

            int i = 0;
            while (sorted[i + 1].Anchor.DataPoint.X < x)
            {
                i++;
            }

            DataPoint p0 = sorted[i].Anchor.DataPoint, p3 = sorted[i + 1].Anchor.DataPoint;
            DataPoint p1 = sorted[i].RightHandle?.DataPoint ?? p0, p2 = sorted[i + 1].LeftHandle?.DataPoint ?? p3;
            double x1 = Math.Min(Math.Max(p1.X, p0.X), p3.X), x2 = Math.Min(Math.Max(p2.X, p0.X), p3.X);
            double low = 0, high = 1;
            for (int k = 0; k < 60; k++)
            {
                double t = (low + high) / 2;
                if (Bezier(p0.X, x1, x2, p3.X, t) < x)
                {
                    low = t;
                }
                else
                {
                    high = t;
                }
            }

            return Bezier(p0.Y, p1.Y, p2.Y, p3.Y, (low + high) / 2);
        }

        private static double Bezier(double a, double b, double c, double d, double t)
        {
            double u = 1 - t;
            return (u * u * u * a) + (3 * u * u * t * b) + (3 * u * t * t * c) + (t * t * t * d);
        }

        /// <summary>
        /// Nodes that follow a curve given by its points: every point as an anchor for up to 16
        /// points, otherwise 2 + count / 50 anchors (at most 16) evenly spaced along it. Each
        /// handle lies on the line through the neighbouring anchors, a third of the way to the
        /// neighbour on its side.
        /// </summary>
        public static List<CMBackgroundNode> NodesThrough(IList<DataPoint> points)
        {
            var sorted = points.Where(p => p != null).OrderBy(p => p.X).ToList();
            int count = sorted.Count <= 16 ? sorted.Count : Math.Min(16, 2 + (sorted.Count / 50));
            var anchors = Enumerable.Range(0, count)
                .Select(k => sorted[count == 1 ? 0 : (int)Math.Round(k * (sorted.Count - 1) / (double)(count - 1))]).ToList();
            var nodes = new List<CMBackgroundNode>();
            for (int k = 0; k < anchors.Count; k++)
            {
                DataPoint previous = anchors[Math.Max(0, k - 1)], a = anchors[k], next = anchors[Math.Min(anchors.Count - 1, k + 1)];
                double slope = next.X > previous.X ? (next.Y - previous.Y) / (next.X - previous.X) : 0;
                double left = (a.X - previous.X) / 3, right = (next.X - a.X) / 3;
                nodes.Add(new CMBackgroundNode
                {
                    Anchor = new CMBackgroundNodePoint { DataPoint = new DataPoint(a.X, a.Y) },
                    LeftHandle = new CMBackgroundNodePoint { DataPoint = new DataPoint(a.X - left, a.Y - (slope * left)) },
                    RightHandle = new CMBackgroundNodePoint { DataPoint = new DataPoint(a.X + right, a.Y + (slope * right)) }
                });
            }

            return nodes;
        }

        /// <summary>
        /// The points less the background: point by point when both have the same x values,
        /// otherwise less the background interpolated at each x.
        /// </summary>
        public static List<DataPoint> Subtract(IList<DataPoint> points, IList<DataPoint> background)
        {
            bool sameX = background.Count == points.Count && points.Count > 0 &&
                         background[0].X == points[0].X && background[points.Count - 1].X == points[points.Count - 1].X;
            return points.Select((p, i) => new DataPoint(p.X, p.Y - (sameX ? background[i].Y : Interpolate(background, p.X)))).ToList();
        }

        /// <summary>
        /// The curve (in ascending x) at x, straight between its points and level beyond its ends.
        /// PointsExtension.GetYValue is not used: it takes the points as evenly spaced.
        /// </summary>
        private static double Interpolate(IList<DataPoint> curve, double x)
        {
            int low = 0, high = curve.Count - 1;
            if (x <= curve[low].X || high == 0)
            {
                return curve[low].Y;
            }

            if (x >= curve[high].X)
            {
                return curve[high].Y;
            }

            while (high - low > 1)
            {
                int middle = (low + high) / 2;
                if (curve[middle].X <= x)
                {
                    low = middle;
                }
                else
                {
                    high = middle;
                }
            }

            return curve[low].Y + ((x - curve[low].X) * (curve[high].Y - curve[low].Y) / (curve[high].X - curve[low].X));
        }
    }
}
