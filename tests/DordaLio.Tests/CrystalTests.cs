/*
 * Builds crystals the way the importers do and checks what CMCrystal derives from them: symmetry
 * operators and space-group detection, the filled unit cell, site-symmetry constraints, reciprocal
 * cell, volume and density, merging of coincident sites and deep cloning. Most tests go through
 * Crystal, which makes the calls in one fixed order and requires detection to succeed before the
 * unit cell is generated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CymeTec;
using DordaLio.Model;
using Xunit;

namespace DordaLio.Tests
{
    public class CrystalTests
    {
        /// <summary>A crystal read as the importers read one: cell, symbol or operators, sites.</summary>
        private static CMCrystal Crystal(string symbol, double a, double c, double gamma, params CDSite[] sites)
        {
            // b equals a and alpha and beta are 90, so only c and gamma vary: enough for the
            // cubic, tetragonal, hexagonal and triclinic cells used here.
            var crystal = new CMCrystal { A = a, B = a, C = c, Alpha = 90, Beta = 90, Gamma = gamma, SpaceGroupSymbol = symbol };
            // Reciprocal cell first, then sites set, merged and sorted by label, then group
            // detection, which must succeed, and last the unit-cell generation that fills each
            // site's atoms.
            crystal.CalculateReciprocalCell();
            crystal.SetSites(sites.ToList());
            crystal.MergeDuplicateSites();
            crystal.SortSitesByLabel();
            Assert.True(crystal.DetectSpaceGroup());
            crystal.GenerateUnitCell();
            return crystal;
        }

        private static CDSite Site(string label, string symbol, double x, double y, double z)
        {
            // Each site gets one occupant at full occupancy.
            return new CDSite(x, y, z, label, new List<CDSiteOccupant> { new CDSiteOccupant(symbol, 1.0) });
        }

        private static CMCrystal RockSalt()
        {
            return Crystal("F m -3 m", 5.64, 5.64, 90, Site("Na1", "Na", 0, 0, 0), Site("Cl1", "Cl", 0.5, 0.5, 0.5));
        }

        [Fact]
        public void RockSaltFillsItsCellWithFourOfEachIon()
        {
            CMCrystal salt = RockSalt();

            // F m -3 m has 48 point operations, each with the 4 face-centring translations: 48 × 4
            // = 192 operators.
            Assert.Equal(192, salt.Geps.Count);
            Assert.Equal(new[] { 4, 4 }, salt.Sites.Select(s => s.Atoms.Count));
            // The Na at the origin moved by the face-centring translation (1/2, 1/2, 0) gives this
            // atom.
            Assert.Contains(salt.Sites.Single(s => s.Label == "Na1").Atoms, atom => atom.X == 0.5 && atom.Y == 0.5 && atom.Z == 0);
            Assert.Equal("ClNa", salt.FormulaString());
        }

        [Fact]
        public void GeneralAndSpecialPositionsOfP21cGiveFourAndTwoAtoms()
        {
            // O1 on a general position has one image per operator of P 21/c, 4 in all; Fe1 at the
            // origin sits on an inversion centre, so its images pair up and leave 2.
            CMCrystal crystal = Crystal("P 21/c", 5, 7, 90, Site("O1", "O", 0.1, 0.2, 0.3), Site("Fe1", "Fe", 0, 0, 0));

            Assert.Equal(4, crystal.Sites.Single(s => s.Label == "O1").Atoms.Count);
            Assert.Equal(2, crystal.Sites.Single(s => s.Label == "Fe1").Atoms.Count);
            Assert.True(crystal.HasCentreOfSymmetry());
            Assert.True(crystal.SymmetryIncludesInversion());
        }

        [Fact]
        public void SpaceGroupIsDetectedFromTheOperatorsOfAFile()
        {
            var crystal = new CMCrystal { A = 5, B = 6, C = 7, Alpha = 90, Beta = 100, Gamma = 90 };
            // The four operators of P 21/c with unique axis b, written as a CIF lists them;
            // UpdateSymmCard turns each into the card that CDSymmetryOperator is built from.
            foreach (string xyz in new[] { "x,y,z", "-x,y+1/2,-z+1/2", "-x,-y,-z", "x,-y+1/2,z+1/2" })
            {
                string card;
                CDSpaceGroups.UpdateSymmCard(xyz, out card);
                crystal.Geps.Add(new CDSymmetryOperator(card));
            }

            Assert.True(crystal.DetectSpaceGroup());
            Assert.Equal("P 21/c", crystal.SpaceGroupSymbol);
            Assert.Equal(CDSpaceGroups.CrystalSystemMonoclinic, crystal.CrystalSystem());
        }

        [Fact]
        public void OperatorsThatFormNoGroupAreNotDetected()
        {
            var crystal = new CMCrystal { A = 5, B = 5, C = 5, Alpha = 90, Beta = 90, Gamma = 90 };
            crystal.Geps.Add(new CDSymmetryOperator("x,y,z"));
            // These two operators match no tabulated group, so detection reports false.
            crystal.Geps.Add(new CDSymmetryOperator("y,x+1/3,z"));

            Assert.False(crystal.DetectSpaceGroup());
        }

        [Fact]
        public void ReciprocalCellVolumeAndDensityOfKnownCells()
        {
            CMCrystal salt = RockSalt();
            // 5.64³ = 179.406 Å³.
            Assert.Equal(179.406, salt.Volume, 3);
            Assert.Equal(1 / 5.64, salt.AStar, 9);
            // For a cubic cell the first diagonal element of the reciprocal metric tensor is a*² =
            // 1/a².
            Assert.Equal(1 / (5.64 * 5.64), salt.ReciprocalMetricTensor.Matrix[0, 0], 9);
            // 4 NaCl of 58.44 g/mol in 179.406 Å³: 2.164 g/cm³.
            Assert.Equal(2164, salt.CalculateDensity(), 0);

            var monoclinic = new CMCrystal { A = 5, B = 6, C = 7, Alpha = 90, Beta = 100, Gamma = 90 };
            monoclinic.CalculateReciprocalCell();
            // With alpha and gamma at 90, beta* is 180 − beta: 180 − 100 = 80.
            Assert.Equal(80, monoclinic.BetaStar, 6);
            // a* = 1/(a sin beta), and the volume is abc sin beta = 210 × 0.9848 ≈ 206.8 Å³.
            Assert.Equal(1 / (5 * Math.Sin(100 * Math.PI / 180)), monoclinic.AStar, 9);
            Assert.Equal(5 * 6 * 7 * Math.Sin(100 * Math.PI / 180), monoclinic.Volume, 6);
        }

        [Fact]
        public void SiteSymmetryFixesCouplesOrFreesCoordinates()
        {
            // A1 at (x, 2x, 1/4) lies on a special position, B1 at (1/3, 2/3, z) on another, and
            // C1 on a general position.
            CMCrystal crystal = Crystal("P 63/m m c", 3.2, 5.2, 120,
                Site("A1", "Mg", 0.2, 0.4, 0.25), Site("B1", "Mg", 1 / 3.0, 2 / 3.0, 0.1), Site("C1", "Mg", 0.1, 0.3, 0.7));

            CMIntVector[] codes = crystal.SymmetryConstraints();

            // One code per coordinate: A1's y is coupled to x and its z fixed, B1's x and y are
            // fixed and its z free, and C1 gets the same code on all three.
            Assert.Equal(new[] { 1, 2, 0 }, new[] { codes[0].X, codes[0].Y, codes[0].Z });
            Assert.Equal(new[] { 0, 0, 3 }, new[] { codes[1].X, codes[1].Y, codes[1].Z });
            Assert.Equal(new[] { 3, 3, 3 }, new[] { codes[2].X, codes[2].Y, codes[2].Z });
        }

        [Fact]
        public void SitesAtOnePositionMergeTheirOccupantsAndCloneIsDeep()
        {
            // Mg1 at x = 1.1 is Fe1's position one cell along a, so merging folds it into Fe1's
            // site as a second occupant.
            CMCrystal crystal = Crystal("P 1", 4, 4, 90, Site("Fe1", "Fe", 0.1, 0.1, 0.1), Site("Mg1", "Mg", 1.1, 0.1, 0.1));
            Assert.Single(crystal.Sites);
            Assert.Equal(new[] { "Fe", "Mg" }, crystal.Sites[0].Occupants.Select(o => o.Symbol));

            // Clearing the copy's occupants and operators leaves the original's two occupants and
            // one operator, so the clone owns its own lists; RestoreOriginalCell brings the copy's
            // a back to 4 after it was set to 9 and recalculated.
            var copy = (CMCrystal)crystal.Clone();
            copy.Sites[0].Occupants.Clear();
            copy.Geps.Clear();
            copy.A = 9;
            copy.CalculateReciprocalCell();
            copy.RestoreOriginalCell();
            Assert.Equal(4, copy.A);
            Assert.Equal(2, crystal.Sites[0].Occupants.Count);
            Assert.Single(crystal.Geps);
        }
    }
}
