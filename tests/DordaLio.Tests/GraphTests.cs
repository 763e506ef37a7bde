/*
 * Tests the graph helpers. The CMAxis tests cover linear and logarithmic transforms, tick steps
 * and ticks, zoom and pan. Further tests clip polylines to a square, reduce polylines with
 * Ramer–Douglas–Peucker, and build background curves from nodes with anchors and handles,
 * including subtraction. The last class tests moving-average smoothing. Inputs are built inline,
 * and results are rounded to 9 or 12 decimals before comparison to absorb floating-point error.
 */
using System.Collections.Generic;
using System.Linq;
using CMGraphView;
using CMGraphView.Model;
using CMGraphView.Wpf;
using CymeTec;
using Xunit;

namespace DordaLio.Tests
{
    public class CMAxisTests
    {
        [Fact]
        public void LinearTransformMapsTheVisibleRangeOntoTheScreenAndBack()
        {
            var axis = new CMAxis { Min = 10, Max = 20 };
            // Min maps to the first screen value and Max to the second, so 10 maps to 100 and 20
            // to 300. Then 15 gives 100 + 0.5·200 = 200, and 22.5, beyond Max, extrapolates to
            // 350.
            Assert.Equal(100, axis.Transform(10, 100, 300), 9);
            Assert.Equal(200, axis.Transform(15, 100, 300), 9);
            Assert.Equal(350, axis.Transform(22.5, 100, 300), 9);
            // A y axis: Min at the bottom (400), Max at the top (0).
            Assert.Equal(100, axis.Transform(17.5, 400, 0), 9);
            // (250 − 100)/200 = 0.75 of the range, so 10 + 0.75·10 = 17.5.
            Assert.Equal(17.5, axis.InverseTransform(250, 100, 300), 9);
            // (300 − 400)/(0 − 400) = 0.25 of the range, so 12.5.
            Assert.Equal(12.5, axis.InverseTransform(300, 400, 0), 9);
        }

        [Fact]
        public void LogTransformSpacesDecadesEvenlyAndClampsValuesAtOrBelowZero()
        {
            var axis = new CMAxis { Min = 1, Max = 1000, IsLogarithmic = true };
            // log10 runs from 0 to 3 across 300 pixels, which is 100 pixels per decade: 10 maps to
            // 100 and 100 to 200.
            Assert.Equal(100, axis.Transform(10, 0, 300), 9);
            Assert.Equal(200, axis.Transform(100, 0, 300), 9);
            // 150 pixels is 1.5 decades above Min, which is 10^1.5.
            Assert.Equal(System.Math.Pow(10, 1.5), axis.InverseTransform(150, 0, 300), 9);
            double atFloor = axis.Transform(CMAxis.LogFloor, 0, 300);
            // LogFloor lands a full 300 pixels below Min, and the next lines check that 0 and −5
            // land at the same place.
            Assert.Equal(-300, atFloor, 9);
            Assert.Equal(atFloor, axis.Transform(0, 0, 300), 9);
            Assert.Equal(atFloor, axis.Transform(-5, 0, 300), 9);
        }

        [Fact]
        public void NiceStepIsOneTwoOrFiveTimesAPowerOfTen()
        {
            // The expected steps are the smallest 1, 2 or 5 × 10ⁿ not below range/count: 100/10 =
            // 10, 100/5 = 20, 7/3 ≈ 2.33 gives 5, and 0.9/4 = 0.225 gives 0.5.
            Assert.Equal(10, CMAxis.NiceStep(100, 10), 12);
            Assert.Equal(20, CMAxis.NiceStep(100, 5), 12);
            Assert.Equal(5, CMAxis.NiceStep(7, 3), 12);
            Assert.Equal(0.5, CMAxis.NiceStep(0.9, 4), 12);
            // A zero range gives a zero step.
            Assert.Equal(0, CMAxis.NiceStep(0, 5));
        }

