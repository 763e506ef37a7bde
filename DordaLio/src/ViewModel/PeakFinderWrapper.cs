using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace DordaLio.ViewModel
{
    /// <summary>
    /// The program's managed peak finder, which CDObservedPattern uses: it locates
    /// the peaks of an observed pattern, fits a pseudo-Voigt with a linear background to each and
    /// fits a smooth background beneath them. The caller hands over its points in one unmanaged
    /// block of <see cref="CMPointRec"/>, so the ranges, fitted parameters and background are
    /// returned in unmanaged blocks allocated with Marshal.AllocHGlobal.
    /// <para>
    /// A fitted "matrix" is a block of six doubles: the height A, the position x0, the FWHM, the
    /// Lorentzian fraction eta and the background a0 and a1 of the peak
    /// A·(eta·L(x) + (1 − eta)·G(x)), L and G of unit height, over the background a0 + a1·x.
    /// </para>
    /// </summary>
    public static class PeakFinderWrapper
    {
        /// <summary>The number of doubles in a fitted parameter matrix.</summary>
        private const int ParameterCount = 6;

        /// <summary>A peak must rise this many noise deviations above the background and its surroundings.</summary>
        private const double NoiseThresholdFactor = 4.0;

        /// <summary>A fitted range extends this many half widths at half maximum on each side of its top.</summary>
        private const double RangeHalfWidths = 4.0;

        private const double FourLn2 = 2.772588722239781;

        /// <summary>A point of a pattern, laid out as the caller marshals it.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CMPointRec
        {
            public double x;
            public double y;
        }

        /// <summary>
        /// A peak's range of points inside the caller's points block: its first point, the number
        /// of points, the peak's top and the top's height above the local background.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CMPeakRangeRec
        {
            public IntPtr firstPt;
            public int numPoints;
            public IntPtr centrePt;
            public double height;
        }

        /// <summary>
        /// Locates the peaks of the numPoints points at points: the local maxima of the lightly
        /// smoothed pattern that rise above the fitted background, and stand out from their
        /// surroundings, by more than four noise deviations. A maximum within the half-maximum span
        /// of a stronger peak belongs to it. At most numPeaksRequested of the strongest are kept
        /// when it is positive. Returns a block of peakCount <see cref="CMPeakRangeRec"/> in order
        /// of position, each range spanning four half widths on each side of its top but stopping
        /// at the lowest point towards a neighbour; IntPtr.Zero when there is no peak.
        /// </summary>
        public static IntPtr locatePeakRanges(IntPtr points, int numPoints, int numPeaksRequested, ref int peakCount)
        {
            peakCount = 0;
            if (points == IntPtr.Zero || numPoints < 3)
            {
                return IntPtr.Zero;
            }
            double[] x, y;
            ReadPoints(points, numPoints, out x, out y);
            int n = numPoints;
            double[] s = LocalLineSmooth(x, y, 2);
            double[] b = Background(x, y);
            double threshold = Math.Max(NoiseThresholdFactor * NoiseDeviation(y), 1e-9 * y.Max(v => Math.Abs(v)));
            var candidates = Enumerable.Range(1, n - 2)
                .Where(i => s[i] > s[i - 1] && s[i] >= s[i + 1] && s[i] - b[i] > threshold && Prominence(s, i) > threshold)
                .OrderByDescending(i => s[i] - b[i]);
            var accepted = new List<int[]>();   // top, left and right half-maximum indices
            foreach (int i in candidates)
            {
                if (numPeaksRequested > 0 && accepted.Count >= numPeaksRequested)
                {
                    break;
                }
                if (!accepted.Any(p => i >= p[1] && i <= p[2]))
                {
                    int left = i, right = i;
                    double half = 0.5 * (s[i] - b[i]);
                    while (left > 0 && s[left] - b[left] > half) left--;
                    while (right < n - 1 && s[right] - b[right] > half) right++;
                    accepted.Add(new[] { i, left, right });
                }
            }
            if (accepted.Count == 0)
            {
                return IntPtr.Zero;
            }
            accepted.Sort((p, q) => p[0].CompareTo(q[0]));
            int size = Marshal.SizeOf(typeof(CMPeakRangeRec)), pointSize = Marshal.SizeOf(typeof(CMPointRec));
            IntPtr block = Marshal.AllocHGlobal(size * accepted.Count);
            for (int k = 0; k < accepted.Count; k++)
            {
                int i = accepted[k][0];
                int reach = (int)(RangeHalfWidths * Math.Max(2, Math.Max(i - accepted[k][1], accepted[k][2] - i)));
                int first = k > 0 ? Math.Max(i - reach, LowestBetween(s, accepted[k - 1][0], i)) : Math.Max(0, i - reach);
                int last = k < accepted.Count - 1 ? Math.Min(i + reach, LowestBetween(s, i, accepted[k + 1][0])) : Math.Min(n - 1, i + reach);
                var range = new CMPeakRangeRec
                {
                    firstPt = points + first * pointSize,
                    numPoints = last - first + 1,
                    centrePt = points + i * pointSize,
                    height = s[i] - b[i]
                };
                Marshal.StructureToPtr(range, block + k * size, false);
            }
            peakCount = accepted.Count;
            return block;
        }

        /// <summary>Copies count peak ranges out of the block that locatePeakRanges returned, and frees the block.</summary>
        public static CMPeakRangeRec[] UnmarshalPeakPointsData(IntPtr ranges, int count)
        {
            var result = new CMPeakRangeRec[Math.Max(0, count)];
            if (ranges != IntPtr.Zero)
            {
                int size = Marshal.SizeOf(typeof(CMPeakRangeRec));
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = Marshal.PtrToStructure<CMPeakRangeRec>(ranges + i * size);
                }
                Marshal.FreeHGlobal(ranges);
            }
            return result;
        }

        /// <summary>
        /// Fits a pseudo-Voigt peak over a linear background a0 + a1·x to the points of the range
        /// by Levenberg–Marquardt, from the line through the range's ends, its highest point above
        /// that line and the width of the points above half that height. Returns the matrix of the
        /// fitted parameters, to be freed with freeMatrix; IntPtr.Zero when the range has fewer
        /// than twelve points or the fit fails or leaves the range.
        /// </summary>
        public static IntPtr pseudoVoigtFit(CMPeakRangeRec range)
        {
            if (range.firstPt == IntPtr.Zero || range.numPoints < 2 * ParameterCount)
            {
                return IntPtr.Zero;
            }
            double[] x, y;
            ReadPoints(range.firstPt, range.numPoints, out x, out y);
            int n = range.numPoints;
            // The background is fitted about the range's centre xc, then moved to a0 + a1·x.
            double xc = 0.5 * (x[0] + x[n - 1]), width = x[n - 1] - x[0];
            double y0 = 0.5 * (y[0] + y[1]), y1 = 0.5 * (y[n - 1] + y[n - 2]);
            double line = 0.5 * (y0 + y1), slope = (y1 - y0) / width;
            double[] above = x.Select((xi, i) => y[i] - line - slope * (xi - xc)).ToArray();
            int top = Array.IndexOf(above, above.Max());
            int overHalf = above.Count(v => v > 0.5 * above[top]);
            var p = new[] { above[top], x[top], Math.Max(2, overHalf) * width / (n - 1), 0.5, line, slope };
            if (!(above[top] > 0))
            {
                return IntPtr.Zero;
            }
            LevenbergMarquardt(x, y, xc, p);
            if (p.Any(v => double.IsNaN(v) || double.IsInfinity(v)) || p[0] <= 0 || p[1] < x[0] || p[1] > x[n - 1] || p[2] <= 0 || p[2] > width)
            {
                return IntPtr.Zero;
            }
            p[4] -= p[5] * xc;
            IntPtr matrix = Marshal.AllocHGlobal(ParameterCount * sizeof(double));
            Marshal.Copy(p, 0, matrix, ParameterCount);
            return matrix;
        }

        /// <summary>Reads the position, FWHM, Lorentzian fraction and background of a fitted matrix; returns 1 when they are valid, 0 otherwise.</summary>
        public static int peakParametersForPseudoVoigt(IntPtr matrix, ref double x0, ref double fwhm, ref double eta, ref double a0, ref double a1)
        {
            double[] p = ReadMatrix(matrix);
            if (p == null || p.Any(v => double.IsNaN(v) || double.IsInfinity(v)) || p[2] <= 0)
            {
                return 0;
            }
            x0 = p[1];
            fwhm = p[2];
            eta = p[3];
            a0 = p[4];
            a1 = p[5];
            return 1;
        }

        /// <summary>The fitted pseudo-Voigt peak of a matrix at x, without its linear background; 0 for no matrix.</summary>
        public static double pseudoVoigt(double x, IntPtr matrix)
        {
            double[] p = ReadMatrix(matrix);
            return p == null ? 0 : p[0] * Shape((x - p[1]) / p[2], p[3]);
        }

        /// <summary>Frees a matrix that pseudoVoigtFit returned.</summary>
        public static void freeMatrix(IntPtr matrix)
        {
            if (matrix != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(matrix);
            }
        }

        /// <summary>
        /// A smooth background beneath the peaks of the first numPoints points, one point per
        /// input point with the same x, as a block of numPoints <see cref="CMPointRec"/> to be read
        /// with UnmarshalBackgroundPointsData; IntPtr.Zero when there are fewer than three points.
        /// </summary>
        public static IntPtr fittedBackground(CMPointRec[] points, int numPoints)
        {
            if (points == null || numPoints < 3 || numPoints > points.Length)
            {
                return IntPtr.Zero;
            }
            double[] x = points.Take(numPoints).Select(p => p.x).ToArray();
            double[] b = Background(x, points.Take(numPoints).Select(p => p.y).ToArray());
            double[] xy = Enumerable.Range(0, 2 * numPoints).Select(j => j % 2 == 0 ? x[j / 2] : b[j / 2]).ToArray();
            IntPtr block = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CMPointRec)) * numPoints);
            Marshal.Copy(xy, 0, block, xy.Length);
            return block;
        }

        /// <summary>Copies numPoints background points out of the block that fittedBackground returned, and frees the block.</summary>
        public static CMPointRec[] UnmarshalBackgroundPointsData(IntPtr background, int numPoints)
        {
            var result = new CMPointRec[Math.Max(0, numPoints)];
            if (background != IntPtr.Zero)
            {
                double[] x, y;
                ReadPoints(background, result.Length, out x, out y);
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = new CMPointRec { x = x[i], y = y[i] };
                }
                Marshal.FreeHGlobal(background);
            }
            return result;
        }

        /// <summary>Reads n contiguous CMPointRec (two doubles each) into x and y.</summary>
        private static void ReadPoints(IntPtr points, int n, out double[] x, out double[] y)
        {
            var xy = new double[2 * n];
            Marshal.Copy(points, xy, 0, xy.Length);
            x = Enumerable.Range(0, n).Select(i => xy[2 * i]).ToArray();
            y = Enumerable.Range(0, n).Select(i => xy[2 * i + 1]).ToArray();
        }

        /// <summary>The six parameters of a fitted matrix, or null for no matrix.</summary>
        private static double[] ReadMatrix(IntPtr matrix)
        {
            if (matrix == IntPtr.Zero)
            {
                return null;
            }
            var p = new double[ParameterCount];
            Marshal.Copy(matrix, p, 0, ParameterCount);
            return p;
        }

        /// <summary>The unit-height pseudo-Voigt at u = (x − x0)/FWHM with Lorentzian fraction eta.</summary>
        private static double Shape(double u, double eta)
        {
            return eta / (1 + 4 * u * u) + (1 - eta) * Math.Exp(-FourLn2 * u * u);
        }

        /// <summary>
        /// The background by peak clipping (SNIP): the lightly smoothed pattern is clipped, with
        /// windows growing to a fortieth of the points, to the chord between its values a window
        /// away on each side (fewer at the ends); it is then smoothed and raised by the median
        /// residual of the points that are not in peaks, since clipping follows the bottom of the
        /// noise. A straight background is kept as it is.
        /// </summary>
        private static double[] Background(double[] x, double[] y)
        {
            int n = x.Length, window = Math.Max(4, Math.Min(250, n / 40));
            double[] v = LocalLineSmooth(x, y, 2);
            for (int p = 1; p <= window; p++)
            {
                var w = (double[])v.Clone();
                for (int i = 1; i < n - 1; i++)
                {
                    int a = Math.Max(0, i - p), c = Math.Min(n - 1, i + p);
                    w[i] = Math.Min(v[i], v[a] + (v[c] - v[a]) * (x[i] - x[a]) / (x[c] - x[a]));
                }
                v = w;
            }
            v = LocalLineSmooth(x, v, window / 2);
            double limit = 3 * NoiseDeviation(y);
            var residuals = y.Select((yi, i) => yi - v[i]).Where(r => r <= limit).OrderBy(r => r).ToArray();
            double offset = residuals.Length > 0 ? residuals[residuals.Length / 2] : 0;
            return v.Select(vi => vi + offset).ToArray();
        }

        /// <summary>
        /// Smooths by fitting a straight line to the points within h on each side of each point
        /// (fewer at the ends), so that a straight line is kept exactly.
        /// </summary>
        private static double[] LocalLineSmooth(double[] x, double[] y, int h)
        {
            int n = x.Length;
            double[] sx = new double[n + 1], sy = new double[n + 1], sxx = new double[n + 1], sxy = new double[n + 1];
            for (int i = 0; i < n; i++)
            {
                double t = x[i] - x[0];
                sx[i + 1] = sx[i] + t;
                sy[i + 1] = sy[i] + y[i];
                sxx[i + 1] = sxx[i] + t * t;
                sxy[i + 1] = sxy[i] + t * y[i];
            }
            var result = new double[n];
            for (int i = 0; i < n; i++)
            {
                int a = Math.Max(0, i - h), c = Math.Min(n, i + h + 1), m = c - a;
                double mx = (sx[c] - sx[a]) / m, my = (sy[c] - sy[a]) / m;
                double varx = (sxx[c] - sxx[a]) / m - mx * mx, cov = (sxy[c] - sxy[a]) / m - mx * my;
                result[i] = my + (varx > 1e-12 * (1 + mx * mx) ? cov / varx : 0) * (x[i] - x[0] - mx);
            }
            return result;
        }

        /// <summary>The noise standard deviation of y, from the median absolute second difference.</summary>
        private static double NoiseDeviation(double[] y)
        {
            var d = Enumerable.Range(1, y.Length - 2).Select(i => Math.Abs(y[i] - 0.5 * (y[i - 1] + y[i + 1]))).OrderBy(v => v).ToArray();
            return 1.4826 * d[d.Length / 2] / Math.Sqrt(1.5);
        }

        /// <summary>
        /// How far the top i stands out: its height above the higher of the lowest points on each
        /// side before the pattern rises above it again (or ends).
        /// </summary>
        private static double Prominence(double[] s, int i)
        {
            double leftLow = s[i], rightLow = s[i];
            for (int j = i - 1; j >= 0 && s[j] <= s[i]; j--) leftLow = Math.Min(leftLow, s[j]);
            for (int j = i + 1; j < s.Length && s[j] <= s[i]; j++) rightLow = Math.Min(rightLow, s[j]);
            return s[i] - Math.Max(leftLow, rightLow);
        }

        /// <summary>The index of the lowest point of s from index a to index c.</summary>
        private static int LowestBetween(double[] s, int a, int c)
        {
            return Enumerable.Range(a, c - a + 1).Aggregate((low, j) => s[j] < s[low] ? j : low);
        }

        /// <summary>
        /// Fits p = (A, x0, fwhm, eta, a0, a1) of A·Shape + a0 + a1·(x − xc) to the points by
        /// Levenberg–Marquardt with analytic derivatives, eta kept within [0, 1], until the sum of
        /// squares falls by less than a relative 1e-10 or no damped step lowers it.
        /// </summary>
        private static void LevenbergMarquardt(double[] x, double[] y, double xc, double[] p)
        {
            Func<double[], double> chi2 = q => x.Select((xi, i) => y[i] - q[0] * Shape((xi - q[1]) / q[2], q[3]) - q[4] - q[5] * (xi - xc)).Sum(r => r * r);
            double current = chi2(p), lambda = 1e-3;
            for (int iteration = 0; iteration < 200; iteration++)
            {
                var jtj = new double[ParameterCount, ParameterCount];
                var jtr = new double[ParameterCount];
                for (int i = 0; i < x.Length; i++)
                {
                    double u = (x[i] - p[1]) / p[2], lor = 1 / (1 + 4 * u * u), gau = Math.Exp(-FourLn2 * u * u);
                    // d(shape)/du, then du/dx0 = −1/fwhm and du/dfwhm = −u/fwhm.
                    double dShape = -8 * u * p[3] * lor * lor - 2 * FourLn2 * u * (1 - p[3]) * gau;
                    var g = new[] { Shape(u, p[3]), -p[0] * dShape / p[2], -p[0] * dShape * u / p[2], p[0] * (lor - gau), 1, x[i] - xc };
                    double r = y[i] - p[0] * g[0] - p[4] - p[5] * (x[i] - xc);
                    for (int a = 0; a < ParameterCount; a++)
                    {
                        jtr[a] += g[a] * r;
                        for (int c = 0; c < ParameterCount; c++) jtj[a, c] += g[a] * g[c];
                    }
                }
                for (; ; lambda *= 10)
                {
                    if (lambda > 1e10)
                    {
                        return;   // no step lowers the sum: the fit is at its minimum
                    }
                    var m = (double[,])jtj.Clone();
                    for (int a = 0; a < ParameterCount; a++) m[a, a] += lambda * (jtj[a, a] + 1e-12);
                    double[] delta = Solve(m, jtr);
                    var trial = delta == null ? null : p.Select((v, a) => v + delta[a]).ToArray();
                    if (trial != null && trial[2] > 0)
                    {
                        trial[3] = Math.Max(0, Math.Min(1, trial[3]));
                        double next = chi2(trial);
                        if (next < current)
                        {
                            bool converged = current - next <= 1e-10 * current;
                            Array.Copy(trial, p, ParameterCount);
                            current = next;
                            lambda = Math.Max(1e-10, lambda * 0.3);
                            if (converged) return;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>Solves the symmetric system m·z = r by Cholesky decomposition; null when m is not positive definite.</summary>
        private static double[] Solve(double[,] m, double[] r)
        {
            int n = r.Length;
            var l = new double[n, n];
            var z = (double[])r.Clone();
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j <= i; j++)
                {
                    double sum = m[i, j];
                    for (int k = 0; k < j; k++) sum -= l[i, k] * l[j, k];
                    if (i == j && !(sum > 0)) return null;
                    l[i, j] = i == j ? Math.Sqrt(sum) : sum / l[j, j];
                }
                for (int k = 0; k < i; k++) z[i] -= l[i, k] * z[k];
                z[i] /= l[i, i];
            }
            for (int i = n - 1; i >= 0; i--)
            {
                for (int k = i + 1; k < n; k++) z[i] -= l[k, i] * z[k];
                z[i] /= l[i, i];
            }
            return z;
        }
    }
}
