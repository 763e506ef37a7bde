using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DordaLio.Model;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;

namespace DordaLio.ViewModel.Refinement
{
    /// <summary>
    /// The least-squares half of the wrapper: field addresses, the derivative tables, the peak
    /// profiles and the background, the intensity derivatives, the least-squares matrices and the
    /// statistics.
    /// <para>
    /// A derivative table is a HashTableRec whose buckets point to BucketRec records, each a key
    /// (a parameter name such as "GU", "B0" or "a") and the address of a function made with
    /// Marshal.GetFunctionPointerForDelegate; the delegates behind the addresses live as long as
    /// the process. A matrix is a CMDynamicMatrixRec: a block of nrows × ncols doubles, row after
    /// row, and m, a table of the addresses of the rows. In a RefinementMatrices every field is
    /// such a matrix, except paramErrors, which is a plain block of nParams doubles.
    /// </para>
    /// <para>
    /// Constant-wavelength profiles: a Gaussian of FWHM² = GU tan²θ + GV tanθ + GW (Caglioti), a
    /// Lorentzian of FWHM = LX / cosθ + LY tanθ, and their pseudo-Voigt mix by the
    /// Thompson–Cox–Hastings rule, in degrees 2θ, each times the asymmetry factor
    /// 1 − asym·sign(Δ)·Δ²/tanθ below the cutoff angle; θ is the Bragg angle, (x₀ − zero)/2.
    /// Their derivatives are analytical. Time of flight: profile 1 is the pair of back-to-back
    /// exponentials (α = alpha0 + alpha1/d, β = beta0 + beta1/d⁴) convolved with a Gaussian
    /// (σ² = sigma0 + sigma1 d² + sigma2 d⁴); profile 2 mixes it with a Lorentzian of FWHM
    /// gamma0 + gamma1 d + gamma2 d² as a pseudo-Voigt does. Their derivatives are central
    /// differences. A peak moves with the zero shift, the wavelength, dtt1, dtt2 and the cell;
    /// those derivatives go through the slope of the profile at its centre.
    /// </para>
    /// </summary>
    public static partial class RefinementWrapper
    {
        /// <summary>A profile function of the position, the reflexion and the profile.</summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate double ProfileFuncDelegate(double x, IntPtr reflexionPtr, IntPtr profilePtr);

        /// <summary>The derivative of the profile at a position with respect to one profile parameter.</summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate double ProfileDiffDelegate(double x, IntPtr crystalPtr, IntPtr reflexionPtr, IntPtr profilePtr);

        /// <summary>The derivative of the background at a position with respect to one coefficient, over [minX, maxX].</summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate double DiffBackgroundDelegate(double x, double minX, double maxX);

        /// <summary>The derivative of a reflexion's intensity with respect to one crystal or instrument parameter.</summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate double DiffReflexionIntensityDelegate(IntPtr crystalPtr, IntPtr reflexionPtr, IntPtr profilePtr);

        /// <summary>The 2θ below which the profile is asymmetric, in degrees, as the preferences set it.</summary>
        internal static double AsymmetryCutoff2Theta { get; private set; }

        /// <summary>The number of Chebyshev terms of the background, B0 to B12.</summary>
        private const int NumChebyshevTerms = 13;

        /// <summary>The smallest FWHM a profile is evaluated with, in x units.</summary>
        private const double MinimumWidth = 1e-6;

        /// <summary>The relative step of the central differences.</summary>
        private const double DifferenceStep = 1e-5;

        private static readonly double Ln2 = Math.Log(2);

        /// <summary>The names of the cell parameters, as VMRefinement names them, and their fields.</summary>
        private static readonly string[] cellNames = { "a", "b", "c", "alpha", "beta", "gamma" };

        /// <summary>Function addresses by an identifier, with the delegates kept alive behind them.</summary>
        private static readonly Dictionary<string, IntPtr> functionPointers = new Dictionary<string, IntPtr>();
        private static readonly List<Delegate> liveDelegates = new List<Delegate>();

        /// <summary>The entries of each derivative table, by its address, for the look-ups of the cycle.</summary>
        private static readonly Dictionary<IntPtr, Dictionary<string, IntPtr>> hashTables = new Dictionary<IntPtr, Dictionary<string, IntPtr>>();

        /// <summary>The ANSI text of the last profile check; empty when it passed.</summary>
        private static IntPtr errorBuffer = Marshal.StringToHGlobalAnsi(string.Empty);

        #region Field addresses

        /// <summary>
        /// The address of a field of a record in unmanaged memory, from its marshalled offset; a
        /// field that is itself a record (RefinementCrystal.errors) is addressed the same way.
        /// </summary>
        public static IntPtr GetPointer<T>(IntPtr basePtr, string fieldName)
        {
            return FieldAddress<T>(basePtr, fieldName);
        }

        /// <summary>The double at an address.</summary>
        public static double ToDouble(IntPtr pointer)
        {
            return BitConverter.Int64BitsToDouble(Marshal.ReadInt64(pointer));
        }

        /// <summary>Sets the 2θ below which the profile is asymmetric, in degrees.</summary>
        public static void SetAsymmetryCutoff2Theta(double twoTheta)
        {
            AsymmetryCutoff2Theta = twoTheta;
        }

        #endregion

        #region Derivative tables

        /// <summary>
        /// The derivatives of a reflexion's intensity (DiffReflexionIntensityDelegate) by the name
        /// of the parameter: the crystal's scale, the cell, the wavelengths, the intensity ratio and the detector angle
        /// of time of flight.
        /// </summary>
        public static IntPtr ReflexionDerivativesHashTable()
        {
            var entries = new Dictionary<string, IntPtr>
            {
                // The cycle multiplies by the scale, so scale × ∂I/∂scale gives the peak its own intensity.
                ["Scale"] = FunctionPointer("I/Scale", new DiffReflexionIntensityDelegate((c, r, p) =>
                {
                    double scale = ReadDoubleField<RefinementCrystal>(c, "scale");
                    return scale != 0 ? ReadDoubleField<RefinementReflexion>(r, "intensity") / scale : 0;
                })),
            };
            foreach (string name in cellNames)
            {
                string cell = name;
                entries[name] = FunctionPointer("I/" + name, new DiffReflexionIntensityDelegate((c, r, p) => IntensityCellDerivative(c, r, p, cell)));
            }
            foreach (KeyValuePair<string, string> entry in IntensityProfileFields())
            {
                string name = entry.Key, field = entry.Value;
                entries[name] = FunctionPointer("I/" + name, new DiffReflexionIntensityDelegate((c, r, p) => IntensityProfileDerivative(c, r, p, name, field)));
            }
            return MakeHashTable(entries);
        }

        /// <summary>
        /// The derivatives of the profile (ProfileDiffDelegate) by the name of the parameter: the
        /// shape terms of the profile type, and the terms that move the peak.
        /// </summary>
        public static IntPtr ProfileDerivativesHashTable(RefinementProfileType profileType)
        {
            var entries = new Dictionary<string, IntPtr>();
            foreach (string name in ShapeParameters(profileType))
            {
                string shape = name;
                entries[name] = FunctionPointer("P" + (int)profileType + "/" + name,
                    new ProfileDiffDelegate((x, c, r, p) => ShapeDerivative(x, r, p, profileType, shape)));
            }
            var positions = new List<string>(cellNames) { "Zero", "Wavelength", "Primary", "Secondary" };
            if (IsTimeOfFlightType(profileType))
            {
                positions.AddRange(new[] { "dtt1", "dtt2" });
            }
            foreach (string name in positions)
            {
                string position = name;
                entries[name] = FunctionPointer("P" + (int)profileType + "/" + name,
                    new ProfileDiffDelegate((x, c, r, p) => PositionDerivative(x, c, r, p, profileType, position)));
            }
            return MakeHashTable(entries);
        }

        /// <summary>The derivatives of the background (DiffBackgroundDelegate), B0 to B12: the Chebyshev polynomials.</summary>
        public static IntPtr BackgroundDerivativesHashTable()
        {
            var entries = new Dictionary<string, IntPtr>();
            for (int term = 0; term < NumChebyshevTerms; term++)
            {
                int n = term;
                entries["B" + n] = FunctionPointer("B" + n, new DiffBackgroundDelegate((x, min, max) => Chebyshev(n, ChebyshevArgument(x, min, max))));
            }
            return MakeHashTable(entries);
        }

