/*
 * Builds a synthetic 2θ pattern of three pseudo-Voigt peaks on a sloped line plus repeatable
 * noise, or a flat noisy pattern, and runs it through CDObservedPattern.PeakPositionsForPoints and
 * PeakFinderWrapper's native background fit. The tests check that exactly the true peaks are found
 * and fitted, that the fitted background follows the line, that peak heights scale with the data,
 * that an x scale moves positions and d spacings together, and that the relative-intensity
 * threshold and the Include flag control which peaks are kept and which are written out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using CMGraphView.Model;
using DordaLio.Model;
using DordaLio.ViewModel;
using Xunit;

namespace DordaLio.Tests
{
    public class PeakFinderTests
    {
        /// <summary>
        /// The grid step, which is also the tolerance on each fitted position.
        /// </summary>
        private const double Step = 0.02;

        /// <summary>True peak positions, heights and FWHMs of the synthetic pattern.</summary>
        private static readonly double[,] Peaks = { { 20.00, 1000, 0.20 }, { 33.46, 400, 0.25 }, { 47.81, 150, 0.30 } };

        /// <summary>The sloped background of the synthetic pattern.</summary>
        private static double Line(double x) => 200 - 2 * x;

        /// <summary>Deterministic noise in [-amplitude, amplitude].</summary>
        private static double Noise(int i, double amplitude)
        {
            // Taking the fractional part of a scaled sine gives a value in [0, 1) that depends
            // only on i, so every run sees the same noise.
            double h = Math.Sin(i * 12.9898) * 43758.5453;
            // Subtracting 0.5 and multiplying by 2 × amplitude maps [0, 1) onto [-amplitude,
            // amplitude).
            return amplitude * 2 * (h - Math.Floor(h) - 0.5);
        }

        /// <summary>2θ 10–60 in 0.02 steps: three pseudo-Voigt peaks (eta 0.5) on the sloped line, or a flat pattern.</summary>
        private static List<PeakFinderWrapper.CMPointRec> Pattern(bool withPeaks)
        {
            var points = new List<PeakFinderWrapper.CMPointRec>();
            // 2501 points, from x = 10 at i = 0 to x = 60 at i = 2500.
            for (int i = 0; i <= 2500; i++)
            {
                // The peaked pattern sits on the line, which falls from 180 at x = 10 to 80 at x =
                // 60, with ±3 noise; the flat one is 100 with ±2 noise.
                double x = 10 + i * Step, y = withPeaks ? Line(x) + Noise(i, 3) : 100 + Noise(i, 2);
                for (int k = 0; withPeaks && k < Peaks.GetLength(0); k++)
                {
                    // u is the distance from the peak centre measured in FWHMs.
                    double u = (x - Peaks[k, 0]) / Peaks[k, 2];
                    // Both the Lorentzian and the Gaussian term are 1 at u = 0 and 0.5 at u =
                    // ±0.5, so each peak rises exactly its height above the background and is one
                    // FWHM wide at half height.
                    y += Peaks[k, 1] * (0.5 / (1 + 4 * u * u) + 0.5 * Math.Exp(-4 * Math.Log(2) * u * u));
                }
                points.Add(new PeakFinderWrapper.CMPointRec { x = x, y = y });
            }
            return points;
        }

        /// <summary>Cu Kα1 X-rays with 2θ on the x axis.</summary>
        private static CDPlotSpecs Specs()
        {
            CDPlotSpecs ps = CDPlotSpecs.Instance.Clone();
            ps.SimulationType = SimulationType.XRD;
            ps.AxisType = AxisType.TTH;
            // The wavelength used to turn 2θ positions into d spacings.
            ps.Lambda = 1.5406;
            return ps;
        }

        /// <summary>The fitted positions (or centre points when a fit fails), as CDObservedPattern.FindPeakPositions finds them with no threshold.</summary>
        private static List<double> FindPeakPositions(List<PeakFinderWrapper.CMPointRec> peakPoints)
        {
            // Only the x of each peak is kept; the 0 is the threshold, which keeps every peak
            // found.
            return CDObservedPattern.PeakPositionsForPoints(peakPoints, 20, 0, Specs()).Select(p => p.X).ToList();
        }

        [Fact]
        public void ThreePeaksOnASlopedBackgroundAreFoundAndFitted()
        {
            List<double> positions = FindPeakPositions(Pattern(true));

            // The noise must produce no extra peaks, and the positions come back in ascending 2θ,
            // matching the order of Peaks.
            Assert.Equal(3, positions.Count);
            for (int k = 0; k < 3; k++)
            {
                Assert.InRange(positions[k], Peaks[k, 0] - Step, Peaks[k, 0] + Step);
            }
        }

        [Fact]
        public void AFlatPatternHasNoPeak()
        {
            Assert.Empty(FindPeakPositions(Pattern(false)));
        }

        [Fact]
        public void TheFittedBackgroundRecoversTheSlopedLine()
        {
            var points = Pattern(true);
            // The native call returns a pointer, which is checked for zero before points.Count
            // entries are read from it.
            var bkgdPointsRec = PeakFinderWrapper.fittedBackground(points.ToArray(), points.Count);
            Assert.NotEqual(IntPtr.Zero, bkgdPointsRec);
            var background = PeakFinderWrapper.UnmarshalBackgroundPointsData(bkgdPointsRec, points.Count);

            // The background has one point at each x of the input.
            Assert.Equal(points.Select(p => p.x), background.Select(p => p.x));
            for (int i = 0; i < points.Count; i++)
            {
                double x = background[i].x;
                // Only points more than 2° from every peak are checked, away from the peak tails,
                // and they must lie within 3% of the true line.
                if (Enumerable.Range(0, 3).All(k => Math.Abs(x - Peaks[k, 0]) > 2))
                {
                    Assert.InRange(background[i].y, 0.97 * Line(x), 1.03 * Line(x));
                }
            }
        }

        [Fact]
        public void APeakIsAsHighAsTheFittedProfileAtItsCentreWhateverThePatternsScale()
        {
            List<CDPeakPosition> counts = CDObservedPattern.PeakPositionsForPoints(Pattern(true), 20, 0, Specs());
            // Dividing every y by 1000 must divide each height by 1000 and leave the number of
            // peaks unchanged.
            List<CDPeakPosition> normalised = CDObservedPattern.PeakPositionsForPoints(Pattern(true).Select(p => new PeakFinderWrapper.CMPointRec { x = p.x, y = p.y / 1000 }).ToList(), 20, 0, Specs());

            // The strongest peak, 1000 counts above its background.
            Assert.InRange(counts[0].Y, 990, 1010);
            Assert.Equal(counts.Count, normalised.Count);
            for (int i = 0; i < counts.Count; i++)
            {
                Assert.Equal(counts[i].Y / 1000, normalised[i].Y, 4);
            }
        }

        [Fact]
        public void XScaleMovesThePeakPositionsWithThePoints()
        {
            CDPlotSpecs ps = Specs();
            List<CDPeakPosition> peaks = CDObservedPattern.PeakPositionsForPoints(Pattern(true), 20, 0, ps);
            double x = peaks[1].X;

            // Multiplies each X by 1.01 and recomputes its d spacing through the specs, as the
            // second assertion checks.
            CDObservedPattern.ScalePeakPositions(peaks, 1.01, ps);

            Assert.Equal(1.01 * x, peaks[1].X, 9);
            Assert.Equal(ps.DSpacingForX(1.01 * x), peaks[1].DSpacing, 9);
        }

        [Fact]
        public void PeaksAboveTheThresholdAreKeptAndOnlyTheIncludedOnesExported()
        {
            // With a threshold of 0.2, the third peak, at 150 / 1000 = 0.15 of the strongest, is
            // dropped.
            var peaks = CDObservedPattern.PeakPositionsForPoints(Pattern(true), 20, 0.2, Specs());

            // The weakest peak (0.15 of the strongest) is below the threshold.
            Assert.Equal(new[] { 1.0, 0.4 }, peaks.Select(p => Math.Round(p.RelativeIntensity, 1)));
            // The d spacing of the 33.46° peak at the specs' wavelength.
            Assert.InRange(peaks[1].DSpacing, 2.674, 2.678);
            // Excluded peaks stay in the list but are not written.
            peaks[0].Include = false;
            var text = new StringWriter();
            CDObservedPattern.WritePeakPositions(peaks, text);
            // Each written line holds the d spacing to four decimals, four spaces, and the
            // relative intensity as a percentage to one decimal.
            Assert.Equal($"{peaks[1].DSpacing:F4}    {100 * peaks[1].RelativeIntensity:F1}" + Environment.NewLine, text.ToString());
        }
    }
}
