using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using DordaLio.ViewModel;
using Xunit;

namespace DordaLio.Tests
{
    public class PeakFinderTests
    {
        private const double Step = 0.02;

        /// <summary>True peak positions, heights and FWHMs of the synthetic pattern.</summary>
        private static readonly double[,] Peaks = { { 20.00, 1000, 0.20 }, { 33.46, 400, 0.25 }, { 47.81, 150, 0.30 } };

        /// <summary>The sloped background of the synthetic pattern.</summary>
        private static double Line(double x) => 200 - 2 * x;

        /// <summary>Deterministic noise in [-amplitude, amplitude].</summary>
        private static double Noise(int i, double amplitude)
        {
            double h = Math.Sin(i * 12.9898) * 43758.5453;
            return amplitude * 2 * (h - Math.Floor(h) - 0.5);
        }

        /// <summary>2θ 10–60 in 0.02 steps: three pseudo-Voigt peaks (eta 0.5) on the sloped line, or a flat pattern.</summary>
        private static List<PeakFinderWrapper.CMPointRec> Pattern(bool withPeaks)
        {
            var points = new List<PeakFinderWrapper.CMPointRec>();
            for (int i = 0; i <= 2500; i++)
            {
                double x = 10 + i * Step, y = withPeaks ? Line(x) + Noise(i, 3) : 100 + Noise(i, 2);
                for (int k = 0; withPeaks && k < Peaks.GetLength(0); k++)
                {
                    double u = (x - Peaks[k, 0]) / Peaks[k, 2];
                    y += Peaks[k, 1] * (0.5 / (1 + 4 * u * u) + 0.5 * Math.Exp(-4 * Math.Log(2) * u * u));
                }
                points.Add(new PeakFinderWrapper.CMPointRec { x = x, y = y });
            }
            return points;
        }

        /// <summary>The fitted positions (or centre points when a fit fails), as CDObservedPattern.FindPeakPositions finds them.</summary>
        private static List<double> FindPeakPositions(List<PeakFinderWrapper.CMPointRec> peakPoints)
        {
            int numPoints = peakPoints.Count;
            int sizeOfCMPointRec = Marshal.SizeOf(typeof(PeakFinderWrapper.CMPointRec));
            var pointsPtr = Marshal.AllocHGlobal(sizeOfCMPointRec * numPoints);
            for (int i = 0; i < numPoints; i++)
            {
                Marshal.StructureToPtr(peakPoints[i], new IntPtr(pointsPtr.ToInt64() + i * sizeOfCMPointRec), false);
            }
            var positions = new List<double>();
            int peakCount = 0;
            var peakRangePtr = PeakFinderWrapper.locatePeakRanges(pointsPtr, numPoints, 20, ref peakCount);
            if (peakRangePtr != IntPtr.Zero)
            {
                foreach (var peakRange in PeakFinderWrapper.UnmarshalPeakPointsData(peakRangePtr, peakCount))
                {
                    var matrixPtr = PeakFinderWrapper.pseudoVoigtFit(peakRange);
                    double x0 = 0, fwhm = 0, eta = 0, a0 = 0, a1 = 0;
                    if (matrixPtr != IntPtr.Zero && PeakFinderWrapper.peakParametersForPseudoVoigt(matrixPtr, ref x0, ref fwhm, ref eta, ref a0, ref a1) > 0)
                    {
                        Assert.True(PeakFinderWrapper.pseudoVoigt(x0, matrixPtr) - eta > peakRange.height / 2);
                        positions.Add(x0);
                    }
                    else
                    {
                        positions.Add(Marshal.PtrToStructure<PeakFinderWrapper.CMPointRec>(peakRange.centrePt).x);
                    }
                    PeakFinderWrapper.freeMatrix(matrixPtr);
                }
            }
            Marshal.FreeHGlobal(pointsPtr);
            return positions;
        }

        [Fact]
        public void ThreePeaksOnASlopedBackgroundAreFoundAndFitted()
        {
            List<double> positions = FindPeakPositions(Pattern(true));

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
            var bkgdPointsRec = PeakFinderWrapper.fittedBackground(points.ToArray(), points.Count);
            Assert.NotEqual(IntPtr.Zero, bkgdPointsRec);
            var background = PeakFinderWrapper.UnmarshalBackgroundPointsData(bkgdPointsRec, points.Count);

            Assert.Equal(points.Select(p => p.x), background.Select(p => p.x));
            for (int i = 0; i < points.Count; i++)
            {
                double x = background[i].x;
                if (Enumerable.Range(0, 3).All(k => Math.Abs(x - Peaks[k, 0]) > 2))
                {
                    Assert.InRange(background[i].y, 0.97 * Line(x), 1.03 * Line(x));
                }
            }
        }
    }
}
