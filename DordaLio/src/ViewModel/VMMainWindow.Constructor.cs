/*
 * Sets up the main window's view model: the bindable command properties, the constructor that
 * builds its state, and the startup checks. The constructor first resolves services and runs Init.
 * It then creates the pattern collection and the graph model, applies user preferences, builds the
 * commands and toolbar, and hooks plot-spec and window-state notifications. Init loads
 * preferences, fills the font list and resets the scattering factors. It then checks the licence
 * and either schedules the demo notice or shows the licence agreement, and in the licensed path it
 * starts the timed update check and the NetCheck start-up.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using AutoMapper;
using DordaLio.Model;
using CMDragDrop.Wpf;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using CMControlLibrary;
using CMGraphView.Model;
using CymeTec;
using CMWpfUtils;
using System.Drawing;
using System.Timers;
using System.Threading;
using System.Windows.Threading;
using log4net;
using System.Printing;
using Prism.Events;
using Prism.Ioc;

namespace DordaLio.ViewModel
{
    public partial class VMMainWindow : DefaultDropHandler, INotifyPropertyChanged
    {
        #region Command Management

        public ICommand ResetLicenceCommand
        {
            get { return _resetLicenceCommand; }
            private set
            {
                // The equality check keeps bindings from getting a PropertyChanged event when the
                // same command is assigned again. The same pattern repeats in every command setter
                // below.
                if (object.Equals(_resetLicenceCommand, value))
                    return;
                _resetLicenceCommand = value;
                OnPropertyChanged("ResetLicenceCommand");
            }
        }

        public ICommand CheckUpdateCommand
        {
            get { return _checkUpdateCommand; }
            private set
            {
                if (object.Equals(_checkUpdateCommand, value))
                    return;
                _checkUpdateCommand = value;
                OnPropertyChanged("CheckUpdateCommand");
            }
        }

        public ICommand FactorsCommand
        {
            get { return _factorsCommand; }
            private set
            {
                if (object.Equals(_factorsCommand, value))
                    return;
                _factorsCommand = value;
                OnPropertyChanged("FactorsCommand");
            }
        }

        public ICommand FilmCommand
        {
            get { return _filmCommand; }
            private set
            {
                if (object.Equals(_filmCommand, value))
                    return;
                _filmCommand = value;
                OnPropertyChanged("FilmCommand");
            }
        }

        public ICommand FilmTypeCommand
        {
            get { return _filmTypeCommand; }
            private set
            {
                if (object.Equals(_filmTypeCommand, value))
                    return;
                _filmTypeCommand = value;
                OnPropertyChanged("FilmTypeCommand");
            }
        }

        public ICommand ReflexionsCommand
        {
            get { return _reflexionsCommand; }
            private set
            {
                if (object.Equals(_reflexionsCommand, value))
                    return;
                _reflexionsCommand = value;
                OnPropertyChanged("ReflexionsCommand");
            }
        }

        public ICommand SelectReflexionCommand
        {
            get { return _selectReflexionCommand; }
            private set
            {
                if (object.Equals(_selectReflexionCommand, value))
                    return;
                _selectReflexionCommand = value;
                OnPropertyChanged("SelectReflexionCommand");
            }
        }

        /// <summary>
        /// Unlike the command properties, this setter is public, so a binding can write the chosen
        /// reflexion back.
        /// </summary>
        public CDReflexion SelectedReflexion { get { return _selectedReflexion; }
            set
            {
                if (object.Equals(_selectedReflexion, value))
                    return;
                _selectedReflexion = value;
                OnPropertyChanged("SelectedReflexion");
            }
        }

        public ICommand LabelAllCommand
        {
            get { return _labelAllCommand; }
            private set
            {
                if (object.Equals(_labelAllCommand, value))
                    return;
                _labelAllCommand = value;
                OnPropertyChanged("LabelAllCommand");
            }
        }

        public ICommand ResetLabelThresholdCommand
        {
            get { return _resetLabelThresholdCommand; }
            private set
            {
                if (object.Equals(_resetLabelThresholdCommand, value))
                    return;
                _resetLabelThresholdCommand = value;
                OnPropertyChanged("ResetLabelThresholdCommand");
            }
        }

        public ICommand StackCommand
        {
            get { return _stackCommand; }
            private set
            {
                if (object.Equals(_stackCommand, value))
                    return;
                _stackCommand = value;
                OnPropertyChanged("StackCommand");
            }
        }

        public ICommand CollapseCommand
        {
            get { return _collapseCommand; }
            private set
            {
                if (object.Equals(_collapseCommand, value))
                    return;
                _collapseCommand = value;
                OnPropertyChanged("CollapseCommand");
            }
        }
        #endregion Command Management

        #region CTOR

        /// <summary>
        /// The order matters because later steps read state made by earlier ones. Init sets
        /// UserPreferences, which the CDPatternFactory below needs, and GraphModel must exist
        /// before its preferences, its font styles and the factory are applied.
        /// </summary>
        public VMMainWindow()
        {
            ResolveServices();
            Init();

            Updating = false;
            Saved = false;
            DocumentName = "Untitled";
            PrintingImage = null;
            // The one list of recent files, which the gallery shows too.
            RecentFilesManager = ContainerLocator.Container.Resolve<RecentFilesManager>();
            RecentFilesManager.Load();
            Patterns = new ObservableCollection<CDPattern>();
            // The handler is attached right after the collection is created, so every later
            // addition or removal reaches Patterns_CollectionChanged.
            Patterns.CollectionChanged += Patterns_CollectionChanged;
            SubscribePatternEvents();
            
            GraphModel = CMGraphViewModel.GetModel();
            GraphModel.XAxisFormat.Units = "°";
            GraphModel.DemoMode = IsDemoVersion;
            // Demo mode is set on both this graph and the scattering-factor graph, so the two
            // plots match the licence state.
            VMScatteringFactors.Instance.GraphModel.DemoMode = IsDemoVersion;
            GraphModel.DemoImagePath = "pack://application:,,,/WinCD;component/Resources/CDDemoBackground.png";
            // These delegates let the graph call back into this view model when a peak is clicked
            // or looked up.
            GraphModel.ClickAtPeak = ClickPeakAt;
            GraphModel.PeakAt =  PeakAt;
            
            // The graph model is only watched for property changes when it implements
            // INotifyPropertyChanged; otherwise no handler is attached.
            if (GraphModel is INotifyPropertyChanged)
                ((INotifyPropertyChanged) GraphModel).PropertyChanged += GraphModel_PropertyChanged;

            // The observed panels exist before the window state of the last run is restored, so
            // they take their saved open state and the auto-close of the others.
            BuildObservedPanels();

            /********************        Initialize Objects with User-defined preferences      **********************/
            InitWindowStateWithUserPreferences();
            InitPlotSpecsWithUserPreferences();
            InitGraphModelWithUserPreferences();

            /******************************        Initialize Commands      *********************************/
            BuildCommands();
            BuildHelpCommands();
            BuildToolbar();
            FontStyles = GetFamilyTypefaces(GraphModel.FontFamily);
            RefreshPanelsVisibility();
            
            // An empty selection is pushed once, so that anything tied to the selected patterns
            // starts in its empty state.
            NewSelectedPatterns(new CDPattern[] { }, true);
            PatternFactory = new CDPatternFactory(UserPreferences, GraphModel);
            Logger.Info(WindowsUtil.WindowResolutionInfo(Application.Current.MainWindow));
            CDPlotSpecs.Instance.PropertyChanged += PlotSpecs_PropertyChanged;
            // The subscription only reports later changes, so the handler is called once by hand
            // with the plot-specs property name to apply the current specs now.
            PlotSpecs_PropertyChanged(null, new PropertyChangedEventArgs(CDPlotSpecs.PlotSpecsPropertyChangedName));
            CDWindowState.Instance.PropertyChanged += (o, e) =>
            {
                // Window-state changes can change whether maximize or minimize is allowed, so both
                // commands re-query CanExecute.
                RaiseCanExecuteChanged(MaximizeCommand);
                RaiseCanExecuteChanged(MinimizeCommand);
            };
        }

        public void Activate()
        {
            // The ruler setting is copied from preferences on every activation, so a preference
            // changed in the meantime takes effect.
            GraphModel.ShowRuler = UserPreferences.ShowRuler;
        }

        private void Init()
        {
            /******************************        Static Settings      *********************************/

            //Seting up Licence        
            List<int> BlackList = new List<int>() { 763, 1077, 1353, 1390, 2056, 2500, 2642, 3817, 4113, 4199, 4229, 4605, 4977, 5517, 5791, 5867, 5870, 5880, 5945, 6724, 7755 , 7893, 8054, 8104, 8109, 9016, 9079, 9178, 9211, 9329, 9820, 10038, 10116, 10395, 10470, 10713, 10831, 10865, 10885, 11736, 11834, 11862, 12017, 12617, 12664} ;
            // The list of serial numbers above is handed to the licence class before VerifyLicense
            // runs below.
            CMLicense.InitBlackList(BlackList);

            Preferences = CymeTec.Preferences<CDPreferences>.Load(false);
            UserPreferences = Preferences.UserPreferences;

            Fonts = new List<string>();

            // Fonts holds the name of every font family installed, as System.Drawing reports them.
            foreach (System.Drawing.FontFamily font in System.Drawing.FontFamily.Families)
            {
                Fonts.Add(font.Name);
            }
            
            try 
            {           
                // If the reset throws, the message is shown and startup goes on, but the
                // PropertyChanged handler on the next line is then never attached.
                VMScatteringFactors.Instance.ResetFactoryCommand.Execute(null);
                VMScatteringFactors.Instance.PropertyChanged += ScatteringFactors_PropertyChanged;
            } 
            catch (Exception err)
            {
                MessageBox.Show("Error accessing resources: " + err.Message );
            }

            /******************************        Validating Licence        *********************************/

            CMLicense licence =
                VerifyLicense();

            string N = Preferences.LicenceName;
            string A = Preferences.LicenceAddress;

            // flag means the licence agreement should be shown. It stays true when no earlier
            // version is stored or the stored version differs from this one. For example, a stored
            // version equal to VersionString clears it, and the agreement is skipped.
            bool flag = true;
           
            string lastVersion = Preferences.LastProgramVersion;
            
            if (!String.IsNullOrEmpty(lastVersion))
            {
                uint UserVersion = VersionUtils.GetVersionInteger(lastVersion);
                if (VersionUtils.GetVersionInteger(VersionString) == UserVersion)
                {
                    flag = false;
                }
            }

            // The demo path returns early, so the update check and NetCheck timers below are never
            // started in demo mode.
            if (IsDemoVersion)   // Shows the Demo commdiaog
            {
                var Timer = new DispatcherTimer();
                
                Timer.Tick += (s, e) =>
                              {
                                  var dt = s as DispatcherTimer;
                                  // The timer stops itself on its first tick, so ShowDemo runs
                                  // only once. A DispatcherTimer ticks on the UI thread, so the
                                  // dialog can be shown directly.
                                  dt.Stop();
                                  ShowDemo();
                              };
                // The demo notice appears once, five seconds after the start.
                Timer.Interval = new TimeSpan(0, 0,5 );
                Timer.Start();

                // Returning here skips the agreement check as well as the timers.
                return;
            }
            else // shows the licence agreement
            {
                if (flag)
                {
                    // The agreement is shown at startup when flag is set, that is on a first run
                    // or after a version change.
                    ShowLicenceAgreement(true);
                }
            }

            
            /******************************        Atomatic Updates        *********************************/

            var UpdateTimer = new System.Timers.Timer(3000)
            {
                AutoReset = false
            };

            // With AutoReset false the check runs once, three seconds after startup.
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so this handler runs off
            // the UI thread.
            UpdateTimer.Elapsed += (s, e) =>
            {
                OnCheckForUpdateCommand(true);
            };

            UpdateTimer.Start();

            // The handler is attached before NetCheckInit runs on the timer below, so events
            // raised by that start-up are caught.
            CymeTec.NetCheck.NetEvent += NetCheck_NetEvent;
                

            var checkTimer = new System.Timers.Timer(5000) { AutoReset = false };
            checkTimer.Elapsed += (s, e) =>
            {
                // The licence returned by VerifyLicense is captured by this closure and read five
                // seconds later, when the timer fires once on a thread-pool thread.
                CymeTec.NetCheck.NetCheckInit(ProductGuid, (uint)licence.SerialNumber, (byte)(Version - 1), (uint) licence.UserLimit);
            };

            checkTimer.Start();

        }

        #endregion CTOR
    }
}
