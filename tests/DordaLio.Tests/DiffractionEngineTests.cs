/*
 * Tests the native diffraction engine. Each test builds a crystal in managed code, converts it to
 * a native crystal with RefinementBridge.ConvertCDCrystal, and diffracts it against a native
 * profile from RefinementWrapper.makeRefinementProfile. Diffract copies both native structures
 * into managed structs and calls diffractRefinementCrystal. It then reads the reflexion list back
 * through a native array of pointers. The CMCrystal overload frees both native pointers after the
 * call. The last test keeps one crystal pointer across three diffractions and frees its pointers
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using CymeTec;
using DordaLio.Model;
using DordaLio.ViewModel.Refinement;
using Xunit;

namespace DordaLio.Tests
{
    /// <summary>
    /// The diffraction engine through RefinementBridge.ConvertCDCrystal and
    /// RefinementCrystalMultithread.diffractRefinementCrystal, with Cu Kα1 (1.5406 Å) over 10–120°
    /// 2θ. The expected numbers were worked out by hand (2θ = 2·asin(λ/2d), the Cromer–Mann
    /// coefficients and scattering lengths of the table, the Lp factors of the engine).
    /// </summary>
    public class DiffractionEngineTests
    {
        /// <summary>
        /// The wavelength in ångströms, passed as λ1 to every profile. Each 2θ expected below
        /// follows from it through 2θ = 2·asin(λ/2d).
        /// </summary>
        private const double CuKAlpha1 = 1.5406;

        /// <summary>The 48 signed permutation matrices, the rotations of m-3m, without translations.</summary>
        private static List<CDSymmetryOperator> CubicOperators()
        {
            var operators = new List<CDSymmetryOperator>();
            // Six orderings of the axes, each combined with eight sign choices, give 6 × 8 = 48
            // matrices.
            int[][] permutations = { new[] { 0, 1, 2 }, new[] { 0, 2, 1 }, new[] { 1, 0, 2 }, new[] { 1, 2, 0 }, new[] { 2, 0, 1 }, new[] { 2, 1, 0 } };
            foreach (int[] p in permutations)
            {
                for (int signs = 0; signs < 8; signs++)
                {
                    var m = new int[3, 3];
                    for (int row = 0; row < 3; row++)
                    {
                        // Row `row` gets its single nonzero entry in column p[row], and bit `row`
                        // of signs picks the sign. For example, signs = 5 (binary 101) negates
                        // rows 0 and 2.
                        m[row, p[row]] = (signs >> row & 1) == 0 ? 1 : -1;
                    }
                    // Only Rotation is set, so none of these operators carries a translation.
                    operators.Add(new CDSymmetryOperator
                    {
                        Rotation = new CMIntMatrix(m[0, 0], m[0, 1], m[0, 2], m[1, 0], m[1, 1], m[1, 2], m[2, 0], m[2, 1], m[2, 2]),
                    });
                }
            }
            return operators;
        }

        /// <summary>
        /// Builds a cell with α and γ fixed at 90°, so only β can make it monoclinic. The steps run
        /// in order: centring operators for the lattice letter go into Geps, then the reciprocal
        /// cell, then the sites, and last the unit cell generated from the sites and operators.
        /// </summary>
        private static CMCrystal Crystal(double a, double b, double c, double beta, char lattice, List<CDSymmetryOperator> operators, params CDSite[] sites)
        {
            // The symmetry comes in as the operator list Geps together with the lattice letter.
            var crystal = new CMCrystal { A = a, B = b, C = c, Alpha = 90, Beta = beta, Gamma = 90, SpaceGroupSymbol = string.Empty, LatticeType = lattice, Geps = operators };
            crystal.AppendLatticeCentringGeps();
            crystal.CalculateReciprocalCell();
            crystal.SetSites(sites.ToList());
            crystal.GenerateUnitCell();
            return crystal;
        }

        /// <summary>
        /// A single occupant with occupancy 1.0 at the fractional coordinates x, y, z.
        /// </summary>
        private static CDSite Site(string label, string symbol, double x, double y, double z)
        {
            return new CDSite(x, y, z, label, new List<CDSiteOccupant> { new CDSiteOccupant(symbol, 1.0) });
        }

        /// <summary>CsCl type, P m-3m, a = 4.12 Å: Cs at 000, Cl at ½½½.</summary>
        private static CMCrystal CaesiumChloride()
        {
            return Crystal(4.12, 4.12, 4.12, 90, 'P', CubicOperators(), Site("Cs1", "Cs", 0, 0, 0), Site("Cl1", "Cl", 0.5, 0.5, 0.5));
        }

        /// <summary>α-iron, I m-3m, a = 2.8665 Å: the 48 rotations with the body centring.</summary>
        private static CMCrystal Iron()
        {
            return Crystal(2.8665, 2.8665, 2.8665, 90, 'I', CubicOperators(), Site("Fe1", "Fe", 0, 0, 0));
        }

        /// <summary>
        /// A constant-wavelength pseudo-Voigt profile at CuKAlpha1 from 10° up to maxX. The
        /// returned native pointer must be released with freeRefinementProfile, which the CMCrystal
        /// overload of Diffract does.
        /// </summary>
        private static IntPtr Profile(RefinementType type, RadiationType radiation, double maxX = 120)
        {
            return RefinementWrapper.makeRefinementProfile(type, radiation, RefinementProfileType.kRefinementConstantWavelengthPseudoVoigtProfile, CuKAlpha1, 10, maxX);
        }

        /// <summary>Diffracts a converted crystal and reads its reflexions back, or null when the call fails.</summary>
        private static List<RefinementReflexion> Diffract(IntPtr crystalPtr, IntPtr profilePtr)
        {
            // Managed copies of both native structures. The engine receives each pointer together
            // with its copy passed by ref.
            RefinementCrystal crystal = Marshal.PtrToStructure<RefinementCrystal>(crystalPtr);
            RefinementProfile profile = Marshal.PtrToStructure<RefinementProfile>(profilePtr);
            // On failure nothing is freed here, so the caller still owns both pointers.
            if (!RefinementCrystalMultithread.diffractRefinementCrystal(crystalPtr, ref crystal, profilePtr, ref profile))
            {
                return null;
            }
            // refs is read from the local copy that was passed by ref, so the list read is the one
            // the call wrote back. It holds a count and a pointer to a packed array of reflexion
            // pointers.
            DynamicArrayRec refs = Marshal.PtrToStructure<DynamicArrayRec>(crystal.refs);
            // Entry i sits at objects + i·IntPtr.Size, e.g. byte offset 16 for i = 2 in a 64-bit
            // process. Each entry is dereferenced and copied into a managed RefinementReflexion.
            return Enumerable.Range(0, refs.count)
                .Select(i => Marshal.PtrToStructure<RefinementReflexion>(Marshal.ReadIntPtr(new IntPtr(((IntPtr)refs.objects).ToInt64() + i * IntPtr.Size))))
                .ToList();
        }

        /// <summary>
        /// Frees both the converted crystal and the profile in finally, so the profile passed in
        /// cannot be used again after this call.
        /// </summary>
        private static List<RefinementReflexion> Diffract(CMCrystal crystal, IntPtr profilePtr)
        {
            // Item1 is the native crystal pointer; the other item of the tuple is not used here.
            IntPtr crystalPtr = RefinementBridge.ConvertCDCrystal(crystal).Item1;
            try
            {
                return Diffract(crystalPtr, profilePtr);
            }
            finally
            {
                RefinementWrapper.freeRefinementCrystal(crystalPtr);
                RefinementWrapper.freeRefinementProfile(profilePtr);
            }
        }

        /// <summary>The indices as a family, largest first and without signs: "110".</summary>
        private static string Family(RefinementReflexion r)
        {
            // For example, (−1, 0, 1) gives the absolute values 1, 0, 1, which sort to "110".
            return string.Concat(new[] { r.h, r.k, r.l }.Select(Math.Abs).OrderByDescending(i => i));
        }

        [Fact]
        public void SimpleCubicGivesSpacingsAnglesMultiplicitiesAndRelativeIntensities()
        {
            List<RefinementReflexion> refs = Diffract(CaesiumChloride(), Profile(RefinementType.kRefinementTypeConstantWavelengthXRays, RadiationType.XRays));

            // 22 families down to d = 0.8895 Å (120°), 300 and 221 apart at the same d.
            Assert.Equal(22, refs.Count);
            // The three largest spacings, in the order the engine returns them, which is falling
            // d.
            Assert.Equal(new[] { "100", "110", "111" }, refs.Take(3).Select(Family));
            // d = a/√(h²+k²+l²): 4.12/√2 = 2.91328 and 4.12/√3 = 2.37868.
            Assert.Equal(new[] { 4.12, 2.91328, 2.37868 }, refs.Take(3).Select(r => Math.Round(r.dSpacing, 5)));
            // For 100: 1.5406/(2·4.12) = 0.18697, asin gives 10.7758°, and twice that is 21.5516°.
            Assert.Equal(new[] { 21.5516, 30.6638, 37.7900 }, refs.Take(3).Select(r => Math.Round(r.twoTheta, 4)));
            // The multiplicities are the counts of signed permutations: 6 for {100}, 12 for {110}
            // and 8 for {111}.
            Assert.Equal(new[] { 6, 12, 8 }, refs.Take(3).Select(r => r.multiplicity));
            // 110 is the strongest line and is scaled to 100; the next assertion checks that no
            // line exceeds it.
            Assert.Equal(100, refs[1].relativeIntensity, 9);
            Assert.Equal(100, refs.Max(r => r.relativeIntensity), 9);
            Assert.Equal(36.702, refs[0].relativeIntensity, 3);
        }

        [Fact]
        public void BodyCentredIronHasOnlyReflexionsWithEvenIndexSums()
        {
            List<RefinementReflexion> refs = Diffract(Iron(), Profile(RefinementType.kRefinementTypeConstantWavelengthXRays, RadiationType.XRays));

            Assert.All(refs, r => Assert.Equal(0, (r.h + r.k + r.l) & 1));
            // Only five families fit in the range. For example, 310 lies at 2.8665/√10 = 0.9065 Å,
            // while 222 at 2.8665/√12 = 0.8275 Å is below the 0.8895 Å limit.
            Assert.Equal(new[] { "110", "200", "211", "220", "310" }, refs.Select(Family));
            Assert.Equal(new[] { 44.6716, 65.0204, 82.3314, 98.9405, 116.3761 }, refs.Select(r => Math.Round(r.twoTheta, 4)));
            // 211 and 310 have three distinct absolute indices, so 6 orderings × 4 sign choices =
            // 24 equivalents each.
            Assert.Equal(new[] { 12, 6, 24, 12, 24 }, refs.Select(r => r.multiplicity));
            Assert.Equal(100, refs[0].relativeIntensity, 9);
        }

        [Fact]
        public void TwoFoldScrewAxisAbsentsOddZeroKZero()
        {
            // The identity plus a twofold screw along b (−x, y+½, −z), with no lattice centring.
            var operators = new List<CDSymmetryOperator> { new CDSymmetryOperator("x,y,z"), new CDSymmetryOperator("-x,y+1/2,-z") };
            // A monoclinic cell with β = 100° and one carbon in a general position.
            CMCrystal crystal = Crystal(5, 6, 7, 100, 'P', operators, Site("C1", "C", 0.1, 0.2, 0.3));

            List<RefinementReflexion> refs = Diffract(crystal, Profile(RefinementType.kRefinementTypeConstantWavelengthXRays, RadiationType.XRays));

            // 0k0 lies at d = b/k = 6/k: k = 1…6 are all above d = 0.8895 Å.
            List<int> zeroKZero = refs.Where(r => r.h == 0 && r.l == 0).Select(r => Math.Abs(r.k)).OrderBy(k => k).ToList();
            // The ½ translation along b extinguishes every 0k0 with odd k.
            Assert.Equal(new[] { 2, 4, 6 }, zeroKZero);
            // With α = γ = 90°, b is perpendicular to a and c, so 0k0 has d = b/k regardless of β:
            // 6/2 = 3.
            Assert.Equal(3.0, refs.Single(r => r.h == 0 && r.l == 0 && Math.Abs(r.k) == 2).dSpacing, 9);
        }

        [Fact]
        public void NeutronsChangeTheRelativeIntensities()
        {
            List<RefinementReflexion> refs = Diffract(CaesiumChloride(), Profile(RefinementType.kRefinementTypeConstantWavelengthNeutrons, RadiationType.Neutrons));

            // b(Cs) = 5.42 fm, b(Cl) = 9.5792 fm: 100 goes as (b_Cs − b_Cl)², 7.549 % against 36.702 % for X-rays.
            Assert.Equal("100", Family(refs[0]));
            Assert.Equal(7.549, refs[0].relativeIntensity, 3);
            Assert.Equal(100, refs[1].relativeIntensity, 9);
        }

        [Fact]
        public void DualWavelengthAddsAReflexionAtTheSecondWavelengthWithTheGivenRatio()
        {
            IntPtr profilePtr = Profile(RefinementType.kRefinementTypeConstantWavelengthXRays, RadiationType.XRays);
            // The profile is edited through a managed copy written back with StructureToPtr.
            // fDeleteOld is false, so the native memory is overwritten without freeing what it
            // held.
            RefinementProfile profile = Marshal.PtrToStructure<RefinementProfile>(profilePtr);
            profile.isDualWavelength = true;
            // The second wavelength in ångströms; the ratio 0.5 scales the lines it produces.
            profile.lambda2Angstroms = 1.54439;
            profile.radiationIntensityRatio = 0.5;
            Marshal.StructureToPtr(profile, profilePtr, false);

            List<RefinementReflexion> refs = Diffract(CaesiumChloride(), profilePtr);

            // Each of the 22 families is followed by its λ2 partner, 22 × 2 = 44. The even/odd
            // checks below rely on this order.
            Assert.Equal(44, refs.Count);
            Assert.All(refs.Where((r, i) => i % 2 == 0), r => Assert.False(RefinementWrapper.isSecondaryWavelengthReflexion(r)));
            Assert.All(refs.Where((r, i) => i % 2 == 1), r => Assert.True(RefinementWrapper.isSecondaryWavelengthReflexion(r)));
            // Indices 2 and 3 are the λ1 and λ2 lines of the second family, 110.
            RefinementReflexion primary = refs[2], secondary = refs[3];
            Assert.Equal("110", Family(secondary));
            // The same plane gives the same d, and only the angle moves: 1.54439/(2·2.91328) =
            // 0.26506, which gives 2θ = 30.7411°.
            Assert.Equal(primary.dSpacing, secondary.dSpacing);
            Assert.Equal(30.6638, primary.twoTheta, 4);
            Assert.Equal(30.7411, secondary.twoTheta, 4);

            // 0.5 · Lp(λ2)/Lp(λ1) at d = 2.91328 Å.
            Assert.Equal(0.49730, secondary.intensity / primary.intensity, 5);
        }

        [Fact]
        public void ARangeWithoutReflexionsFailsAndTheNextDiffractionWorks()
        {
            // A single native crystal is diffracted three times, with pointers owned by this
            // method.
            IntPtr crystalPtr = RefinementBridge.ConvertCDCrystal(Iron()).Item1;
            // wide is used twice. Diffract(IntPtr, IntPtr) frees nothing, so every pointer stays
            // valid until finally.
            IntPtr wide = Profile(RefinementType.kRefinementTypeConstantWavelengthXRays, RadiationType.XRays);
            // Up to 36° (d ≥ 2.50 Å): 100 (2.87 Å) is absent and 110 (2.03 Å) out of range.
            IntPtr narrow = Profile(RefinementType.kRefinementTypeConstantWavelengthXRays, RadiationType.XRays, 36);
            try
            {
                Assert.Equal(5, Diffract(crystalPtr, wide).Count);
                // A failed diffraction returns null. The following call checks that the same
                // crystal still gives its five lines afterwards.
                Assert.Null(Diffract(crystalPtr, narrow));
                Assert.Equal(5, Diffract(crystalPtr, wide).Count);
            }
            finally
            {
                RefinementWrapper.freeRefinementCrystal(crystalPtr);
                RefinementWrapper.freeRefinementProfile(wide);
                RefinementWrapper.freeRefinementProfile(narrow);
            }
        }
    }
}
