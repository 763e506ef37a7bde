using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using CMGraphView.Model;
using CommonServiceLocator;
using CymeTec;
using DordaLio.Files;
using DordaLio.Model;
using DordaLio.Services;
using DordaLio.ViewModel;
using Prism.Events;
using Prism.Ioc;
using Unity;
using Xunit;

namespace DordaLio.Tests
{
    /// <summary>
    /// Phase identification and its library through CDDatabaseController as the Phase ID panel
    /// calls it, on the structure files that ship with the program. The library is built past the
    /// demo check of the panel's folder commands; the progress bar is this class.
    /// </summary>
    [Collection("Container")]
    public class PhaseIDTests : IProgressBarService
    {
        private static readonly string Program = VMUtils.GetExecutingPath();

        private readonly EventAggregator events = new EventAggregator();

        public PhaseIDTests()
        {
            var setup = new ImporterSetup();
            var container = new UnityContainer();
            container.RegisterInstance<IPatternFactory>(setup);
            container.RegisterInstance<IDisplayMessage>(setup);
            container.RegisterInstance<IProgressBarService>(this);
            container.RegisterInstance<IEventAggregator>(events);
            container.RegisterSingleton<RecentFilesManager>();
            var locator = new UnityServiceLocator(container);
            ServiceLocator.SetLocatorProvider(() => locator);
            ContainerLocator.SetContainerExtension(() => locator);
        }

        private static string Structure(string name) => Path.Combine(Program, VMLibrary.FolderName, name + ".cif");

        /// <summary>Builds from a folder, replacing the library or appending to it, and waits for the worker.</summary>
        private static void Build(CDDatabaseController controller, string folder, bool replace)
        {
            using (var done = new ManualResetEventSlim())
            {
                FromFolder(controller, folder, replace, done.Set);
                Assert.True(done.Wait(TimeSpan.FromMinutes(2)));
            }
        }

        /// <summary>The work of the panel's folder commands past their demo check, with the file paths kept.</summary>
        private static void FromFolder(CDDatabaseController controller, string folder, bool replace, Action block)
        {
            typeof(CDDatabaseController).GetMethod("DatabaseFromFolder", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(controller, new object[] { folder, true, false, replace, block });
        }

        /// <summary>The eight strongest reflexions of a structure as found peaks.</summary>
        private static List<CDPeakPosition> PeaksOf(string file)
        {
            FileImporter importer = FileImporter.GetFileImporter(file, false, false);
            Assert.True(importer.Import(false));
            CMCrystal crystal = ((CDCrystalPattern)importer.Patterns[0]).Crystal;
            Assert.True(crystal.CalculateDiffract(CDPlotSpecs.Instance.Clone(), false));
            double strongest = crystal.Reflexions.Max(r => r.Intensity);
            return crystal.Reflexions.OrderByDescending(r => r.Intensity).Take(8)
                .Select(r => new CDPeakPosition { DSpacing = r.DSpacing, RelativeIntensity = r.Intensity / strongest }).ToList();
        }

        private static List<CDDatabaseFitObject> Identify(CDDatabaseController controller, List<CDPeakPosition> peaks)
        {
            return controller.IdentifyPhase(peaks, new CMRange(0.8, 20), 0.01, true);
        }

        /// <summary>The header and the phase records of a library, in an order that does not depend on the order the folder lists its files in.</summary>
        private static List<string> Records(byte[] data)
        {
            var records = new List<string>();
            for (int offset = 16; offset < data.Length; offset += 4 + BitConverter.ToInt32(data, offset))
            {
                records.Add(Convert.ToBase64String(data, offset + 4, BitConverter.ToInt32(data, offset)));
            }
            records.Sort(StringComparer.Ordinal);
            records.Insert(0, Convert.ToBase64String(data, 0, 16));
            return records;
        }

        private static string TempFolder(params string[] structures)
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            foreach (string name in structures)
            {
                File.Copy(Structure(name), Path.Combine(folder, name + ".cif"));
            }
            return folder;
        }

        /// <summary>
        /// The PhaseID.data beside the program is what the program builds from its Library folder,
        /// with the paths relative to the program's folder. With PHASEID_REBUILD set, this writes
        /// it into DordaLio/src/Resources instead of comparing.
        /// </summary>
        [Fact]
        public void TheInternalLibraryIsBuiltFromTheShippedStructuresAndIdentifiesQuartz()
        {
            string current = Environment.CurrentDirectory;
            var controller = new CDDatabaseController();
            try
            {
                Environment.CurrentDirectory = Program;
                Build(controller, VMLibrary.FolderName, true);
            }
            finally
            {
                Environment.CurrentDirectory = current;
            }
            byte[] built = File.ReadAllBytes(Preferences<CDPreferences>.Load(false).UserPreferences.DiffractionDatabaseFilePath);
            if (Environment.GetEnvironmentVariable("PHASEID_REBUILD") != null)
            {
                File.WriteAllBytes(Path.Combine(Program, "..", "..", "..", "..", "..", "DordaLio", "src", "Resources", "PhaseID.data"), built);
            }
            Assert.Equal(Records(File.ReadAllBytes(Path.Combine(Program, "PhaseID.data"))), Records(built));

            // As the panel does when it has no library: the internal one is loaded, and the
            // library built before is deleted.
            controller = new CDDatabaseController();
            controller.LoadInternalDatabase(null);
            Assert.Equal(5u, controller.NumDatabasePhases);
            Assert.False(File.Exists(Preferences<CDPreferences>.Load(false).UserPreferences.DiffractionDatabaseFilePath));

            List<CDPeakPosition> peaks = PeaksOf(Structure("Quartz"));
            CDDatabaseFitObject best = Identify(controller, peaks).First();
            Assert.Equal(Path.Combine(VMLibrary.FolderName, "Quartz.cif"), best.FilePath);

            // Fewer than three included peaks identify nothing.
            peaks.Skip(2).ToList().ForEach(p => p.Include = false);
            Assert.Null(Identify(controller, peaks));
        }

