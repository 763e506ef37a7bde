using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CMControlLibrary;
using CymeTec;
using DordaLio.Model;
using DordaLio.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;

namespace DordaLio.ViewModel
{
    /// <summary>
    /// The main view model's state: the pattern list and its selection, the panels shown, the
    /// toolbar, the settings applied at start, the licence check of the commands that the demo
    /// version does not offer, and the end of the session.
    /// </summary>
    public partial class VMMainWindow
    {
        #region Patterns and selection

        public ObservableCollection<CDPattern> Patterns { get; private set; }

        /// <summary>Gets the selected patterns, in the order they were selected.</summary>
        public List<CDPattern> SelectedPatterns { get; private set; } = new List<CDPattern>();

        /// <summary>Gets the first selected pattern, or null.</summary>
        public CDPattern SelectedPattern
        {
            get { return SelectedPatterns.FirstOrDefault(); }
        }

        public CDObservedPattern SelectedObservedPattern
        {
            get { return SelectedPattern as CDObservedPattern; }
        }

        /// <summary>
        /// Makes patterns the selection, marks them and their series selected in the graph, and
        /// with refresh brings the commands and panels up to date.
        /// </summary>
        public void NewSelectedPatterns(IEnumerable<CDPattern> patterns, bool refresh)
        {
            foreach (CDPattern p in SelectedPatterns)
            {
                p.Selected = false;
            }
            SelectedPatterns = patterns.ToList();
            foreach (CDPattern p in SelectedPatterns)
            {
                p.Selected = true;
            }
            SelectionPatterns = SelectedPatterns;
            GraphModel.SelectedSeries = SelectedPatterns.Where(p => p.InternalSerie != null).Select(p => p.InternalSerie).ToList();
            GraphModel.ActiveSerie = SelectedPattern?.InternalSerie;
            OnPropertyChanged(nameof(SelectedPattern));
            OnPropertyChanged(nameof(SelectedObservedPattern));
            RefreshObservedPanels();
            UpdateSelectedCrystal();
            if (refresh)
            {
                RaiseCommandsCanExecuteChanged();
                ShowObservedOverlayButtons();
                RefreshPanelsVisibility();
            }
        }

        /// <summary>The list's order is the drawing order of the series; a change leaves the document unsaved.</summary>
        private void Patterns_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            for (int i = 0; i < Patterns.Count; i++)
            {
                if (Patterns[i].InternalSerie != null)
                {
                    Patterns[i].InternalSerie.Order = i;
                }
            }
            Saved = false;
            RaiseCommandsCanExecuteChanged();
        }

        private void RaiseCommandsCanExecuteChanged()
        {
            foreach (var property in GetType().GetProperties().Where(p => typeof(ICommand).IsAssignableFrom(p.PropertyType) && p.GetIndexParameters().Length == 0))
            {
                RaiseCanExecuteChanged(property.GetValue(this) as ICommand);
            }
        }

        /// <summary>The patterns of the list and those inside its mixtures.</summary>
        private List<CDPattern> AllPatterns
        {
            get { return Patterns.Concat(Patterns.OfType<CDMixturePattern>().SelectMany(m => m.Children)).ToList(); }
        }

        /// <summary>The crystal patterns, also those inside mixtures, calculated again; then the mixtures drawn again.</summary>
        private void RecalculatePatterns()
        {
            var all = AllPatterns;
            foreach (CDCrystalPattern p in all.OfType<CDCrystalPattern>())
            {
                p.RecalculateDiffraction(PlotSpecs, false, false);
            }
            foreach (CDMixturePattern m in all.OfType<CDMixturePattern>())
            {
                m.Replot(PlotSpecs);
            }
            SelectedCrystal?.Refresh();
        }

        #endregion

        #region Panels and window

        public bool IsPatternListVisible
        {
            get { return CDWindowState.Instance.ShowSidebar; }
            set { CDWindowState.Instance.ShowSidebar = value; }
        }