        /// <summary>The function stored under a key, or IntPtr.Zero when the table has none.</summary>
        public static IntPtr pointerForKey(IntPtr hashTablePtr, string key)
        {
            lock (hashTables)
            {
                return key != null && hashTables.TryGetValue(hashTablePtr, out Dictionary<string, IntPtr> entries)
                    && entries.TryGetValue(key, out IntPtr function) ? function : IntPtr.Zero;
            }
        }

        /// <summary>Frees a table, its buckets and their keys; the functions stay.</summary>
        public static void freeHashTable(IntPtr hashTablePtr)
        {
            if (hashTablePtr == IntPtr.Zero)
            {
                return;
            }
            HashTableRec table = Marshal.PtrToStructure<HashTableRec>(hashTablePtr);
            for (int index = 0; index < table.numBuckets; index++)
            {
                FreeRecord<BucketRec>(Marshal.ReadIntPtr(ElementSlot(table.buckets, index)));
            }
            Marshal.FreeHGlobal(table.buckets);
            Marshal.FreeHGlobal(hashTablePtr);
            lock (hashTables)
            {
                hashTables.Remove(hashTablePtr);
            }
        }

        private static IntPtr MakeHashTable(Dictionary<string, IntPtr> entries)
        {
            var table = new HashTableRec { numBuckets = entries.Count, numBucketsUsed = entries.Count, buckets = AllocZeroed(Math.Max(entries.Count, 1) * IntPtr.Size) };
            int index = 0;
            foreach (KeyValuePair<string, IntPtr> entry in entries)
            {
                IntPtr bucket = AllocZeroed<BucketRec>();
                Marshal.StructureToPtr(new BucketRec { key = entry.Key, ptr = entry.Value }, bucket, false);
                Marshal.WriteIntPtr(ElementSlot(table.buckets, index++), bucket);
            }
            IntPtr tablePtr = AllocZeroed<HashTableRec>();
            Marshal.StructureToPtr(table, tablePtr, false);
            lock (hashTables)
            {
                hashTables[tablePtr] = new Dictionary<string, IntPtr>(entries);
            }
            return tablePtr;
        }

        /// <summary>The address of a function, made once per identifier; its delegate is kept alive.</summary>
        private static IntPtr FunctionPointer(string id, Delegate function)
        {
            lock (functionPointers)
            {
                if (!functionPointers.TryGetValue(id, out IntPtr pointer))
                {
                    liveDelegates.Add(function);
                    pointer = Marshal.GetFunctionPointerForDelegate(function);
                    functionPointers[id] = pointer;
                }
                return pointer;
            }
        }

        #endregion

        #region Profiles

        /// <summary>The profile function (ProfileFuncDelegate) of a profile type.</summary>
        public static IntPtr ProfileFuncForProfileType(RefinementProfileType profileType)
        {
            return FunctionPointer("P" + (int)profileType, new ProfileFuncDelegate((x, r, p) =>
                PeakValue(Marshal.PtrToStructure<RefinementProfile>(p), profileType, x, ReadReflexion(r))));
        }

        /// <summary>
        /// The points a reflexion reaches: iCenter is the observed point nearest its position, and
        /// iLeft and iRight lie widthFactor points either side of it, within the data.
        /// </summary>
        /// <returns>False when the reflexion lies more than widthFactor mean steps outside the data.</returns>
        public static bool FindReflexionRange(IntPtr reflexionPtr, double[] x, int numPoints, int widthFactor, ref ReflexionRangeRec range)
        {
            if (reflexionPtr == IntPtr.Zero || x == null || numPoints < 2)
            {
                return false;
            }
            double position = ReadDoubleField<RefinementReflexion>(reflexionPtr, "twoTheta");
            double step = (x[numPoints - 1] - x[0]) / (numPoints - 1);
            if (position < x[0] - widthFactor * step || position > x[numPoints - 1] + widthFactor * step)
            {
                return false;
            }
            int index = Array.BinarySearch(x, 0, numPoints, position);
            if (index < 0)
            {
                index = ~index;
                if (index >= numPoints || (index > 0 && position - x[index - 1] < x[index] - position))
                {
                    index--;
                }
            }
            range.iCenter = index;
            range.iLeft = Math.Max(0, index - widthFactor);
            range.iRight = Math.Min(numPoints - 1, index + widthFactor);
            range.length = range.iRight - range.iLeft + 1;
            return true;
        }

        /// <summary>
        /// Whether the profile can be evaluated over its range: a positive wavelength and widths
        /// at both ends for constant wavelength, positive dtt1, σ² and decay rates for time of
        /// flight. The reason for a refusal is left in the error buffer (<see cref="GetErrorBuffer"/>),
        /// which is emptied when the check passes; errorPtr is not used.
        /// </summary>
        public static bool ProfileParametersAreValid(IntPtr profilePtr, IntPtr errorPtr)
        {
            string error = profilePtr == IntPtr.Zero ? "There is no profile." : ProfileError(Marshal.PtrToStructure<RefinementProfile>(profilePtr));
            IntPtr text = Marshal.StringToHGlobalAnsi(error ?? string.Empty);
            IntPtr old;
            lock (functionPointers)
            {
                old = errorBuffer;
                errorBuffer = text;
            }
            Marshal.FreeHGlobal(old);
            return error == null;
        }

        /// <summary>The ANSI text of the last profile check; never IntPtr.Zero.</summary>
        public static IntPtr GetErrorBuffer()
        {
            return errorBuffer;
        }

        private static string ProfileError(RefinementProfile profile)
        {
            if (IsTimeOfFlight(profile))
            {
                if (!(profile.dtt1 > 0))
                {
                    return "dtt1 must be positive.";
                }
                foreach (double x in new[] { profile.minX, profile.maxX })
                {
                    double d = (x - profile.zero) / profile.dtt1;
                    if (d > 0 && !(TimeOfFlightTerms(profile, d).SigmaSquared > 0))
                    {
                        return string.Format("The Gaussian variance is not positive at d = {0:0.###} Å.", d);
                    }
                }
                return profile.alpha0 + profile.alpha1 > 0 && profile.beta0 + profile.beta1 > 0 ? null : "The decay parameters alpha and beta must be positive.";
            }
            if (!(profile.lambdaAngstroms > 0))
            {
                return "The wavelength must be positive.";
            }
            if (profile.asym < 0)
            {
                return "The asymmetry must not be negative.";
            }
            // U tan²θ + V tanθ + W is checked at both ends and at its least, where that falls
            // inside the range.
            double least = profile.GU > 0 ? profile.zero + (2 * Math.Atan(-profile.GV / (2 * profile.GU)) / DegToRad) : double.NaN;
            foreach (double x in new[] { profile.minX, profile.maxX, least })
            {
                if (!(x >= profile.minX && x <= profile.maxX))
                {
                    continue;
                }
                double theta = Math.Min(Math.Max((x - profile.zero) / 2, 0.01), 89.99) * DegToRad;
                double tan = Math.Tan(theta);
                if (profile.profileType != RefinementProfileType.kRefinementConstantWavelengthLorentzianProfile
                    && !(profile.GU * tan * tan + profile.GV * tan + profile.GW > 0))
                {
                    return string.Format("The Gaussian width is not positive at 2θ = {0:0.##}°.", x);
                }
                if (profile.profileType != RefinementProfileType.kRefinementConstantWavelengthGaussianProfile
                    && !(profile.LX / Math.Cos(theta) + profile.LY * tan > 0))
                {
                    return string.Format("The Lorentzian width is not positive at 2θ = {0:0.##}°.", x);
                }
            }
            return null;
        }

        /// <summary>The profile's 13 Chebyshev coefficients, B0 to B12, into a buffer.</summary>
        public static void copyChebyschevPolynomialParametersToBuffer(IntPtr profilePtr, double[] buffer)
        {
            for (int term = 0; term < NumChebyshevTerms && term < buffer.Length; term++)
            {
                buffer[term] = ReadDoubleField<RefinementProfile>(profilePtr, "B" + term);
            }
        }

