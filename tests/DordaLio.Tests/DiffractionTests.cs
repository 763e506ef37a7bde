/*
 * Tests the managed diffraction of CMCrystal under the settings of a CDPlotSpecs. Diffracted
 * builds a crystal in the order the summary names: reciprocal cell, sites, merging and sorting
 * them, space group from the symbol, unit cell. It then calls CalculateDiffract, which must
 * succeed. Each test works on a clone of CDPlotSpecs.Instance and changes the simulation type or
 * the monochromatic setting only on that clone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DordaLio.Model;
using Xunit;

namespace DordaLio.Tests
{
    public class DiffractionTests
    {
        /// <summary>A crystal built as the CMTX and CIF importers build one, then diffracted.</summary>
        private static CMCrystal Diffracted(CDPlotSpecs ps, string symbol, double a, double b, double c, double beta, params CDSite[] sites)
        {
            // Only the cell lengths and β vary, and DetectSpaceGroup later derives the symmetry
            // from the symbol.
            var crystal = new CMCrystal { A = a, B = b, C = c, Alpha = 90, Beta = beta, Gamma = 90, SpaceGroupSymbol = symbol };
            crystal.CalculateReciprocalCell();
            crystal.SetSites(sites.ToList());
            crystal.MergeDuplicateSites();
            crystal.SortSitesByLabel();
            crystal.DetectSpaceGroup();
            crystal.GenerateUnitCell();
            Assert.True(crystal.CalculateDiffract(ps, false));
            return crystal;
        }

        private static CDSite Site(string symbol, double x, double y, double z)
        {
            return new CDSite(x, y, z, symbol + "1", new List<CDSiteOccupant> { new CDSiteOccupant(symbol, 1.0) });
        }

        private static CMCrystal RockSalt(CDPlotSpecs ps)
        {
            return Diffracted(ps, "F m -3 m", 5.64, 5.64, 5.64, 90, Site("Na", 0, 0, 0), Site("Cl", 0.5, 0.5, 0.5));
        }

        private static CDReflexion Find(CMCrystal crystal, int h, int k, int l)
        {
            // Matches absolute indices sorted largest first, so the arguments must be given that
            // way, as in Find(salt, 2, 2, 0). It returns null when no line matches.
            return crystal.Reflexions.FirstOrDefault(r => new[] { Math.Abs(r.H), Math.Abs(r.K), Math.Abs(r.L) }.OrderByDescending(i => i).SequenceEqual(new[] { h, k, l }));
        }

        [Fact]
        public void RockSaltWithCopperKAlphaGivesItsFirstReflexions()
        {
            CMCrystal salt = RockSalt(CDPlotSpecs.Instance.Clone());

            // The first lines of F-centred rock salt are 111, 200 and 220, with 8, 6 and 12
            // equivalents.
            Assert.Equal(new[] { 8, 6, 12 }, salt.Reflexions.Take(3).Select(r => r.Multiplicity));
            // d = 5.64/√3 = 3.2563, 5.64/2 = 2.82 and 5.64/√8 = 1.9940.
            Assert.Equal(new[] { 3.2563, 2.8200, 1.9940 }, salt.Reflexions.Take(3).Select(r => Math.Round(r.DSpacing, 4)));
            Assert.Equal(new[] { 27.37, 31.70, 45.45 }, salt.Reflexions.Take(3).Select(r => Math.Round(r.TwoTheta, 2)));
            // F-centring keeps only hkl whose indices are all even or all odd, which even h+k and
            // even k+l together express.
            Assert.All(salt.Reflexions, r => Assert.True((r.H + r.K) % 2 == 0 && (r.K + r.L) % 2 == 0));
            // Of the equivalent planes each keeps the best indices, whatever the order of the operators: for m-3m h ≥ k ≥ l ≥ 0.
            Assert.All(salt.Reflexions, r => Assert.True(r.H >= r.K && r.K >= r.L && r.L >= 0, r.H + " " + r.K + " " + r.L));
            Assert.Equal(100, Find(salt, 2, 0, 0).RelativeIntensity, 6);
            Assert.True(Find(salt, 2, 2, 0).RelativeIntensity < 100);
            Assert.True(salt.Reflexions.All(r => r.HalfWidth > 0));
        }

        [Fact]
        public void NeutronsChangeTheRelativeIntensities()
        {
            CDPlotSpecs ps = CDPlotSpecs.Instance.Clone();
            // The first call uses X-rays. The same ps is then switched to neutrons for the second
            // call.
            double xrays = Find(RockSalt(ps), 1, 1, 1).RelativeIntensity;
            ps.SimulationType = SimulationType.Neutrons;
            double neutrons = Find(RockSalt(ps), 1, 1, 1).RelativeIntensity;

            // Na and Cl scatter neutrons far more unequally than X-rays, so 111 (F = 4(fCl − fNa)) gains.
            Assert.True(neutrons > xrays + 5, string.Format("X-rays {0}, neutrons {1}", xrays, neutrons));
        }

        [Fact]
        public void SecondWavelengthAddsItsReflexionsAtTheRatioGiven()
        {
            CDPlotSpecs ps = CDPlotSpecs.Instance.Clone();
            int single = RockSalt(ps).Reflexions.Count;
            // Turning off Monochromatic adds a line at the second wavelength for each reflexion,
            // doubling the count.
            ps.Monochromatic = false;
            CMCrystal salt = RockSalt(ps);

            Assert.Equal(2 * single, salt.Reflexions.Count);
            // The two lines at d = 2.82 Å (200). pair[1] is taken as the second-wavelength one, at
            // the higher angle.
            List<CDReflexion> pair = salt.Reflexions.Where(r => Math.Abs(r.DSpacing - 2.82) < 1e-4).ToList();
            Assert.Equal(31.78, pair[1].TwoTheta, 2);
            // Precision 1 only requires the ratio to round to 0.5.
            Assert.Equal(0.5, pair[1].Intensity / pair[0].Intensity, 1);
        }

        [Fact]
        public void BodyCentringAndScrewAxisRemoveTheirReflexions()
        {
            CDPlotSpecs ps = CDPlotSpecs.Instance.Clone();
            CMCrystal iron = Diffracted(ps, "I m -3 m", 2.8665, 2.8665, 2.8665, 90, Site("Fe", 0, 0, 0));
            // The expected 2, 4, 6 are h²+k²+l² of 110, 200 and 211, the first lines allowed by
            // the body centring.
            Assert.Equal(new[] { 2, 4, 6 }, iron.Reflexions.Take(3).Select(r => r.N));

            CMCrystal monoclinic = Diffracted(ps, "P 21/c", 5, 9, 6, 100, Site("O", 0.1, 0.2, 0.3));
            // The 21 axis of P 21/c lies along b, so the lines with h = l = 0 must all have even
            // k.
            List<int> k0k0 = monoclinic.Reflexions.Where(r => r.H == 0 && r.L == 0).Select(r => Math.Abs(r.K)).ToList();
            Assert.NotEmpty(k0k0);
            Assert.All(k0k0, k => Assert.True(k % 2 == 0));
        }
    }
}