        public bool IsInspectorVisible
        {
            get { return CDWindowState.Instance.ShowInspector; }
            set { CDWindowState.Instance.ShowInspector = value; }
        }

        public bool ShowReflexionsList
        {
            get { return CDWindowState.Instance.ShowReflexions; }
            set { CDWindowState.Instance.ShowReflexions = value; }
        }

        public bool UseVerticalReflexionsList
        {
            get { return CDWindowState.Instance.UseVerticalReflexionsList; }
            set { CDWindowState.Instance.UseVerticalReflexionsList = value; }
        }

        public WindowState WindowState
        {
            get { return CDWindowState.Instance.WindowState; }
            set { CDWindowState.Instance.WindowState = value; }
        }

        /// <summary>Gets or sets whether opening an inspector group closes the others.</summary>
        public bool AutoCloseDisclosureGroups { get; set; }

        public ICommand HelpCommand { get; private set; }
        public ICommand UsersGuideCommand { get; private set; }
        public ICommand TutorialCommand { get; private set; }
        public ICommand ReleaseNotesCommand { get; private set; }
        public ICommand WhatsNewCommand { get; private set; }
        public ICommand WebSupportResourcesCommand { get; private set; }
        public ICommand RequestTechnicalSupportCommand { get; private set; }
        public ICommand RegisterCommand { get; private set; }
        public ICommand AboutCommand { get; private set; }

        public ICommand AutoCloseGroupsCommand { get; private set; }
        public ICommand ExpandGroupsCommand { get; private set; }
        public ICommand CollapseGroupsCommand { get; private set; }
        public ICommand VerticalLayoutCommand { get; private set; }
        public ICommand SelectPeakCommand { get; private set; }

        /// <summary>Shows the inspector panels that apply to the selected pattern.</summary>
        private void RefreshPanelsVisibility()
        {
            bool observed = SelectedPattern is CDObservedPattern, crystal = SelectedPattern is CDCrystalPattern, mixture = SelectedPattern is CDMixturePattern;
            CDWindowState.Smoothing.Visible = CDWindowState.Background.Visible = observed;
            CDWindowState.ParticleSizeStrain.Visible = CDWindowState.UnitCell.Visible = CDWindowState.PreferredOrientation.Visible = CDWindowState.SiteOccupancy.Visible = crystal;
            CDWindowState.PeakOverlay.Visible = crystal || mixture;
            CDWindowState.Mixture.Visible = mixture;
            CDWindowState.Labels.Visible = SelectedPattern != null;
        }

        /// <summary>The typefaces of a font family, for the font style choice.</summary>
        private static ObservableCollection<FamilyTypeface> GetFamilyTypefaces(string fontFamily)
        {
            return new ObservableCollection<FamilyTypeface>(new FontFamily(fontFamily ?? "Arial").FamilyTypefaces);
        }

        private void OnRestoringStateChanged()
        {
            GraphModel.RestoringState = RestoringState;
        }

        #endregion

        #region Start and end

        /// <summary>The services of the container that App fills before the window is made.</summary>
        private void ResolveServices()
        {
            NavigationService = ContainerLocator.Container.Resolve<INavigationService>();
            DisplayMessage = ContainerLocator.Container.Resolve<IDisplayMessage>();
            EventAggregator = ContainerLocator.Container.Resolve<IEventAggregator>();
            EventAggregator.GetEvent<SiteInclusionEvent>().Subscribe(OnSiteInclusion);
        }

        /// <summary>The window state of the last run back, and the inspector groups' auto-close.</summary>
        private void InitWindowStateWithUserPreferences()
        {
            AutoCloseDisclosureGroups = UserPreferences.AutoCloseInspectorGroups;
            if (UserPreferences.MainWindowState != null && Application.Current.MainWindow != null)
            {
                CDWindowState.Instance.Restore(UserPreferences.MainWindowState, WorkingArea());
            }
            foreach (VMCrystalDiffractInspector panel in CDWindowState.InspectorPanels)
            {
                panel.PropertyChanged += InspectorPanel_PropertyChanged;
            }
        }

