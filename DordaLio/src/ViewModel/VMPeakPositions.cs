/*
 * Backs the Peak Positions inspector panel by mirroring the current observed pattern's peak-search
 * settings into bindable properties and sending user edits back to that pattern. It also exposes
 * commands that find, include or exclude, clear, export and label peaks. Selecting a pattern
 * copies its settings in while the Updating flag blocks write-back, and runs a peak search
 * automatically when the pattern has no peaks. Plot changes travel as Prism events: an overlay
 * pattern of peak marks is added with AddPatternEvent and removed with RemovePatternEvent, and
 * label toggles publish RequestReplotEvent. ObservedPatternPeakPositions keeps the one overlay
 * currently published, so a later display or hide can remove exactly that instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using CymeTec;
using CMGraphView.Model;
using CMWpfUtils;
using DordaLio;
using DordaLio.Model;
using Prism.Ioc;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using CMControlLibrary;
using DordaLio.View;
using Microsoft.Win32;

namespace DordaLio.ViewModel {
    public class VMPeakPositions: VMCrystalDiffractInspector {
        #region Private Instance Variables

        /// <summary>
        /// Pattern whose peaks this panel edits; it is null until one is assigned, and every
        /// command handler checks for that before touching it.
        /// </summary>
        private CDObservedPattern currentObservedPattern;
        private ICommand findPeakPositionsCommand;
        private ICommand includeAllPeakPositionsCommand;
        private ICommand includeNonePeakPositionsCommand;
        private ICommand exportPeakPositionsCommand;
        private ICommand clearPeakPositionsCommand;
        private ICommand peakLabelsCommand;
        private int numPeakPositionsRequested;
        private double peakPositionsThreshold;
        private string selectedStatus;
        private CDPeakPosition selectedPeakPosition;
        private string xUnitsString;
        private CDPeaksControllerSortType sortType;
        /// <summary>
        /// True only while OnCurrentObservedPatternChanged copies values from a newly selected
        /// pattern. The settings change handlers check it, so those copies are not written straight
        /// back to the same pattern.
        /// </summary>
        private bool Updating;
        /// <summary>
        /// The overlay most recently published with AddPatternEvent, or null when none is shown.
        /// The same instance is kept so it can be passed to RemovePatternEvent later.
        /// </summary>
        private CDObservedPattern ObservedPatternPeakPositions;
        private IEventAggregator EventAggregator;

        #endregion


        #region AutoProperty Properties

        /// <summary>
        /// Assigning a different pattern first loads its settings through
        /// OnCurrentObservedPatternChanged and then raises the change notification. An equal value
        /// returns before either step, so no reload or automatic search happens.
        /// </summary>
        public CDObservedPattern CurrentObservedPattern {
           get
           {
              return currentObservedPattern;
           }
           set
           {
              if (object.Equals(currentObservedPattern, value))
              {
                 return;
              }
              currentObservedPattern = value;
              OnCurrentObservedPatternChanged();
              OnPropertyChanged("CurrentObservedPattern");
           }
        }
        /// <summary>
        /// The command properties are assigned once in the constructor; their private setters raise
        /// a notification only when a different instance is stored.
        /// </summary>
        public ICommand FindPeakPositionsCommand {
           get
           {
              return findPeakPositionsCommand;
           }
           private set
           {
              if (object.Equals(findPeakPositionsCommand, value))
              {
                 return;
              }
              findPeakPositionsCommand = value;
              OnPropertyChanged("FindPeakPositionsCommand");
           }
        }
        public ICommand IncludeAllPeakPositionsCommand {
           get
           {
              return includeAllPeakPositionsCommand;
           }
           private set
           {
              if (object.Equals(includeAllPeakPositionsCommand, value))
              {
                 return;
              }
              includeAllPeakPositionsCommand = value;
              OnPropertyChanged("IncludeAllPeakPositionsCommand");
           }
        }
        public ICommand IncludeNonePeakPositionsCommand {
           get
           {
              return includeNonePeakPositionsCommand;
           }
           private set
           {
              if (object.Equals(includeNonePeakPositionsCommand, value))
              {
                 return;
              }
              includeNonePeakPositionsCommand = value;
              OnPropertyChanged("IncludeNonePeakPositionsCommand");
           }
        }
        public ICommand ExportPeakPositionsCommand {
           get
           {
              return exportPeakPositionsCommand;
           }
           private set
           {
              if (object.Equals(exportPeakPositionsCommand, value))
              {
                 return;
              }
              exportPeakPositionsCommand = value;
              OnPropertyChanged("ExportPeakPositionsCommand");
           }
        }
        public ICommand ClearPeakPositionsCommand {
           get
           {
              return clearPeakPositionsCommand;
           }
           private set
           {
              if (object.Equals(clearPeakPositionsCommand, value))
              {
                 return;
              }
              clearPeakPositionsCommand = value;
              OnPropertyChanged("ClearPeakPositionsCommand");
           }
        }
        public ICommand PeakLabelsCommand {
           get
           {
              return peakLabelsCommand;
           }
           private set
           {
              if (object.Equals(peakLabelsCommand, value))
              {
                 return;
              }
              peakLabelsCommand = value;
              OnPropertyChanged("PeakLabelsCommand");
           }
        }
        /// <summary>
        /// An edited value reaches the current pattern through OnNumPeakPositionsRequestedChanged
        /// unless Updating is set; assigning the value already held does nothing at all.
        /// </summary>
        public int NumPeakPositionsRequested {
           get
           {
              return numPeakPositionsRequested;
           }
           set
           {
              if (numPeakPositionsRequested == value)
              {
                 return;
              }
              numPeakPositionsRequested = value;
              OnNumPeakPositionsRequestedChanged();
              OnPropertyChanged("NumPeakPositionsRequested");
           }
        }
        /// <summary>
        /// Same flow as NumPeakPositionsRequested: the edit is written to the pattern by
        /// OnPeakPositionsThresholdChanged unless Updating is set.
        /// </summary>
        public double PeakPositionsThreshold {
           get
           {
              return peakPositionsThreshold;
           }
           set
           {
              if (peakPositionsThreshold == value)
              {
                 return;
              }
              peakPositionsThreshold = value;
              OnPeakPositionsThresholdChanged();
              OnPropertyChanged("PeakPositionsThreshold");
           }
        }
        /// <summary>
        /// Status text built by OnSelectedPeakPositionChanged, for example "1 of 12 peaks
        /// selected"; the private setter means only this class changes it.
        /// </summary>
        public string SelectedStatus {
           get
           {
              return selectedStatus;
           }
           private set
           {
              if (string.Equals(selectedStatus, value, StringComparison.Ordinal))
              {
                 return;
              }
              selectedStatus = value;
              OnPropertyChanged("SelectedStatus");
           }
        }
        public CDPeakPosition SelectedPeakPosition {
           get
           {
              return selectedPeakPosition;
           }
           set
           {
              if (object.Equals(selectedPeakPosition, value))
              {
                 return;
              }
              selectedPeakPosition = value;
              OnSelectedPeakPositionChanged();
              OnPropertyChanged("SelectedPeakPosition");
           }
        }
        public string XUnitsString {
           get
           {
              return xUnitsString;
           }
           set
           {
              if (string.Equals(xUnitsString, value, StringComparison.Ordinal))
              {
                 return;
              }
              xUnitsString = value;
              OnPropertyChanged("XUnitsString");
           }
        }
        /// <summary>
        /// Starts as sorting by x value from the constructor; setting it here only raises the
        /// change notification.
        /// </summary>
        public CDPeaksControllerSortType SortType {
           get
           {
              return sortType;
           }
           set
           {
              if (sortType == value)
              {
                 return;
              }
              sortType = value;
              OnPropertyChanged("SortType");
           }
        }
        /// <summary>
        /// Shared plot settings singleton, used for the x units label, the plotted d-spacing range
        /// and the peak search.
        /// </summary>
        private CDPlotSpecs PlotSpecs {
           get
           {
              return CDPlotSpecs.Instance;
           }
        }

        #endregion

        /// <summary>
        /// Resolves the event aggregator from the Prism container and subscribes to
        /// FindPeakPositionsEvent with PublisherThread, so a published request runs the peak search
        /// synchronously on the publishing thread. The unit label starts as degrees until a
        /// selected pattern supplies PlotSpecs.XUnits.
        /// </summary>
        public VMPeakPositions() : base("Peak Positions") {
            this.EventAggregator = ContainerLocator.Container.Resolve<IEventAggregator>();
            this.EventAggregator.GetEvent<FindPeakPositionsEvent>().Subscribe(() => this.OnFindPeakPositionsCommand(), ThreadOption.PublisherThread);
            Updating = false;
            ImagePath = "PlotMagnification";
            FindPeakPositionsCommand = new DelegateCommand(OnFindPeakPositionsCommand);
            IncludeAllPeakPositionsCommand = new DelegateCommand(OnIncludeAllPeakPositionsCommand);
            IncludeNonePeakPositionsCommand = new DelegateCommand(OnIncludeNonePeakPositionsCommand);
            ClearPeakPositionsCommand = new DelegateCommand(OnClearPeakPositionsCommand);
            ExportPeakPositionsCommand = new DelegateCommand(OnExportPeakPositionsCommand);
            PeakLabelsCommand = new DelegateCommand(OnPeakLabelsCommand);
            SortType = CDPeaksControllerSortType.kSortPeaksByXValue;
            XUnitsString = " °";
        }

        /// <summary>
        /// Removes the published overlay from the plot and forgets it; with no overlay it does
        /// nothing, so a second call has no effect.
        /// </summary>
        public void HideObservedPeakPositions() {
            if (ObservedPatternPeakPositions != null) {
                this.EventAggregator.GetEvent<RemovePatternEvent>().Publish(ObservedPatternPeakPositions);
                ObservedPatternPeakPositions = null;
            }
        }

        /// <summary>
        /// Rebuilds the overlay from scratch on each call, removing any previous one first so only
        /// one set of marks stays on the plot. Returns at once when VMUtils.WillShowDemoWindow()
        /// reports true.
        /// </summary>
        public void DisplayObservedPeakPositions() {
            if (VMUtils.WillShowDemoWindow()) {
                return;
            }

            if (ObservedPatternPeakPositions != null) {
                this.EventAggregator.GetEvent<RemovePatternEvent>().Publish(ObservedPatternPeakPositions);
            }

            // Only peaks whose Include flag is set become points, placed at their d-spacing and
            // intensity; with three peaks of which one is excluded, the overlay gets two points.
            CMRange sectionRange = CurrentObservedPattern.DSpacingRangeForPlot(PlotSpecs);
            List<DataPoint> points = new List<DataPoint>();
            foreach (CDPeakPosition peak in CurrentObservedPattern.InternalObservedSerie.PeakPositions) {
                if (peak.Include) {
                    DataPoint point = new DataPoint(peak.DSpacing, peak.Y);
                    points.Add(point);
                }
            }

            ObservedPatternPeakPositions = VMUtils.PatternWithPeakPositions(points, sectionRange, CurrentObservedPattern.InternalSerie.Name, new CMColor(1.0, 0.0, 0.0, 1.0), 3.0);
            // The overlay takes the source pattern's offset, scale and mixture fraction so its
            // marks are drawn against that pattern's displayed trace rather than at unscaled
            // positions.
            ObservedPatternPeakPositions.InternalSerie.YOffset = CurrentObservedPattern.InternalSerie.YOffset;
            ObservedPatternPeakPositions.InternalSerie.RelativeScale = CurrentObservedPattern.InternalSerie.RelativeScale;
            ObservedPatternPeakPositions.InternalSerie.MixtureFraction = CurrentObservedPattern.InternalSerie.MixtureFraction;
            this.EventAggregator.GetEvent<AddPatternEvent>().Publish(ObservedPatternPeakPositions);
        }

        /// <summary>
        /// Runs the pattern's own peak search with the shared plot settings, then refreshes the
        /// status text so its peak count matches the new list. Does nothing when there is no
        /// pattern or when VMUtils.WillShowDemoWindow() is true.
        /// </summary>
        public void OnFindPeakPositionsCommand() {
            if (VMUtils.WillShowDemoWindow()) {
                return;
            }

            if (CurrentObservedPattern == null) {
                return;
            }

            CurrentObservedPattern.FindPeakPositions(PlotSpecs);
            OnSelectedPeakPositionChanged();
        }

        /// <summary>
        /// Loads the new pattern's stored count and threshold into the bound properties while
        /// Updating is true, so their change handlers skip writing them back. A pattern whose peak
        /// list is null or empty gets an automatic search. With a null pattern the properties keep
        /// their previous values.
        /// </summary>
        public void OnCurrentObservedPatternChanged() {
            Updating = true;

            if (CurrentObservedPattern != null) {
                NumPeakPositionsRequested = CurrentObservedPattern.InternalObservedSerie.NumPeakPositionsRequested;
                PeakPositionsThreshold = CurrentObservedPattern.InternalObservedSerie.PeakPositionsThreshold;
                XUnitsString = PlotSpecs.XUnits;
                if (CurrentObservedPattern.InternalObservedSerie.PeakPositions == null || CurrentObservedPattern.InternalObservedSerie.PeakPositions.Count <= 0) {
                    OnFindPeakPositionsCommand();
                }
            }

            Updating = false;
        }

        /// <summary>
        /// Stores the edited count on the pattern; skipped while a pattern is being loaded or when
        /// there is no pattern.
        /// </summary>
        private void OnNumPeakPositionsRequestedChanged() {
            if (Updating || CurrentObservedPattern == null) {
                return;
            }
            CurrentObservedPattern.InternalObservedSerie.NumPeakPositionsRequested = NumPeakPositionsRequested;
        }

        private void OnSelectedPeakPositionChanged() {
            // Only a single selection is tracked, so the first number is 0 or 1; a missing pattern
            // or null peak list counts as zero peaks, giving "0 of 0 peaks selected".
            int numSelected = (SelectedPeakPosition == null) ? 0 : 1;
            int numPositions = (CurrentObservedPattern == null || CurrentObservedPattern.InternalObservedSerie.PeakPositions == null) ? 0 : CurrentObservedPattern.InternalObservedSerie.PeakPositions.Count;
            SelectedStatus = String.Format("{0} of {1} peaks selected", numSelected, numPositions);
        }

        /// <summary>
        /// Clearing sets the peak list to null, which the include, export and status code treat as
        /// having no peaks, and removes the overlay from the plot.
        /// </summary>
        private void OnClearPeakPositionsCommand() {
            if (CurrentObservedPattern != null) {
                CurrentObservedPattern.InternalObservedSerie.PeakPositions = null;
                HideObservedPeakPositions();
            }
        }

        private void OnResetPeakPositionsCommand() {
            if (CurrentObservedPattern != null) {
                NumPeakPositionsRequested = 20;
            }
        }

        /// <summary>
        /// Marks every peak as excluded without removing it; the overlay is not rebuilt here,
        /// because DisplayObservedPeakPositions reads Include only when it is called.
        /// </summary>
        private void OnIncludeNonePeakPositionsCommand() {
            if (CurrentObservedPattern == null || CurrentObservedPattern.InternalObservedSerie.PeakPositions == null) {
                return;
            }

            foreach (CDPeakPosition position in CurrentObservedPattern.InternalObservedSerie.PeakPositions) {
                position.Include = false;
            }
        }

        /// <summary>
        /// Marks every peak as included; like the exclude command it leaves the overlay as it is
        /// until DisplayObservedPeakPositions runs again.
        /// </summary>
        private void OnIncludeAllPeakPositionsCommand() {
            if (CurrentObservedPattern == null || CurrentObservedPattern.InternalObservedSerie.PeakPositions == null) {
                return;
            }

            foreach (CDPeakPosition position in CurrentObservedPattern.InternalObservedSerie.PeakPositions) {
                position.Include = true;
            }
        }

        /// <summary>
        /// Offers a save dialog only when the pattern has at least one peak, and proposes the
        /// pattern name as the file name. FileMode.Create overwrites an existing file, and the
        /// nested using blocks dispose the writer, flushing its text, before the stream is closed.
        /// </summary>
        private void OnExportPeakPositionsCommand() {
            if (VMUtils.WillShowDemoWindow()) {
                return;
            }

            if (CurrentObservedPattern != null && CurrentObservedPattern.InternalObservedSerie.PeakPositions != null && CurrentObservedPattern.InternalObservedSerie.PeakPositions.Count > 0) {
                SaveFileDialog fileDialog = new SaveFileDialog();
                fileDialog.RestoreDirectory = true;
                fileDialog.Filter = "Export File (*.txt)|*.txt";
                fileDialog.FilterIndex = 1;
                fileDialog.FileName = CurrentObservedPattern.InternalSerie.Name;
                bool? fileOk = fileDialog.ShowDialog();
                if (fileOk == true) {
                    FileStream fileStream = new FileStream(fileDialog.FileName, FileMode.Create);
                    using (fileStream) {
                        StreamWriter writer = new StreamWriter(fileStream);
                        using (writer) {
                            CurrentObservedPattern.WritePeakPositions(writer);
                        }
                    }
                }
            }
        }

        private void OnIncludePositionsChanged() {
        }

        /// <summary>
        /// Works like OnNumPeakPositionsRequestedChanged, but for the threshold.
        /// </summary>
        private void OnPeakPositionsThresholdChanged() {
            if (Updating || CurrentObservedPattern == null) {
                return;
            }
            CurrentObservedPattern.InternalObservedSerie.PeakPositionsThreshold = PeakPositionsThreshold;
        }

        /// <summary>
        /// Flips the pattern's ShowLabels flag and asks the plot to redraw through
        /// RequestReplotEvent, so the change appears without re-adding the overlay.
        /// </summary>
        private void OnPeakLabelsCommand() {
            if (CurrentObservedPattern == null)
                return;

            bool showLabels = !CurrentObservedPattern.ShowLabels;
            CurrentObservedPattern.ShowLabels = showLabels;
            this.EventAggregator.GetEvent<RequestReplotEvent>().Publish();
        }
    }
}
