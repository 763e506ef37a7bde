using System.Collections.Generic;

namespace CMGraphView
{
    /// <summary>
    /// Cuts a polyline to a rectangle, segment by segment (Liang-Barsky): the parts inside are
    /// kept, and where a segment crosses an edge the crossing point takes the place of the point
    /// outside. Segments wholly outside are dropped, so the pieces inside are joined straight from
    /// the point where the line left to the point where it came back.
    /// </summary>
    internal static class CMPolylineClipper
    {
        public static List<CMScreenPoint> Clip(IList<CMScreenPoint> points, CMRect frame)
        {
            var result = new List<CMScreenPoint>();
            if (points == null)
            {
                return result;
            }

            if (points.Count == 1 && frame.Contains(points[0]))
            {
                result.Add(points[0]);
            }

            for (int i = 1; i < points.Count; i++)
            {
                CMScreenPoint a = points[i - 1], b = points[i];
                if (!ClipSegment(ref a, ref b, frame))
                {
                    continue;
                }

                if (result.Count == 0 || result[result.Count - 1].X != a.X || result[result.Count - 1].Y != a.Y)
                {
                    result.Add(a);
                }

                result.Add(b);
            }

            return result;
        }

        /// <summary>
        /// Shortens the segment a-b to the part inside r; false when no part is inside.
        /// </summary>
        private static bool ClipSegment(ref CMScreenPoint a, ref CMScreenPoint b, CMRect r)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, t0 = 0, t1 = 1;
            if (!ClipEdge(-dx, a.X - r.Left, ref t0, ref t1) || !ClipEdge(dx, r.Right - a.X, ref t0, ref t1) ||
                !ClipEdge(-dy, a.Y - r.Top, ref t0, ref t1) || !ClipEdge(dy, r.Bottom - a.Y, ref t0, ref t1))
            {
                return false;
            }

            // Points inside are kept exactly as they were, not recomputed.
            CMScreenPoint start = t0 > 0 ? new CMScreenPoint(a.X + (t0 * dx), a.Y + (t0 * dy)) : a;
            if (t1 < 1)
            {
                b = new CMScreenPoint(a.X + (t1 * dx), a.Y + (t1 * dy));
            }

            a = start;
            return true;
        }

        /// <summary>
        /// One edge of the rectangle: p is the segment's movement towards the outside of the edge
        /// and q the start point's distance inside it. Narrows [t0, t1] to the part on the inside.
        /// </summary>
        private static bool ClipEdge(double p, double q, ref double t0, ref double t1)
        {
            if (p == 0)
            {
                return q >= 0;
            }

            double t = q / p;
            if (p < 0)
            {
                if (t > t1)
                {
                    return false;
                }

                if (t > t0)
                {
                    t0 = t;
                }
            }
            else
            {
                if (t < t0)
                {
                    return false;
                }

                if (t < t1)
                {
                    t1 = t;
                }
            }

            return true;
        }
    }
}