        [Fact]
        public void LinearTicksAreMultiplesOfTheStepInsideTheRange()
        {
            // 44/5 = 8.8 gives a step of 10, and the ticks are the multiples of 10 between 3 and
            // 47.
            Assert.Equal(new double[] { 10, 20, 30, 40 }, new CMAxis { Min = 3, Max = 47 }.MajorTicks(5));
            var around = new CMAxis { Min = -1, Max = 1 };
            // The range 2 over 4 ticks gives a step of 0.5, and the ticks include both ends and
            // zero.
            Assert.Equal(new[] { -1, -0.5, 0, 0.5, 1 }, around.MajorTicks(4));
            // A step of 0.5 formats each tick with one decimal.
            Assert.Equal(new[] { "-1.0", "-0.5", "0.0", "0.5", "1.0" }, around.MajorTicks(4).Select(t => around.FormatTick(t, 0.5)));
        }

        [Fact]
        public void LogTicksAreDecades()
        {
            var axis = new CMAxis { Min = 0.5, Max = 2000, IsLogarithmic = true };
            // Only whole decades inside 0.5–2000 count, which are 1 through 1000.
            Assert.Equal(new double[] { 1, 10, 100, 1000 }, axis.MajorTicks(10));
            // With two ticks, every second decade is kept.
            Assert.Equal(new double[] { 1, 100 }, axis.MajorTicks(2));
        }

        [Fact]
        public void ZoomKeepsTheCentreAndPanStaysInsideTheAbsoluteRange()
        {
            var axis = new CMAxis { AbsoluteMin = 0, AbsoluteMax = 100, Min = 0, Max = 100 };
            // Factor 2 halves the width to 50 about the centre 50, giving 25–75.
            axis.Zoom(2, 50, true);
            Assert.Equal(new[] { 25.0, 75.0 }, new[] { axis.Min, axis.Max });
            // 90 sits at (90 − 25)/50 = 1.3 of the range and keeps that position, so the width 25
            // gives 90 − 1.3·25 = 57.5 to 82.5.
            axis.Zoom(2, 90, true);
            Assert.Equal(new[] { 57.5, 82.5 }, new[] { axis.Min, axis.Max });
            // Panning by 30 would reach 87.5–112.5, so the range stops at AbsoluteMax 100 and
            // keeps its width of 25.
            axis.Pan(30, true);
            Assert.Equal(new[] { 75.0, 100.0 }, new[] { axis.Min, axis.Max });
            // Factor 0.1 would widen the range to 250, so it is limited to the absolute range
            // 0–100.
            axis.Zoom(0.1, 50, true);
            Assert.Equal(new[] { 0.0, 100.0 }, new[] { axis.Min, axis.Max });
        }
    }

    public class CMPolylineClipperTests
    {
        /// <summary>
        /// Pairs a flat list into points, so Line(1, 2, 3, 4) gives (1, 2) and (3, 4). It is
        /// internal so that RamerDouglasPeuckerTests can reuse it.
        /// </summary>
        internal static List<CMScreenPoint> Line(params double[] xy) =>
            Enumerable.Range(0, xy.Length / 2).Select(i => new CMScreenPoint(xy[2 * i], xy[(2 * i) + 1])).ToList();

        private static List<CMScreenPoint> Clip(List<CMScreenPoint> points) => CMPolylineClipper.Clip(points, new CMRect(0, 0, 100, 100));

        private static void AssertPoints(List<CMScreenPoint> expected, List<CMScreenPoint> actual)
        {
            Assert.Equal(expected.Select(p => (p.X, p.Y)), actual.Select(p => (System.Math.Round(p.X, 9), System.Math.Round(p.Y, 9))));
        }

        [Fact]
        public void ASegmentCrossingAnEdgeEndsAtTheIntersection()
        {
            AssertPoints(Line(50, 50, 100, 50), Clip(Line(50, 50, 150, 50)));
            // The second segment leaves through the top edge at (50, 100), and the first enters
            // through x = 0.
            AssertPoints(Line(0, 50, 50, 50, 50, 100), Clip(Line(-50, 50, 50, 50, 50, 150)));
            // The segment has slope 2, so it crosses y = 0 at x = 25 + 50/2 = 50.
            AssertPoints(Line(50, 0, 75, 50), Clip(Line(25, -50, 75, 50)));
            // Both ends outside: the part inside is kept.
            AssertPoints(Line(0, 50, 100, 50), Clip(Line(-10, 50, 110, 50)));
        }