        /// <summary>The background at x: Σ Bₙ Tₙ(t), t = 2(x − minX)/(maxX − minX) − 1.</summary>
        public static double BackgroundIntensity(double[] coefficients, double x, double minX, double maxX)
        {
            double t = ChebyshevArgument(x, minX, maxX), sum = 0;
            for (int term = 0; term < coefficients.Length; term++)
            {
                sum += coefficients[term] * Chebyshev(term, t);
            }
            return sum;
        }

        private static double ChebyshevArgument(double x, double minX, double maxX)
        {
            return maxX > minX ? Clamp(2 * (x - minX) / (maxX - minX) - 1, -1, 1) : 0;
        }

        /// <summary>Tₙ(t) by the recurrence Tₙ = 2t Tₙ₋₁ − Tₙ₋₂.</summary>
        private static double Chebyshev(int n, double t)
        {
            double previous = 1, current = t;
            if (n == 0)
            {
                return 1;
            }
            for (int k = 1; k < n; k++)
            {
                double next = 2 * t * current - previous;
                previous = current;
                current = next;
            }
            return current;
        }

        /// <summary>What the profile needs of a reflexion: its position and d-spacing.</summary>
        private struct PeakCentre
        {
            public double X0;
            public double D;
        }

        private static PeakCentre ReadReflexion(IntPtr reflexionPtr)
        {
            return new PeakCentre
            {
                X0 = ReadDoubleField<RefinementReflexion>(reflexionPtr, "twoTheta"),
                D = ReadDoubleField<RefinementReflexion>(reflexionPtr, "dSpacing"),
            };
        }

        /// <summary>A constant-wavelength peak and its derivatives by its centre and its shape terms.</summary>
        private struct PeakTerms
        {
            public double Value, DX0, DGU, DGV, DGW, DLX, DLY, DAsym;
        }

        private static bool IsTimeOfFlightType(RefinementProfileType type)
        {
            return type == RefinementProfileType.kRefinementTimeOfFlightProfile1 || type == RefinementProfileType.kRefinementTimeOfFlightProfile2;
        }

        private static double PeakValue(RefinementProfile profile, RefinementProfileType type, double x, PeakCentre centre)
        {
            return IsTimeOfFlightType(type) ? TimeOfFlightPeak(profile, type, x, centre.X0, centre.D) : ConstantWavelengthPeak(profile, type, x, centre.X0).Value;
        }

        /// <summary>The slope of a peak with respect to its centre, ∂P/∂x₀.</summary>
        private static double PeakSlope(RefinementProfile profile, RefinementProfileType type, double x, PeakCentre centre)
        {
            if (!IsTimeOfFlightType(type))
            {
                return ConstantWavelengthPeak(profile, type, x, centre.X0).DX0;
            }
            double h = DifferenceStep * Math.Max(Math.Abs(centre.X0), 1);
            return (TimeOfFlightPeak(profile, type, x, centre.X0 + h, centre.D) - TimeOfFlightPeak(profile, type, x, centre.X0 - h, centre.D)) / (2 * h);
        }

        private static PeakTerms ConstantWavelengthPeak(RefinementProfile p, RefinementProfileType type, double x, double x0)
        {
            var terms = new PeakTerms();
            double theta = Clamp((x0 - p.zero) / 2, 0.01, 89.99) * DegToRad;
            double tan = Math.Tan(theta), cos = Math.Cos(theta), dx = x - x0;
            bool gaussian = type != RefinementProfileType.kRefinementConstantWavelengthLorentzianProfile;
            bool lorentzian = type != RefinementProfileType.kRefinementConstantWavelengthGaussianProfile;
            double hg = gaussian ? Math.Sqrt(Math.Max(p.GU * tan * tan + p.GV * tan + p.GW, MinimumWidth * MinimumWidth)) : 0;
            double hl = lorentzian ? Math.Max(p.LX / cos + p.LY * tan, MinimumWidth) : 0;
            double h, eta, hByHg = 0, hByHl = 0, etaByHg = 0, etaByHl = 0;
            if (!lorentzian)
            {
                h = hg;
                eta = 0;
                hByHg = 1;
            }
            else if (!gaussian)
            {
                h = hl;
                eta = 1;
                hByHl = 1;
            }
            else
            {
                // Thompson, Cox and Hastings (1987): the FWHM and the Lorentzian share of the mix.
                double g2 = hg * hg, l2 = hl * hl;
                h = Math.Pow(g2 * g2 * hg + 2.69269 * g2 * g2 * hl + 2.42843 * g2 * hg * l2 + 4.47163 * g2 * l2 * hl + 0.07842 * hg * l2 * l2 + l2 * l2 * hl, 0.2);
                double h4 = 5 * Math.Pow(h, 4);
                hByHg = (5 * g2 * g2 + 4 * 2.69269 * g2 * hg * hl + 3 * 2.42843 * g2 * l2 + 2 * 4.47163 * hg * l2 * hl + 0.07842 * l2 * l2) / h4;
                hByHl = (2.69269 * g2 * g2 + 2 * 2.42843 * g2 * hg * hl + 3 * 4.47163 * g2 * l2 + 4 * 0.07842 * hg * l2 * hl + 5 * l2 * l2) / h4;
                double q = hl / h;
                eta = 1.36603 * q - 0.47719 * q * q + 0.11116 * q * q * q;
                double etaByQ = 1.36603 - 2 * 0.47719 * q + 3 * 0.11116 * q * q;
                etaByHg = etaByQ * (-hl / (h * h)) * hByHg;
                etaByHl = etaByQ * (1 / h - hl / (h * h) * hByHl);
            }
            double u = 4 * dx * dx / (h * h);
            double g = CDCrystalPattern.GaussianPeak(dx, h), l = CDCrystalPattern.LorentzianPeak(dx, h);
            double s = eta * l + (1 - eta) * g;
            double sByX0 = eta * l * (8 * dx / (h * h)) / (1 + u) + (1 - eta) * g * 8 * Ln2 * dx / (h * h);
            double sByH = eta * l * (-1 / h + 8 * dx * dx / (h * h * h) / (1 + u)) + (1 - eta) * g * (-1 / h + 8 * Ln2 * dx * dx / (h * h * h));
            double sByHg = sByH * hByHg + (l - g) * etaByHg, sByHl = sByH * hByHl + (l - g) * etaByHl;

            // Rietveld's asymmetry: the low-angle side of the peak rises, the high-angle side falls.
            double a = 1, aByX0 = 0, aByAsym = 0;
            if (x0 - p.zero < AsymmetryCutoff2Theta)
            {
                double sign = Math.Sign(dx);
                aByAsym = -sign * dx * dx / tan;
                a = 1 + p.asym * aByAsym;
                aByX0 = p.asym * sign * 2 * dx / tan;
                if (a < 0)
                {
                    a = aByX0 = aByAsym = 0;
                }
            }
            terms.Value = s * a;
            terms.DX0 = sByX0 * a + s * aByX0;
            terms.DAsym = s * aByAsym;
            if (gaussian)
            {
                double byGaussianSquare = sByHg * a / (2 * hg);
                terms.DGU = byGaussianSquare * tan * tan;
                terms.DGV = byGaussianSquare * tan;
                terms.DGW = byGaussianSquare;
            }
            if (lorentzian)
            {
                terms.DLX = sByHl * a / cos;
                terms.DLY = sByHl * a * tan;
            }
            return terms;
        }

        /// <summary>The rise and decay rates and the Gaussian variance of a time-of-flight peak at d.</summary>
        private struct TimeOfFlightShape
        {
            public double Alpha, Beta, SigmaSquared, Gamma;
        }

        private static TimeOfFlightShape TimeOfFlightTerms(RefinementProfile p, double d)
        {
            return new TimeOfFlightShape
            {
                Alpha = p.alpha0 + p.alpha1 / d,
                Beta = p.beta0 + p.beta1 / (d * d * d * d),
                SigmaSquared = p.sigma0 + p.sigma1 * d * d + p.sigma2 * d * d * d * d,
                Gamma = p.gamma0 + p.gamma1 * d + p.gamma2 * d * d,
            };
        }

