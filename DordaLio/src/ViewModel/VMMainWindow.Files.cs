using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CMGraphView.Model;
using DordaLio.Files;
using DordaLio.Model;
using Prism.Events;
using DordaLio.Writers;
using Microsoft.Win32;

namespace DordaLio.ViewModel
{
    /// <summary>
    /// The file commands: a new document, opening documents, structures and observed patterns,
    /// saving the document, the recent files, and the patterns that other parts of the program
    /// and other programs hand to the window.
    /// </summary>
    public partial class VMMainWindow
    {
        private const string DocumentFilter = "Session Documents (*.crd6)|*.crd6";
        private const string PatternsFilter = "Structures (*.cif, *.cmtx, *.cmdx)|*.cif;*.cmtx;*.cmdx|Observed Patterns (*.xy, *.xye, *.dat, *.txt, *.csv, *.asc)|*.xy;*.xye;*.dat;*.txt;*.csv;*.asc|All Files (*.*)|*.*";

        /// <summary>The pattern that the structure editor sent last, which a sent structure may replace.</summary>
        private CDCrystalPattern LiveDiffractionPattern;

        private void OnNewCommand()
        {
            if (DiscardChanges())
            {
                GraphModel.ClearSeriesData();
                Patterns.Clear();
                NewSelectedPatterns(new CDPattern[0], true);
                DocumentPath = null;
                DocumentName = "Untitled";
                Saved = false;
            }
        }

        /// <summary>Opens the file given (a recent file), or those chosen; a document replaces the one open.</summary>
        private void OnOpenCommand(object parameter)
        {
            OpenFiles(parameter as string, "Documents, Structures and Patterns|*.crd6;*.crd5;*.cif;*.cmtx;*.cmdx;*.xy;*.xye;*.dat;*.txt;*.csv;*.asc|" + DocumentFilter + "|Older Session Documents (*.crd5)|*.crd5|" + PatternsFilter);
        }

        /// <summary>Loads the file given (from the command line, phase identification or the library), or those chosen.</summary>
        private void OnLoadFile(object parameter)
        {
            OpenFiles(parameter as string, PatternsFilter);
        }

        private void OnAddSerieCommand()
        {
            OpenFiles(null, PatternsFilter);
        }

        private void OpenFiles(string path, string filter)
        {
            IEnumerable<string> paths = new[] { path };
            if (path == null)
            {
                var dialog = new OpenFileDialog { Filter = filter, Multiselect = true };
                paths = dialog.ShowDialog() == true ? dialog.FileNames : new string[0];
            }
            foreach (string file in paths)
            {
                Stream stream;
                try
                {
                    stream = new FileStream(file, FileMode.Open, FileAccess.Read);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    DisplayMessage.ShowWarning("Unable to open file!", e.Message);
                    continue;
                }
                LoadFile(stream, file, true);
            }
        }

        /// <summary>
        /// Imports the file with the importer of its kind. A document replaces the patterns open
        /// at the top of the list, and its graph range stands; other patterns join the list, or
        /// with addToRoot unset the selected mixture. A refused file leaves the graph's series as
        /// they were.
        /// </summary>
        private void LoadFile(Stream stream, string path, bool addToRoot)
        {
            FileImporter importer = FileImporter.GetFileImporter(path, true, true);
            bool document = FileImporter.DocumentExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());
            if (importer == null || (document && !DiscardChanges()))
            {
                stream.Dispose();
                if (importer == null)
                {
                    DisplayMessage.ShowWarning("Unable to read file!", String.Format("{0} is not a kind of file that can be opened.", Path.GetFileName(path)));
                }
                return;
            }
            IList<CMISerie> series = GraphModel.Series;
            RestoringState = document;
            if (importer.Import(stream, true))
            {
                if (document)
                {
                    foreach (CDPattern pattern in Patterns.ToList())
                    {
                        RemovePattern(pattern);
                    }
                }
                AddPatterns(importer.Patterns, addToRoot || document);
                if (document)
                {
                    DocumentPath = path;
                    DocumentName = Path.GetFileNameWithoutExtension(path);
                    Saved = true;
                }
                AddRecentFile(path);
            }
            else
            {
                foreach (CMISerie serie in GraphModel.Series.Except(series))
                {
                    GraphModel.DeleteSerie(serie);
                }
            }
            RestoringState = false;
        }

        /// <summary>
        /// Puts imported patterns in the list (or the selected mixture), a crystal without
        /// reflexions (also one in a mixture, which is drawn again) calculated first, and selects
        /// them.
        /// </summary>
        private void AddPatterns(IList<CDPattern> patterns, bool addToRoot)
        {
            var mixture = addToRoot ? null : SelectedPattern as CDMixturePattern;
            foreach (CDPattern pattern in patterns)
            {
                foreach (CDCrystalPattern crystalPattern in ((pattern as CDMixturePattern)?.Children ?? (IEnumerable<CDPattern>)new[] { pattern }).OfType<CDCrystalPattern>().Where(p => p.Crystal?.Reflexions == null))
                {
                    crystalPattern.RecalculateDiffraction(PlotSpecs, false, true);
                }
                if (mixture != null && !(pattern is CDMixturePattern))
                {
                    mixture.Children.Add(pattern);
                }
                else
                {
                    InsertPattern(pattern, -1);
                }
            }
            mixture?.Replot(PlotSpecs);
            NewSelectedPatterns(patterns, true);
        }