        [Fact]
        public void APolylineInsideIsKeptAndOneOutsideGivesNothing()
        {
            AssertPoints(Line(10, 10, 20, 80, 90, 30), Clip(Line(10, 10, 20, 80, 90, 30)));
            // Every point and every segment lies outside the square.
            Assert.Empty(Clip(Line(150, 150, 200, 120, 300, 300, -20, 300)));
        }
    }

    public class RamerDouglasPeuckerTests
    {
        private static List<CMScreenPoint> Line(params double[] xy) => CMPolylineClipperTests.Line(xy);

        [Fact]
        public void CollinearPointsAndSmallWigglesAreDropped()
        {
            // The middle points lie on the chord at distance 0, and (1, 0.2) lies 0.2 from its
            // chord; both are below the tolerance 0.5.
            Assert.Equal(Line(0, 0, 3, 3), RamerDouglasPeuckerAlgorithm.DouglasPeuckerReduction(Line(0, 0, 1, 1, 2, 2, 3, 3), 0.5));
            Assert.Equal(Line(0, 0, 2, 0), RamerDouglasPeuckerAlgorithm.DouglasPeuckerReduction(Line(0, 0, 1, 0.2, 2, 0), 0.5));
        }

        [Fact]
        public void ASpikeAndItsCornersAreKept()
        {
            var flatWithSpike = Line(0, 0, 1, 0, 2, 0, 3, 0, 4, 10, 5, 0, 6, 0, 7, 0, 8, 0);
            // (4, 10) is far from the chord (0,0)–(8,0). After splitting there, (3, 0) lies
            // 30/√116 ≈ 2.79 from (0,0)–(4,10), so it is kept, and (5, 0) is kept in the same way.
            Assert.Equal(Line(0, 0, 3, 0, 4, 10, 5, 0, 8, 0), RamerDouglasPeuckerAlgorithm.DouglasPeuckerReduction(flatWithSpike, 0.5));
        }
    }

    public class CMBackgroundCurveTests
    {
        private static CMBackgroundNode Node(double x, double y, double lx, double ly, double rx, double ry) => new CMBackgroundNode
        {
            Anchor = new CMBackgroundNodePoint { DataPoint = new DataPoint(x, y) },
            LeftHandle = new CMBackgroundNodePoint { DataPoint = new DataPoint(lx, ly) },
            RightHandle = new CMBackgroundNodePoint { DataPoint = new DataPoint(rx, ry) }
        };

        /// <summary>
        /// The nodes are listed out of x order (10, 30, 20), yet the expected curve passes 100, 70
        /// and 40 at x = 10, 20 and 30.
        /// </summary>
        private static readonly List<CMBackgroundNode> Nodes = new List<CMBackgroundNode>
        {
            Node(10, 100, 8, 110, 12, 90), Node(30, 40, 25, 60, 35, 20), Node(20, 70, 17, 65, 23, 75)
        };

        [Fact]
        public void TheCurvePassesThroughEachAnchor()
        {
            var curve = CMBackgroundCurve.Calculate(Nodes, new double[] { 10, 20, 30 });
            Assert.Equal(new[] { 100.0, 70.0, 40.0 }, curve.Select(p => System.Math.Round(p.Y, 9)));
        }

        [Fact]
        public void TheCurveIsSampledAtTheGivenXAndLevelOutsideTheAnchors()
        {
            var xs = Enumerable.Range(0, 41).Select(i => i * 1.0).ToList();
            var curve = CMBackgroundCurve.Calculate(Nodes, xs);
            Assert.Equal(xs, curve.Select(p => p.X));
            // Before the first anchor the curve holds its 100, and past the last anchor it holds
            // 40.
            Assert.Equal(100, curve[5].Y, 9);
            Assert.Equal(40, curve[40].Y, 9);
            // Between the anchors at 10 and 20, the curve stays between their values.
            Assert.InRange(curve[15].Y, 70, 100);
            // Null nodes give zero at every x.
            Assert.All(CMBackgroundCurve.Calculate(null, xs), p => Assert.Equal(0, p.Y));
        }

