using System;
using System.Linq;
using System.Threading.Tasks;
using DordaLio.Files;
using DordaLio.Model;
using Xunit;

namespace DordaLio.Tests
{
    /// <summary>The CIF importer, reached through FileImporter.GetFileImporter as the program opens a file.</summary>
    [Collection("Container")]
    public class CifImporterTests
    {
        /// <summary>Rock salt's cell; b carries an uncertainty and c is written in the value(sigma)e-exponent form.</summary>
        private const string Cell = "_cell_length_a 5.64\n_cell_length_b 5.640(2)\n_cell_length_c 0.5640(2)e1\n" +
            "_cell_angle_alpha 90\n_cell_angle_beta 90.0\n_cell_angle_gamma 90\n";

        private const string Atoms = "loop_\n_atom_site_label\n_atom_site_type_symbol\n_atom_site_fract_x\n_atom_site_fract_y\n" +
            "_atom_site_fract_z\n_atom_site_occupancy\n_atom_site_U_iso_or_equiv\n_atom_site_B_iso_or_equiv\n" +
            "Na1 Na 0 0 0 0.98(1) 0.0120(3) ?\nCl1 Cl 0.5 0.5 0.5 1.0 ? 0.87\n";

        /// <summary>The 192 operators of F m -3 m: the 48 signed permutations of x, y, z, each with the four F translations.</summary>
        private static string Operators()
        {
            string[][] translations = { new[] { "", "", "" }, new[] { "", "+1/2", "+1/2" }, new[] { "+1/2", "", "+1/2" }, new[] { "+1/2", "+1/2", "" } };
            var operators = from t in translations
                            from axes in new[] { "xyz", "xzy", "yxz", "yzx", "zxy", "zyx" }
                            from signs in Enumerable.Range(0, 8)
                            select "'" + string.Join(", ", Enumerable.Range(0, 3).Select(i => ((signs >> i & 1) == 1 ? "-" : "") + axes[i] + t[i])) + "'";
            return "loop_\n_symmetry_equiv_pos_as_xyz\n" + string.Join("\n", operators) + "\n";
        }

        [Fact]
        public void RockSaltGivesOneCrystalWithItsCellSitesAndFilledUnitCell()
        {
            var setup = new ImporterSetup();
            string cif = "data_NaCl\n# rock salt\n" + Cell + "_symmetry_space_group_name_H-M 'F m -3 m'\n" + Operators() + Atoms;
            setup.Import(".cif", cif, out bool imported);

            Assert.True(imported);
            Assert.Empty(setup.Messages);
            CMCrystal salt = Assert.Single(setup.Crystals);
            Assert.Equal(new[] { 5.64, 5.64, 5.64, 90, 90, 90 }, new[] { salt.A, salt.B, salt.C, salt.Alpha, salt.Beta, salt.Gamma }.Select(v => Math.Round(v, 9)));
            // The operators decide the group; their full list is detected as F m -3 m.
            Assert.Equal("F m-3m", salt.SpaceGroupSymbol);
            Assert.Equal('F', salt.LatticeType);

            // Sorted by label: Cl1, then Na1.
            Assert.Equal(new[] { "Cl1", "Na1" }, salt.Sites.Select(s => s.Label));
            Assert.Equal(new[] { "Cl", "Na" }, salt.Sites.Select(s => s.Occupants.Single().Symbol));
            Assert.Equal(new[] { 1.0, 0.98 }, salt.Sites.Select(s => s.Occupants.Single().Occupancy));
            Assert.Equal(new[] { 0.5, 0.5, 0.5, 0, 0, 0 }, salt.Sites.SelectMany(s => new[] { s.X, s.Y, s.Z }));
            Assert.Equal(new[] { 0.87 / (8 * Math.PI * Math.PI), 0.012 }, salt.Sites.Select(s => s.ThermalEllipsoid.UIso));

            Assert.Equal(new[] { 4, 4 }, salt.Sites.Select(s => s.Atoms.Count));
            Assert.Contains(salt.Sites[1].Atoms, atom => atom.X == 0.5 && atom.Y == 0 && atom.Z == 0.5);
            Assert.NotEmpty(salt.Reflexions);

            // Anisotropic B(ij) are 8π² times U(ij): 0.79 on the diagonal gives U(iso) 0.79/8π².
            setup.Import(".cif", cif + "loop_\n_atom_site_aniso_label\n_atom_site_aniso_B_11\n_atom_site_aniso_B_22\n_atom_site_aniso_B_33\n" +
                "_atom_site_aniso_B_12\n_atom_site_aniso_B_13\n_atom_site_aniso_B_23\nCl1 0.79 0.79 0.79 0 0 0\n", out imported);
            Assert.Equal(0.79 / (8 * Math.PI * Math.PI), setup.Crystals.Last().Sites[0].ThermalEllipsoid.UIso, 9);
        }

