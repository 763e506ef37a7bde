using System.ComponentModel;
using System.Windows.Input;
using DordaLio.Model;

namespace DordaLio.ViewModel
{
    /// <summary>
    /// The main view model's part for observed patterns: the state of the background commands and
    /// the peak positions and phase identification panels, which follow the selected observed
    /// pattern.
    /// </summary>
    public partial class VMMainWindow
    {
        /// <summary>Gets the peak positions panel, one of the inspector panels.</summary>
        public VMPeakPositions PeakPositions { get; private set; }

        /// <summary>Gets the phase identification panel, one of the inspector panels.</summary>
        public VMPhaseID PhaseID { get; private set; }

        /// <summary>
        /// A background change alters what the background commands may do (they follow
        /// HasBackground, StripBackground, the nodes and the selected node) and whether the
        /// background overlay panel is shown.
        /// </summary>
        private void UpdateBackgroundCommands()
        {
            foreach (ICommand command in new[] { AddBackgroundCommand, DeleteBackgroundCommand, AddPointCommand, DeletePointCommand, AutoCalculateBackgroundCommand, RemoveBackgroundCommand, ResetBackgroundCommand })
            {
                RaiseCanExecuteChanged(command);
            }
            ShowObservedOverlayButtons();
        }

        /// <summary>
        /// Makes the peak positions and phase identification panels, hidden until an observed
        /// pattern is selected; the inspector's Parameters tab lists them.
        /// </summary>
        private void BuildObservedPanels()
        {
            PeakPositions = new VMPeakPositions { Visible = false };
            PhaseID = new VMPhaseID { Visible = false };
            foreach (VMCrystalDiffractInspector panel in new VMCrystalDiffractInspector[] { PeakPositions, PhaseID })
            {
                Model.CDWindowState.InspectorPanels.Add(panel);
                Model.CDWindowState.SimulateInspectorPanels.Add(panel);
            }
        }

        /// <summary>
        /// The peak positions and phase identification panels show while an observed pattern is
        /// selected and work on it; they keep the last one while another kind of pattern is
        /// selected. The selected observed
        /// pattern is watched, since stripping its background in the Background panel changes what
        /// the background commands may do.
        /// </summary>
        private void RefreshObservedPanels()
        {
            if (WatchedObservedPattern != null)
            {
                WatchedObservedPattern.PropertyChanged -= ObservedPattern_PropertyChanged;
            }
            WatchedObservedPattern = SelectedObservedPattern;
            PeakPositions.Visible = PhaseID.Visible = WatchedObservedPattern != null;
            if (WatchedObservedPattern != null)
            {
                WatchedObservedPattern.PropertyChanged += ObservedPattern_PropertyChanged;
                PeakPositions.CurrentObservedPattern = WatchedObservedPattern;
                PhaseID.CurrentObservedPattern = WatchedObservedPattern;
            }
        }

        private CDObservedPattern WatchedObservedPattern;

        private void ObservedPattern_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == CDPattern.ProfileChangePropertyName)
            {
                UpdateBackgroundCommands();
            }
        }
    }
}