        private static double TimeOfFlightPeak(RefinementProfile p, RefinementProfileType type, double x, double x0, double d)
        {
            if (!(d > 0))
            {
                return 0;
            }
            TimeOfFlightShape shape = TimeOfFlightTerms(p, d);
            double s2 = Math.Max(shape.SigmaSquared, MinimumWidth * MinimumWidth), alpha = shape.Alpha, beta = shape.Beta, dx = x - x0;
            double exponentials = 0;
            if (alpha > 0 && beta > 0)
            {
                double root = Math.Sqrt(2 * s2);
                exponentials = alpha * beta / (2 * (alpha + beta))
                    * (ExpErfc(alpha / 2 * (alpha * s2 + 2 * dx), (alpha * s2 + dx) / root, dx, s2)
                        + ExpErfc(beta / 2 * (beta * s2 - 2 * dx), (beta * s2 - dx) / root, dx, s2));
            }
            if (type != RefinementProfileType.kRefinementTimeOfFlightProfile2)
            {
                return exponentials;
            }
            double hg = 2 * Math.Sqrt(2 * Ln2 * s2), hl = Math.Max(shape.Gamma, 0);
            double g2 = hg * hg, l2 = hl * hl;
            double h = Math.Pow(g2 * g2 * hg + 2.69269 * g2 * g2 * hl + 2.42843 * g2 * hg * l2 + 4.47163 * g2 * l2 * hl + 0.07842 * hg * l2 * l2 + l2 * l2 * hl, 0.2);
            double q = hl / h, eta = 1.36603 * q - 0.47719 * q * q + 0.11116 * q * q * q;
            return (1 - eta) * exponentials + eta * CDCrystalPattern.LorentzianPeak(dx, h);
        }

        /// <summary>exp(a)·erfc(b), through exp(−Δ²/2σ²)·erfcx(b) where erfc(b) underflows (a − b² = −Δ²/2σ²).</summary>
        private static double ExpErfc(double a, double b, double dx, double s2)
        {
            if (b < 6)
            {
                return Math.Exp(a) * SpecialFunctions.Erfc(b);
            }
            double b2 = b * b;
            return Math.Exp(-dx * dx / (2 * s2)) / (b * Math.Sqrt(Math.PI)) * (1 - 1 / (2 * b2) + 3 / (4 * b2 * b2) - 15 / (8 * b2 * b2 * b2));
        }

        /// <summary>The shape terms of a profile type, by the names VMRefinement gives them.</summary>
        private static string[] ShapeParameters(RefinementProfileType type)
        {
            switch (type)
            {
                case RefinementProfileType.kRefinementConstantWavelengthGaussianProfile:
                    return new[] { "GU", "GV", "GW", "Asymmetry" };
                case RefinementProfileType.kRefinementConstantWavelengthLorentzianProfile:
                    return new[] { "LX", "LY", "Asymmetry" };
                case RefinementProfileType.kRefinementConstantWavelengthPseudoVoigtProfile:
                    return new[] { "GU", "GV", "GW", "LX", "LY", "Asymmetry" };
                case RefinementProfileType.kRefinementTimeOfFlightProfile1:
                    return new[] { "sigma0", "sigma1", "sigma2", "alpha0", "alpha1", "beta0", "beta1" };
                default:
                    return new[] { "sigma0", "sigma1", "sigma2", "gamma0", "gamma1", "gamma2", "alpha0", "alpha1", "beta0", "beta1" };
            }
        }

        private static double ShapeDerivative(double x, IntPtr reflexionPtr, IntPtr profilePtr, RefinementProfileType type, string name)
        {
            RefinementProfile profile = Marshal.PtrToStructure<RefinementProfile>(profilePtr);
            PeakCentre centre = ReadReflexion(reflexionPtr);
            if (IsTimeOfFlightType(type))
            {
                double value = ProfileField(profile, name);
                double h = DifferenceStep * Math.Max(Math.Abs(value), 1e-3);
                double up = TimeOfFlightPeak(WithProfileField(profile, name, value + h), type, x, centre.X0, centre.D);
                double down = TimeOfFlightPeak(WithProfileField(profile, name, value - h), type, x, centre.X0, centre.D);
                return (up - down) / (2 * h);
            }
            PeakTerms terms = ConstantWavelengthPeak(profile, type, x, centre.X0);
            switch (name)
            {
                case "GU": return terms.DGU;
                case "GV": return terms.DGV;
                case "GW": return terms.DGW;
                case "LX": return terms.DLX;
                case "LY": return terms.DLY;
                default: return terms.DAsym;
            }
        }

        /// <summary>∂P/∂x₀ times the move of the peak: dx₀/dzero = 1, dx₀/dλ, dx₀/ddtt1 = d, dx₀/ddtt2 = d², dx₀/dd · ∂d/∂cell.</summary>
        private static double PositionDerivative(double x, IntPtr crystalPtr, IntPtr reflexionPtr, IntPtr profilePtr, RefinementProfileType type, string name)
        {
            RefinementProfile profile = Marshal.PtrToStructure<RefinementProfile>(profilePtr);
            RefinementReflexion reflexion = Marshal.PtrToStructure<RefinementReflexion>(reflexionPtr);
            var centre = new PeakCentre { X0 = reflexion.twoTheta, D = reflexion.dSpacing };
            double move;
            switch (name)
            {
                case "Zero":
                    move = 1;
                    break;
                case "dtt1":
                    move = reflexion.dSpacing;
                    break;
                case "dtt2":
                    move = reflexion.dSpacing * reflexion.dSpacing;
                    break;
                case "Wavelength":
                case "Primary":
                case "Secondary":
                    bool secondary = isSecondaryWavelengthReflexion(reflexion);
                    if (IsTimeOfFlight(profile) || secondary != (name == "Secondary"))
                    {
                        return 0;
                    }
                    double lambda = secondary ? profile.lambda2Angstroms : profile.lambdaAngstroms;
                    move = 2 * Math.Tan((reflexion.twoTheta - profile.zero) / 2 * DegToRad) / lambda / DegToRad;
                    break;
                default:
                    move = PositionByD(profile, reflexion) * DSpacingByCell(crystalPtr, reflexion, name);
                    break;
            }
            return move == 0 ? 0 : PeakSlope(profile, type, x, centre) * move;
        }

        /// <summary>dx₀/dd: −2 tanθ/d radians for 2θ, dtt1 + 2 dtt2 d for time of flight.</summary>
        private static double PositionByD(RefinementProfile profile, RefinementReflexion reflexion)
        {
            if (IsTimeOfFlight(profile))
            {
                return profile.dtt1 + 2 * profile.dtt2 * reflexion.dSpacing;
            }
            return -2 * Math.Tan((reflexion.twoTheta - profile.zero) / 2 * DegToRad) / reflexion.dSpacing / DegToRad;
        }

        /// <summary>∂d/∂(cell parameter), by a central difference of 1/d² = hᵀG⁻¹h.</summary>
        private static double DSpacingByCell(IntPtr crystalPtr, RefinementReflexion reflexion, string name)
        {
            int index = Array.IndexOf(cellNames, name);
            if (crystalPtr == IntPtr.Zero || index < 0)
            {
                return 0;
            }
            double[] cell = ReadCell(crystalPtr);
            double h = DifferenceStep * Math.Abs(cell[index]);
            cell[index] += h;
            double up = DSpacing(cell, reflexion.h, reflexion.k, reflexion.l);
            cell[index] -= 2 * h;
            double down = DSpacing(cell, reflexion.h, reflexion.k, reflexion.l);
            return (up - down) / (2 * h);
        }

        private static double DSpacing(double[] cell, int h, int k, int l)
        {
            Matrix<double> g = Matrix<double>.Build.DenseOfArray(CMCrystal.MetricTensor(cell[0], cell[1], cell[2], cell[3], cell[4], cell[5]).Matrix).Inverse();
            Vector<double> v = Vector<double>.Build.DenseOfArray(new double[] { h, k, l });
            return 1 / Math.Sqrt(v * g * v);
        }

        /// <summary>A field of a profile copy by the name its parameter has.</summary>
        private static double ProfileField(RefinementProfile profile, string field)
        {
            return (double)typeof(RefinementProfile).GetField(field).GetValue(profile);
        }