        /// <summary>Puts the pattern in the list at index, or at its end for an index outside it.</summary>
        private void InsertPattern(CDPattern pattern, int index)
        {
            if (index < 0 || index > Patterns.Count)
            {
                Patterns.Add(pattern);
            }
            else
            {
                Patterns.Insert(index, pattern);
            }
        }

        /// <summary>Takes the pattern (with a mixture's children) out of the graph, and out of its mixture or the list.</summary>
        private void RemovePattern(CDPattern pattern)
        {
            foreach (CDPattern child in (pattern as CDMixturePattern)?.Children ?? Enumerable.Empty<CDPattern>())
            {
                GraphModel.DeleteSerie(child.InternalSerie);
            }
            GraphModel.DeleteSerie(pattern.InternalSerie);
            CDMixturePattern parent = pattern.Parent;
            if (parent != null)
            {
                parent.Children.Remove(pattern);
                parent.Replot(PlotSpecs);
            }
            else
            {
                Patterns.Remove(pattern);
            }
        }

        /// <summary>With unsaved changes, asks whether they may be lost.</summary>
        private bool DiscardChanges()
        {
            return Saved || Patterns.Count == 0 || DisplayMessage.Ask("Unsaved Changes", String.Format("Discard the changes to {0}?", DocumentName));
        }

        private void OnSaveCommand()
        {
            if (DocumentPath == null || Path.GetExtension(DocumentPath).ToLowerInvariant() != ".crd6")
            {
                OnSaveAsCommand();
            }
            else
            {
                SaveDocument(DocumentPath);
            }
        }

        private void OnSaveAsCommand()
        {
            var dialog = new SaveFileDialog { Filter = DocumentFilter, DefaultExt = ".crd6", FileName = DocumentName };
            if (dialog.ShowDialog() == true)
            {
                SaveDocument(dialog.FileName);
            }
        }

        private void SaveDocument(string path)
        {
            try
            {
                new SessionFileWriter(GraphModel).Write(new FileStream(path, FileMode.Create, FileAccess.Write), Patterns);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Logger.ErrorFormat("Cannot save {0}: {1}", path, e);
                DisplayMessage.ShowWarning("Unable to save file!", e.Message);
                return;
            }
            DocumentPath = path;
            DocumentName = Path.GetFileNameWithoutExtension(path);
            Saved = true;
            AddRecentFile(path);
        }

        /// <summary>The file joins the recent files, which are saved at once, so that the gallery reads them as they are.</summary>
        private void AddRecentFile(string path)
        {
            RecentFilesManager.AddEntry(path);
            RecentFilesManager.Save();
            OnPropertyChanged(nameof(RecentFiles));
        }

        /// <summary>
        /// A structure that the structure editor sent (its document's data): a new pattern, or
        /// with replace the new crystal of the pattern it sent before, if that is still open.
        /// </summary>
        public void AddDiffractionPattern(byte[] data, string title, bool replace)
        {
            var importer = new CMDXFileImporter(PatternFactory);
            if (!importer.Import(new MemoryStream(data), title, true) || !(importer.Patterns.FirstOrDefault() is CDCrystalPattern pattern))
            {
                Logger.WarnFormat("Cannot read the structure {0} sent for live diffraction: {1} {2}", title, importer.Error, importer.ErrorDetail);
                return;
            }
            if (replace && LiveDiffractionPattern != null && (Patterns.Contains(LiveDiffractionPattern) || LiveDiffractionPattern.Parent != null))
            {
                GraphModel.DeleteSerie(pattern.InternalSerie);
                LiveDiffractionPattern.ReplaceCrystal(pattern.Crystal);
                LiveDiffractionPattern.RecalculateDiffraction(PlotSpecs, false, true);
            }
            else
            {
                AddPatterns(new CDPattern[] { pattern }, true);
                LiveDiffractionPattern = pattern;
            }
        }

        /// <summary>
        /// The patterns that the refinement, the peak positions and phase identification add,
        /// remove, load or redraw; the list that the window binds changes on the window's thread,
        /// also when they are published from a worker.
        /// </summary>
        private void SubscribePatternEvents()
        {
            EventAggregator.GetEvent<AddPatternEvent>().Subscribe(pattern => InsertPattern(pattern, -1), ThreadOption.UIThread);
            EventAggregator.GetEvent<RemovePatternEvent>().Subscribe(RemovePattern, ThreadOption.UIThread);
            EventAggregator.GetEvent<LoadPathEvent>().Subscribe(path => OnLoadFile(path), ThreadOption.UIThread);
            EventAggregator.GetEvent<RequestReplotEvent>().Subscribe(() =>
            {
                foreach (CDCrystalPattern p in AllPatterns.OfType<CDCrystalPattern>())
                {
                    p.Replot(PlotSpecs, true);
                }
            });
        }
    }
}
