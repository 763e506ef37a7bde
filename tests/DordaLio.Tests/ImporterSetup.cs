/*
 * Builds a Unity container that registers this object as both pattern factory and message service,
 * then points the common service locator and Prism's container locator at it, so code under test
 * that resolves either service reaches this object. Import writes the given content to a randomly
 * named temporary file with the requested extension, asks FileImporter for an importer for that
 * path, runs it and deletes the file. The factory methods record the crystals and point lists they
 * are given, and every message is kept as "title: msg", so tests can inspect what an importer
 * produced or reported.
 */
using System.Collections.Generic;
using System.IO;
using CommonServiceLocator;
using CymeTec;
using DordaLio.Files;
using DordaLio.Model;
using DordaLio.Services;
using Prism.Ioc;
using Unity;

namespace DordaLio.Tests
{
    /// <summary>
    /// The container that App fills, with a pattern factory that keeps what the importers hand it
    /// (the real one draws series, which needs WPF) and a message service that keeps the messages.
    /// </summary>
    internal class ImporterSetup : IPatternFactory, IDisplayMessage
    {
        /// <summary>
        /// Each crystal handed to NewCrystalPattern, in call order; NewCrystalPatternWithoutSerie
        /// does not record its crystal.
        /// </summary>
        public readonly List<CMCrystal> Crystals = new List<CMCrystal>();
        /// <summary>
        /// Point lists handed to NewObservedPattern only; NewMixturePattern drops the points it is
        /// given.
        /// </summary>
        public readonly List<IList<DataPoint>> Points = new List<IList<DataPoint>>();
        public readonly List<string> Messages = new List<string>();

        public ImporterSetup()
        {
            var container = new UnityContainer();
            container.RegisterInstance<IPatternFactory>(this);
            container.RegisterInstance<IDisplayMessage>(this);
            var locator = new UnityServiceLocator(container);
            // Both locators are static, so the most recently constructed ImporterSetup is the one
            // every later resolve reaches.
            ServiceLocator.SetLocatorProvider(() => locator);
            ContainerLocator.SetContainerExtension(() => locator);
        }

        /// <summary>Writes text to a new file with the extension given and imports it as the program does.</summary>
        public FileImporter Import(string extension, string text, out bool imported)
        {
            return Import(extension, System.Text.Encoding.UTF8.GetBytes(text), out imported);
        }

        public FileImporter Import(string extension, byte[] bytes, out bool imported)
        {
            // The extension stays at the end of the random name, because the importer is looked up
            // from this path.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + extension);
            File.WriteAllBytes(path, bytes);
            FileImporter importer = FileImporter.GetFileImporter(path, true, true);
            // Import is called only when an importer was found; with no importer, imported is
            // false and the returned importer is null.
            imported = importer != null && importer.Import(true);
            // The file is removed once the import has run, so a test works only with what the
            // importer keeps.
            File.Delete(path);
            return importer;
        }

        public CMCrystal NewCrystal() => new CMCrystal();
        public CDCrystalPattern NewCrystalPattern(CMCrystal crystal, string name, bool visible = true) { Crystals.Add(crystal); return new CDCrystalPattern(crystal) { Title = name }; }
        public CDObservedPattern NewObservedPattern(IList<DataPoint> points, string name, bool visible = true) { Points.Add(points); return new CDObservedPattern { Title = name }; }
        /// <summary>
        /// The mixture is built with no children, whatever points are passed in.
        /// </summary>
        public CDMixturePattern NewMixturePattern(IList<DataPoint> points, string name, bool visible = true) => new CDMixturePattern(null) { Title = name };
        public CDCrystalPattern NewCrystalPatternWithoutSerie(CMCrystal crystal, string name, bool visible = true) => new CDCrystalPattern(crystal) { Title = name };
        /// <summary>
        /// Returns the same pattern unchanged, so no serie is ever created here.
        /// </summary>
        public CDCrystalPattern CreateSerieForCrystalPattern(CDCrystalPattern pattern, string name, bool visible = true) => pattern;

        /// <summary>
        /// Every question is recorded and then declined, so code under test always takes its "no"
        /// branch.
        /// </summary>
        public bool Ask(string title, string msg) { Messages.Add(title + ": " + msg); return false; }
        public void ShowAlert(string title, string msg) => Messages.Add(title + ": " + msg);
        public void ShowWarning(string title, string msg) => Messages.Add(title + ": " + msg);
        public void ShowInformation(string title, string msg) => Messages.Add(title + ": " + msg);
    }
}
