/*
 * Builds, stores and searches a binary diffraction database of crystal phases, used to identify a
 * phase from measured peak positions. A build runs on a BackgroundWorker. Structure files from a
 * folder or from the structures library are imported in batches, and their simulated X-ray (and
 * optionally neutron) reflexions are reduced to the strongest ones. These are encoded as
 * length-prefixed records, saved in the user's Personal folder, then read back through
 * LoadPhaseData. PhaseData, NumPhases and the lazily built PhaseIndex are shared state: the index
 * holds byte offsets into PhaseData, so it is cleared whenever the data is replaced and rebuilt on
 * the next search. IdentifyPhase narrows candidates peak by peak, starting from the strongest
 * observed peak, then ranks the survivors with ComparePeaks.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Input;
using DordaLio.Utils;
using DordaLio.Services;
using DordaLio.Model;
using DordaLio.Files;
using CymeTec;
using Prism.Ioc;
using Prism.Commands;
using CMGraphView.Model;

namespace DordaLio.ViewModel
{
    public class CDDatabaseController
    {
        // using a Phase Database...
        bool ImportSourceFilePaths;
        /// <summary>
        /// Set together with ImportSourceFilePaths before a worker run starts, and read by
        /// DatabaseObjectForFileURL for every file; when true, neutron reflexions are simulated as
        /// well as X-ray ones.
        /// </summary>
        bool GenerateNeutronData;
        /// <summary>
        /// Holds everything after the 16-byte file header: a run of records, each a 32-bit byte
        /// count followed by that many bytes of tagged parts; null when no database could be
        /// loaded.
        /// </summary>
        byte[] PhaseData;                 // the actual data for the phase database
        /// <summary>
        /// Entry n is the offset in PhaseData of record n's length prefix; built by IndexDatabase
        /// on the first search and reset to null whenever PhaseData is reloaded or cleared, since
        /// old offsets would point into the wrong records.
        /// </summary>
        uint[] PhaseIndex;                // optional index of the phase data
        /// <summary>
        /// Read from the file header on load and raised per batch while a database is built; the
        /// search loops use it as the number of records in PhaseData.
        /// </summary>
        uint NumPhases;                   // number of database phases

        /// <summary>
        /// Resolved from the container only when a database is built from the structures library.
        /// </summary>
        VMLibrary Library;                   // source library
        /// <summary>
        /// Stored by CreateDatabaseForFileURLs and invoked by the RunWorkerCompleted handler after
        /// a run that was not cancelled.
        /// </summary>
        Action CompletionAction;          // optional action to run once we are complete
        /// <summary>
        /// Resolved once in the constructor and used both by the UI-side handlers and by the worker
        /// thread.
        /// </summary>
        IProgressBarService ProgressBarService;

        /// <summary>
        /// Boxed into the single object argument of RunWorkerAsync and unboxed again in
        /// CreateDatabaseThread_DoWork; replace chooses between starting from empty data and
        /// extending PhaseData.
        /// </summary>
        public struct DatabaseCreationArgs
        {
            public bool replace;
            public List<string> fileURLs;
        };

        /// <summary>
        /// Order matters: the preferences must be loaded before LoadPhaseData runs, because
        /// ExternalDatabasePath reads the database path from UserPreferences.
        /// </summary>
        public CDDatabaseController()
        {
            // preferences
            Preferences = Preferences<CDPreferences>.Load(false);  // don't save anything
            UserPreferences = Preferences.UserPreferences;

            ProgressBarService = ContainerLocator.Container.Resolve<IProgressBarService>();

            // defaults
            ImportSourceFilePaths = true;
            GenerateNeutronData = false;

            // Loads the external database if the stored path names an existing file, otherwise the
            // one beside the executable; if neither loads, PhaseData is null and NumPhases stays
            // 0.
            PhaseData = LoadPhaseData(ref NumPhases);
            PhaseIndex = null;
        }

        /*
         This is the normalized structure of a .data phase file:
         
         VERS    (4 chars) (bytes 0-3)
         (int - currently version 3)
         DATA    (bytes 8-11)
         (int)   (bytes 12-15) - number of phases.

         Next, a series of one or more parts (in any order), each with the form:
         letter (char), 1 byte, followed by
         int (unsigned short) - telling us the number of bytes of data, followed by the data.
         */

        const uint CDDatabaseVersion = 3;

        /// <summary>
        /// A search needs at least this many observed peaks, counted both before and after dropping
        /// peaks whose Include flag is off.
        /// </summary>
        const int CDMinPeaksForPhaseID = 3;
        /// <summary>
        /// Caps three things: reflexions stored per phase, observed peaks used to narrow
        /// candidates, and the ranked candidates written to the log.
        /// </summary>
        const int CDMaxReflexionsForPhaseID = 20;

        const string CMSPublicationDataHeaderString = "Crystal structure data from: ";

        // Keys for database encoding

        const string CDDatabaseAKey = "A";
        const string CDDatabaseBKey = "B";
        const string CDDatabaseCKey = "C";
        const string CDDatabaseAlphaKey = "Alpha";
        const string CDDatabaseBetaKey = "Beta";
        const string CDDatabaseGammaKey = "Gamma";
        const string CDDatabaseDensityKey = "Density";
        const string CDDatabaseTitleKey = "Title";
        const string CDDatabaseFormulaKey = "Formula";
        const string CDDatabaseNotesKey = "Notes";
        const string CDDatabasePublicationKey = "Publication";
        const string CDDatabaseCODCodeKey = "CODCode";
        const string CDDatabaseFilenameKey = "Filename";
        const string CDDatabaseFilePathKey = "FilePath";
        const string CDDatabaseSpaceGroupSymbolKey = "SpaceGroupSymbol";
        const string CDDatabaseXRayReflexionsKey = "XRayRefs";
        const string CDDatabaseNeutronReflexionsKey = "NeutronRefs";

        //
        // Characters used to identify each type of data in the phase database file
        //
        const char CDDatabaseTitleChar = 'T';
        const char CDDatabaseFormulaChar = 'F';
        const char CDDatabaseSpaceGroupChar = 'S';
        const char CDDatabaseNotesChar = 'I';
        const char CDDatabaseJournalChar = 'J';
        const char CDDatabasePathChar = 'P';
        const char CDDatabaseCODCChar = 'C';
        const char CDDatabaseUnitCellChar = 'U';
        const char CDDatabaseDensityChar = 'D';
        const char CDDatabaseXRayReflexionsChar = 'X';
        const char CDDatabaseNeutronReflexionsChar = 'N';

        /// <summary>
        /// Loaded with saving disabled; SavePhaseData calls Save explicitly after storing the new
        /// database path.
        /// </summary>
        Preferences<CDPreferences> Preferences;
        CDPreferences UserPreferences;

        // Loading and saving a data file in native ('.data') format

        byte[] LoadPhaseData(ref uint numPhases)
        {
            // Reads the header and returns every byte after it as the record data, setting
            // numPhases from the header; any failure is logged and returns null. The index is
            // cleared first because its offsets belong to the data being replaced.
            ClearDatabaseIndex();

            // try external database first
            string filePath = ExternalDatabasePath();
            // The external path wins whenever the preference names a file that exists, so a
            // generated database takes precedence over the one shipped beside the executable.
            if (filePath == null) {
                // now the internal database
                filePath = InternalDatabasePath();
                if (filePath == null) {
                    WindowLog.Instance.Error("No internal or external diffraction databases found.");
                    return null;
                }
            }

            try {
                using (FileStream inputStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    using (BinaryReader fileData = new BinaryReader(inputStream))
                    {
                        // An empty file is rejected up front; a file shorter than the header makes
                        // a read throw, which the catch below logs.
                        if (fileData.BaseStream.Length == 0) {
                            WindowLog.Instance.Error("Error loading data from file");
                            return null;
                        }

                        // offset counts the bytes consumed, but the reads themselves advance the
                        // stream, so the header fields must be read in file order; offset reaches
                        // 16 before the data length is computed.
                        int offset = 0;

                        //
                        // First we need to check the version: VERS followed by int
                        //
                        uint versionTag = TagFromData(fileData, offset);
                        offset += 4;
                        // FourCharsToLong turns the expected tag into the same numeric form that
                        // TagFromData produces, so the two are compared as numbers.
                        if (versionTag != StringUtils.FourCharsToLong("VERS")) {
                            WindowLog.Instance.Error("Database loading failed: unable to locate version field");
                            return null;
                        }

                        //
                        // Check the version number directly follows
                        //
                        int databaseVersion = IntFromData(fileData, offset);
                        offset += 4;
                        // Any version other than CDDatabaseVersion is skipped, not only older
                        // ones.
                        if (databaseVersion != CDDatabaseVersion) {
                            string s = string.Format("Skipping database as its file version ({0}) is older than expected ({1})", 
                                databaseVersion, CDDatabaseVersion);
                            WindowLog.Instance.Error(s);
                            return null;
                        }

                        // get data chunk type
                        uint dataTag = TagFromData(fileData, offset);
                        offset += 4;
                        if (dataTag != StringUtils.FourCharsToLong("DATA")) {
                            WindowLog.Instance.Error("Database loading failed: unable to locate size field");
                            return null;
                        }

                        // read phase count (number of phases in the database)
                        numPhases = (uint)IntFromData(fileData, offset);
                        offset += 4;

                        // all the remaining database is the phase description
                        int dataLength = (int)(fileData.BaseStream.Length) - offset;
                        // Example: a 1,016-byte file leaves 1,000 bytes of records after the
                        // 16-byte header.
                        byte[] bytes = new byte[dataLength];
                        fileData.Read(bytes, 0, dataLength);
                        return bytes;
                    }
                }
            } catch (Exception ex) {
                string errStr = string.Format("Error reading database file: {0}", ex.ToString());
                WindowLog.Instance.Error(errStr);
                return null;
            }
        }

        /// <summary>
        /// Writes a 16-byte header (the VERS tag, the version, the DATA tag, the phase count)
        /// followed by the records. Null or empty data writes nothing and leaves the stored path
        /// unchanged.
        /// </summary>
        void SavePhaseData(byte[] dataToSave, int numPhases)
        {
            if (dataToSave == null || dataToSave.Length == 0) {
                return;
            }

            try {
                string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PhaseID.data");

                // FileMode.Create truncates any earlier database at the same path.
                using (FileStream outputStream = new FileStream(filePath, FileMode.Create))
                {
                    using (BinaryWriter fileData = new BinaryWriter(outputStream))
                    {
                        //
                        // Add the database version
                        //
                        AppendString("VERS", fileData);
                        // The VERS tag before this goes through AppendString, which writes only
                        // its four UTF-8 bytes, matching the four characters TagFromData reads
                        // back; the version follows as a 32-bit value.
                        AppendUInt32(CDDatabaseVersion, fileData);

                        //
                        // Add the actual database data
                        //
                        AppendString("DATA", fileData);
                        AppendUInt32((uint)numPhases, fileData);
                        fileData.Write(dataToSave);
                    }
                }

                // Storing the path and saving the preferences makes this file the external
                // database that LoadPhaseData tries first, here and whenever the constructor runs
                // again.
                UserPreferences.DiffractionDatabaseFilePath = filePath;
                Preferences.Save(true, false);

            } catch (Exception ex) {
                string errStr = string.Format("Error when saving database file: {0}", ex.ToString());
                Logger.Instance.Error(errStr);
            }
        }

        // external interface

        // Load a database from the internal storage...
        public void LoadInternalDatabase(Action block)
        {
            // Once the external file is gone, ExternalDatabasePath finds nothing and LoadPhaseData
            // falls through to the copy beside the executable.
            DeleteExternalDatabaseFile();
            ClearDatabaseIndex();

            // On this path the block runs synchronously; when no internal file exists the database
            // is generated on a worker, and the block runs only after that worker completes.
            if (InternalDatabasePath() != null) {
                PhaseData = LoadPhaseData(ref NumPhases);
                if (block != null) {
                    block();
                }
            } else {
                // we could not find a saved internal phase id database so build one using the preloaded source library
                CreateDatabaseFromStructuresLibrary(block);
                return;
            }
        }

        // Append phase data from a folder 
        public void AppendDatabaseFromFolder(string folderURL, bool saveFilePaths, bool useNeutrons, Action block)
        {
            // While the demo window is shown, nothing is appended and the block is never called;
            // CreateDatabaseFromFolder behaves the same way.
            if (VMUtils.WillShowDemoWindow()) {
                return;
            }

            DatabaseFromFolder(folderURL, saveFilePaths, useNeutrons, false, block);
        }

        // generate phase data from a folder of crystal structure files
        public void CreateDatabaseFromFolder(string folderURL, bool saveFilePaths, bool useNeutrons, Action block)
        {
            if (VMUtils.WillShowDemoWindow()) {
                return;
            }

            DatabaseFromFolder(folderURL, saveFilePaths, useNeutrons, true, block);
        }

        /// <summary>
        /// The work behind the two calls above, past their demo check: the library is replaced by
        /// the folder's structures, or they are appended to it.
        /// </summary>
        void DatabaseFromFolder(string folderURL, bool saveFilePaths, bool useNeutrons, bool replace, Action block)
        {
            // Every file under the folder and all its subfolders is queued, whatever its
            // extension; files that no importer accepts are dropped later and counted as rejected.
            List<string> filesList = Directory.EnumerateFiles(folderURL, "*", SearchOption.AllDirectories).ToList();

            // These fields are set before the worker starts and stay in effect for later runs
            // until they are set again.
            ImportSourceFilePaths = saveFilePaths;
            GenerateNeutronData = useNeutrons;
            CreateDatabaseForFileURLs(filesList, replace, block);
        }

        /// <summary>
        /// Rebuilds the whole database from every library element that has a file path; source
        /// paths are always stored, and the neutron setting is whatever the last folder run left.
        /// </summary>
        void CreateDatabaseFromStructuresLibrary(Action block)
        {
            if (VMUtils.WillShowDemoWindow()) {
                return;
            }

            Library = ContainerLocator.Container.Resolve<VMLibrary>();

            // get the list of all structure files in the library
            IList<VMLibraryElement> allElements = Library.GetDescendants();

            List<String>
            fileURLs = new List<String>();
            foreach (VMLibraryElement ele in allElements) {
                // now get the file URL in this element if there's one
                string filePath = ele.Path;
                // Elements with a null or empty Path are skipped.
                if (!string.IsNullOrEmpty(filePath)) {
                    fileURLs.Add(filePath);
                }
            }

            ImportSourceFilePaths = true;
            CreateDatabaseForFileURLs(fileURLs, true, block);
        }

        // Do the actual generation of a database from the files in a folder

        void CreateDatabaseForFileURLs(List<string> fileURLs, bool replace, Action block)
        {
            // make sure the index is flushed in case we hang or crash while generating the new database...
            ClearDatabaseIndex();

            // An empty list returns before the worker starts, so the progress bar never shows and
            // the completion block is not run.
            if (fileURLs == null || fileURLs.Count == 0) {
                return;
            }

            // A replacement deletes the external database file on disk before generation starts;
            // the new file is written only when the worker finishes. Appending keeps the data in
            // memory, which the worker extends.
            if (replace) {
                ClearDatabase();
            }

            BackgroundWorker createDatabaseThread = new BackgroundWorker();
            createDatabaseThread.WorkerReportsProgress = true;
            createDatabaseThread.WorkerSupportsCancellation = true;
            createDatabaseThread.DoWork += CreateDatabaseThread_DoWork;
            createDatabaseThread.ProgressChanged += CreateDatabaseThread_ProgressChanged;
            createDatabaseThread.RunWorkerCompleted += CreateDatabaseThread_RunWorkerCompleted;

            string msg = string.Format("Generating diffraction data for {0} structures...", fileURLs.Count);
            // Cancellation is cooperative: this command only requests it, and the worker checks
            // for it once per batch.
            ICommand cancelCommand = new DelegateCommand(() => {
                createDatabaseThread.CancelAsync();
            });
            // The bar's maximum of 100 matches the percentage that the worker reports.
            ProgressBarService.Show(msg, cancelCommand, 100.0);

            // Kept in a field because the RunWorkerCompleted handler has no other way to reach it.
            CompletionAction = block;  // optional

            DatabaseCreationArgs args = new DatabaseCreationArgs();
            args.replace = replace;
            args.fileURLs = fileURLs;
            createDatabaseThread.RunWorkerAsync(args);
        }

        /// <summary>
        /// Runs on the worker thread: decodes the files in batches of 100 and appends each batch's
        /// encoded records to newDatabase. It then saves the result and reloads it, so PhaseData
        /// and NumPhases come from the written file.
        /// </summary>
        void CreateDatabaseThread_DoWork(object sender, DoWorkEventArgs e)
        {
            // create a helper object to handle progress and cancellation messages
            ProgressManager progress = new ProgressManager(sender as BackgroundWorker, e, ProgressBarService);
            // RunWorkerAsync passed the struct boxed as object; the nullable cast unboxes it, and
            // the explicit cast throws if the argument was anything else.
            DatabaseCreationArgs? arg = e.Argument as DatabaseCreationArgs?;
            DatabaseCreationArgs creationArgs = (DatabaseCreationArgs)arg;
            List<string> fileURLs = creationArgs.fileURLs;

            List<byte> newDatabase;
            // WindowLog's appender writes to the log window on the UI thread itself.
            if (creationArgs.replace) {
                WindowLog.Instance.Info("Clearing existing diffraction data...");
                // creating a new database from scratch
                newDatabase = new List<byte>();
                NumPhases = 0;
            } else {
                // appending a new database to an existing one
                WindowLog.Instance.Info("Preparing to append new diffraction data...");
                // Appending starts from a copy of the loaded records and keeps NumPhases, so the
                // new counts add to the existing total.
                newDatabase = PhaseData.ToList();
            }

            // Each file is worth this fraction of the bar; with 250 files it is 0.004.
            double oneOverNumFiles = 1.0 / (1.0 * fileURLs.Count);

            double progressSoFar = 0.0;

            // set up timing code - START
            Stopwatch timer = Stopwatch.StartNew();

            int numFilesRejected = 0;
            int numFiles = fileURLs.Count;
            int batchSize = 100;

            int totalProcessed = 0;

            // Example with 250 files: the batches cover indices 0-99, 100-199 and 200-249, and
            // progress reaches 40%, 80% and 100%.
            for (int fileIndex = 0; fileIndex < numFiles; fileIndex += batchSize) {
                List<String> fileBatch = new List<string>();
                for (int i = fileIndex; i < numFiles && i < (fileIndex + batchSize); i++) {
                    string theFile = fileURLs[i];
                    fileBatch.Add(theFile);
                }

                List<CDDatabaseObject> theDatabase = DatabaseObjectsForFileURLs(fileBatch);

                // Files for which no object could be built make up the gap between the batch size
                // and the number of objects returned.
                int numRejected = fileBatch.Count - theDatabase.Count;
                numFilesRejected += numRejected;

                // check if we are being cancelled
                if (progress.IsCancel()) {
                    // Cancellation is checked after a batch is decoded but before it is added, so
                    // that batch is discarded while the earlier batches are still saved below.
                    break;
                }

                // convert to array of bytes
                byte[] dataRepresentation = DataForArray(theDatabase);

                // add to the ongoing database
                newDatabase.AddRange(dataRepresentation);
                // NumPhases counts records actually written, not files read, which keeps it equal
                // to the record count that IndexDatabase walks.
                NumPhases += (uint)theDatabase.Count;

                totalProcessed += fileBatch.Count;

                string s = string.Format("Processed {0} of {1} files (rejected {2})", totalProcessed, fileURLs.Count, numFilesRejected);
                progressSoFar += (fileBatch.Count * oneOverNumFiles);
                ProgressBarService.Show(s);
                progress.SetProgress((int)(progressSoFar * 100.0));
            }

            // timing code
            double timeTaken = timer.Elapsed.TotalSeconds;
            string str = string.Format("time taken for {0} database files: {1:F3}f s ({2:F3}f ms/file)", 
                NumPhases, timeTaken, 1000.0 * timeTaken / (1.0 * NumPhases));
            WindowLog.Instance.Info(str);
            if (numFilesRejected > 0) {
                str = string.Format("Rejected {0} files ({1:F2}%)", numFilesRejected, 100.0*numFilesRejected/(1.0*numFiles));
                WindowLog.Instance.Info(str);
            }

            // timing code - FINISH

            // we have a new database - flush to disk
            SavePhaseData(newDatabase.ToArray(), (int)NumPhases);

            // Resetting both values before the reload means that if the reload fails, HasDatabase
            // reports no database.
            PhaseData = null;
            NumPhases = 0;
            PhaseData = LoadPhaseData(ref NumPhases);

            e.Result = true;
            ProgressBarService.Hide();
        }

        /// <summary>
        /// Runs once the worker finishes; when the run is reported as cancelled, it returns before
        /// hiding the bar and before running the completion action.
        /// </summary>
        void CreateDatabaseThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled) {
                return;
            }

            ProgressBarService.Hide();

            // did we provide a completion block?
            if (CompletionAction != null) {
                CompletionAction();
            }
        }

        /// <summary>
        /// Receives the percentages reported by the worker and forwards them to the bar.
        /// </summary>
        void CreateDatabaseThread_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ProgressBarService.SetProgress(e.ProgressPercentage);
        }

        /// <summary>
        /// Returns one object per file that imported and simulated successfully, in input order;
        /// failures are logged and left out, which is how the caller counts rejections. The worker
        /// never passes an empty batch, so the null return does not reach it.
        /// </summary>
        List<CDDatabaseObject> DatabaseObjectsForFileURLs(List<string> fileURLs)
        {
            if (fileURLs == null || fileURLs.Count == 0) {
                return null;
            }

            // A clone is used, so raising the reflexion cap and switching SimulationType per file
            // leaves the shared plot settings unchanged; the same clone serves the whole batch.
            CDPlotSpecs ps = CDPlotSpecs.Instance.Clone();
            // Simulation is capped at 1000 reflexions per crystal; StrongestReflexionsForCrystal
            // later keeps at most CDMaxReflexionsForPhaseID of them.
            ps.MaxNumReflexions = 1000;
            ps.RestrictNumReflexions = true;
            List<CDDatabaseObject> dataObjects = new List<CDDatabaseObject>();

            foreach (string fileURL in fileURLs) {

                string logText = string.Format("Reading file: {0}", Path.GetFileName(fileURL));
                WindowLog.Instance.Info(logText);

                CDDatabaseObject theObject = DatabaseObjectForFileURL(fileURL, ps);
                if (theObject != null) {
                    dataObjects.Add(theObject);
                } else {
                    string errorMessage = string.Format("*** Error processing structure: {0} ***", Path.GetFileName(fileURL));
                    WindowLog.Instance.Error(errorMessage);
                }
            }

            return dataObjects;
        }

        /// <summary>
        /// Imports one structure file, simulates its reflexions, and copies the cell, density,
        /// names and reflexions into a new record object. Returns null when there is no importer,
        /// the import fails, no patterns come back, or every requested simulation fails.
        /// </summary>
        CDDatabaseObject DatabaseObjectForFileURL(string fileURL, CDPlotSpecs ps)
        {
            CDDatabaseObject phaseObject = null;

            FileImporter importer = FileImporter.GetFileImporter(fileURL, false, false);
            if (importer == null) {
                return null;
            }

            // Importer errors are suppressed; this class logs its own message for each rejected
            // file instead.
            importer.HideErrors = true;
            bool importSuccess = importer.Import(false);    // save converted files? No
            if (!importSuccess) {
                return null;
            }

            List<CDPattern> patterns = importer.Patterns;
            if (patterns == null || patterns.Count == 0) {
                return null;
            }
                 
            // Only the first pattern's crystal is used, even if the file yields several.
            CDCrystalPattern firstPattern = patterns.FirstOrDefault() as CDCrystalPattern;

            List<CDDatabaseReflexion> xrds = null;
            List<CDDatabaseReflexion> neutrons = null;

            // SimulationType must be set before each call, because the same settings object is
            // reused for every file and for both kinds of simulation.
            ps.SimulationType = SimulationType.XRD;
            xrds = StrongestReflexionsForCrystal(firstPattern.Crystal, ps);

            if (GenerateNeutronData) {
                ps.SimulationType = SimulationType.Neutrons;
                neutrons = StrongestReflexionsForCrystal(firstPattern.Crystal, ps);
            }

            // An object is kept if either simulation succeeds, so a record can carry one kind of
            // reflexion list while the other is null.
            if (xrds == null && neutrons == null) {
                // simulation failed...
                string errorString = string.Format("Failed to generate intensities for file: {0}", Path.GetFileName(fileURL));
                WindowLog.Instance.Error(errorString);
                return null;
            }

            phaseObject = new CDDatabaseObject();

            CMCrystal theCrystal = firstPattern.Crystal;     // cache for convenience

            phaseObject.A              = theCrystal.A;
            phaseObject.B              = theCrystal.B;
            phaseObject.C              = theCrystal.C;
            phaseObject.Alpha          = theCrystal.Alpha;
            phaseObject.Beta           = theCrystal.Beta;
            phaseObject.Gamma          = theCrystal.Gamma;
            phaseObject.Density        = theCrystal.CalculateDensity();
            phaseObject.Title          = firstPattern.Title;
            phaseObject.Formula        = theCrystal.FormulaString();
            phaseObject.SpaceGroupSymbol = theCrystal.SpaceGroupSymbol;

            // The sequences replaced are a literal backslash followed by n or t, two characters
            // each, not actual newline or tab characters.
            string notes = theCrystal.Notes.Replace("\\n", " ");    // notes without newlines
            notes = notes.Replace("\\t", " ");                      // notes without tabs

            phaseObject.Publication   = null;
            phaseObject.Notes = notes;

            if (ImportSourceFilePaths) {
                phaseObject.Filepath = fileURL;
            }

            phaseObject.XRayRefs = xrds;
            phaseObject.NeutronRefs = neutrons;

            return phaseObject;
        }

        // query the phase database

        public bool HasDatabase()
        {
            // Requires both loaded record bytes and a non-zero phase count.
            if (PhaseData != null && NumPhases > 0) {
                return true;
            }
            return false;
        }
        public uint NumDatabasePhases {
            get { return NumPhases; }
        }

        /// <summary>
        /// Clears memory and the external file on disk; the internal copy beside the executable is
        /// left in place for a later LoadPhaseData to fall back to.
        /// </summary>
        public void ClearDatabase()
        {
            // memory based data
            PhaseData = null;
            ClearDatabaseIndex();

            // remove existing database data on disk
            DeleteExternalDatabaseFile();
        }

        void ClearDatabaseIndex()
        {
            // memory based data
            if (PhaseIndex != null) {
                PhaseIndex = null;
            }
        }

        /// <summary>
        /// Walks the length prefixes from the start of PhaseData and records each record's offset.
        /// Example: records of 50 and 70 payload bytes give offsets 0 and 54, and the walk would
        /// next look at 128. The loop stops early if the offsets reach the end of the data.
        /// </summary>
        void IndexDatabase()
        {
            Stopwatch timer = new Stopwatch();
            timer.Start();

            ClearDatabaseIndex();

            PhaseIndex = new uint[NumPhases];

            uint dataSize = (uint)PhaseData.Length;
            uint dataIndex = 0;
            for (uint n = 0; n < NumPhases; n++) {
                if (dataIndex >= dataSize) {
                    break;
                }

                PhaseIndex[n] = dataIndex;
                // The 32-bit prefix written by AppendData gives the payload length, which excludes
                // the four prefix bytes themselves.
                uint bytesInRecord = (uint)IntFromData(PhaseData, (int)dataIndex);
                dataIndex += 4;
                dataIndex += bytesInRecord;
            }

            string s = string.Format("Time to index {0} phases: {1:F3} s", NumPhases, timer.Elapsed.TotalSeconds);
            WindowLog.Instance.Info(s);
        }

        /// <summary>
        /// Simulates the pattern, merges reflexions closer together than the instrumental
        /// broadening, and keeps the CDMaxReflexionsForPhaseID strongest, with intensities relative
        /// to the strongest one. Returns them in descending d-spacing, or null if the simulation
        /// fails.
        /// </summary>
        List<CDDatabaseReflexion> StrongestReflexionsForCrystal(CMCrystal crystal, CDPlotSpecs ps)
        {
            // calculate the diffraction for this crystal and return strongest reflexions
            if (!crystal.CalculateDiffract(ps, false)) {   // write in/out files?  NO
                return null;
            }

            List<CDReflexion> oldRefs = crystal.Reflexions;
            List<CDReflexion> relevantRefs = new List<CDReflexion>();

            // remove overlapping reflexions
            // assume refs are in two-theta order already
            CDReflexion lastRef = null;
            // Each reflexion is compared only with the last kept one, so a run of close peaks
            // collapses into the first of them. Example: at 30.00 and 30.05 degrees with a
            // broadening of 0.1, the second merges into the first.
            foreach (CDReflexion reflexion in oldRefs) {
                bool overlapping = false;
                if (lastRef != null) {
                    double broadening = ps.InstrumentalBroadening(reflexion.TwoTheta);
                    double delta2theta = Math.Abs(reflexion.TwoTheta - lastRef.TwoTheta);
                    if (delta2theta < broadening) {
                        overlapping = true;
                        lastRef.Intensity += reflexion.Intensity;
                        // Intensities add, and the d-spacing becomes the mean of the two; the kept
                        // reflexion's two-theta is not changed, so later comparisons still measure
                        // from it.
                        lastRef.DSpacing = 0.5 * (lastRef.DSpacing + reflexion.DSpacing);
                        // just merged reflections 'reflexion' and 'lastRef'
                    }
                }
                if (!overlapping) {
                    relevantRefs.Add(reflexion);
                    lastRef = reflexion;
                }
            }

            // we no longer need the reflexions in order of two-theta...
            List<CDReflexion> orderedRefs = relevantRefs.OrderByDescending(r => r.Intensity).ToList();

            // scale by strongest reflexion
            CDReflexion strongRef = orderedRefs.First();

            List<CDDatabaseReflexion> newRefs = new List<CDDatabaseReflexion>();
            // we only store the strongest reflexions
            int num = 0;
            foreach (CDReflexion reflexion in orderedRefs) {
                CDDatabaseReflexion databaseReflexion = new CDDatabaseReflexion();
                databaseReflexion.H = reflexion.H;
                databaseReflexion.K = reflexion.K;
                databaseReflexion.L = reflexion.L;
                databaseReflexion.DSpacing = reflexion.DSpacing;
                // Relative intensities fall between 0 and 1, with the strongest reflexion exactly
                // 1. Example: 450 against a strongest of 900 gives 0.5.
                databaseReflexion.RelativeIntensity = reflexion.Intensity / strongRef.Intensity;
                newRefs.Add(databaseReflexion);

                // The pre-increment stops the loop right after the twentieth reflexion is added.
                if (++num == CDMaxReflexionsForPhaseID) {
                    break;
                }
            }

            // reorder by descending  d-spacing
            newRefs = newRefs.OrderByDescending(r => r.DSpacing).ToList();

            return newRefs;
        }

        /// <summary>
        /// Decodes a new object from the record on every call, so each full-database scan decodes
        /// all records again. Returns null when the index has not been built or index is out of
        /// range.
        /// </summary>
        CDDatabaseObject DatabaseObjectAtIndex(uint index)
        {
            if (PhaseIndex == null) {
                return null;
            }
            if (index >= NumPhases) {
                return null;
            }

            uint offset = PhaseIndex[index];
            uint numBytes = (uint)IntFromData(PhaseData, (int)offset);
            offset += 4;

            byte[] record = new byte[numBytes];
            // The bytes after the prefix are copied out, so DatabaseObjectFromData can parse the
            // record from offset zero.
            Array.Copy(PhaseData, offset, record, 0, numBytes);
            return DatabaseObjectFromData(record, (int)numBytes);
        }

        // Encode the database into an array of bytes
        byte[] DataForArray(List<CDDatabaseObject> theDatabase)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter fileData = new BinaryWriter(ms))
                {
                    // AppendData with an empty tag writes no tag bytes, so each record is just a
                    // 32-bit length followed by the payload, the layout that IndexDatabase
                    // expects.
                    foreach (CDDatabaseObject obj in theDatabase) {
                        AppendData(obj.DataRepresentation(), fileData, "");
                    }
                    return ms.ToArray();
                }
            }
        }

        //
        // File I/O
        //

        void DeleteExternalDatabaseFile()
        {
            // delete any existing external database
            string oldFilePath = UserPreferences.DiffractionDatabaseFilePath;
            // Only the file is deleted and any error is ignored; the path stays in the
            // preferences, and ExternalDatabasePath returns null once the file no longer exists.
            if (oldFilePath != null) {
                // remove existing file
                try {
                    File.Delete(oldFilePath);
                } catch(Exception) {
                    // do nothing...
                }
            }
        }


        // check for an external phaseID database path
        string ExternalDatabasePath()
        {
            string path = UserPreferences.DiffractionDatabaseFilePath;
            // A path still kept in the preferences after its file is gone is treated as absent.
            if (path != null && File.Exists(path)) {
                return path;
            }
            return null;
        }

        string InternalDatabasePath()
        {
            // check for an internal phaseID database path
            string executingPath = VMUtils.GetExecutingPath();
            string cdPhaseID = "PhaseID.data";
            // The shipped database sits beside the executable under the same file name that
            // SavePhaseData uses in the Personal folder.
            string fileURL = Path.Combine(executingPath, cdPhaseID);

            if (File.Exists(fileURL)) {
                return fileURL;
            }

            return null;
        }

        //
        // Identify a phase in the database given a set of user-defined peak positions
        //

        public List<CDDatabaseFitObject> IdentifyPhase(List<CDPeakPosition> fittedPeaks, CMRange dRange, double maxDeltaD, bool useXRays)
        {
            // Returns null when there are fewer than CDMinPeaksForPhaseID peaks, no loaded data,
            // or fewer than that many peaks left after dropping those with Include off.
            if (fittedPeaks == null || fittedPeaks.Count < CDMinPeaksForPhaseID) {       // no peaks!
                return null;
            }

            if (PhaseData == null || NumPhases == 0) {  // no phase data!
                return null;
            }

            List<CDPeakPosition> includedPeaks = fittedPeaks.Where(p => p.Include).ToList();
            if (includedPeaks.Count < CDMinPeaksForPhaseID) {
                return null;
            }

            // order peaks by decreasing d-spacing (normally they should already be ordered)
            List<CDPeakPosition> sortedPeaks = includedPeaks.OrderByDescending(p => p.DSpacing).ToList();
            // Peaks are passed in descending d-spacing; HanawaltIdentifyPhase re-sorts its own
            // copy by intensity for narrowing, but scores with this d-ordered list.
            return HanawaltIdentifyPhase(sortedPeaks, dRange, maxDeltaD, useXRays);
        }

        /// <summary>
        /// Narrows the database with the strongest observed peak first, then with each
        /// next-strongest one, up to CDMaxReflexionsForPhaseID peaks, and scores the survivors.
        /// Returns null if the first peak matches nothing; otherwise returns every survivor, sorted
        /// by descending score.
        /// </summary>
        List<CDDatabaseFitObject> HanawaltIdentifyPhase(List<CDPeakPosition> obsPeaks, CMRange dRange, double maxDeltaD, bool useXRays)
        {
            Stopwatch timer = Stopwatch.StartNew();

            List<CDPeakPosition> sortedPeaks = obsPeaks.OrderByDescending(p => p.RelativeIntensity).ToList();
            int numPeaksToUse = Math.Min(obsPeaks.Count, CDMaxReflexionsForPhaseID);

            string msg = string.Format("Starting Phase ID using {0} peaks...", numPeaksToUse);
            WindowLog.Instance.Info(msg);

            // The first stage scans the whole database through the index; later stages only filter
            // the list already in memory.
            CDPeakPosition peakPos = sortedPeaks[0];

            // First, find phases with matching reflexions...
            List<CDDatabaseObject> matching = PhasesInDatabaseMatchingPeakAt(peakPos.DSpacing, maxDeltaD, useXRays);
            if (matching == null || matching.Count == 0) {
                return null;
            }

            msg = string.Format("- after stage 1 we have {0} candidate phases", matching.Count);
            WindowLog.Instance.Info(msg);

            // iteratively reduce the matching phases
            List<CDDatabaseObject> currentObjects = matching;
            for (int n = 1; n < numPeaksToUse; n++) {
                peakPos = sortedPeaks[n];

                matching = PhasesInArray(currentObjects, peakPos.DSpacing, maxDeltaD, useXRays);
                msg = string.Format("- after stage {0} we have {1} candidate phases", 1 + n, matching.Count);
                WindowLog.Instance.Info(msg);

                // A peak that would eliminate every candidate is ignored, and narrowing stops with
                // the previous list. Example: 300 candidates, then 40, then 0 gives a result of
                // those 40.
                if (matching.Count == 0) {
                    // if we are going to get zero phases, use old list and break now...
                    matching = currentObjects;
                    break;
                }
                // A single remaining candidate ends narrowing early, since further peaks could
                // only remove it.
                if (matching.Count == 1) {
                    // don't go any further
                    break;
                }
                currentObjects = matching;
            }

            // create a list of DBFit objects for the remaining matching objects
            List<CDDatabaseFitObject> fittedObjects = new List<CDDatabaseFitObject>();
            foreach (CDDatabaseObject theObject in matching) {
                // Each candidate is scored on all of its reflexions inside dRange against all
                // observed peaks, not only the peaks used for narrowing.
                List<CDPeakPosition> dbPeaks = PeakPositionsInRange(dRange, theObject, useXRays);

                // now compare these simulated peaks to the observed ones to generate a score for this database object
                double dbScore = ComparePeaks(dbPeaks, obsPeaks, maxDeltaD);

                string name = theObject.Title;
                msg = string.Format("\t{0} ({1} vs {2} peaks) score: {3:F3}", name, dbPeaks.Count, obsPeaks.Count, dbScore);
                WindowLog.Instance.Info(msg);

                CDDatabaseFitObject fitObj = new CDDatabaseFitObject();
                fitObj.DatabaseObject = theObject;
                fitObj.Score = dbScore;
                fittedObjects.Add(fitObj);
            }

            // output the candidate phases
            int MaxNumPhasesToReport = CDMaxReflexionsForPhaseID;
            int index = 0;

            // The list is sorted before logging, and this sorted list is what the method returns.
            fittedObjects = fittedObjects.OrderByDescending(m => m.Score).ToList();

            foreach (CDDatabaseFitObject fo in fittedObjects) {
                string name = fo.Title;
                msg = string.Format("\t{0,3}. {1} {2:F1}%", 1 + index, name, fo.Score * 100.0);
                WindowLog.Instance.Info(msg);

                // Logging stops once the counter passes MaxNumPhasesToReport; the returned list is
                // not shortened.
                if (++index > MaxNumPhasesToReport) {
                    break;
                }
            }

            msg = string.Format("Time taken to search {0} structures: {1:F3} secs", NumPhases, timer.Elapsed.TotalSeconds);
            WindowLog.Instance.Info(msg);

            return fittedObjects;
        }

        /// <summary>
        /// Converts a record's reflexions in range into peak positions, setting only d-spacing and
        /// relative intensity, the two values ComparePeaks uses.
        /// </summary>
        List<CDPeakPosition> PeakPositionsInRange(CMRange range, CDDatabaseObject thePhase, bool useXRays)
        {
            List<CDDatabaseReflexion> refs = thePhase.ReflexionsInRange(range, useXRays);
            List<CDPeakPosition> peaks = new List<CDPeakPosition>();
            foreach (CDDatabaseReflexion dbRef in refs) {
                CDPeakPosition position = new CDPeakPosition();
                position.DSpacing = dbRef.DSpacing;
                position.RelativeIntensity = dbRef.RelativeIntensity;
                peaks.Add(position);
            }
            return peaks;
        }

        // compare two sets of peaks (d-spacings and intensities)

        double ComparePeaks(List<CDPeakPosition> candidatePeaks, List<CDPeakPosition> referencePeaks, double maxDeltaD)
        {
            // After the swap, referencePeaks is the longer list, so the score averages over the
            // larger set and each unmatched extra peak counts as a full miss.
            if (candidatePeaks.Count > referencePeaks.Count) {
                // swap lists so that "candidates" has fewer peaks that "reference"
                List<CDPeakPosition> temp = candidatePeaks.ToList();
                candidatePeaks = referencePeaks;
                referencePeaks = temp;
            }

            double sum = 0.0;
            double diff = 0.0;

            // For each reference peak, the match is the strongest candidate within maxDeltaD; one
            // candidate may match several reference peaks.
            foreach (CDPeakPosition refPeak in referencePeaks) {
                CDPeakPosition bestPeak = null;
                foreach (CDPeakPosition candPeak in candidatePeaks) {
                    //
                    // For the best fit we should do a simple local minimization on d, but lets keep this simple for now
                    //
                    if (Math.Abs(refPeak.DSpacing - candPeak.DSpacing) < maxDeltaD) {
                        if (bestPeak != null) {
                            // if more than one candidate, pick the one with the greatest intensity
                            if (candPeak.RelativeIntensity > bestPeak.RelativeIntensity) {
                                bestPeak = candPeak;
                            }
                        } else {
                            bestPeak = candPeak;
                        }
                    }
                }

                //
                // If we find a match in intensity then we calculate a value proportional to the difference, if there
                // is no match we assign one to indicate a poor match
                //
                if (bestPeak != null) {
                    diff = Math.Abs(refPeak.RelativeIntensity - bestPeak.RelativeIntensity);
                } else {
                    diff = 1.0;
                }
                sum += diff;
            }
            // Example: reference intensities 1.0, 0.5 and 0.2, with matches at 0.9 and 0.5 and
            // none for the third, give differences 0.1, 0 and 1. That is an average of 0.367 and a
            // score of 0.633.
            double avgDiff = sum / (1.0 * referencePeaks.Count);

            // calculate the score, will be 1 for a perfect match and 0.0 for a totally different 
            double score = 1.0 - avgDiff;
            return score;
        }

        List<CDDatabaseObject> PhasesInDatabaseMatchingPeakAt(double dObs, double maxDeltaD, bool useXRays)
        {
            // The index is built on demand, because DatabaseObjectAtIndex returns null without it.
            if (PhaseIndex == null) {
                IndexDatabase();
            }

            List<CDDatabaseObject> matchingObjects = new List<CDDatabaseObject>();

            // The window is symmetric about the observed d: for 3.34 with maxDeltaD 0.02 it spans
            // 3.32 to 3.36.
            CMRange range = new CMRange(dObs - maxDeltaD, dObs + maxDeltaD);

            for (int n = 0; n < NumPhases; n++) {
                // get the data object at index n
                CDDatabaseObject theObject = DatabaseObjectAtIndex((uint)n);
                if (theObject != null) {
                    // A phase is kept when StrongestReflexionInRange returns a non-null reflexion
                    // of the chosen radiation for the window.
                    if (theObject.StrongestReflexionInRange(range, useXRays) != null) {
                        matchingObjects.Add(theObject);
                    }
                }
            }
            return matchingObjects;
        }

        /// <summary>
        /// Applies the same window test as the full scan to an already decoded list, so no record
        /// bytes are decoded again.
        /// </summary>
        List<CDDatabaseObject> PhasesInArray(List<CDDatabaseObject> srcObjects, double dObs, double maxDeltaD, bool useXRays)
        {
            List<CDDatabaseObject> matchingObjects = new List<CDDatabaseObject>();
            CMRange range = new CMRange(dObs - maxDeltaD, dObs + maxDeltaD);

            foreach (CDDatabaseObject theObject in srcObjects) {
                if (theObject.StrongestReflexionInRange(range, useXRays) != null) {
                    matchingObjects.Add(theObject);
                }
            }
            return matchingObjects;
        }
        
        //
        // Decode the data
        //
        uint TagFromData(BinaryReader fileData, int loc)
        {
            // Reads the next four characters at the reader's current position, so calls must
            // follow the order of the file.
            return (uint)StringUtils.FourCharsToLong(new string(fileData.ReadChars(4)));
        }

        int IntFromData(BinaryReader fileData, int loc)
        {
            // Reads four bytes at the reader's current position as an unsigned value and casts the
            // result to int.
            return (int)fileData.ReadUInt32();
        }

        int IntFromData(byte[] srcBytes, int loc)
        {
            // Reads four bytes at loc as an int; used for the record length prefixes.
            return BitConverter.ToInt32(srcBytes, loc);
        }

        UInt16 ShortFromBytes(byte[] srcBytes, int loc)
        {
            // Reads the 16-bit part lengths, reflexion counts and scaled intensities.
            return BitConverter.ToUInt16(srcBytes, loc);
        }

        string StringFromBytes(byte[] srcChars, int len)
        {
            // A zero length gives null rather than an empty string.
            if (srcChars == null || len == 0) {
                return null;
            }

            byte[] newBytes = new byte[len];
            Array.Copy(srcChars, newBytes, len);
            return Encoding.UTF8.GetString(newBytes);
        }

        double FloatFromBytes(byte[] srcBytes, int loc)
        {
            return BitConverter.ToSingle(srcBytes, loc);
        }

        /// <summary>
        /// Parses a record as a run of parts, each a one-byte tag, a 16-bit length and that many
        /// data bytes, filling the matching property of a new object. Parts may come in any order.
        /// </summary>
        CDDatabaseObject DatabaseObjectFromData(byte[] record, int bufferLen)
        {
            if (record == null || bufferLen == 0) {
                return null;
            }

            int index = 0;
            CDDatabaseObject dbObject = new CDDatabaseObject();

            while (index < bufferLen) {
                // The tag byte is widened directly to a char, so its value compares equal to the
                // single-letter constants.
                char theChar = (char)record[index++];
                UInt16 numBytes = ShortFromBytes(record, index);
                index += 2;

                // create a pointer to the next segment
                byte[] dataBytes = new byte[numBytes];
                Array.Copy(record, index, dataBytes, 0, numBytes);
                // Advancing by the part's own length lets tags that are not decoded be stepped
                // over without reading their content.
                index += numBytes;      // now pointing to the next pair of  (type, numBytes)

                switch (theChar) {
                    case CDDatabaseTitleChar:
                        dbObject.Title = StringFromBytes(dataBytes, numBytes);
                        break;
                    case CDDatabaseFormulaChar:
                        dbObject.Formula = StringFromBytes(dataBytes, numBytes);
                        break;
                    case CDDatabaseSpaceGroupChar:
                        dbObject.SpaceGroupSymbol = StringFromBytes(dataBytes, numBytes);
                        break;
                    case CDDatabaseNotesChar:
                        dbObject.Notes = StringFromBytes(dataBytes, numBytes);
                        break;
                    case CDDatabaseJournalChar:
                        dbObject.Publication = StringFromBytes(dataBytes, numBytes);
                        break;
                    case CDDatabaseCODCChar:
                        dbObject.CODCode = StringFromBytes(dataBytes, numBytes);
                        break;
                    case CDDatabasePathChar:
                        dbObject.Filepath = StringFromBytes(dataBytes, numBytes);
                        break;
                    case CDDatabaseUnitCellChar:
                        UnitCellFromBytes(dataBytes, numBytes, dbObject);
                        break;
                    case CDDatabaseDensityChar:
                        // Only the first four bytes of the density part are read, as a
                        // single-precision float.
                        dbObject.Density = FloatFromBytes(dataBytes, 0);
                        break;
                    case CDDatabaseXRayReflexionsChar:
                        dbObject.XRayRefs = ReflexionsFromBytes(dataBytes, numBytes);
                        break;
                    case CDDatabaseNeutronReflexionsChar:
                        dbObject.NeutronRefs = ReflexionsFromBytes(dataBytes, numBytes);
                        break;
                    // These tags and any other value are skipped; their bytes were already stepped
                    // over above.
                    case 'E':
                    case 'G':
                    case 'H':
                    case 'K':
                    case 'L':
                    case 'M':
                    case 'O':
                    case 'Q':
                    case 'R':
                        break;
                    default:
                        break;
                }
            }
            return dbObject;
        }

        /// <summary>
        /// Each reflexion is nine bytes: h, k and l as single bytes, the d-spacing as a 4-byte
        /// float, then a 16-bit intensity. Example: a stored intensity of 65535 gives 1.0, and
        /// 32768 gives about 0.5.
        /// </summary>
        CDDatabaseReflexion DatabaseReflexionFromData(byte[] srcBytes, int bufferLen)
        {
            if (srcBytes == null || bufferLen == 0) {
                return null;
            }

            int index = 0;

            CDDatabaseReflexion dbr = new CDDatabaseReflexion();
            dbr.H = srcBytes[index]; ++index;
            dbr.K = srcBytes[index]; ++index;
            dbr.L = srcBytes[index]; ++index;
            dbr.DSpacing = FloatFromBytes(srcBytes, index); index += 4;

            UInt16 scaledIntensity = ShortFromBytes(srcBytes, index);
            dbr.RelativeIntensity = (1.0 * scaledIntensity) / 65535.0;
            return dbr;
        }

        List<CDDatabaseReflexion> ReflexionsFromBytes(byte[] srcBytes, int dataLen)
        {
            int index = 0;
            // The part starts with a 16-bit reflexion count; a count of zero returns null rather
            // than an empty list.
            UInt16 numReflexions = ShortFromBytes(srcBytes, index); index += 2;

            if (numReflexions > 0) {
                // The size of one reflexion is found by dividing the remaining bytes by the count.
                // Example: 20 reflexions in a 182-byte part give (182 − 2) / 20 = 9 bytes each.
                int sizeRef = (dataLen - 2) / numReflexions;

                List<CDDatabaseReflexion> theRefs = new List<CDDatabaseReflexion>();
                for (int r=0; r < numReflexions; r++) {
                    byte[] record = new byte[sizeRef];

                    try {
                        Array.Copy(srcBytes, index, record, 0, sizeRef);
                    } catch(Exception) {
                        throw;
                    }

                    CDDatabaseReflexion dbr = DatabaseReflexionFromData(record, sizeRef);
                    index += sizeRef;
                    if (dbr != null) {
                        theRefs.Add(dbr);
                    }
                }

                return theRefs;
            }
            return null;
        }

        /// <summary>
        /// Reads six consecutive 4-byte floats, 24 bytes in all: a, b and c, then alpha, beta and
        /// gamma.
        /// </summary>
        void UnitCellFromBytes(byte[] bytes, int len, CDDatabaseObject obj)
        {
            if (bytes == null || len == 0) {
                return;
            }

            int index = 0;

            obj.A = FloatFromBytes(bytes, index); index += 4;
            obj.B = FloatFromBytes(bytes, index); index += 4;
            obj.C = FloatFromBytes(bytes, index); index += 4;
            obj.Alpha = FloatFromBytes(bytes, index); index += 4;
            obj.Beta = FloatFromBytes(bytes, index); index += 4;
            obj.Gamma = FloatFromBytes(bytes, index); index += 4;
        }

        // Encoding Functions

        //
        // Add a string to memory with the format:    [tag] [int] [string]
        //
        public static void AppendString(string theString, BinaryWriter mData, string tag)
        {
            // Writes the tag's bytes, then a 32-bit length taken from theString.Length (zero for
            // null or empty), then the string's UTF-8 bytes.
            AppendString(tag, mData);

            uint strLen = 0;
            if (!string.IsNullOrEmpty(theString)) {
                strLen = (uint)theString.Length;
            }

            AppendUInt32(strLen, mData);
            AppendString(theString, mData);
        }

        //
        // Add a string to memory with the format:    [string]
        //
        public static void AppendString(string theString, BinaryWriter mData)
        {
            // Writes raw UTF-8 bytes with no length or terminator; null or empty strings write
            // nothing, which lets an empty tag vanish from the output.
            if (!string.IsNullOrEmpty(theString)) {
                byte[] utf8Bytes = Encoding.UTF8.GetBytes(theString);
                mData.Write(utf8Bytes);
            }
        }

        public static void AppendUInt32(uint intValue, BinaryWriter mData)
        {
            // BinaryWriter writes the value as four little-endian bytes.
            mData.Write(intValue);
        }

        public static void AppendUInt16(ushort intValue, BinaryWriter mData)
        {
            mData.Write(intValue);
        }

        public static void AppendUInt8(char intValue, BinaryWriter mData)
        {
            // Only the low 8 bits of the char are written.
            mData.Write((byte)intValue);
        }

        public static void AppendFloat(float floatValue, BinaryWriter mData)
        {
            mData.Write(floatValue);
        }

        public static void AppendData(byte[] data, BinaryWriter mData, string tag)
        {
            // With an empty tag this produces a 32-bit length followed by the data; DataForArray
            // relies on that to build records that IndexDatabase can walk.
            AppendString(tag, mData);
            AppendUInt32((uint)data.Length, mData);
            mData.Write(data);
        }
    }
}
