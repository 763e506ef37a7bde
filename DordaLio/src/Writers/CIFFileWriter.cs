using System.IO;
using System.Linq;
using CymeTec;
using DordaLio.Model;

namespace DordaLio.Writers
{
    /// <summary>
    /// Writes a crystal as a CIF data block in the items that CIFFileImporter reads: the cell, the
    /// space-group symbol and its operators, and the sites with their occupancies and displacements.
    /// A site with several occupants gives one row each, at the same position, which the importer
    /// merges again. The coordinates are written about the origin of the operators.
    /// </summary>
    public static class CIFFileWriter
    {
        public static void Write(CMCrystal crystal, string title, string path)
        {
            using (var writer = new CMStreamWriter(new FileStream(path, FileMode.Create)))
            {
                writer.WriteLine("data_{0}", string.Concat((string.IsNullOrWhiteSpace(title) ? "crystal" : title).Select(c => char.IsWhiteSpace(c) ? '_' : c)));
                writer.WriteLine("_cell_length_a {0:0.######}\n_cell_length_b {1:0.######}\n_cell_length_c {2:0.######}", crystal.A, crystal.B, crystal.C);
                writer.WriteLine("_cell_angle_alpha {0:0.####}\n_cell_angle_beta {1:0.####}\n_cell_angle_gamma {2:0.####}", crystal.Alpha, crystal.Beta, crystal.Gamma);
                if (!string.IsNullOrEmpty(crystal.SpaceGroupSymbol))
                {
                    writer.WriteLine("_symmetry_space_group_name_H-M '{0}'", crystal.SpaceGroupSymbol);
                }
                writer.WriteLine("loop_\n_symmetry_equiv_pos_as_xyz");
                foreach (CDSymmetryOperator gep in crystal.Geps)
                {
                    writer.WriteLine("'{0}, {1}, {2}'", gep.XString, gep.YString, gep.ZString);
                }

                writer.WriteLine("loop_\n_atom_site_label\n_atom_site_type_symbol\n_atom_site_fract_x\n_atom_site_fract_y\n_atom_site_fract_z\n_atom_site_occupancy\n_atom_site_U_iso_or_equiv");
                CMVector shift = crystal.OriginShift;
                foreach (CDSite site in crystal.Sites)
                {
                    for (int i = 0; i < site.Occupants.Count; i++)
                    {
                        string label = i == 0 ? site.Label : site.Label + "_" + (i + 1);
                        string uIso = i == 0 && site.ThermalEllipsoid != null ? site.ThermalEllipsoid.UIso.ToString("0.######", writer.FormatProvider) : "?";
                        writer.WriteLine("{0} {1} {2:0.######} {3:0.######} {4:0.######} {5:0.####} {6}", Token(label), Token(site.Occupants[i].Symbol),
                            site.X - shift.X, site.Y - shift.Y, site.Z - shift.Z, site.Occupants[i].Occupancy, uIso);
                    }
                }

                var anisotropic = crystal.Sites.Where(site => Uij(crystal, site) != null).ToList();
                if (anisotropic.Count > 0)
                {
                    writer.WriteLine("loop_\n_atom_site_aniso_label\n_atom_site_aniso_U_11\n_atom_site_aniso_U_22\n_atom_site_aniso_U_33\n_atom_site_aniso_U_12\n_atom_site_aniso_U_13\n_atom_site_aniso_U_23");
                    foreach (CDSite site in anisotropic)
                    {
                        writer.WriteLine("{0} {1}", Token(site.Label), UijText(Uij(crystal, site)));
                    }
                }
            }
        }

        /// <summary>The U(ij) tensor of a site's anisotropic displacement; null for an isotropic one or none.</summary>
        internal static CMMatrix Uij(CMCrystal crystal, CDSite site)
        {
            return site.ThermalEllipsoid is CDThermalEllipsoidUij uij ? uij.UAni
                : site.ThermalEllipsoid is CDAnisotropicThermalEllipsoid ani ? ani.Uij(crystal.AStar, crystal.BStar, crystal.CStar)
                : null;
        }

        /// <summary>U11 U22 U33 U12 U13 U23, the order of both the CIF aniso loop and the CMTX UANI card.</summary>
        internal static string UijText(CMMatrix u)
        {
            var m = u.Matrix;
            return string.Join(" ", new[] { m[0, 0], m[1, 1], m[2, 2], m[0, 1], m[0, 2], m[1, 2] }.Select(v => v.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture)));
        }

        /// <summary>A value as one CIF token: quoted where it holds a blank.</summary>
        private static string Token(string value)
        {
            return value.Any(char.IsWhiteSpace) ? "'" + value + "'" : value;
        }
    }
}
