using System.ComponentModel;
using System.Windows.Input;
using DordaLio.Model;

namespace DordaLio.ViewModel
{
    /// <summary>
    /// The main view model's part for observed patterns: the state of the background commands and
    /// the peak positions panel, which follows the selected observed pattern.
    /// </summary>
    public partial class VMMainWindow
    {
        /// <summary>Gets the peak positions panel, one of the inspector panels.</summary>
        public VMPeakPositions PeakPositions { get; private set; }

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

        /// <summary>Makes the peak positions panel, hidden until an observed pattern is selected.</summary>
        private void BuildPeakPositionsPanel()
        {
            PeakPositions = new VMPeakPositions { Visible = false };
            Model.CDWindowState.InspectorPanels.Add(PeakPositions);
        }

        /// <summary>
        /// The peak positions panel shows while an observed pattern is selected and works on it; it
        /// keeps the last one while another kind of pattern is selected. The selected observed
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
            PeakPositions.Visible = WatchedObservedPattern != null;
            if (WatchedObservedPattern != null)
            {
                WatchedObservedPattern.PropertyChanged += ObservedPattern_PropertyChanged;
                PeakPositions.CurrentObservedPattern = WatchedObservedPattern;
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