        [Fact]
        public void NodesMadeFromAStraightBackgroundReproduceIt()
        {
            // One hundred points from x = 5 to 14.9 in steps of 0.1 on y = 2 + 3(x − 5).
            var line = Enumerable.Range(0, 100).Select(i => new DataPoint(5 + (i * 0.1), 2 + (3 * i * 0.1))).ToList();
            var curve = CMBackgroundCurve.Calculate(CMBackgroundCurve.NodesThrough(line), line.Select(p => p.X));
            Assert.All(curve.Zip(line, (c, l) => c.Y - l.Y), d => Assert.Equal(0, d, 6));
        }

        [Fact]
        public void SubtractionIsPointByPointOrInterpolated()
        {
            var points = new List<DataPoint> { new DataPoint(0, 10), new DataPoint(1, 12), new DataPoint(2, 14) };
            var sameX = new List<DataPoint> { new DataPoint(0, 1), new DataPoint(1, 2), new DataPoint(2, 3) };
            // With equal x values, each background y is subtracted directly: 10 − 1, 12 − 2, 14 −
            // 3.
            Assert.Equal(new[] { 9.0, 10, 11 }, CMBackgroundCurve.Subtract(points, sameX).Select(p => p.Y));
            var coarse = new List<DataPoint> { new DataPoint(0, 0), new DataPoint(2, 4) };
            // The coarse background y = 2x is interpolated to 0, 2, 4 at x = 0, 1, 2, which leaves
            // 10 everywhere.
            Assert.Equal(new[] { 10.0, 10, 10 }, CMBackgroundCurve.Subtract(points, coarse).Select(p => p.Y));
        }
    }

    public class CMSmoothingTests
    {
        /// <summary>
        /// The index is used as x, so the output x values can be checked against the input.
        /// </summary>
        private static List<DataPoint> Points(params double[] ys) => ys.Select((y, i) => new DataPoint(i, y)).ToList();

        [Fact]
        public void AConstantStaysConstantUpToTheEnds()
        {
            Assert.All(CMSmoothing.MovingAverage(Points(Enumerable.Repeat(5.0, 20).ToArray()), 3), p => Assert.Equal(5, p.Y, 12));
        }

        [Fact]
        public void ASpikeSpreadsEvenlyOverTwiceTheRadiusPlusOnePoints()
        {
            var ys = new double[21];
            ys[10] = 7;
            var smoothed = CMSmoothing.MovingAverage(Points(ys), 3);
            // Radius 3 gives a 7-point window, so the single 7 becomes 7/7 = 1 at indices 7
            // through 13.
            Assert.Equal(Enumerable.Range(0, 21).Select(i => i >= 7 && i <= 13 ? 1.0 : 0.0), smoothed.Select(p => System.Math.Round(p.Y, 12)));
            Assert.Equal(Enumerable.Range(0, 21).Select(i => (double)i), smoothed.Select(p => p.X));
        }

        [Fact]
        public void AtTheEndsTheWindowHoldsOnlyThePointsThatExist()
        {
            var smoothed = CMSmoothing.MovingAverage(Points(6, 0, 0, 0, 0, 0), 2);
            // At index 0 the window holds indices 0–2, giving 6/3 = 2. Index 1 holds 0–3, giving
            // 1.5, and index 2 holds 0–4, giving 1.2. From index 3 the window no longer reaches
            // the 6.
            Assert.Equal(new[] { 2.0, 1.5, 1.2, 0, 0, 0 }, smoothed.Select(p => System.Math.Round(p.Y, 12)));
            // Radius 0 leaves each value unchanged.
            Assert.Equal(new[] { 6.0, 0, 0 }, CMSmoothing.MovingAverage(Points(6, 0, 0), 0).Select(p => p.Y));
        }
    }
}
