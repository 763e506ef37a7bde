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
        private const string Issue14 = "Pattern list and pattern style commands";
        private const string Issue15 = "Simulation settings, crystal editing, reflexion list and scattering factors";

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

        private void OnFactorsCommand() => throw new NotImplementedException(Issue15);
        private void OnWavelengthCommand() => throw new NotImplementedException(Issue15);
        private void OnReflexionsLimitCommand() => throw new NotImplementedException(Issue15);
        private void OnInstrumentalBroadeningCommand() => throw new NotImplementedException(Issue15);
        private void OnPreserveUnitCellSymmetryChanged() => throw new NotImplementedException(Issue15);
        private void OnSelectReflexion(object parameter) => throw new NotImplementedException(Issue15);
        private void OnSelectPeakCommand(object parameter) => throw new NotImplementedException(Issue15);
    }
}
