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
        private const string Issue15 = "Simulation settings, crystal editing, reflexion list and scattering factors";

        private void OnFactorsCommand() => throw new NotImplementedException(Issue15);
        private void OnWavelengthCommand() => throw new NotImplementedException(Issue15);
        private void OnReflexionsLimitCommand() => throw new NotImplementedException(Issue15);
        private void OnInstrumentalBroadeningCommand() => throw new NotImplementedException(Issue15);
        private void OnPreserveUnitCellSymmetryChanged() => throw new NotImplementedException(Issue15);
        private void OnSelectReflexion(object parameter) => throw new NotImplementedException(Issue15);
        private void OnSelectPeakCommand(object parameter) => throw new NotImplementedException(Issue15);
    }
}
