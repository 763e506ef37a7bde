/*
 * Tests the CDSpaceGroups routines that build general-position operators from a symbol, origin
 * choice and cell angles, find a group again from a full operator list, convert CIF symbols, and
 * report the origin shift of dual-origin groups. Operators wraps SpaceG, which fills a
 * caller-supplied array of char cards plus a count. Xyz turns each decoded card into
 * comma-separated text, and Cards passes text through UpdateSymmCard, so both sides of each
 * comparison are in card form. Operator lists from SpaceG leave out centring translations; the
 * lattice letter reports the centring instead.
 */
using System;
using System.Linq;
using DordaLio.Model;
using Xunit;

namespace DordaLio.Tests
{
    public class SpaceGroupTests
    {
        /// <summary>
        /// Allocates MaxGEPs rows and keeps only the first numGEPs of them, because SpaceG reports
        /// how many rows form the result.
        /// </summary>
        private static string[] Operators(string spgr, int originChoice, double alpha, double beta, double gamma, out char latticeType)
        {
            char[][] gep = new char[CDSpaceGroups.MaxGEPs][];
            int numGEPs = 0;
            // An out parameter must be assigned before it can be passed by ref.
            latticeType = ' ';
            CDSpaceGroups.SpaceG(spgr, originChoice, alpha, beta, gamma, ref latticeType, ref numGEPs, ref gep);
            return gep.Take(numGEPs).Select(g => new string(g)).ToArray();
        }