        private static RefinementProfile WithProfileField(RefinementProfile profile, string field, double value)
        {
            object boxed = profile;
            typeof(RefinementProfile).GetField(field).SetValue(boxed, value);
            return (RefinementProfile)boxed;
        }

        #endregion

        #region Intensity derivatives

        /// <summary>The profile fields that change an intensity, by the names of their parameters.</summary>
        private static Dictionary<string, string> IntensityProfileFields()
        {
            return new Dictionary<string, string>
            {
                { "Wavelength", "lambdaAngstroms" }, { "Primary", "lambdaAngstroms" }, { "Secondary", "lambda2Angstroms" },
                { "Ratio", "radiationIntensityRatio" }, { "2θ", "twoThetaTOF" },
            };
        }

        /// <summary>The intensity of a reflexion (without the crystal's scale) as calculateIntensityForReflexion works it out, at a d-spacing.</summary>
        private static double ReflexionIntensity(RefinementCrystal crystal, SymmetryOperation[] operations, RefinementProfile profile, RefinementReflexion reflexion, double d)
        {
            bool secondary = isSecondaryWavelengthReflexion(reflexion);
            StructureFactor(crystal, operations, reflexion.h, reflexion.k, reflexion.l, d, UsesXRays(profile), out double fReal, out double fImag);
            double intensity = reflexion.multiplicity * (fReal * fReal + fImag * fImag)
                * LorentzPolarisation(profile, d, secondary ? profile.lambda2Angstroms : profile.lambdaAngstroms)
                * PreferredOrientationFactor(crystal, operations, reflexion.h, reflexion.k, reflexion.l);
            return secondary ? intensity * profile.radiationIntensityRatio : intensity;
        }

        private static double IntensityCellDerivative(IntPtr crystalPtr, IntPtr reflexionPtr, IntPtr profilePtr, string name)
        {
            RefinementReflexion reflexion = Marshal.PtrToStructure<RefinementReflexion>(reflexionPtr);
            double byD = DSpacingByCell(crystalPtr, reflexion, name);
            if (byD == 0)
            {
                return 0;
            }
            RefinementCrystal crystal = Marshal.PtrToStructure<RefinementCrystal>(crystalPtr);
            RefinementProfile profile = Marshal.PtrToStructure<RefinementProfile>(profilePtr);
            SymmetryOperation[] operations = ReadOperations(crystalPtr);
            double h = DifferenceStep * reflexion.dSpacing;
            return byD * (ReflexionIntensity(crystal, operations, profile, reflexion, reflexion.dSpacing + h)
                - ReflexionIntensity(crystal, operations, profile, reflexion, reflexion.dSpacing - h)) / (2 * h);
        }

        private static double IntensityProfileDerivative(IntPtr crystalPtr, IntPtr reflexionPtr, IntPtr profilePtr, string name, string field)
        {
            RefinementReflexion reflexion = Marshal.PtrToStructure<RefinementReflexion>(reflexionPtr);
            RefinementProfile profile = Marshal.PtrToStructure<RefinementProfile>(profilePtr);
            bool secondary = isSecondaryWavelengthReflexion(reflexion);
            if ((name == "Secondary" || name == "Ratio") != secondary)
            {
                return 0;
            }
            RefinementCrystal crystal = Marshal.PtrToStructure<RefinementCrystal>(crystalPtr);
            SymmetryOperation[] operations = ReadOperations(crystalPtr);
            double value = ProfileField(profile, field), h = DifferenceStep * Math.Max(Math.Abs(value), 1e-3);
            return (ReflexionIntensity(crystal, operations, WithProfileField(profile, field, value + h), reflexion, reflexion.dSpacing)
                - ReflexionIntensity(crystal, operations, WithProfileField(profile, field, value - h), reflexion, reflexion.dSpacing)) / (2 * h);
        }

        /// <summary>∂I/∂(site coordinate), axis 0, 1 or 2, the atoms of the site moving with it.</summary>
        public static double DiffReflexionIntensityWrtSiteAxis(IntPtr crystalPtr, IntPtr reflexionPtr, IntPtr profilePtr, IntPtr sitePtr, int axis)
        {
            return SiteDerivative(crystalPtr, reflexionPtr, profilePtr, sitePtr, (atom, hr, f, fOccupant, q) => new[] { 0, 2 * Math.PI * hr[axis] * f });
        }

        /// <summary>∂I/∂Uiso of a site: each atom's term times −8π²s².</summary>
        public static double DiffReflexionIntensityWrtSiteIsotropicTempFactor(IntPtr crystalPtr, IntPtr reflexionPtr, IntPtr profilePtr, IntPtr sitePtr, double uIso)
        {
            return SiteDerivative(crystalPtr, reflexionPtr, profilePtr, sitePtr, (atom, hr, f, fOccupant, q) => new[] { -8 * Math.PI * Math.PI * q[6] * f, 0 });
        }

        /// <summary>∂I/∂Uij of a site, uijIndex 1 to 6 for U11, U22, U33, U23, U13, U12: each atom's term times −2π² ∂q/∂Uij.</summary>
        public static double DiffReflexionIntensityWrtSiteAnisotropicTempFactor(IntPtr crystalPtr, IntPtr reflexionPtr, IntPtr profilePtr, IntPtr sitePtr, int uijIndex)
        {
            if (uijIndex < 1 || uijIndex > 6)
            {
                return 0;
            }
            return SiteDerivative(crystalPtr, reflexionPtr, profilePtr, sitePtr, (atom, hr, f, fOccupant, q) => new[] { -2 * Math.PI * Math.PI * q[uijIndex - 1] * f, 0 });
        }

        /// <summary>∂I/∂(occupancy) of one occupant of a site: each atom's term with the occupant's scattering factor alone.</summary>
        public static double DiffReflexionIntensityWrtSiteOccupancy(IntPtr crystalPtr, IntPtr reflexionPtr, IntPtr profilePtr, IntPtr sitePtr, IntPtr occupantPtr)
        {
            return SiteDerivative(crystalPtr, reflexionPtr, profilePtr, sitePtr, (atom, hr, f, fOccupant, q) => new[] { fOccupant(occupantPtr), 0 });
        }

        /// <summary>
        /// The change of an atom's term f·T·exp(iφ) with a parameter, given as a complex factor
        /// (real, imaginary) that multiplies T·exp(iφ): the arguments are the atom, h' = Rᵀh, the
        /// site's scattering factor, the scattering factor of one occupant, and the parts of
        /// h'ᵀ(a*Ua*)h' by U11, U22, U33, U23, U13, U12 followed by s².
        /// </summary>
        private delegate double[] AtomTermChange(RefinementAtom atom, double[] hr, double f, Func<IntPtr, double> fOccupant, double[] q);

