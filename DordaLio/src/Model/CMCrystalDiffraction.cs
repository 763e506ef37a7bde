using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using CymeTec;
using DordaLio.ViewModel.Refinement;

namespace DordaLio.Model
{
    /// <summary>
    /// The simulated diffraction of a crystal. The calculation is the one the refinement runs:
    /// the crystal goes to the engine of RefinementWrapper through RefinementBridge, and its
    /// reflexions come back as CDReflexion, placed on the plot axis with their widths.
    /// </summary>
    public partial class CMCrystal
    {
        /// <summary>Gets or sets the reflexions of the last calculation, in order of position.</summary>
        public List<CDReflexion> Reflexions { get; set; }

        /// <summary>Calculates the reflexions with the shared settings.</summary>
        /// <param name="writeInOutFiles">Unused: this program writes no engine files.</param>
        /// <returns>True when the range holds reflexions with intensity.</returns>
        public bool CalculateDiffract(bool writeInOutFiles)
        {
            return CalculateDiffract(CDPlotSpecs.Instance, writeInOutFiles);
        }

        /// <summary>
        /// Calculates the reflexions in the calculation range of the settings: positions, structure
        /// factors, Lorentz-polarisation, preferred orientation, intensities and widths, with the
        /// second wavelength where the radiation is not monochromatic.
        /// </summary>
        /// <param name="ps">The experiment and plot settings.</param>
        /// <param name="writeInOutFiles">Unused: this program writes no engine files.</param>
        /// <returns>True when the range holds reflexions with intensity.</returns>
        public bool CalculateDiffract(CDPlotSpecs ps, bool writeInOutFiles)
        {
            Reflexions = new List<CDReflexion>();
            // The smallest spacing that the calculation range reaches, or the reflexion limit if larger.
            double dMin = new[] { ps.DSpacingForX(ps.XMinLimit), ps.DSpacingForX(ps.XMaxLimit), double.MaxValue }.Where(d => d > 0).Min();
            dMin = Math.Max(ps.DMin, dMin < double.MaxValue ? dMin : 0);
            if (!(dMin > 0))
            {
                return false;
            }

            Tuple<IntPtr, RefinementCrystal> converted = RefinementBridge.ConvertCDCrystal(this);
            if (converted == null)
            {
                return false;
            }
            IntPtr crystalPtr = converted.Item1;
            RefinementCrystal crystal = converted.Item2;
            IntPtr profilePtr = IntPtr.Zero;
            try
            {
                RefinementProfile profile = Profile(ps, dMin);
                profilePtr = RefinementWrapper.makeRefinementProfile(profile.refinementType, profile.radiationType, profile.profileType, profile.lambdaAngstroms, profile.minX, profile.maxX);
                Marshal.StructureToPtr(profile, profilePtr, false);
                if (!RefinementCrystalMultithread.diffractRefinementCrystal(crystalPtr, ref crystal, profilePtr, ref profile))
                {
                    return false;
                }
                Reflexions = ReadReflexions(crystal, ps);
            }
            finally
            {
                RefinementWrapper.freeRefinementProfile(profilePtr);
                RefinementWrapper.freeRefinementCrystal(crystalPtr);
            }

            // Energy-dispersive and electron patterns have no angular Lorentz-polarisation here:
            // their intensities are the multiplicity times |F|².
            if (ps.SimulationType == SimulationType.EDX || ps.SimulationType == SimulationType.TEM)
            {
                foreach (CDReflexion reflexion in Reflexions)
                {
                    reflexion.Intensity /= reflexion.LorentzPol;
                    reflexion.LorentzPol = 1;
                }
            }
            if (ps.RestrictNumReflexions && Reflexions.Count > ps.MaxNumReflexions)
            {
                Reflexions = Reflexions.OrderByDescending(r => r.Intensity).Take((int)ps.MaxNumReflexions).ToList();
            }
            Reflexions = Reflexions.OrderBy(r => r.TwoTheta).ToList();
            MaxIntensity = Reflexions.Count > 0 ? Reflexions.Max(r => r.Intensity) : 0;
            foreach (CDReflexion reflexion in Reflexions)
            {
                reflexion.RelativeIntensity = MaxIntensity > 0 ? 100.0 * reflexion.Intensity / MaxIntensity : 0;
            }
            return MaxIntensity > 0;
        }