        [Fact]
        public void ALibraryOfThreeStructuresRanksTheSourceOfThePeaksFirstAndAnAppendedFileAddsOne()
        {
            var controller = new CDDatabaseController();
            Build(controller, TempFolder("Halite", "Quartz", "Calcite"), true);
            Assert.Equal(3u, controller.NumDatabasePhases);

            List<CDDatabaseFitObject> candidates = Identify(controller, PeaksOf(Structure("Calcite")));
            Assert.EndsWith("Calcite.cif", candidates.First().FilePath);

            Build(controller, TempFolder("Corundum"), false);
            Assert.Equal(4u, controller.NumDatabasePhases);
            Assert.EndsWith("Corundum.cif", Identify(controller, PeaksOf(Structure("Corundum"))).First().FilePath);

            // On the next run the library built is the one loaded, so the panel keeps it.
            controller = new CDDatabaseController();
            Assert.True(controller.HasDatabase());
            Assert.Equal(4u, controller.NumDatabasePhases);
        }

        [Fact]
        public void TheLibraryListsTheShippedStructuresAndOpensTheSelectedOne()
        {
            var library = new VMLibrary();
            Assert.Equal(new[] { "Calcite", "Corundum", "Halite", "Quartz", "Silicon" }, library.GetDescendants().Select(e => e.Name));
            Assert.False(library.OpenCommand.CanExecute(null));

            var loaded = new List<string>();
            events.GetEvent<LoadPathEvent>().Subscribe(loaded.Add);
            library.SelectedElement = library.Elements[3];
            Assert.True(library.OpenCommand.CanExecute(null));
            library.OpenCommand.Execute(null);
            Assert.Equal(Structure("Quartz"), Assert.Single(loaded));
        }

        [Fact]
        public void TheGalleryShowsTheRecentFilesThatTheMainWindowKeeps()
        {
            // A file that the main window has just opened, not yet saved to the recent files on disk.
            string opened = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".cif");
            ContainerLocator.Container.Resolve<RecentFilesManager>().AddEntry(opened);

            var gallery = new VMGallery { SelectedCollection = GalleryCollection.Recent };

            Assert.Equal(opened, gallery.Items.First());
        }

        [Fact]
        public void AnEmptyFolderLeavesTheLibraryAsItWas()
        {
            var controller = new CDDatabaseController();
            uint phases = controller.NumDatabasePhases;
            FromFolder(controller, TempFolder(), true, () => throw new InvalidOperationException("nothing to build"));

            Assert.Equal(phases, controller.NumDatabasePhases);
        }

        /// <summary>
        /// A candidate with a code and no file is downloaded from the structure database that the
        /// preferences name, here the stand-in folder served on this machine, and then loaded.
        /// </summary>
        [Fact]
        public void ACandidateWithADatabaseCodeIsDownloadedAndLoaded()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string served = Path.Combine(Program, "..", "..", "..", "..", "..", "stubs", "StructureDatabase");
            var server = Process.Start(new ProcessStartInfo("python3", $"-m http.server {port} --bind 127.0.0.1 --directory \"{served}\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            var preferences = Preferences<CDPreferences>.Load(false);
            string address = preferences.UserPreferences.StructureDatabaseURL;
            try
            {
                preferences.UserPreferences.StructureDatabaseURL = $"http://127.0.0.1:{port}/";
                preferences.Save(true, false);
                WaitForServer(port);

                var loaded = new List<string>();
                events.GetEvent<LoadPathEvent>().Subscribe(loaded.Add);
                var panel = new VMPhaseID();
                var candidate = new CDDatabaseFitObject { DatabaseObject = new CDDatabaseObject { Title = "fluorite", CODCode = "9999901" } };
                panel.CandidatePhases = new List<CDDatabaseFitObject> { candidate };
                panel.SelectedCandidatePhase = candidate;
                panel.LoadPhaseIdCandidateCommand.Execute(null);

                Assert.Equal(File.ReadAllText(Path.Combine(served, "9999901.cif")), File.ReadAllText(Assert.Single(loaded)));

                // A code that the database doesn't hold loads nothing, and the command returns.
                candidate.DatabaseObject.CODCode = "9999900";
                panel.LoadPhaseIdCandidateCommand.Execute(null);
                Assert.Single(loaded);
            }
            finally
            {
                server.Kill();
                server.WaitForExit();
                preferences.UserPreferences.StructureDatabaseURL = address;
                preferences.Save(true, false);
            }
        }

        private static void WaitForServer(int port)
        {
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Show(string msg, System.Windows.Input.ICommand cancelCommand, double? maximum) { }
        public void Show(string msg) { }
        public void ShowSync(string msg, System.Windows.Input.ICommand cancelCommand) { }
        public void SetProgress(double percentage) { }
        public void IncrementProgress(double? maximum = null) { }
        public void Reset() { }
        public void Hide() { }
    }
}