        private void InitPlotSpecsWithUserPreferences()
        {
            GraphModel.XAxisFormat.Units = PlotSpecs.XUnits;
        }

        private void InitGraphModelWithUserPreferences()
        {
            GraphModel.ShowRuler = UserPreferences.ShowRuler;
        }

        /// <summary>The help, licence, update and scattering-factor commands, which BuildCommands leaves out.</summary>
        private void BuildHelpCommands()
        {
            HelpCommand = new DelegateCommand(OnHelpCommand);
            UsersGuideCommand = new DelegateCommand(OnUsersGuideCommand);
            TutorialCommand = new DelegateCommand(OnTutorialCommand);
            ReleaseNotesCommand = new DelegateCommand(OnReleaseNotesCommand);
            WhatsNewCommand = new DelegateCommand(OnWhatsNewCommand);
            WebSupportResourcesCommand = new DelegateCommand(OnWebSupportResourcesCommand);
            RequestTechnicalSupportCommand = new DelegateCommand(OnRequestTechnicalSupportCommand);
            RegisterCommand = new DelegateCommand(OnRegisterCommand);
            AboutCommand = new DelegateCommand(OnAboutCommand);
            ResetLicenceCommand = new DelegateCommand(OnResetLicenceCommand);
            // The argument is unboxed as bool, so a null or non-bool CommandParameter throws.
            CheckUpdateCommand = new DelegateCommand<object>(b => { OnCheckForUpdateCommand((bool)b); }, b => true);
            FactorsCommand = new DelegateCommand(OnFactorsCommand);
        }

        /// <summary>The toolbar: file commands, the screen tools, the overlays and the plot's toggles.</summary>
        private void BuildToolbar()
        {
            ToolbarDiffractionCursorsItem = new CMToolbarDiffractionCursorsItem("Cursors", new CMToolbarItem[]
            {
                new CMToolbarTwoStatesItem("Cursor", CursorCommand), new CMToolbarTwoStatesItem("Ruler", RulerCommand), new CMToolbarTwoStatesItem("Loupe", LoupeCommand)
            });
            ToolbarOverlaysItem = new CMToolbarOverlaysItem("Overlays", new CMToolbarItem[]
            {
                new CMToolbarTwoStatesItem("Peak Overlay", ShowPeakOverlayCommand), new CMToolbarTwoStatesItem("Labels", ShowLabelsCommand)
            });
            Toolbar = new CMToolbar();
            foreach (CMToolbarItem item in new CMToolbarItem[]
            {
                new CMToolbarItem("Open", OpenCommand), new CMToolbarItem("Save", SaveCommand), new CMToolbarItem("Print", PrintCommand),
                ToolbarDiffractionCursorsItem, ToolbarOverlaysItem,
                new CMToolbarTwoStatesItem("Peak Tips", PeakTipsCommand), new CMToolbarTwoStatesItem("Peak Labels", PeakLabelsCommand),
                new CMToolbarTwoStatesItem("Log Scale", LogScaleCommand), new CMToolbarTwoStatesItem("Film", FilmCommand),
                new CMToolbarItem("Zoom In", ZoomInCommand), new CMToolbarItem("Zoom Out", ZoomOutCommand), new CMToolbarItem("Auto Scale", AutoScaleXYCommand)
            })
            {
                Toolbar.Items.Add(item);
            }
        }