        /// <summary>
        /// ∂I/∂p = m·Lp·PO·2(F′·∂F′/∂p + F″·∂F″/∂p) (times the ratio for the second wavelength),
        /// with F from the reflexion and ∂F/∂p summed over the atoms of one site.
        /// </summary>
        private static double SiteDerivative(IntPtr crystalPtr, IntPtr reflexionPtr, IntPtr profilePtr, IntPtr sitePtr, AtomTermChange change)
        {
            if (crystalPtr == IntPtr.Zero || reflexionPtr == IntPtr.Zero || sitePtr == IntPtr.Zero)
            {
                return 0;
            }
            RefinementSite site = Marshal.PtrToStructure<RefinementSite>(sitePtr);
            if (!site.include)
            {
                return 0;
            }
            RefinementCrystal crystal = Marshal.PtrToStructure<RefinementCrystal>(crystalPtr);
            RefinementProfile profile = Marshal.PtrToStructure<RefinementProfile>(profilePtr);
            RefinementReflexion reflexion = Marshal.PtrToStructure<RefinementReflexion>(reflexionPtr);
            SymmetryOperation[] operations = ReadOperations(crystalPtr);
            double s = 1 / (2 * reflexion.dSpacing);
            bool xRays = UsesXRays(profile);
            Func<IntPtr, double> fOccupant = occupantPtr =>
            {
                IntPtr asf = occupantPtr == IntPtr.Zero ? IntPtr.Zero : ReadIntPtrField<RefinementSiteOccupant>(occupantPtr, "asf");
                return asf == IntPtr.Zero ? 0 : ScatteringFactor(Marshal.PtrToStructure<RefinementAtomicScatteringFactor>(asf), s, xRays);
            };
            double f = 0;
            foreach (IntPtr occupantPtr in Elements(site.occupants))
            {
                f += ReadDoubleField<RefinementSiteOccupant>(occupantPtr, "occupancy") * fOccupant(occupantPtr);
            }
            RefinementThermalEllipsoidUij? ellipsoid = site.thermalEllipsoid == IntPtr.Zero
                ? (RefinementThermalEllipsoidUij?)null
                : Marshal.PtrToStructure<RefinementThermalEllipsoidUij>(site.thermalEllipsoid);
            double dReal = 0, dImag = 0;
            foreach (RefinementAtom atom in AtomsOfSite(crystal, operations, site))
            {
                int index = (int)atom.symmetryOperator;
                CMIntMatrixRec r = index >= 0 && index < operations.Length ? operations[index].Rotation : new CMIntMatrixRec { m11 = 1, m22 = 1, m33 = 1 };
                int h = reflexion.h, k = reflexion.k, l = reflexion.l;
                double[] hr = { r.m11 * h + r.m21 * k + r.m31 * l, r.m12 * h + r.m22 * k + r.m32 * l, r.m13 * h + r.m23 * k + r.m33 * l };
                double ha = hr[0] * crystal.aStar, kb = hr[1] * crystal.bStar, lc = hr[2] * crystal.cStar;
                double[] q = { ha * ha, kb * kb, lc * lc, kb * lc, ha * lc, ha * kb, s * s };
                double t = 1;
                if (ellipsoid.HasValue)
                {
                    CMMatrixRec u = ellipsoid.Value.uAni;
                    t = crystal.useEllipsoids
                        ? Math.Exp(-2 * Math.PI * Math.PI * (u.m11 * q[0] + u.m22 * q[1] + u.m33 * q[2] + (u.m12 + u.m21) * q[5] + (u.m13 + u.m31) * q[4] + (u.m23 + u.m32) * q[3]))
                        : Math.Exp(-8 * Math.PI * Math.PI * ellipsoid.Value.uIso * s * s);
                }
                double phase = 2 * Math.PI * (h * atom.x + k * atom.y + l * atom.z);
                double[] c = change(atom, hr, f, fOccupant, q);
                double cos = Math.Cos(phase) * t, sin = Math.Sin(phase) * t;
                dReal += c[0] * cos - c[1] * sin;
                dImag += c[0] * sin + c[1] * cos;
            }
            double byF = 2 * (reflexion.fReal * dReal + reflexion.fImag * dImag) * reflexion.multiplicity * reflexion.lorentzPol
                * PreferredOrientationFactor(crystal, operations, h: reflexion.h, k: reflexion.k, l: reflexion.l);
            return isSecondaryWavelengthReflexion(reflexion) ? byF * profile.radiationIntensityRatio : byF;
        }

        #endregion

        #region Crystallography

        /// <summary>
        /// Moves the atoms of every site to where the operator that made each one takes the site
        /// now: x' = R(x − s) + t + s. Atoms made by no known operator stay.
        /// </summary>
        public static void generateUnitCell(IntPtr crystalPtr)
        {
            if (crystalPtr == IntPtr.Zero)
            {
                return;
            }
            SymmetryOperation[] operations = ReadOperations(crystalPtr);
            CMVectorRec originShift = Marshal.PtrToStructure<CMVectorRec>(FieldAddress<RefinementCrystal>(crystalPtr, "originShift"));
            foreach (IntPtr sitePtr in Elements(ReadIntPtrField<RefinementCrystal>(crystalPtr, "sites")))
            {
                var position = new CMVectorRec(ReadDoubleField<RefinementSite>(sitePtr, "x"), ReadDoubleField<RefinementSite>(sitePtr, "y"), ReadDoubleField<RefinementSite>(sitePtr, "z"));
                foreach (IntPtr atomPtr in Elements(ReadIntPtrField<RefinementSite>(sitePtr, "atoms")))
                {
                    int index = (int)ReadIntPtrField<RefinementAtom>(atomPtr, "symmetryOperator");
                    if (index >= 0 && index < operations.Length)
                    {
                        CMVectorRec p = Apply(operations[index], position, originShift);
                        WriteDoubleField<RefinementAtom>(atomPtr, "x", p.x);
                        WriteDoubleField<RefinementAtom>(atomPtr, "y", p.y);
                        WriteDoubleField<RefinementAtom>(atomPtr, "z", p.z);
                    }
                }
            }
        }

        /// <summary>
        /// The constraints that the symmetry of a site puts on its Uij, in the order U11, U22,
        /// U33, U23, U13, U12, as the codes of CDRefinementDisplacementParameter: −1 free, 0 zero,
        /// 1 equal to the first diagonal so marked, 2 half of it, 3 equal to the first
        /// off-diagonal so marked, 6 half of it. A tensor with distinct components averaged over
        /// the operators that keep the site (U → RURᵀ) shows which components the symmetry ties.
        /// </summary>
        /// <returns>False when there is no crystal or site, or the array has fewer than six places.</returns>
        public static bool TemperatureConstraintsForASite(IntPtr crystalPtr, IntPtr sitePtr, int[] constraints)
        {
            if (crystalPtr == IntPtr.Zero || sitePtr == IntPtr.Zero || constraints == null || constraints.Length < 6)
            {
                return false;
            }
            var position = new CMVectorRec(ReadDoubleField<RefinementSite>(sitePtr, "x"), ReadDoubleField<RefinementSite>(sitePtr, "y"), ReadDoubleField<RefinementSite>(sitePtr, "z"));
            CMVectorRec originShift = Marshal.PtrToStructure<CMVectorRec>(FieldAddress<RefinementCrystal>(crystalPtr, "originShift"));
            Matrix<double> generic = Matrix<double>.Build.DenseOfArray(new[,] { { 1.0, 0.53, 0.41 }, { 0.53, 1.37, 0.29 }, { 0.41, 0.29, 1.91 } });
            Matrix<double> sum = Matrix<double>.Build.Dense(3, 3);
            int count = 0;
            foreach (SymmetryOperation operation in ReadOperations(crystalPtr))
            {
                if (IsSamePosition(Apply(operation, position, originShift), position))
                {
                    CMIntMatrixRec r = operation.Rotation;
                    Matrix<double> rotation = Matrix<double>.Build.DenseOfArray(new double[,] { { r.m11, r.m12, r.m13 }, { r.m21, r.m22, r.m23 }, { r.m31, r.m32, r.m33 } });
                    sum += rotation * generic * rotation.Transpose();
                    count++;
                }
            }
            Matrix<double> u = count > 0 ? sum / count : generic;
            const double tolerance = 1e-6;
            double[] diagonal = { u[0, 0], u[1, 1], u[2, 2] };
            for (int i = 0; i < 3; i++)
            {
                bool shared = false;
                for (int j = 0; j < 3; j++)
                {
                    shared |= j != i && Math.Abs(diagonal[i] - diagonal[j]) < tolerance;
                }
                constraints[i] = shared ? 1 : -1;
            }
            double reference = 0;
            for (int i = 0; i < 3; i++)
            {
                if (constraints[i] == 1)
                {
                    reference = diagonal[i];
                    break;
                }
            }
            double[] offDiagonal = { u[1, 2], u[0, 2], u[0, 1] };
            for (int i = 0; i < 3; i++)
            {
                double value = offDiagonal[i], other = offDiagonal[1 - Math.Min(i, 1)];
                if (Math.Abs(value) < tolerance)
                {
                    constraints[3 + i] = 0;
                }
                else if (i == 2 && reference != 0 && Math.Abs(value - reference / 2) < tolerance)
                {
                    constraints[3 + i] = 2;
                }
                else if (i < 2 && Math.Abs(value - other) < tolerance)
                {
                    constraints[3 + i] = 3;
                }
                else if (i < 2 && Math.Abs(other - 2 * value) < tolerance)
                {
                    constraints[3 + i] = 6;
                }
                else if (i < 2 && Math.Abs(value - 2 * other) < tolerance)
                {
                    constraints[3 + i] = 3;
                }
                else
                {
                    constraints[3 + i] = -1;
                }
            }
            return true;
        }

