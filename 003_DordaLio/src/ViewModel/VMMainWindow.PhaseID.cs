namespace DordaLio.ViewModel
{
    /// <summary>
    /// The main view model's part for phase identification: the Phase ID inspector panel, which
    /// follows the selected observed pattern as the peak positions panel does.
    /// </summary>
    public partial class VMMainWindow
    {
        /// <summary>Gets the phase identification panel, one of the inspector panels.</summary>
        public VMPhaseID PhaseID { get; private set; }

        /// <summary>Makes the phase identification panel, hidden until an observed pattern is selected.</summary>
        private void BuildPhaseIDPanel()
        {
            PhaseID = new VMPhaseID { Visible = false };
            Model.CDWindowState.InspectorPanels.Add(PhaseID);
        }

        /// <summary>The panel shows while an observed pattern is selected and works on it.</summary>
        private void RefreshPhaseIDPanel()
        {
            PhaseID.Visible = SelectedObservedPattern != null;
            if (SelectedObservedPattern != null)
            {
                PhaseID.CurrentObservedPattern = SelectedObservedPattern;
            }
        }
    }
}