        [Fact]
        public void ABlockWithoutCellIsDroppedAndAnUnreadableLengthInALoopRefusesTheFile()
        {
            var setup = new ImporterSetup();

            // Without any _cell item the block is never turned into a crystal, yet the file reads without complaint.
            setup.Import(".cif", "data_NaCl\n_symmetry_space_group_name_H-M 'F m -3 m'\n" + Atoms, out bool imported);
            Assert.True(imported);
            Assert.Empty(setup.Crystals);
            Assert.Empty(setup.Messages);

            // A length that does not read fails its item; in a loop that refuses the file, naming the item and its value.
            string cif = "data_NaCl\nloop_\n_cell_length_a\n_cell_length_b\n_cell_length_c\n5.6q4 5.64 5.64\n" +
                "_symmetry_space_group_name_H-M 'F m -3 m'\n" + Atoms;
            FileImporter importer = setup.Import(".cif", cif, out imported);
            Assert.False(imported);
            Assert.Equal("Error reading CIF File", importer.Error);
            Assert.Equal("Item: '_cell_length_a'\\nDatum: '5.6q4'", importer.ErrorDetail);
            Assert.Equal(new[] { "Error reading CIF File: Item: '_cell_length_a'\\nDatum: '5.6q4'" }, setup.Messages);
            Assert.Empty(setup.Crystals);

            // A loop_ followed by values without tags has no rows, and the block after it is read.
            var import = Task.Run(() => { setup.Import(".cif", "data_NaCl\nloop_\n1 2 3\n" + Cell + Atoms, out bool read); return read; });
            Assert.True(import.Wait(TimeSpan.FromMinutes(1)) && import.Result);
            Assert.Single(setup.Crystals);
        }

        /// <summary>
        /// Without operators the group comes from the symbol, whatever its quotes or a bracketed origin after it,
        /// or from the table number. Each item ends the file without a closing line break.
        /// </summary>
        [Theory]
        [InlineData("_symmetry_space_group_name_H-M 'F m -3 m [origin 1]'", "F 4/m -3 2/m")]
        [InlineData("_space_group_name_H-M_alt \"F m -3 m\"", "F 4/m -3 2/m")]
        [InlineData("_symmetry_Int_Tables_number 225", "F m-3m")]
        [InlineData("_symmetry_Int_Tables_number ?\n_symmetry_space_group_name_H-M 'F m -3 m'", "F 4/m -3 2/m")]
        public void WithoutOperatorsTheGroupComesFromTheSymbolOrTheTableNumber(string item, string symbol)
        {
            var setup = new ImporterSetup();
            setup.Import(".cif", "data_NaCl\n" + Cell + Atoms + item, out bool imported);

            Assert.True(imported);
            Assert.Empty(setup.Messages);
            CMCrystal salt = Assert.Single(setup.Crystals);
            Assert.Equal(symbol, salt.SpaceGroupSymbol);
            Assert.Equal(new[] { 4, 4 }, salt.Sites.Select(s => s.Atoms.Count));
        }
    }
}
