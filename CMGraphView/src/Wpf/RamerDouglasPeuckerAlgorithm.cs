/*
 * Simplifies a screen-space polyline by keeping only the points that lie more than a tolerance
 * away from the chord of the span they sit in. DouglasPeuckerReduction splits spans at their
 * farthest point, using an explicit stack instead of recursion. DistanceToSegment measures each
 * point against the chord of the current span.
 */
using System;
using System.Collections.Generic;

namespace CMGraphView.Wpf
{
    /// <summary>
    /// Thins a polyline: points that lie within the tolerance of the line through their kept
    /// neighbours are dropped, so a long pattern draws with far fewer segments and the same look.
    /// </summary>
    public static class RamerDouglasPeuckerAlgorithm
    {
        public static List<CMScreenPoint> DouglasPeuckerReduction(List<CMScreenPoint> points, double tolerance)
        {
            // A null list, or one with fewer than three points, is returned as the same instance.
            // Any other input gets a new list.
            if (points == null || points.Count < 3)
            {
                return points;
            }

            var keep = new bool[points.Count];
            keep[0] = keep[points.Count - 1] = true;
            var ranges = new Stack<Tuple<int, int>>();
            ranges.Push(Tuple.Create(0, points.Count - 1));
            while (ranges.Count > 0)
            {
                var range = ranges.Pop();
                int farthest = -1;
                // Because the maximum starts at the tolerance, a point must be strictly farther
                // than the tolerance to be kept. When several points tie, the first index wins.
                double maxDistance = tolerance;
                for (int i = range.Item1 + 1; i < range.Item2; i++)
                {
                    double distance = DistanceToSegment(points[i], points[range.Item1], points[range.Item2]);
                    if (distance > maxDistance)
                    {
                        maxDistance = distance;
                        farthest = i;
                    }
                }

                if (farthest >= 0)
                {
                    keep[farthest] = true;
                    ranges.Push(Tuple.Create(range.Item1, farthest));
                    ranges.Push(Tuple.Create(farthest, range.Item2));
                }
            }

            var reduced = new List<CMScreenPoint>();
            for (int i = 0; i < points.Count; i++)
            {
                if (keep[i])
                {
                    reduced.Add(points[i]);
                }
            }

            return reduced;
        }

        private static double DistanceToSegment(CMScreenPoint p, CMScreenPoint a, CMScreenPoint b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double lengthSquared = (dx * dx) + (dy * dy);
            if (lengthSquared == 0)
            {
                return p.DistanceTo(a);
            }

            // The projection is clamped to the segment. For a=(0,0) and b=(10,0), p=(5,3) gives
            // t=0.5, foot (5,0) and distance 3. For p=(15,0), t is clamped to 1 and the distance
            // is 5.
            double t = Math.Max(0, Math.Min(1, (((p.X - a.X) * dx) + ((p.Y - a.Y) * dy)) / lengthSquared));
            return p.DistanceTo(new CMScreenPoint(a.X + (t * dx), a.Y + (t * dy)));
        }
    }
}
