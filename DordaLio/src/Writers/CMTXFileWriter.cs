using System.IO;
using System.Linq;
using CymeTec;
using DordaLio.Model;

namespace DordaLio.Writers
{
    /// <summary>
    /// Writes a crystal as the CMTX cards that CMTXFileImporter reads: TITL, CELL, LATC, SPGR,
    /// OSHF, a SYMM card for each operator, then the ATOM block (symbol, label, x, y, z), OCCU for
    /// the sites that are not fully held by their one species, and UISO and UANI for the
    /// displacements. A label with blanks is written with underscores in their place.
    /// </summary>
    public static class CMTXFileWriter
    {
        public static void Write(CMCrystal crystal, string title, string path)
        {
            using (var writer = new CMStreamWriter(new FileStream(path, FileMode.Create)))
            {
                writer.WriteLine("TITL {0}", title);
                writer.WriteLine("CELL {0:0.######} {1:0.######} {2:0.######} {3:0.####} {4:0.####} {5:0.####}", crystal.A, crystal.B, crystal.C, crystal.Alpha, crystal.Beta, crystal.Gamma);
                writer.WriteLine("LATC {0}", crystal.LatticeType);
                if (!string.IsNullOrEmpty(crystal.SpaceGroupSymbol))
                {
                    writer.WriteLine("SPGR {0}", crystal.SpaceGroupSymbol);
                }
                if (!crystal.OriginShift.IsZero())
                {
                    writer.WriteLine("OSHF {0:0.######} {1:0.######} {2:0.######}", crystal.OriginShift.X, crystal.OriginShift.Y, crystal.OriginShift.Z);
                }
                foreach (CDSymmetryOperator gep in crystal.Geps)
                {
                    writer.WriteLine("SYMM {0},{1},{2}", gep.XString, gep.YString, gep.ZString);
                }

                writer.WriteLine("ATOM");
                foreach (CDSite site in crystal.Sites)
                {
                    writer.WriteLine("{0} {1} {2:0.######} {3:0.######} {4:0.######}", site.Occupants.FirstOrDefault()?.Symbol ?? "?", Label(site), site.X, site.Y, site.Z);
                }

                var occupied = crystal.Sites.Where(site => site.Occupants.Count != 1 || site.Occupants[0].Occupancy != 1).ToList();
                if (occupied.Count > 0)
                {
                    writer.WriteLine("OCCU");
                    foreach (CDSite site in occupied)
                    {
                        writer.WriteLine("{0} {1}", Label(site), string.Join(" ", site.Occupants.Select(o => o.Symbol + " " + o.Occupancy.ToString("0.####", writer.FormatProvider))));
                    }
                }

                var isotropic = crystal.Sites.Where(site => site.ThermalEllipsoid != null && CIFFileWriter.Uij(crystal, site) == null).ToList();
                if (isotropic.Count > 0)
                {
                    writer.WriteLine("UISO");
                    isotropic.ForEach(site => writer.WriteLine("{0} {1:0.######}", Label(site), site.ThermalEllipsoid.UIso));
                }

                var anisotropic = crystal.Sites.Where(site => CIFFileWriter.Uij(crystal, site) != null).ToList();
                if (anisotropic.Count > 0)
                {
                    writer.WriteLine("UANI");
                    anisotropic.ForEach(site => writer.WriteLine("{0} {1}", Label(site), CIFFileWriter.UijText(CIFFileWriter.Uij(crystal, site))));
                }
            }
        }

        /// <summary>The site's label as one field of a card: its blanks written as underscores.</summary>
        private static string Label(CDSite site)
        {
            return site.Label.Replace(' ', '_');
        }
    }
}
