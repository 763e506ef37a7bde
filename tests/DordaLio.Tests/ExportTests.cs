/*
 * Round-trips rock salt through the writers and importers. Each test imports the CMTX text
 * RockSalt with ImporterSetup, writes the crystal to a temporary file and reads the bytes back. It
 * imports them again and compares both crystals through the text Described builds. Other tests
 * check the reflexion and structure-factor exports against the values held on the crystal, and the
 * format options of the graphics export dialog. The class belongs to the "Container" collection,
 * so xUnit does not run it in parallel with other classes of that collection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CymeTec;
using DordaLio.Model;
using DordaLio.Writers;
using Xunit;

namespace DordaLio.Tests
{
    /// <summary>The exports of a crystal and of its reflexions, written by the writers as the export commands call them.</summary>
    [Collection("Container")]
    public class ExportTests
    {
        /// <summary>Rock salt with potassium on the sodium site, an isotropic and an anisotropic displacement.</summary>
        private const string RockSalt = "TITL Rock salt\nCELL 5.64 5.64 5.64 90 90 90\nSPGR F m -3 m\nATOM\nNa Na1 0 0 0\nCl Cl1 0.5 0.5 0.5\n"
            + "OCCU\nNa1 Na 0.9 K 0.1\nUISO\nNa1 0.012\nUANI\nCl1 0.02 0.02 0.02 0 0 0\n";

        /// <summary>
        /// Clears the crystals of an earlier import on the same setup, so Single() sees only this
        /// one. It expects the import to succeed with no messages.
        /// </summary>
        private static CMCrystal Import(ImporterSetup setup, string extension, byte[] bytes)
        {
            setup.Crystals.Clear();
            setup.Import(extension, bytes, out bool imported);
            Assert.True(imported);
            Assert.Empty(setup.Messages);
            return setup.Crystals.Single();
        }

        private static byte[] Written(Action<string> write)
        {
            // GetTempFileName creates an empty file, write fills it, and the file is deleted once
            // its bytes are read.
            string path = Path.GetTempFileName();
            write(path);
            byte[] bytes = File.ReadAllBytes(path);
            File.Delete(path);
            return bytes;
        }

        private static string Described(CMCrystal crystal)
        {
            // For each site: the displacement type name, UIso to six decimals, then every matrix
            // entry. A null ThermalEllipsoid yields empty parts through ?. and ??.
            var u = crystal.Sites.Select(s => s.ThermalEllipsoid?.GetType().Name + " " + s.ThermalEllipsoid?.UIso.ToString("0.######", CultureInfo.InvariantCulture) + " "
                + string.Join(" ", s.ThermalEllipsoid?.MatrixRec.Matrix.Cast<double>().Select(v => v.ToString("0.######", CultureInfo.InvariantCulture)) ?? new string[0]));
            // Cell values to five decimals, lattice type, operator count and the symbol with its
            // blanks removed, then each site's label, coordinates, atom count and occupants. Any
            // difference in these shows up as a string mismatch.
            return string.Join(" ", new[] { crystal.A, crystal.B, crystal.C, crystal.Alpha, crystal.Beta, crystal.Gamma }.Select(v => v.ToString("0.#####", CultureInfo.InvariantCulture)))
                + " | " + crystal.LatticeType + " " + crystal.Geps.Count + " " + crystal.SpaceGroupSymbol?.Replace(" ", string.Empty)
                + " | " + string.Join("; ", crystal.Sites.Select(s => string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3} {4} {5}", s.Label, s.X, s.Y, s.Z, s.Atoms.Count, string.Join(" ", s.Occupants.Select(o => o.Symbol + " " + o.Occupancy)))))
                + " | " + string.Join("; ", u);
        }

        [Theory]
        [InlineData(".cif")]
        [InlineData(".cmtx")]
        public void ACrystalExportedIsReadBackWithItsCellSymmetryAndSites(string extension)
        {
            var setup = new ImporterSetup();
            CMCrystal salt = Import(setup, ".cmtx", System.Text.Encoding.UTF8.GetBytes(RockSalt));
            // CIFFileWriter.Write is cast to Action<CMCrystal, string, string> so that both
            // branches of the conditional share one type; both writers take a crystal, a title and
            // a path.
            Action<string> write = path => (extension == ".cif" ? (Action<CMCrystal, string, string>)CIFFileWriter.Write : CMTXFileWriter.Write)(salt, "Rock salt", path);

            CMCrystal back = Import(setup, extension, Written(write));

            Assert.Equal(Described(salt), Described(back));
        }

        [Fact]
        public void ASiteLabelWithBlanksIsWrittenToCmtxWithUnderscoresOnEveryCard()
        {
            var setup = new ImporterSetup();
            CMCrystal salt = Import(setup, ".cmtx", System.Text.Encoding.UTF8.GetBytes(RockSalt));
            // A quoted CIF label such as 'Na 1' keeps its blank.
            foreach (CDSite site in salt.Sites) site.Label = site.Label.Replace("1", " 1");

            // The labels now hold a blank, such as "Na 1", and are written to CMTX and read back.
            CMCrystal back = Import(setup, ".cmtx", Written(path => CMTXFileWriter.Write(salt, "Rock salt", path)));

            // The read-back labels carry underscores in place of blanks, so the expected labels
            // are changed the same way, "Na 1" becoming "Na_1".
            foreach (CDSite site in salt.Sites) site.Label = site.Label.Replace(' ', '_');
            Assert.Equal(Described(salt), Described(back));
        }

        [Fact]
        public void TheReflexionAndStructureFactorExportsHoldTheValuesTheDiffractionComputed()
        {
            CMCrystal salt = Import(new ImporterSetup(), ".cmtx", System.Text.Encoding.UTF8.GetBytes(RockSalt));
            // Splits the file into lines, drops the header line and splits each row on tabs.
            string[][] Rows(Action<string> write) => System.Text.Encoding.UTF8.GetString(Written(write)).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(line => line.Split('\t')).ToArray();
            string[][] reflexions = Rows(path => ReflexionsFileWriter.WriteReflexions(salt.Reflexions, "Position (°)", path));
            string[][] factors = Rows(path => ReflexionsFileWriter.WriteStructureFactors(salt.Reflexions, path));

            Assert.Equal(salt.Reflexions.Count, reflexions.Length);
            Assert.Equal(salt.Reflexions.Count, factors.Length);
            for (int i = 0; i < salt.Reflexions.Count; i++)
            {
                CDReflexion r = salt.Reflexions[i];
                // Column layout assumed by the two assertions below. Reflexions: h, k, l, d, 2θ,
                // multiplicity, intensity, relative intensity. Structure factors: h, k, l, d,
                // FReal, FImag, |F|, phase.
                double[] row = reflexions[i].Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray(), f = factors[i].Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                Assert.Equal(new double[] { r.H, r.K, r.L, r.Multiplicity, r.H, r.K, r.L }, new[] { row[0], row[1], row[2], row[5], f[0], f[1], f[2] });
                Assert.Equal(new[] { r.DSpacing, r.TwoTheta, r.Intensity, r.RelativeIntensity, r.DSpacing, r.FReal, r.FImag, r.PhaseAngle }, new[] { row[3], row[4], row[6], row[7], f[3], f[4], f[5], f[7] }, new Tolerance());
                // Column 6 of the structure-factor row is the modulus √(FReal² + FImag²).
                Assert.Equal(Math.Sqrt((r.FReal * r.FReal) + (r.FImag * r.FImag)), f[6], new Tolerance());
            }
            // The strongest line of rock salt is 200.
            Assert.Equal(new[] { "2", "0", "0", "100.00" }, reflexions.Single(row => row[7] == "100.00").Where((v, i) => i < 3 || i == 7).Select(v => v.TrimStart('-')));
        }

        [Fact]
        public void ACifOfACrystalWithAnOriginShiftPlacesItsSitesAboutTheOriginOfTheOperators()
        {
            var setup = new ImporterSetup();
            // An OSHF card of a quarter on each axis is inserted ahead of the ATOM card.
            CMCrystal shifted = Import(setup, ".cmtx", System.Text.Encoding.UTF8.GetBytes(RockSalt.Replace("ATOM", "OSHF 0.25 0.25 0.25\nATOM")));
            // Every generated atom position, shifted and wrapped into [0, 1) by adding 1 and
            // taking % 1, then rounded and sorted ordinally. For example, 0.25 with shift 0.25
            // gives 0, and −0.25 with shift 0 gives 0.75.
            string Atoms(CMCrystal crystal, double shift) => string.Join("; ", crystal.Sites.SelectMany(site => site.Atoms.Select(a => string.Join(" ", new[] { a.X, a.Y, a.Z }.Select(v => Math.Round((v - shift + 1) % 1, 4))))).OrderBy(a => a, StringComparer.Ordinal));

            CMCrystal back = Import(setup, ".cif", Written(path => CIFFileWriter.Write(shifted, "Rock salt", path)));

            // The two sites come back a quarter cell away on every axis from 0 and ½, with 0.75
            // written as −0.25.
            Assert.Equal(new[] { 0.25, 0.25, 0.25, -0.25, -0.25, -0.25 }, back.Sites.SelectMany(site => new[] { site.X, site.Y, site.Z }));
            // The atoms read back equal those of the shifted crystal with 0.25 subtracted from
            // each coordinate, modulo 1.
            Assert.Equal(Atoms(shifted, 0.25), Atoms(back, 0));
        }

        [Fact]
        public void TheGraphicsExportDialogAllowsATransparentBackgroundOnlyWhereTheFormatHasOne()
        {
            var dialog = new ViewModel.VMExportGraphics(600, 300);
            Assert.Equal(CMGraphView.ExportFormat.XPS, dialog.ExportFormat);
            Assert.True(dialog.VectorGraphic && dialog.AllowTransparentBackground);
            // The 600 × 300 size is doubled to 1200 × 600 pixels here, and 1200 pixels at 300 dpi
            // is 4 in = 10.16 cm.
            Assert.Equal("Output Size:\t1200 x 600 pixels\n\t\t10.16 x 5.08 cm at 300 dpi", dialog.OutputInformation);

            dialog.JPEGSelected = true;
            Assert.Equal(CMGraphView.ExportFormat.JPEG, dialog.ExportFormat);
            Assert.False(dialog.VectorGraphic || dialog.AllowTransparentBackground);

            dialog.PNGCommand.Execute(null);
            // Magnification 3 gives 600·3 = 1800 by 300·3 = 900 pixels.
            dialog.Magnification = 3;
            Assert.Equal(CMGraphView.ExportFormat.PNG, dialog.ExportFormat);
            Assert.True(dialog.AllowTransparentBackground);
            Assert.StartsWith("Output Size:\t1800 x 900 pixels", dialog.OutputInformation);
        }

        /// <summary>Equal within the rounding of the writers: two decimals, or six significant digits.</summary>
        private class Tolerance : IEqualityComparer<double>
        {
            /// <summary>
            /// The absolute 0.005 covers values written to two decimals, and the relative 1e-5·|a|
            /// covers six significant digits. For example, at a = 12345.6 the allowed gap is 0.005
            /// + 0.123.
            /// </summary>
            public bool Equals(double a, double b) => Math.Abs(a - b) <= 0.005 + (1e-5 * Math.Abs(a));

            /// <summary>
            /// A constant hash puts every value in the same bucket, so any hash-based comparison
            /// falls back on Equals.
            /// </summary>
            public int GetHashCode(double value) => 0;
        }
    }
}