        /// <summary>The engine's profile for the settings, over the range that reaches down to dMin.</summary>
        private static RefinementProfile Profile(CDPlotSpecs ps, double dMin)
        {
            var profile = new RefinementProfile
            {
                profileType = ps.ProfileType == ProfileType.Lorentzian ? RefinementProfileType.kRefinementConstantWavelengthLorentzianProfile
                    : ps.ProfileType == ProfileType.Gaussian ? RefinementProfileType.kRefinementConstantWavelengthGaussianProfile
                    : RefinementProfileType.kRefinementConstantWavelengthPseudoVoigtProfile,
                radiationType = ps.RadiationType,
                radiationIntensityRatio = ps.LambdaRatio,
            };
            switch (ps.SimulationType)
            {
                case SimulationType.TOF:
                    profile.refinementType = RefinementType.kRefinementTypeTimeOfFlightNeutrons;
                    profile.profileType = RefinementProfileType.kRefinementTimeOfFlightProfile1;
                    profile.twoThetaTOF = 2 * ps.ThetaTOF * MathExtension.RadToDeg;
                    profile.dtt1 = ps.TOFForDSpacing(1) * 1000;
                    profile.minX = profile.dtt1 * dMin;
                    profile.maxX = double.MaxValue;
                    return profile;
                case SimulationType.Neutrons:
                    profile.refinementType = RefinementType.kRefinementTypeConstantWavelengthNeutrons;
                    profile.lambdaAngstroms = ps.Lambda;
                    break;
                case SimulationType.TEM:
                    profile.refinementType = RefinementType.kRefinementTypeConstantWavelengthXRays;
                    profile.lambdaAngstroms = ps.LambdaTEM;
                    break;
                case SimulationType.EDX:
                    // The angle is fixed and the wavelength spread: any wavelength that reaches
                    // dMin gives the same reflexions.
                    profile.refinementType = RefinementType.kRefinementTypeConstantWavelengthXRays;
                    profile.lambdaAngstroms = dMin;
                    break;
                default:
                    profile.refinementType = RefinementType.kRefinementTypeConstantWavelengthXRays;
                    profile.lambdaAngstroms = ps.Lambda;
                    profile.isDualWavelength = !ps.Monochromatic;
                    profile.lambda2Angstroms = ps.Lambda2;
                    break;
            }
            double sinTheta = profile.lambdaAngstroms / (2 * dMin);
            profile.minX = 0;
            profile.maxX = sinTheta < 1 ? 2 * Math.Asin(sinTheta) * MathExtension.RadToDeg : 180;
            return profile;
        }

        /// <summary>Reads the engine's reflexions back, placed on the plot axis with their widths.</summary>
        private List<CDReflexion> ReadReflexions(RefinementCrystal crystal, CDPlotSpecs ps)
        {
            var reflexions = new List<CDReflexion>();
            DynamicArrayRec refs = Marshal.PtrToStructure<DynamicArrayRec>(crystal.refs);
            for (int i = 0; i < refs.count; i++)
            {
                IntPtr p = Marshal.ReadIntPtr(new IntPtr(((IntPtr)refs.objects).ToInt64() + i * IntPtr.Size));
                RefinementReflexion r = Marshal.PtrToStructure<RefinementReflexion>(p);

                // A reflexion of the second wavelength stands where a plane of d·λ1/λ2 would at λ1.
                double apparentD = RefinementWrapper.isSecondaryWavelengthReflexion(r) ? r.dSpacing * ps.Lambda / ps.Lambda2 : r.dSpacing;
                double x = ps.XForDSpacing(apparentD);
                if (double.IsNaN(x))
                {
                    continue;
                }
                reflexions.Add(new CDReflexion
                {
                    H = r.h,
                    K = r.k,
                    L = r.l,
                    N = r.h * r.h + r.k * r.k + r.l * r.l,
                    Multiplicity = r.multiplicity,
                    DSpacing = r.dSpacing,
                    TwoTheta = x,
                    Intensity = r.intensity,
                    FReal = r.fReal,
                    FImag = r.fImag,
                    PhaseAngle = Math.Atan2(r.fImag, r.fReal) * MathExtension.RadToDeg,
                    LorentzPol = r.lorentzPol,
                    HalfWidth = HalfWidth(ps, apparentD),
                });
            }
            return reflexions;
        }

        /// <summary>
        /// The full width at half maximum on the plot axis: the instrument's width, taken in the
        /// natural coordinate of the simulation, and the sample's size (Scherrer, Δd = d²/L) and
        /// strain (Δd = 2εd) broadening, added in quadrature in d.
        /// </summary>
        private double HalfWidth(CDPlotSpecs ps, double d)
        {
            CDPlotSpecs natural = ps.Clone();
            natural.AxisType = ps.SimulationType == SimulationType.EDX ? AxisType.EDX
                : ps.SimulationType == SimulationType.TOF ? AxisType.TOF
                : ps.SimulationType == SimulationType.TEM ? AxisType.DStar
                : AxisType.TTH;
            double instrument = ps.InstrumentalBroadening(natural.XForDSpacing(d)) / Slope(natural, d);
            double size = ParticleSize > 0 ? d * d / ParticleSize : 0;
            double strain = 2 * Strain * d;
            return Math.Sqrt(instrument * instrument + size * size + strain * strain) * Slope(ps, d);
        }

        /// <summary>|dx/dd| on the axis of the settings.</summary>
        private static double Slope(CDPlotSpecs ps, double d)
        {
            double step = d * 1e-5;
            return Math.Abs(ps.XForDSpacing(d + step) - ps.XForDSpacing(d - step)) / (2 * step);
        }
    }
}
