using System;
using System.IO;
using CMGraphView;
using CMGraphView.Model;
using DordaLio.Model;

namespace DordaLio.ViewModel
{
    /// <summary>
    /// The handlers that later issues write, each standing meanwhile as a placeholder that names
    /// its issue.
    /// </summary>
    public partial class VMMainWindow
    {
        private const string Issue13 = "File commands: new, open, load and add patterns, save and save as, recent files, drag and drop, live diffraction";
        private const string Issue14 = "Pattern list and pattern style commands";
        private const string Issue16 = "Exports, printing, file associations and the structure hand-off";
        private const string Issue17 = "Observed patterns: background, smoothing, peak finder and peak positions";
        private const string Issue20 = "Plot, navigation, film mode, panels and windows";

        private void OnNewCommand() => throw new NotImplementedException(Issue13);
        private void OnOpenCommand(object parameter) => throw new NotImplementedException(Issue13);
        private void OnLoadFile(object parameter) => throw new NotImplementedException(Issue13);
        private void OnAddSerieCommand() => throw new NotImplementedException(Issue13);
        private void LoadFile(Stream stream, string path, bool addToRoot) => throw new NotImplementedException(Issue13);
        private void OnSaveCommand() => throw new NotImplementedException(Issue13);
        private void OnSaveAsCommand() => throw new NotImplementedException(Issue13);
        private void InsertPattern(CDPattern pattern, int index) => throw new NotImplementedException(Issue13);
        public void AddDiffractionPattern(byte[] data, string title, bool replace) => throw new NotImplementedException(Issue13);

        private void OnDeletePatternCommand() => throw new NotImplementedException(Issue14);
        private void OnShowCommand() => throw new NotImplementedException(Issue14);
        private void OnHideCommand() => throw new NotImplementedException(Issue14);
        private void OnSortByTitleCommand() => throw new NotImplementedException(Issue14);
        private void OnSortByVisibilityCommand() => throw new NotImplementedException(Issue14);
        private void OnSortByColourCommand() => throw new NotImplementedException(Issue14);
        private void OnSortByKindCommand() => throw new NotImplementedException(Issue14);
        private void OnSelectVisibleCommand() => throw new NotImplementedException(Issue14);
        private void OnSelectHiddenCommand() => throw new NotImplementedException(Issue14);
        private void OnDuplicateCommand() => throw new NotImplementedException(Issue14);
        private CDPattern ClonePattern(CDPattern pattern, bool insert) => throw new NotImplementedException(Issue14);
        private void OnBringForwardCommand() => throw new NotImplementedException(Issue14);
        private void OnBringToFrontCommand() => throw new NotImplementedException(Issue14);
        private void OnSendBackwardCommand() => throw new NotImplementedException(Issue14);
        private void OnSendToBackCommand() => throw new NotImplementedException(Issue14);
        private void OnNewMixture() => throw new NotImplementedException(Issue14);
        private void OnNewMixtureWithSelection() => throw new NotImplementedException(Issue14);
        private void OnEditPatternCommand() => throw new NotImplementedException(Issue14);
        private void OnEditCrystalPatternCommand(object parameter) => throw new NotImplementedException(Issue14);
        private void OnEditObservedPatternCommand(object parameter) => throw new NotImplementedException(Issue14);
        private void OnNotesCommand() => throw new NotImplementedException(Issue14);
        private void OnParametersCommand() => throw new NotImplementedException(Issue14);
        private void OnSearchChanged() => throw new NotImplementedException(Issue14);
        private void OnPatternColorCommand() => throw new NotImplementedException(Issue14);
        private void OnPeakCommand() => throw new NotImplementedException(Issue14);
        private void OnXScaleCommand() => throw new NotImplementedException(Issue14);
        private void OnAutoSetYScaleCommand() => throw new NotImplementedException(Issue14);

        private void OnExportProfileCommand() => throw new NotImplementedException(Issue16);
        private void OnExportReflexionsCommand() => throw new NotImplementedException(Issue16);
        private void OnExportStructureFactorsCommand() => throw new NotImplementedException(Issue16);
        private void OnExportCMTXCommand() => throw new NotImplementedException(Issue16);
        private void OnExportCIFCommand() => throw new NotImplementedException(Issue16);
        private void OnExportGraphicsCommand() => throw new NotImplementedException(Issue16);
        private void OnPrintCommand(object parameter) => throw new NotImplementedException(Issue16);
        private void OnPageSetupCommand() => throw new NotImplementedException(Issue16);
        private void OnFileAssociationsCommand() => throw new NotImplementedException(Issue16);
        private void OnVisualizeCrystalStructureCommand() => throw new NotImplementedException(Issue16);

        private void UpdateBackgroundCommands() => throw new NotImplementedException(Issue17);

        private void OnPlotRangeCommand() => throw new NotImplementedException(Issue20);
        private void OnGridLinesColorCommand() => throw new NotImplementedException(Issue20);
        private void OnScreenToolCommand(CDScreenTool? tool) => throw new NotImplementedException(Issue20);
        private void ClickPeakAt(double x, CMISerie serie) => throw new NotImplementedException(Issue20);
        private CDPeak PeakAt(double x, double y, double tolerance, CMISerie serie) => throw new NotImplementedException(Issue20);
        private void Stack() => throw new NotImplementedException(Issue20);
        private void Collapse() => throw new NotImplementedException(Issue20);
        private void FilmMode() => throw new NotImplementedException(Issue20);
        private void ExpandGroups(bool expand) => throw new NotImplementedException(Issue20);
        private void OnTileCommand() => throw new NotImplementedException(Issue20);
        private void OnStackCommand() => throw new NotImplementedException(Issue20);
    }
}