        /// <summary>
        /// Uiso of an ellipsoid: the mean of U11, U22 and U33 (the equivalent of Fischer and
        /// Tillmanns for orthogonal axes), or its uIso when the tensor is empty.
        /// </summary>
        public static double uIsoEquivalent(IntPtr thermalEllipsoidPtr)
        {
            if (thermalEllipsoidPtr == IntPtr.Zero)
            {
                return 0;
            }
            RefinementThermalEllipsoidUij ellipsoid = Marshal.PtrToStructure<RefinementThermalEllipsoidUij>(thermalEllipsoidPtr);
            double mean = (ellipsoid.uAni.m11 + ellipsoid.uAni.m22 + ellipsoid.uAni.m33) / 3;
            return mean != 0 ? mean : ellipsoid.uIso;
        }

        /// <summary>σ(V) propagated from the errors of the cell lengths and angles, by the derivatives of V.</summary>
        public static double UnitCellVolumeError(IntPtr crystalPtr)
        {
            if (crystalPtr == IntPtr.Zero)
            {
                return 0;
            }
            double[] cell = ReadCell(crystalPtr);
            RefinementCrystalErrors errors = Marshal.PtrToStructure<RefinementCrystalErrors>(FieldAddress<RefinementCrystal>(crystalPtr, "errors"));
            double[] sigmas = { errors.aError, errors.bError, errors.cError, errors.alphaError, errors.betaError, errors.gammaError };
            double variance = 0;
            for (int i = 0; i < 6; i++)
            {
                double h = DifferenceStep * Math.Abs(cell[i]);
                double[] up = (double[])cell.Clone(), down = (double[])cell.Clone();
                up[i] += h;
                down[i] -= h;
                double byParameter = (CMCrystal.CellVolume(up[0], up[1], up[2], up[3], up[4], up[5]) - CMCrystal.CellVolume(down[0], down[1], down[2], down[3], down[4], down[5])) / (2 * h);
                variance += byParameter * byParameter * sigmas[i] * sigmas[i];
            }
            return Math.Sqrt(variance);
        }

        /// <summary>
        /// The weight fraction of each phase (Hill and Howard): S·Z·M·V over its sum for all the
        /// phases, with S the phase's scale, Z·M the mass of the atoms of its unit cell and V its
        /// cell volume. Written to each crystal and to its managed copy.
        /// </summary>
        public static void calculateWeightFractions(IList<IntPtr> crystalPtrs, IList<RefinementCrystal> crystals)
        {
            var szmv = new double[crystalPtrs.Count];
            double sum = 0;
            for (int i = 0; i < szmv.Length; i++)
            {
                RefinementCrystal crystal = Marshal.PtrToStructure<RefinementCrystal>(crystalPtrs[i]);
                SymmetryOperation[] operations = ReadOperations(crystalPtrs[i]);
                double mass = 0;
                foreach (IntPtr sitePtr in Elements(crystal.sites))
                {
                    RefinementSite site = Marshal.PtrToStructure<RefinementSite>(sitePtr);
                    int atoms = site.include ? AtomsOfSite(crystal, operations, site).Count : 0;
                    foreach (IntPtr occupantPtr in Elements(site.occupants))
                    {
                        RefinementSiteOccupant occupant = Marshal.PtrToStructure<RefinementSiteOccupant>(occupantPtr);
                        mass += atoms * occupant.occupancy * (VMScatteringFactors.FactorForSymbol(occupant.symbol)?.Mass ?? 0);
                    }
                }
                szmv[i] = crystal.scale * mass * crystal.volume;
                sum += szmv[i];
            }
            for (int i = 0; i < szmv.Length; i++)
            {
                double fraction = sum > 0 ? szmv[i] / sum : 0;
                WriteDoubleField<RefinementCrystal>(crystalPtrs[i], "weightFraction", fraction);
                RefinementCrystal copy = crystals[i];
                copy.weightFraction = fraction;
                crystals[i] = copy;
            }
        }

        #endregion

        #region Least squares

        /// <summary>The matrices of a refinement, empty until prepareForRefinementCycle sizes them; λ starts at 0.01.</summary>
        public static IntPtr makeRefinementMatrices()
        {
            IntPtr matricesPtr = AllocZeroed<RefinementMatrices>();
            Marshal.StructureToPtr(new RefinementMatrices { lambda = 0.01, lambdaUp = 2, isFirstCycleIteration = true }, matricesPtr, false);
            return matricesPtr;
        }

        /// <summary>
        /// Sizes the matrices for a cycle over numPoints points and numParameters parameters
        /// (those of another size are made anew), zeroes them, sets λ back to 0.01 and marks the
        /// next iteration as the first of the cycle.
        /// </summary>
        public static bool prepareForRefinementCycle(IntPtr matricesPtr, int numPoints, int numParameters)
        {
            if (matricesPtr == IntPtr.Zero || numPoints < 1 || numParameters < 1)
            {
                return false;
            }
            RefinementMatrices fit = Marshal.PtrToStructure<RefinementMatrices>(matricesPtr);
            if (fit.nPoints != numPoints || fit.nParams != numParameters)
            {
                FreeMatrices(ref fit);
                int n = numPoints, p = numParameters;
                fit.jacobian = makeMatrix(n, p);
                fit.jacobianTWeights = makeMatrix(p, n);
                fit.jacobianTWeightsResiduals = makeMatrix(p, 1);
                fit.jacobianTWeightsJacobian = makeMatrix(p, p);
                fit.covariance = makeMatrix(p, p);
                fit.correlation = makeMatrix(p, p);
                fit.residuals = makeMatrix(n, 1);
                fit.lastResiduals = makeMatrix(n, 1);
                fit.predictedResiduals = makeMatrix(n, 1);
                fit.predictedDeltaResiduals = makeMatrix(n, 1);
                fit.deltaParams = makeMatrix(p, 1);
                fit.paramErrors = AllocZeroed(p * sizeof(double));
            }
            fit.nPoints = numPoints;
            fit.nParams = numParameters;
            fit.lambda = 0.01;
            fit.lambdaUp = 2;
            fit.chi2 = 0;
            fit.isFirstCycleIteration = true;
            Marshal.StructureToPtr(fit, matricesPtr, false);
            return true;
        }

        /// <summary>Frees the matrices and their record.</summary>
        public static void freeLeastSquaresMatrices(IntPtr matricesPtr)
        {
            if (matricesPtr == IntPtr.Zero)
            {
                return;
            }
            RefinementMatrices fit = Marshal.PtrToStructure<RefinementMatrices>(matricesPtr);
            FreeMatrices(ref fit);
            Marshal.FreeHGlobal(matricesPtr);
        }

        private static void FreeMatrices(ref RefinementMatrices fit)
        {
            foreach (IntPtr matrix in new IntPtr[] { fit.jacobian, fit.jacobianTWeights, fit.jacobianTWeightsResiduals, fit.jacobianTWeightsJacobian, fit.covariance,
                fit.correlation, fit.residuals, fit.lastResiduals, fit.predictedResiduals, fit.predictedDeltaResiduals, fit.deltaParams })
            {
                freeMatrix(matrix);
            }
            if (fit.paramErrors != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(fit.paramErrors);
            }
            fit.jacobian = fit.jacobianTWeights = fit.jacobianTWeightsResiduals = fit.jacobianTWeightsJacobian = fit.covariance = fit.correlation = 0;
            fit.residuals = fit.lastResiduals = fit.predictedResiduals = fit.predictedDeltaResiduals = fit.deltaParams = fit.paramErrors = 0;
            fit.nPoints = fit.nParams = 0;
        }

        /// <summary>A zeroed nrows × ncols matrix.</summary>
        public static IntPtr makeMatrix(int nrows, int ncols)
        {
            var matrix = new CMDynamicMatrixRec { nrows = nrows, ncols = ncols, block = AllocZeroed(nrows * ncols * sizeof(double)), m = AllocZeroed(nrows * IntPtr.Size) };
            for (int row = 0; row < nrows; row++)
            {
                Marshal.WriteIntPtr(ElementSlot(matrix.m, row), new IntPtr(matrix.block.ToInt64() + (long)row * ncols * sizeof(double)));
            }
            IntPtr matrixPtr = AllocZeroed<CMDynamicMatrixRec>();
            Marshal.StructureToPtr(matrix, matrixPtr, false);
            return matrixPtr;
        }