        /// <summary>
        /// A change of the experiment or plot settings calculates the patterns again; a change of
        /// the simulation type is published to the refinement. A change of the axis moves the
        /// observed patterns onto the new axis, each point keeping its d-spacing; after a change
        /// of the axis or the simulation type the whole range is shown.
        /// </summary>
        private void PlotSpecs_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            GraphModel.XAxisFormat.Units = PlotSpecs.XUnits;
            if (AxisSpecs != null && AxisSpecs.AxisType != PlotSpecs.AxisType)
            {
                foreach (CDObservedPattern p in AllPatterns.OfType<CDObservedPattern>())
                {
                    p.ConvertForPlotSpecs(AxisSpecs, PlotSpecs);
                }
            }
            AxisSpecs = PlotSpecs.Clone();
            if (e.PropertyName == nameof(CDPlotSpecs.SimulationType))
            {
                EventAggregator.GetEvent<SimulationTypeEvent>().Publish();
            }
            if (!Updating && e.PropertyName != nameof(CDPlotSpecs.XMin) && e.PropertyName != nameof(CDPlotSpecs.XMax))
            {
                RecalculatePatterns();
            }
            if (e.PropertyName == nameof(CDPlotSpecs.AxisType) || e.PropertyName == nameof(CDPlotSpecs.SimulationType))
            {
                GraphModel.AutoScaleX();
            }
        }

        /// <summary>The plot specs on whose axis the observed patterns stand, as they were at the last change.</summary>
        private CDPlotSpecs AxisSpecs;

        /// <summary>Edited scattering factors change the calculated intensities; the window's selection and editing state don't.</summary>
        private void ScatteringFactors_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(VMScatteringFactors.ScatteringFactors))
            {
                RecalculatePatterns();
            }
        }

        /// <summary>Keeps the plotted range in the plot specs and the commands that follow the graph's state up to date.</summary>
        private void GraphModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SimulationUpdate")
            {
                PlotSpecs.XMin = GraphModel.XAxisFormat.Min;
                PlotSpecs.XMax = GraphModel.XAxisFormat.Max;
            }
            else if (e.PropertyName == nameof(CMGraphView.Model.CMIGraphModel.PointSelected))
            {
                RaiseCanExecuteChanged(DeletePointCommand);
            }
            else if (e.PropertyName == nameof(CMGraphView.Model.CMIGraphModel.FontFamily))
            {
                FontStyles = GetFamilyTypefaces(GraphModel.FontFamily);
            }
            else if (e.PropertyName == nameof(CMGraphView.Model.CMIGraphModel.FilmMode))
            {
                RaiseCanExecuteChanged(StackCommand);
                RaiseCanExecuteChanged(CollapseCommand);
            }
        }

        /// <summary>The network check found this licence in use by more copies than it allows: the program says so and closes.</summary>
        private void NetCheck_NetEvent(object sender, NetEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                DisplayMessage.ShowAlert("Licence", "This licence is already in use by as many copies on the network as it allows. The program will now close.");
                Application.Current.Shutdown();
            });
        }

        private void OnNotifyUserUpdate(string message)
        {
            Application.Current.Dispatcher.Invoke(() => DisplayMessage.ShowInformation("Check for Updates", message));
        }

        /// <summary>Runs a command that the demo version does not offer, or in the demo shows the demo notice instead.</summary>
        private void CheckCommand(Action command)
        {
            if (IsDemoVersion)
            {
                ShowDemo();
            }
            else
            {
                command();
            }
        }

        private void CheckCommand(Action<object> command, object parameter)
        {
            CheckCommand(() => command(parameter));
        }

        private void OnPreferencesCommand()
        {
            NavigationService.ShowPreferencesWindow();
        }

        /// <summary>
        /// The window closes: the timers stop, the recent files and the window state are saved.
        /// The other settings are saved where they change, so the copy loaded at the start does not
        /// overwrite them.
        /// </summary>
        public void End()
        {
            StructurePreviewsTimer?.Stop();
            FastModeTimer?.Stop();
            RecentFilesManager.Save();
            Preferences.UpdateUserPreference(nameof(CDPreferences.MainWindowState), CDWindowState.Instance.Save());
        }

        #endregion
    }
}