        /// <summary>Turns a decoded card such as "1/2-x   +y" into the comma form a CIF file holds.</summary>
        private static string Xyz(string decoded)
        {
            // Removing empty entries drops the padding, so "1/2-x   +y" becomes "1/2-x,+y".
            return string.Join(",", decoded.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private static string[] Cards(params string[] xyz)
        {
            return xyz.Select(s =>
            {
                string card;
                // The tests compare these cards rather than raw x,y,z text.
                CDSpaceGroups.UpdateSymmCard(s, out card);
                return card;
            }).ToArray();
        }

        /// <summary>
        /// Space group 14 by number, short symbol, full symbol and Schoenflies name must give the
        /// same four operators in the same order.
        /// </summary>
        [Theory]
        [InlineData("P 21/c")]
        [InlineData("P 1 21/c 1")]
        [InlineData("C2h(5)")]
        public void NumberShortFullAndSchoenfliesNamesGiveTheSameOperators(string name)
        {
            char byNumberLattice, byNameLattice;
            string[] byNumber = Operators("14", 0, 90, 90, 90, out byNumberLattice);
            string[] byName = Operators(name, 0, 90, 90, 90, out byNameLattice);

            Assert.Equal(4, byNumber.Length);
            Assert.Equal(byNumber, byName);
            Assert.Equal('P', byNameLattice);
        }

        /// <summary>
        /// P1 gives 1 operator, P 21/c 4, Fm-3m 48 (192 with the F translations), R-3m 12 in either
        /// axis setting, and P63/mmc 24. The cell angles choose hexagonal or rhombohedral axes.
        /// </summary>
        [Theory]
        [InlineData("P1", 90, 90, 90, 1, 'P')]
        [InlineData("P 21/c", 90, 100, 90, 4, 'P')]
        [InlineData("Fm-3m", 90, 90, 90, 48, 'F')]
        [InlineData("R-3m", 90, 90, 120, 12, 'R')]
        [InlineData("R-3m", 60, 60, 60, 12, 'R')]
        [InlineData("P63/mmc", 90, 90, 120, 24, 'P')]
        public void OperatorCountsLeaveTheCentringOut(string spgr, double alpha, double beta, double gamma, int count, char lattice)
        {
            char latticeType;
            Assert.Equal(count, Operators(spgr, 0, alpha, beta, gamma, out latticeType).Length);
            Assert.Equal(lattice, latticeType);
        }

        [Fact]
        public void HexagonalAndRhombohedralAxesGiveDifferentOperators()
        {
            char latticeType;
            string[] hexagonal = Operators("R-3m", 0, 90, 90, 120, out latticeType);
            string[] rhombohedral = Operators("R-3m", 0, 60, 60, 60, out latticeType);

            // The threefold axis is z in hexagonal axes and [111] in rhombohedral axes.
            Assert.Contains(Cards("-y,x-y,z")[0], Cards(hexagonal.Select(Xyz).ToArray()));
            // z,x,y cycles the three axes.
            Assert.Contains(Cards("z,x,y")[0], Cards(rhombohedral.Select(Xyz).ToArray()));
        }

        /// <summary>
        /// These lists include the centring copies: C 2/c repeats its 4 operators shifted by
        /// (1/2,1/2,0), and R 3 repeats its 3 shifted by (2/3,1/3,1/3) and (1/3,2/3,2/3). The last
        /// case is expected to be named in its unique-axis-c setting.
        /// </summary>
        [Theory]
        [InlineData("P 21/c", 'P', new[] { "x,y,z", "-x,y+1/2,-z+1/2", "-x,-y,-z", "x,-y+1/2,z+1/2" })]
        [InlineData("C 2/c", 'C', new[] { "x,y,z", "-x,y,-z+1/2", "-x,-y,-z", "x,-y,z+1/2",
            "x+1/2,y+1/2,z", "-x+1/2,y+1/2,-z+1/2", "-x+1/2,-y+1/2,-z", "x+1/2,-y+1/2,z+1/2" })]
        [InlineData("R 3", 'R', new[] { "x,y,z", "-y,x-y,z", "-x+y,-x,z", "x+2/3,y+1/3,z+1/3", "-y+2/3,x-y+1/3,z+1/3",
            "-x+y+2/3,-x+1/3,z+1/3", "x+1/3,y+2/3,z+2/3", "-y+1/3,x-y+2/3,z+2/3", "-x+y+1/3,-x+2/3,z+2/3" })]
        [InlineData("P 1 1 21/a", 'P', new[] { "x,y,z", "-x+1/2,-y,z+1/2", "-x,-y,-z", "x-1/2,y,-z-1/2" })]
        public void TheGroupIsFoundFromItsFullOperatorList(string symbol, char lattice, string[] xyz)
        {
            string[] cards = Cards(xyz);
            int numGEPs = cards.Length;
            char latticeType = ' ';
            string found = null;
            // Starting at -1 shows that the call itself set origin 0.
            int originChoice = -1;

            Assert.True(CDSpaceGroups.GetSpacegroupFromGEPs(cards, ref numGEPs, ref latticeType, ref found, ref originChoice));
            Assert.Equal(symbol, found);
            Assert.Equal(lattice, latticeType);
            Assert.Equal(0, originChoice);
        }

        [Fact]
        public void AnUnknownSymbolGivesNoOperators()
        {
            char latticeType;
            // An unrecognised symbol leaves the count at zero, so Take yields nothing.
            Assert.Empty(Operators("P 7/q", 0, 90, 90, 90, out latticeType));
        }

        /// <summary>
        /// After conversion and the check, each symbol is expected in the given form with its
        /// crystal system. An "[origin n]" suffix sets the origin choice, but it gives 0 for P
        /// 21/c, and C m c a comes back with the e glide.
        /// </summary>
        [Theory]
        [InlineData("P 21/c", "P 21/c", 0, CDSpaceGroups.CrystalSystemMonoclinic)]
        [InlineData("Fm-3m", "F m-3m", 0, CDSpaceGroups.CrystalSystemCubic)]
        [InlineData("F d -3 m [origin 2]", "F 41/d -3 2/m", 2, CDSpaceGroups.CrystalSystemCubic)]
        [InlineData("F d -3 m [origin 1]", "F 41/d -3 2/m", 1, CDSpaceGroups.CrystalSystemCubic)]
        [InlineData("P 21/c [origin 2]", "P 21/c", 0, CDSpaceGroups.CrystalSystemMonoclinic)]
        [InlineData("F m 3 m", "F 4/m -3 2/m", 0, CDSpaceGroups.CrystalSystemCubic)]
        [InlineData("C m c a", "C 2/m 2/c 21/e", 0, CDSpaceGroups.CrystalSystemOrthorhombic)]
        public void CifSymbolsAreConvertedAndChecked(string cifSymbol, string symbol, int origin, int crystalSystem)
        {
            string spgr = cifSymbol;
            int originChoice = 0;
            int system = 0;

            Assert.True(CDSpaceGroups.ConvertSpacegroupSymbol(ref spgr, ref originChoice));
            Assert.True(CDSpaceGroups.CheckSymmetry(ref spgr, originChoice, 0, 0, 0, ref system));
            Assert.Equal(symbol, spgr);
            Assert.Equal(origin, originChoice);
            Assert.Equal(crystalSystem, system);
        }

        [Fact]
        public void TheOriginChoicesOfFdThreeMDifferByAnEighth()
        {
            double[] shift = new double[3];
            Assert.True(CDSpaceGroups.IsDualOriginSpacegroup("F d-3m", ref shift));
            // The two Fd-3m origins differ by one eighth along each axis.
            Assert.Equal(new[] { 0.125, 0.125, 0.125 }, shift);
            Assert.False(CDSpaceGroups.IsDualOriginSpacegroup("P 21/c", ref shift));

            // The inversion centre sits at the origin only in origin choice 2.
            char latticeType;
            string inversion = Cards("-x,-y,-z")[0];
            string[] origin1 = Cards(Operators("F d -3 m", 1, 90, 90, 90, out latticeType).Select(Xyz).ToArray());
            string[] origin2 = Cards(Operators("F d -3 m", 2, 90, 90, 90, out latticeType).Select(Xyz).ToArray());
            Assert.DoesNotContain(inversion, origin1);
            // In origin 1 the inversion centre sits at (1/8,1/8,1/8), so it maps x to 2·1/8−x,
            // that is 1/4−x.
            Assert.Contains(Cards("-x+1/4,-y+1/4,-z+1/4")[0], origin1);
            Assert.Contains(inversion, origin2);
        }
    }
}
