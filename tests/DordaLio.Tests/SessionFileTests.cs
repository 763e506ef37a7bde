/*
 * Round-trips parts of a session document: bytes from SessionFileWriter go to the non-public
 * readers of CD6DocumentImporter through reflection. A document claiming a newer format version is
 * checked to be refused with its message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CymeTec;
using DordaLio.Files;
using DordaLio.Model;
using DordaLio.Writers;
using Xunit;

namespace DordaLio.Tests
{
    /// <summary>
    /// Session documents written as Save writes them and read by the importer that Open chooses.
    /// The window state, plot and series records hold WPF colours and sizes, so these tests reach
    /// the records of the model: a crystal and observed points.
    /// </summary>
    [Collection("Container")]
    public class SessionFileTests
    {
        private static T Read<T>(CD6DocumentImporter importer, string method, object data)
        {
            // Finds a non-public instance method by name and calls it with one argument. If the
            // method is renamed, GetMethod returns null and the call throws, failing the test.
            return (T)typeof(CD6DocumentImporter).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(importer, new[] { data });
        }

        [Fact]
        public void ACrystalAndObservedPointsSavedInADocumentOpenAsTheyWere()
        {
            // Constructed only for what its constructor does; the object itself is not kept.
            new ImporterSetup();
            var salt = new CMCrystal { A = 5.64, B = 5.64, C = 5.64, Alpha = 90, Beta = 90, Gamma = 90, SpaceGroupSymbol = "F m -3 m", ParticleSize = 120, Strain = 0.2 };
            salt.CalculateReciprocalCell();
            // Cl1 mixes two occupants and carries an isotropic thermal value while Na1 has none,
            // so both branches of the thermal flag are written.
            var cl = new CDSite(0.5, 0.5, 0.5, "Cl1", new List<CDSiteOccupant> { new CDSiteOccupant("Cl", 0.75), new CDSiteOccupant("Br", 0.25) }) { ThermalEllipsoid = CDThermalEllipsoid.CreateUIso(0.012) };
            var na = new CDSite(0, 0, 0, "Na1", new List<CDSiteOccupant> { new CDSiteOccupant("Na", 1) });
            salt.SetSites(new List<CDSite> { cl, na });
            salt.DetectSpaceGroup();
            salt.GenerateUnitCell();
            salt.PreferredOrientationType = PreferredOrientationType.Plates;
            salt.PreferredOrientationAmount = 0.8;
            // Calculating the diffraction fills Reflexions, so the REFS record is written too.
            Assert.True(salt.CalculateDiffract(CDPlotSpecs.Instance.Clone(), false));

            var importer = new CD6DocumentImporter("salt.crd6");
            var opened = Read<CMCrystal>(importer, "LoadCrystalData", CMDataDictionary.FromData(SessionFileWriter.CrystalData(salt)));

            // The cell travels as floats, and 5.64 as a float is not exactly 5.64, hence the
            // rounding to five places.
            Assert.Equal(new[] { 5.64, 5.64, 5.64, 90, 90, 90 }, new[] { opened.A, opened.B, opened.C, opened.Alpha, opened.Beta, opened.Gamma }.Select(v => Math.Round(v, 5)));
            Assert.Equal((salt.SpaceGroupSymbol, salt.LatticeType, salt.Geps.Count), (opened.SpaceGroupSymbol, opened.LatticeType, opened.Geps.Count));
            Assert.Equal(salt.Geps.Select(g => g.Card), opened.Geps.Select(g => g.Card));
            Assert.Equal((120.0, 0.2, 0.8), (opened.ParticleSize, Math.Round(opened.Strain, 5), Math.Round(opened.PreferredOrientationAmount, 5)));
            Assert.Equal(new[] { "Cl1", "Na1" }, opened.Sites.Select(s => s.Label));
            // 0.75, 0.25 and 1 are exact in a float, so the occupancies compare as text without
            // rounding.
            Assert.Equal(new[] { "Cl 0.75", "Br 0.25", "Na 1" }, opened.Sites.SelectMany(s => s.Occupants).Select(o => o.Symbol + " " + o.Occupancy));
            Assert.Equal(salt.Sites.Select(s => s.Atoms.Count), opened.Sites.Select(s => s.Atoms.Count));
            Assert.Equal(0.012, opened.Sites[0].ThermalEllipsoid.UIso, 6);
            Assert.Null(opened.Sites[1].ThermalEllipsoid);
            Assert.Equal(salt.Reflexions.Select(r => (r.H, r.K, r.L, r.Multiplicity)), opened.Reflexions.Select(r => (r.H, r.K, r.L, r.Multiplicity)));
            Assert.Equal(salt.Reflexions.Select(r => Math.Round(r.RelativeIntensity, 3)), opened.Reflexions.Select(r => Math.Round(r.RelativeIntensity, 3)));

            var points = new List<DataPoint> { new DataPoint(10, 120), new DataPoint(10.02, 135), new DataPoint(10.04, 140) };
            var read = Read<IEnumerable<DataPoint>>(importer, "ReadPoints", SessionFileWriter.PointsData(points));
            Assert.Equal(points.Select(p => (p.X, p.Y)), read.Select(p => (p.X, p.Y)));
        }

        [Fact]
        public void ADocumentOfANewerFormatIsRefused()
        {
            var setup = new ImporterSetup();
            // A minimal document: FVER one above the current version as a four-byte Int32, then
            // STOP.
            byte[] document = new SessionFileWriter.Records().Add("FVER", SessionFile.FileFormatVersion + 1).Add("STOP", new byte[0]).ToArray();

            // The extension still selects the session importer; it is the version check inside
            // that refuses the content.
            Assert.IsType<CD6DocumentImporter>(setup.Import(".crd6", document, out bool imported));
            Assert.False(imported);
            Assert.Equal(string.Format("Unexpected file format encountered: Sorry, this file was saved in a different file format ({0}) than expected ({1}).", SessionFile.FileFormatVersion + 1, SessionFile.FileFormatVersion), setup.Messages.Single());
        }
    }
}