        /// <summary>A copy of a matrix, which the caller frees with freeMatrix; IntPtr.Zero for none.</summary>
        public static IntPtr copyMatrix(IntPtr matrixPtr)
        {
            if (matrixPtr == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }
            double[,] values = ReadMatrix(matrixPtr);
            IntPtr copy = makeMatrix(values.GetLength(0), values.GetLength(1));
            WriteMatrix(copy, values);
            return copy;
        }

        /// <summary>Frees a matrix: its data, its row table and its record.</summary>
        public static void freeMatrix(IntPtr matrixPtr)
        {
            if (matrixPtr == IntPtr.Zero)
            {
                return;
            }
            CMDynamicMatrixRec matrix = Marshal.PtrToStructure<CMDynamicMatrixRec>(matrixPtr);
            Marshal.FreeHGlobal(matrix.block);
            Marshal.FreeHGlobal(matrix.m);
            Marshal.FreeHGlobal(matrixPtr);
        }

        /// <summary>The values of a matrix, row by row.</summary>
        public static double[,] ReadMatrix(IntPtr matrixPtr)
        {
            CMDynamicMatrixRec matrix = Marshal.PtrToStructure<CMDynamicMatrixRec>(matrixPtr);
            var flat = new double[matrix.nrows * matrix.ncols];
            Marshal.Copy(matrix.block, flat, 0, flat.Length);
            var values = new double[matrix.nrows, matrix.ncols];
            Buffer.BlockCopy(flat, 0, values, 0, flat.Length * sizeof(double));
            return values;
        }

        private static void WriteMatrix(IntPtr matrixPtr, double[,] values)
        {
            var flat = new double[values.Length];
            Buffer.BlockCopy(values, 0, flat, 0, flat.Length * sizeof(double));
            Marshal.Copy(flat, 0, Marshal.PtrToStructure<CMDynamicMatrixRec>(matrixPtr).block, flat.Length);
        }

        /// <summary>The residuals yobs − ycalc of the points, into the residuals, keeping the earlier ones in lastResiduals.</summary>
        public static void calculateResiduals(IntPtr matricesPtr, double[] observed, double[] calculated)
        {
            RefinementMatrices fit = Marshal.PtrToStructure<RefinementMatrices>(matricesPtr);
            var residuals = new double[fit.nPoints, 1];
            for (int i = 0; i < fit.nPoints; i++)
            {
                residuals[i, 0] = observed[i] - calculated[i];
            }
            WriteMatrix(fit.lastResiduals, ReadMatrix(fit.residuals));
            WriteMatrix(fit.residuals, residuals);
        }

        /// <summary>
        /// The damped normal equations of a Levenberg–Marquardt step: JᵀW, JᵀWJ and JᵀWr from the
        /// Jacobian and the residuals, then (JᵀWJ + λ·diag JᵀWJ) δ = JᵀWr for the shifts δ into
        /// deltaParams, and Jδ, the change of the calculated pattern they predict, into
        /// predictedDeltaResiduals.
        /// </summary>
        /// <returns>False when a diagonal element is zero (a parameter changes nothing) or the matrix cannot be solved.</returns>
        public static bool solveNormalEquations(IntPtr matricesPtr, double[] weights)
        {
            RefinementMatrices fit = Marshal.PtrToStructure<RefinementMatrices>(matricesPtr);
            Matrix<double> j = Matrix<double>.Build.DenseOfArray(ReadMatrix(fit.jacobian));
            Matrix<double> jtw = j.Transpose();
            for (int point = 0; point < fit.nPoints; point++)
            {
                jtw.SetColumn(point, jtw.Column(point) * weights[point]);
            }
            Matrix<double> jtwj = jtw * j;
            Matrix<double> jtwr = jtw * Matrix<double>.Build.DenseOfArray(ReadMatrix(fit.residuals));
            WriteMatrix(fit.jacobianTWeights, jtw.ToArray());
            WriteMatrix(fit.jacobianTWeightsJacobian, jtwj.ToArray());
            WriteMatrix(fit.jacobianTWeightsResiduals, jtwr.ToArray());
            Matrix<double> damped = jtwj.Clone();
            for (int i = 0; i < fit.nParams; i++)
            {
                if (!(jtwj[i, i] > 0))
                {
                    return false;
                }
                damped[i, i] *= 1 + fit.lambda;
            }
            Matrix<double> delta;
            try
            {
                delta = damped.Solve(jtwr);
            }
            catch (ArgumentException)
            {
                return false;
            }
            if (!IsFinite(delta))
            {
                return false;
            }
            WriteMatrix(fit.deltaParams, delta.ToArray());
            WriteMatrix(fit.predictedDeltaResiduals, (j * delta).ToArray());
            return true;
        }

        /// <summary>
        /// The covariance (JᵀWJ)⁻¹·χ²/(n − p), the parameter errors (the roots of its diagonal)
        /// and the correlations, from the last JᵀWJ and chi2.
        /// </summary>
        /// <returns>False when JᵀWJ cannot be inverted or a variance is not positive.</returns>
        public static bool calculateParameterCorrelationsAndErrors(IntPtr matricesPtr)
        {
            if (matricesPtr == IntPtr.Zero)
            {
                return false;
            }
            RefinementMatrices fit = Marshal.PtrToStructure<RefinementMatrices>(matricesPtr);
            int p = fit.nParams;
            Matrix<double> covariance = Matrix<double>.Build.DenseOfArray(ReadMatrix(fit.jacobianTWeightsJacobian)).Inverse()
                * (fit.chi2 / Math.Max(fit.nPoints - p, 1));
            if (!IsFinite(covariance))
            {
                return false;
            }
            var errors = new double[p];
            for (int i = 0; i < p; i++)
            {
                if (!(covariance[i, i] > 0))
                {
                    return false;
                }
                errors[i] = Math.Sqrt(covariance[i, i]);
            }
            Matrix<double> correlation = Matrix<double>.Build.Dense(p, p, (i, k) => covariance[i, k] / (errors[i] * errors[k]));
            WriteMatrix(fit.covariance, covariance.ToArray());
            WriteMatrix(fit.correlation, correlation.ToArray());
            Marshal.Copy(errors, 0, fit.paramErrors, p);
            return true;
        }

        private static bool IsFinite(Matrix<double> matrix)
        {
            return matrix.ForAll(value => !double.IsNaN(value) && !double.IsInfinity(value));
        }

        /// <summary>Σ w·y².</summary>
        public static double calculateWeightedSumSquares(double[] y, double[] weights, int numPoints)
        {
            double sum = 0;
            for (int i = 0; i < numPoints; i++)
            {
                sum += weights[i] * y[i] * y[i];
            }
            return sum;
        }

        /// <summary>χ² = Σ w·r² over the residuals (an n × 1 matrix).</summary>
        public static double calculateChi2(IntPtr residualsPtr, double[] weights)
        {
            double[,] residuals = ReadMatrix(residualsPtr);
            double chi2 = 0;
            for (int i = 0; i < residuals.GetLength(0); i++)
            {
                chi2 += weights[i] * residuals[i, 0] * residuals[i, 0];
            }
            return chi2;
        }

        /// <summary>The goodness of fit, √(χ²/(n − p)).</summary>
        public static double calculateGoodnessOfFit(double chi2, int numPoints, int numParameters)
        {
            return Math.Sqrt(chi2 / Math.Max(numPoints - numParameters, 1));
        }

        /// <summary>Rwp = √(χ²/Σwy²).</summary>
        public static double calculateWeightedProfileResidual(double chi2, double weightedSumSquares)
        {
            return weightedSumSquares > 0 ? Math.Sqrt(chi2 / weightedSumSquares) : 0;
        }

        /// <summary>Rexp = √((n − p)/Σwy²).</summary>
        public static double calculateExpectedProfileResidual(int numPoints, int numParameters, double weightedSumSquares)
        {
            return weightedSumSquares > 0 ? Math.Sqrt(Math.Max(numPoints - numParameters, 0) / weightedSumSquares) : 0;
        }

        #endregion
    }
}
