/*
 * Fits calculated diffraction patterns to an observed pattern by least squares, as the view model
 * of the refinement panel. Loading copies observed points in the fitting range to managed arrays,
 * converts crystals and a peak profile into native structures held by IntPtr fields, and builds a
 * parameter tree bound to native fields and keyed by PrettyPath. Cycles run on a worker thread,
 * write values to native memory, recompute background and peak sums, publish overlays to the graph
 * and save results to an undo timeline. RefinementMode gates commands, Updating blocks re-entrant
 * change handlers, and PerformCleanupAfterRefinementFinished frees the native memory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using log4net;
using Prism.Commands;
using Prism.Events;
using
DordaLio.Model;
using DordaLio.Properties;
using DordaLio.Services;
using DordaLio.Utils;
using DordaLio.ViewModel.Refinement;
using CMGraphView;
using CMGraphView.Model;
using Prism.Ioc;

namespace DordaLio.ViewModel {
    public partial class VMRefinement : INotifyPropertyChanged {
        #region Static Variables
        /// <summary>
        /// Button captions. The load button swaps between CDLoadParametersTitle and
        /// kClearParametersTitle. Both run buttons show CDCancelRefinementTitle while their cycle
        /// runs, because the same command then cancels the running refinement instead of starting
        /// one.
        /// </summary>
        const string CDLoadParametersTitle = "Load Parameters";
        const string kClearParametersTitle = "Clear Parameters";
        const string CDRunAutoRefinementTitle = "Auto Refine";
        const string CDRunRefinementTitle = "Run Cycle";
        const string CDCancelRefinementTitle = "Cancel ";
        /// <summary>
        /// Category names serve as tree node names and, with spaces removed, as the first segment
        /// of every PrettyPath key, so "Unit Cell" becomes the key "UnitCell".
        /// ClassifyParameterType matches top-level nodes against these same strings, so renaming
        /// one changes both lookup and typing.
        /// </summary>
        const string CDRefinementCategoryScaleName = "Scale";
        const string CDRefinementCategoryBackgroundName = "Background";
        const string CDRefinementCategoryInstrumentName = "Instrument";
        const string CDRefinementCategoryUnitCellName = "Unit Cell";
        const string CDRefinementCategoryFractionalCoordinatesName = "Fractional Coordinates";
        const string CDRefinementCategoryDisplacementParametersName = "Displacement Parameters";
        const string CDRefinementCategorySiteOccupanciesName = "Site Occupancies";
        /// <summary>
        /// Display names of the profile choices. GetRefinementProfileType and UpdateSelectedProfile
        /// map between these strings and RefinementProfileType, and any string not matching the
        /// first four is read as TOF Profile 2.
        /// </summary>
        const string CDRefinementCWAsymmetricGaussianProfileName = "Gaussian";
        const string CDRefinementCWLorentzianProfileName = "Lorentzian";
        const string CDRefinementCWAsymmetricPseudoVoigtProfileName = "Pseudo-Voigt";
        const string CDRefinementTOFProfile1Name = "TOF Profile 1";
        const string CDRefinementTOFProfile2Name = "TOF Profile 2";
        /// <summary>
        /// Leaf names for instrument parameters. Their PrettyPath forms, such as "Instrument.Zero",
        /// are the keys that AutoLeastSquaresCycles refers to.
        /// </summary>
        const string kRefinementZeroName = "Zero";
        const string kRefinementScaleName = "Scale";
        const string kRefinementAsymmetryName = "Asymmetry";
        /// <summary>
        /// kLambda0 also serves as the gap UpdateMinMaxLimits puts between a parameter's minimum
        /// and maximum when the maximum is not above the minimum.
        /// </summary>
        const double kLambda0 = 0.01;
        const double kLambdaUp = 2.0;
        const double kLambdaDown = 1.0 / 3.0;
        const double kLambdaMin = 1e-7;
        const double kLambdaMax = 1e7;
        /// <summary>
        /// Minimum number of observed points. The whole pattern must have at least 50 before the
        /// fitting range is clamped to it, and the chosen range itself must hold at least 50 for
        /// PrepareArraysForObservedPattern to succeed.
        /// </summary>
        const int CDRefinementMinNumberPointsInFittingRange = 50;
        /// <summary>
        /// Number of background polynomial coefficients. It matches the thirteen parameters B0 to
        /// B12 made in CreateBackgroundParameters and the buffer filled by
        /// copyChebyschevPolynomialParametersToBuffer.
        /// </summary>
        const long kNumChebyschevPolynomialTerms = 13;
        /// <summary>
        /// Threshold for isZero: any magnitude below 1e-7 counts as zero.
        /// </summary>
        const double TOLERANCE = 1e-7;
        static int numIterationsWithoutImprovement = 0;
        static int numIterationsTotal = 0;
        #endregion // Static Variables
        /// <summary>
        /// Receives fit statistics and the refined-parameter table. ResetRefinementLog clears it
        /// each time parameters are loaded or cleared.
        /// </summary>
        public VMRefinementResults LogController {
            get => logController;
            private set {
                if (Equals(logController, value)) {
                    return;
                }
                logController = value;
                OnPropertyChanged("LogController");
            }
        }

        /// <summary>
        /// Lower bound of the fitting range in pattern x units. The change handler runs before
        /// PropertyChanged, so any clamp done by OnUserDidEditRefinementFittingRange is already in
        /// place when bindings read the value. Assigning the current value returns early and runs
        /// no handler.
        /// </summary>
        public double MinX {
            get => minX;
            set {
                if (minX == value) {
                    return;
                }
                minX = value;
                OnMinXChanged();
                OnPropertyChanged("MinX");
            }
        }

        /// <summary>
        /// Upper bound of the fitting range; it follows the same handler-then-notify order as MinX.
        /// </summary>
        public double MaxX {
            get => maxX;
            set {
                if (maxX == value) {
                    return;
                }
                maxX = value;
                OnMaxXChanged();
                OnPropertyChanged("MaxX");
            }
        }

        /// <summary>
        /// Chosen profile display name. A change can rebuild the profile mid-refinement through
        /// OnSelectedProfileChanged. ChangeProfileMidRefinement also writes this property back
        /// through UpdateSelectedProfile; the nested handler then finds the profile type unchanged
        /// and returns, so the two never loop.
        /// </summary>
        public string SelectedProfile {
            get => selectedProfile;
            set {
                if (string.Equals(selectedProfile, value)) {
                    return;
                }
                selectedProfile = value;
                OnSelectedProfileChanged();
                OnPropertyChanged("SelectedProfile");
            }
        }

        /// <summary>
        /// Rebuilt on every read from the current simulation type. TOF gets the two TOF profiles
        /// and every other type gets the three constant-wavelength profiles. Nothing caches the
        /// list, so callers raise "ProfileTypes" to make bindings read it again.
        /// </summary>
        public IEnumerable<string> ProfileTypes {
            get {
                var theProfiles = new List<string>();
                var simulationType = PlotSpecs.SimulationType;
                switch (simulationType) {
                case SimulationType.TOF:
                    theProfiles.Add(CDRefinementTOFProfile1Name);
                    theProfiles.Add(CDRefinementTOFProfile2Name);
                    break;
                case SimulationType.XRD:
                default:
                    theProfiles.Add(CDRefinementCWAsymmetricGaussianProfileName);
                    theProfiles.Add(CDRefinementCWLorentzianProfileName);
                    theProfiles.Add(CDRefinementCWAsymmetricPseudoVoigtProfileName);
                    break;
                }
                return theProfiles;
            }
        }

        public System.Windows.Input.ICommand SetRefinementRangeWithRulerCommand {
            get => setRefinementRangeWithRulerCommand;
            private set {
                if (Equals(setRefinementRangeWithRulerCommand, value)) {
                    return;
                }
                setRefinementRangeWithRulerCommand = value;
                OnPropertyChanged("SetRefinementRangeWithRulerCommand");
            }
        }

        public System.Windows.Input.ICommand SetRefinementRangeWithObservedPatternCommand {
            get => setRefinementRangeWithObservedPatternCommand;
            private set {
                if (Equals(setRefinementRangeWithObservedPatternCommand, value)) {
                    return;
                }
                setRefinementRangeWithObservedPatternCommand = value;
                OnPropertyChanged("SetRefinementRangeWithObservedPatternCommand");
            }
        }

        /// <summary>
        /// Root of the parameter tree, the seven category nodes from CreateAllParameters. Edits
        /// inside the tree do not raise this property, so code that changes the tree in place
        /// raises "Parameters" by hand to refresh the view.
        /// </summary>
        public List<CDRefinementParameter> Parameters {
            get => parameters;
            set {
                if (Equals(Parameters, value)) {
                    return;
                }
                parameters = value;
                OnPropertyChanged("Parameters");
            }
        }

        /// <summary>
        /// Observed pattern chosen in the UI. Changing it, or the crystal pattern list, runs
        /// HandlePatternSelectionChanged, which only acts before parameters are loaded.
        /// </summary>
        public CDObservedPattern CurrentObservedPattern {
            get => currentObservedPattern;
            set {
                if (Equals(currentObservedPattern, value)) {
                    return;
                }
                currentObservedPattern = value;
                OnCurrentObservedPatternChanged();
                OnPropertyChanged("CurrentObservedPattern");
            }
        }

        public List<CDCrystalPattern> CurrentCrystalPatterns {
            get => currentCrystalPatterns;
            set {
                if (Equals(CurrentCrystalPatterns, value)) {
                    return;
                }
                currentCrystalPatterns = value;
                OnCurrentCrystalPatternsChanged();
                OnPropertyChanged("CurrentCrystalPatterns");
            }
        }

        /// <summary>
        /// Observed pattern captured at load time. Later selection changes leave it alone, and the
        /// trajectory window keys its data by this pattern's series name.
        /// </summary>
        public CDObservedPattern RefinementObservedPattern {
            get => refinementObservedPattern;
            set {
                if (Equals(refinementObservedPattern, value)) {
                    return;
                }
                refinementObservedPattern = value;
                OnPropertyChanged("RefinementObservedPattern");
            }
        }

        /// <summary>
        /// These five flags mirror RefinementMode. OnRefinementModeChanged sets exactly one of
        /// them, or none for Unavailable, so views can bind to plain booleans.
        /// </summary>
        public bool RefinementReadyToLoadParameters {
            get => refinementReadyToLoadParameters;
            set {
                if (refinementReadyToLoadParameters == value) {
                    return;
                }
                refinementReadyToLoadParameters = value;
                OnPropertyChanged("RefinementReadyToLoadParameters");
            }
        }

        public bool RefinementLoadingParameters {
            get => refinementLoadingParameters;
            set {
                if (refinementLoadingParameters == value) {
                    return;
                }
                refinementLoadingParameters = value;
                OnPropertyChanged("RefinementLoadingParameters");
            }
        }

        public bool RefinementReadyForCycle {
            get => refinementReadyForCycle;
            set {
                if (refinementReadyForCycle == value) {
                    return;
                }
                refinementReadyForCycle = value;
                OnPropertyChanged("RefinementReadyForCycle");
            }
        }

        public bool RefinementRunningManualCycle {
            get => refinementRunningManualCycle;
            set {
                if (refinementRunningManualCycle == value) {
                    return;
                }
                refinementRunningManualCycle = value;
                OnPropertyChanged("RefinementRunningManualCycle");
            }
        }

        public bool RefinementRunningAutoCycle {
            get => refinementRunningAutoCycle;
            set {
                if (refinementRunningAutoCycle == value) {
                    return;
                }
                refinementRunningAutoCycle = value;
                OnPropertyChanged("RefinementRunningAutoCycle");
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Loading and clearing share one button, so it is live both before parameters are loaded
        /// and after they are.
        /// </summary>
        public bool IsLoadRefinementParametersButtonEnabled =>
        RefinementMode == RefinementMode.ReadyForCycle ||
        RefinementMode == RefinementMode.ReadyToLoadParameters;

        /// <summary>
        /// Each run button stays enabled while its own kind of cycle runs so that a second press
        /// can cancel it. Invalid profile parameters disable both run buttons.
        /// </summary>
        public bool IsAutoRefineButtonEnabled => !Flags.InvalidParametersFlag && (RefinementMode == RefinementMode.ReadyForCycle ||
        RefinementMode == RefinementMode.RunningAutoCycle);

        public bool IsManualRefineButtonEnabled => !Flags.InvalidParametersFlag && (RefinementMode == RefinementMode.ReadyForCycle ||
        RefinementMode == RefinementMode.RunningManualCycle);

        /// <summary>
        /// Undo and redo also need a saved timeline with room to move, and are off during any run.
        /// These computed properties raise no events themselves; the RefinementMode setter and
        /// ProfileParametersAreValid raise them.
        /// </summary>
        public bool IsUndoCycleButtonEnabled => RefinementMode == RefinementMode.ReadyForCycle &&
        RefinementTimeline != null && RefinementTimeline.CanGoBackwards();

        public bool IsRedoCycleButtonEnabled => RefinementMode == RefinementMode.ReadyForCycle &&
        RefinementTimeline != null && RefinementTimeline.CanGoForwards();

        /// <summary>
        /// Both read the shared flags record written by StartRefinement, FinishedRefinement and
        /// CancelRefinement.
        /// </summary>
        public bool IsRefinementCancelled => Flags.CancelRefinementFlag;

        public bool IsRefinementRunning => Flags.IsRefinementRunningFlag;

        /// <summary>
        /// Central state of the panel. Every button-enable property reads it, so all of them are
        /// raised here before OnRefinementModeChanged updates the boolean mirrors and the mode
        /// itself is announced.
        /// </summary>
        public RefinementMode RefinementMode {
            get => refinementMode;
            set {
                if (refinementMode == value) {
                    return;
                }
                refinementMode = value;
                OnPropertyChanged("IsLoadRefinementParametersButtonEnabled");
                OnPropertyChanged("IsAutoRefineButtonEnabled");
                OnPropertyChanged("IsManualRefineButtonEnabled");
                OnPropertyChanged("IsUndoCycleButtonEnabled");
                OnPropertyChanged("IsRedoCycleButtonEnabled");
                OnRefinementModeChanged();
                OnPropertyChanged("RefinementMode");
            }
        }

        /// <summary>
        /// These limits are exposed for binding but have no public setter. The values read from
        /// preferences go into Settings through UpdateSettings.
        /// </summary>
        public long MaxNumberIterationsWithoutDecrease {
            get => maxNumberIterationsWithoutDecrease;
            private set {
                if (maxNumberIterationsWithoutDecrease == value) {
                    return;
                }
                maxNumberIterationsWithoutDecrease = value;
                OnPropertyChanged("MaxNumberIterationsWithoutDecrease");
            }
        }

        public long MaxNumberCycleIterations {
            get => maxNumberCycleIterations;
            private set {
                if (maxNumberCycleIterations == value) {
                    return;
                }
                maxNumberCycleIterations = value;
                OnPropertyChanged("MaxNumberCycleIterations");
            }
        }

        public double MinFractionalChi2Decrease {
            get => minFractionalChi2Decrease;
            private set {
                if (minFractionalChi2Decrease == value) {
                    return;
                }
                minFractionalChi2Decrease = value;
                OnPropertyChanged("MinFractionalChi2Decrease");
            }
        }

        public bool LockTotalSiteOccupancyToOne {
            get => lockTotalSiteOccupancyToOne;
            private set {
                if (lockTotalSiteOccupancyToOne == value) {
                    return;
                }
                lockTotalSiteOccupancyToOne = value;
                OnPropertyChanged("LockTotalSiteOccupancyToOne");
            }
        }

        /// <summary>
        /// Header text of the load button. It switches to the clear caption after a successful load
        /// and back to the load caption after clearing.
        /// </summary>
        public string RefinementParameterButtonsHeader {
            get => refinementParameterButtonsHeader;
            private set {
                if (string.Equals(refinementParameterButtonsHeader, value)) {
                    return;
                }
                refinementParameterButtonsHeader = value;
                OnPropertyChanged("RefinementParameterButtonsHeader");
            }
        }

        public System.Windows.Input.ICommand LoadRefinementParametersCommand {
            get => loadRefinementParametersCommand;
            private set {
                if (Equals(loadRefinementParametersCommand, value)) {
                    return;
                }
                loadRefinementParametersCommand = value;
                OnPropertyChanged("LoadRefinementParametersCommand");
            }
        }

        public string AutoRefineButtonsHeader {
            get => autoRefineButtonsHeader;
            private set {
                if (string.Equals(autoRefineButtonsHeader, value)) {
                    return;
                }
                autoRefineButtonsHeader = value;
                OnPropertyChanged("AutoRefineButtonsHeader");
            }
        }

        public System.Windows.Input.ICommand AutoRefineCommand {
            get => autoRefineCommand;
            private set {
                if (Equals(autoRefineCommand, value)) {
                    return;
                }
                autoRefineCommand = value;
                OnPropertyChanged("AutoRefineCommand");
            }
        }

        public string RefineButtonsHeader {
            get => refineButtonsHeader;
            private set {
                if (string.Equals(refineButtonsHeader, value)) {
                    return;
                }
                refineButtonsHeader = value;
                OnPropertyChanged("RefineButtonsHeader");
            }
        }

        public System.Windows.Input.ICommand RunCycleCommand {
            get => runCycleCommand;
            private set {
                if (Equals(runCycleCommand, value)) {
                    return;
                }
                runCycleCommand = value;
                OnPropertyChanged("RunCycleCommand");
            }
        }

        public System.Windows.Input.ICommand RevertToEarlierCycleCommand {
            get => revertToEarlierCycleCommand;
            private set {
                if (Equals(revertToEarlierCycleCommand, value)) {
                    return;
                }
                revertToEarlierCycleCommand = value;
                OnPropertyChanged("RevertToEarlierCycleCommand");
            }
        }

        public System.Windows.Input.ICommand RevertToLaterCycleCommand {
            get => revertToLaterCycleCommand;
            private set {
                if (Equals(revertToLaterCycleCommand, value)) {
                    return;
                }
                revertToLaterCycleCommand = value;
                OnPropertyChanged("RevertToLaterCycleCommand");
            }
        }

        /// <summary>
        /// Supplied by the host to tell whether a pattern is still on the graph. PatternIsPresent
        /// throws when it is missing, so it must be set before the first replot.
        /// </summary>
        public Func<CDPattern, bool> PatternIsPresentFunc {
            get => patternIsPresentFunc;
            set {
                if (Equals(patternIsPresentFunc, value)) {
                    return;
                }
                patternIsPresentFunc = value;
                OnPropertyChanged("PatternIsPresentFunc");
            }
        }

        public System.Windows.Input.ICommand ShowRefinementTrajectoryCommand {
            get => showRefinementTrajectoryCommand;
            private set {
                if (Equals(showRefinementTrajectoryCommand, value)) {
                    return;
                }
                showRefinementTrajectoryCommand = value;
                OnPropertyChanged("ShowRefinementTrajectoryCommand");
            }
        }

        public System.Windows.Input.ICommand ShowRefinementCorrelationCommand {
            get => showRefinementCorrelationCommand;
            private set {
                if (Equals(showRefinementCorrelationCommand, value)) {
                    return;
                }
                showRefinementCorrelationCommand = value;
                OnPropertyChanged("ShowRefinementCorrelationCommand");
            }
        }

        public bool IsParametersListEnabled {
            get => isParametersListEnabled;
            private set {
                if (isParametersListEnabled == value) {
                    return;
                }
                isParametersListEnabled = value;
                OnPropertyChanged("IsParametersListEnabled");
            }
        }

        public System.Windows.Input.ICommand EditParameterCommand {
            get => editParameterCommand;
            set {
                if (Equals(editParameterCommand, value)) {
                    return;
                }
                editParameterCommand = value;
                OnPropertyChanged("EditParameterCommand");
            }
        }

        /// <summary>
        /// Parameters currently selected in the list. SelectedIsotropicParameters filters them when
        /// equivalence constraints are added or checked.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<CDRefinementParameter> SelectedParameters {
            get => selectedParameters;
            set {
                if (Equals(SelectedParameters, value)) {
                    return;
                }
                selectedParameters = value;
                OnPropertyChanged("SelectedParameters");
            }
        }

        public System.Windows.Input.ICommand ExpandParametersCommand {
            get => expandParametersCommand;
            private set {
                if (Equals(expandParametersCommand, value)) {
                    return;
                }
                expandParametersCommand = value;
                OnPropertyChanged("ExpandParametersCommand");
            }
        }

        public string ExpandParametersHeader {
            get => expandParametersHeader;
            private set {
                if (string.Equals(expandParametersHeader, value)) {
                    return;
                }
                expandParametersHeader = value;
                OnPropertyChanged("ExpandParametersHeader");
            }
        }

        #region Properties private variables
        /// <summary>
        /// Backing fields for the properties above. Each setter compares before assigning, so
        /// assigning an equal value raises no change event.
        /// </summary>
        private VMRefinementResults logController;
        private double minX;
        private double maxX;
        private string selectedProfile;
        private ICommand setRefinementRangeWithRulerCommand;
        private ICommand setRefinementRangeWithObservedPatternCommand;
        private List<CDRefinementParameter> parameters;
        private CDObservedPattern currentObservedPattern;
        private List<CDCrystalPattern> currentCrystalPatterns;
        private CDObservedPattern refinementObservedPattern;
        private bool refinementReadyToLoadParameters;
        private bool refinementLoadingParameters;
        private bool refinementReadyForCycle;
        private bool refinementRunningManualCycle;
        private bool refinementRunningAutoCycle;
        private RefinementMode refinementMode;
        private long maxNumberIterationsWithoutDecrease;
        private long maxNumberCycleIterations;
        private double minFractionalChi2Decrease;
        private bool lockTotalSiteOccupancyToOne;
        private string refinementParameterButtonsHeader;
        private ICommand loadRefinementParametersCommand;
        private string autoRefineButtonsHeader;
        private ICommand autoRefineCommand;
        private string refineButtonsHeader;
        private ICommand runCycleCommand;
        private ICommand revertToEarlierCycleCommand;
        private ICommand revertToLaterCycleCommand;
        private Func<CDPattern, bool> patternIsPresentFunc;
        private ICommand showRefinementTrajectoryCommand;
        private ICommand showRefinementCorrelationCommand;
        private List<CDRefinementParameter> pLogParameters;
        /// <summary>
        /// Tree shown in the results table. The trajectory and correlation commands observe this
        /// property for their can-execute checks. UpdateLogParameters builds it when missing and
        /// the cleanup sets it to null.
        /// </summary>
        public List<CDRefinementParameter> LogParameters {
            get => pLogParameters;
            set {
                if (Equals(LogParameters, value)) {
                    return;
                }
                pLogParameters = value;
                OnPropertyChanged("LogParameters");
            }
        }

        private bool isParametersListEnabled;
        private ICommand editParameterCommand;
        private System.Collections.ObjectModel.ObservableCollection<CDRefinementParameter> selectedParameters;
        private ICommand expandParametersCommand;
        private string expandParametersHeader;
        /// <summary>
        /// Loaded preference file and its user section. UpdateSettings reads the refinement limits
        /// from Preferences.
        /// </summary>
        private CymeTec.Preferences<CDPreferences> userSettings;
        private CDPreferences preferences;
        #endregion properties

        #region Refinement state
        /// <summary>
        /// Overlay patterns published to the graph. They are created on the first replot and reused
        /// until RemoveCalculatedPatterns drops them.
        /// </summary>
        private CDObservedPattern CalculatedPattern;
        private CDObservedPattern DifferencePattern;
        private CDObservedPattern BackgroundPattern;
        /// <summary>
        /// Parallel per-phase lists: index i of UniqueCrystalNames, RefinedCrystalPatterns,
        /// Crystals and CrystalPtrs all refer to the i-th entry of CurrentCrystalPatterns at load
        /// time.
        /// </summary>
        private List<string> UniqueCrystalNames;
        private List<CDCrystalPattern> RefinedCrystalPatterns;
        /// <summary>
        /// ProfilePtr owns native profile memory and Profile is a managed copy of it. The copy goes
        /// stale when native code changes the profile, so code re-reads it with PtrToStructure, and
        /// managed edits reach native code only after StructureToPtr.
        /// </summary>
        private IntPtr ProfilePtr;
        private RefinementProfile Profile;
        private List<RefinementCrystal> Crystals;
        /// <summary>
        /// CrystalPtrs holds native crystal addresses; CrystalsPtr is the native dynamic array
        /// holding the same addresses; Crystals holds managed copies refreshed after each
        /// diffraction.
        /// </summary>
        private List<IntPtr> CrystalPtrs;
        private IntPtr CrystalsPtr;
        /// <summary>
        /// Number of observed points inside the fitting range. ObservedX, ObservedY, BackgroundY,
        /// CalculatedY and Weights are indexed from 0 to numObservedPoints minus 1 and line up
        /// point by point.
        /// </summary>
        private int numObservedPoints;
        private double[] BackgroundY;
        private List<double> CalculatedY;
        private List<double> ObservedX;
        private List<double> ObservedY;
        private List<double> Weights;
        /// <summary>
        /// Managed copy of the native least-squares matrices at RefinementCyclePtr. It is re-read
        /// after native calls that resize or fill them, and written back by UpdateRefinementCycle
        /// or before the error pass.
        /// </summary>
        private RefinementMatrices RefinementCycle;
        private IntPtr RefinementCyclePtr;
        /// <summary>
        /// Saved cycles for undo and redo. It is null before loading and after cleanup, which
        /// disables both buttons.
        /// </summary>
        private RefinementStack RefinementTimeline;
        /// <summary>
        /// Parameters in the current fit, in tree order. Their order fixes each parameter's
        /// Jacobian column and its slot in the error array.
        /// </summary>
        private List<CDRefinementParameter> IncludedParameters;
        /// <summary>
        /// Every node of the parameter tree keyed by PrettyPath, plus the Volume and PhaseWeight
        /// nodes that ParametersForCrystalIndex adds.
        /// </summary>
        private Dictionary<string, CDRefinementParameter> ParameterDictionary;
        /// <summary>
        /// Native tables mapping a parameter Name to a derivative function pointer: one for
        /// reflexion intensity, one for the current profile type, one for background. The profile
        /// table is rebuilt whenever the profile type changes.
        /// </summary>
        private IntPtr ReflexionDerivativesPtr;
        private IntPtr ProfileDerivativesPtr;
        private IntPtr BackgroundDerivativesPtr;
        /// <summary>
        /// Cancel, running and invalid-parameter flags. ClearRefinementFlags replaces the whole
        /// record with a fresh one.
        /// </summary>
        private CDRefinementFlagsRec Flags;
        private CDRefinementSettingsRec Settings;
        private IEventAggregator EventAggregator;
        private IPatternFactory PatternFactory;
        private INavigationService NavigationService;
        private IDisplayMessage DisplayMessage;
        private RefinementTrajectoryEvent RefinementTrajectoryEvent;
        private RefinementCorrelationEvent RefinementCorrelationEvent;
        private ClearRefinementCorrelationEvent ClearRefinementCorrelationEvent;
        private RequestReplotEvent RequestReplotEvent;
        /// <summary>
        /// Re-entrancy guard. While it is true, the range and parameter change handlers return at
        /// once, so values this class writes itself do not trigger another recalculation.
        /// </summary>
        private bool Updating;
        /// <summary>
        /// Parameter last opened for editing; both displacement-option checks read it.
        /// </summary>
        private CDRefinementParameter ParameterToEdit;
        #endregion // Refinement state

        /// <summary>
        /// Shared plot settings, read for simulation type, wavelengths and TOF geometry.
        /// </summary>
        private CDPlotSpecs PlotSpecs => CDPlotSpecs.Instance;
        public CymeTec.Preferences<CDPreferences> UserSettings {
            get => userSettings;
            private set {
                if (Equals(UserSettings, value)) {
                    return;
                }
                userSettings = value;
                OnPropertyChanged("UserSettings");
            }
        }

        public CDPreferences Preferences {
            get => preferences;
            private set {
                if (Equals(preferences, value)) {
                    return;
                }
                preferences = value;
                OnPropertyChanged("Preferences");
            }
        }

        #region Ctor
        /// <summary>
        /// Services come from the container, and preferences load before UpdateSettings, which
        /// reads them. The mode starts Unavailable so that HandlePatternSelectionChanged can
        /// promote it once patterns are chosen. SimulationTypeChanged picks the first profile for
        /// the current simulation type.
        /// </summary>
        public VMRefinement() {
            EventAggregator = ContainerLocator.Container.Resolve<IEventAggregator>();
            // Profile choices depend on the simulation type, so a change published elsewhere
            // refreshes the list and the selection.
            EventAggregator.GetEvent<SimulationTypeEvent>().Subscribe(() => { SimulationTypeChanged(); });
            RefinementTrajectoryEvent =    EventAggregator.GetEvent<RefinementTrajectoryEvent>();
            RefinementCorrelationEvent = EventAggregator.GetEvent<RefinementCorrelationEvent>();
            ClearRefinementCorrelationEvent = EventAggregator.GetEvent<ClearRefinementCorrelationEvent>();
            RequestReplotEvent = EventAggregator.GetEvent<RequestReplotEvent>();
            PatternFactory = ContainerLocator.Container.Resolve<IPatternFactory>();
            NavigationService = ContainerLocator.Container.Resolve<INavigationService>();
            DisplayMessage = ContainerLocator.Container.Resolve<IDisplayMessage>();
            UserSettings = CymeTec.Preferences<CDPreferences>.Load(false);
            Preferences = UserSettings.UserPreferences;
            LogController = new VMRefinementResults();
            // Only the side effect of reading Instance matters here; the value is discarded.
            var unused = VMRefinementCorrelation.Instance;
            MinX = 0;
            MaxX = 0;
            ClearRefinementFlags();
            UpdateSettings();
            RefinementMode = RefinementMode.Unavailable;
            LockTotalSiteOccupancyToOne = true;
            SimulationTypeChanged();
            RefinementParameterButtonsHeader = CDLoadParametersTitle;
            LoadRefinementParametersCommand = new
            DelegateCommand(OnLoadClearRefinementParametersCommand);
            AutoRefineButtonsHeader = CDRunAutoRefinementTitle;
            AutoRefineCommand = new DelegateCommand(OnDoRunAutoRefinementCyclesCommand);
            RefineButtonsHeader = CDRunRefinementTitle;
            RunCycleCommand = new DelegateCommand(OnDoRunRefinementCycleCommand);
            RevertToEarlierCycleCommand = new DelegateCommand(OnRevertToEarlierCycleCommand);
            RevertToLaterCycleCommand = new DelegateCommand(OnRevertToLaterCycleCommand);

            // The trajectory and correlation windows are available only once LogParameters exists.
            // ObservesProperty re-evaluates CanExecute whenever LogParameters is raised.
            ShowRefinementTrajectoryCommand = new DelegateCommand(() => {
                    NavigationService.ShowRefinementTrajectory(false);
                },
                () => LogParameters != null && LogParameters.Any())
                .ObservesProperty(() => LogParameters);
            ShowRefinementCorrelationCommand = new DelegateCommand(() => {
                        NavigationService.ShowRefinementCorrelationMatrix(true);
                    },
                    () => LogParameters != null && LogParameters.Any())
                .ObservesProperty(() => LogParameters);
            // Expanding or collapsing needs a loaded tree; this is re-checked whenever Parameters
            // is raised.
            ExpandParametersCommand = new DelegateCommand(OnExpandParametersCommand, () => Parameters != null && Parameters.Any())
                .ObservesProperty(() => Parameters);
            ExpandParametersHeader = "Expand List";
            // Receives the clicked item as its argument and stores it in ParameterToEdit.
            EditParameterCommand = new DelegateCommand<object>(OnEditParameterCommand);
            SelectedParameters = new System.Collections.ObjectModel.ObservableCollection<CDRefinementParameter>();
            SetRefinementRangeWithRulerCommand =
                new DelegateCommand(OnSetRefinementRangeWithRulerCommand);
            SetRefinementRangeWithObservedPatternCommand = new
            DelegateCommand(OnSetRefinementRangeWithObservedPatternCommand);
            // The timeline is still null here, so both properties read false. Raising them sets
            // the initial button state.
            OnPropertyChanged("IsUndoCycleButtonEnabled");
            OnPropertyChanged("IsRedoCycleButtonEnabled");
        }
        #endregion // Ctor
        #region General refinement
        /// <summary>
        /// Replaces Settings rather than editing it. It runs at construction and again at each
        /// load, so preference changes take effect on the next load. The asymmetry cutoff goes
        /// straight to the native side through the wrapper.
        /// </summary>
        private void UpdateSettings() {
            Settings = new CDRefinementSettingsRec();
            RefinementWrapper.SetAsymmetryCutoff2Theta(Preferences.RefinementAsymmetryCutoffTwoTheta);
            Settings.MaxNumberIterationsWithoutDecrease = Preferences.RefinementMaxUnsuccessfulIterations;
            Settings.MaxNumberCycleIterations = Preferences.RefinementMaxIterations;
            Settings.MinFractionalChi2Decrease = Preferences.RefinementMinFractionalChange;
        }

        /// <summary>
        /// Skipped while this class sets the range itself.
        /// </summary>
        private void OnMinXChanged() {
            if (Updating) {
                return;
            }
            OnUserDidEditRefinementFittingRange();
        }

        private void OnMaxXChanged() {
            if (Updating) {
                return;
            }
            OnUserDidEditRefinementFittingRange();
        }

        /// <summary>
        /// Clamps a user-entered range to the observed data and, mid-refinement, refits to it. With
        /// data from 10 to 80, MinX 5 and MaxX 90 become 10 and 80. MinX 60 with MaxX 30 leaves
        /// MinX not below MaxX, so both reset to the full 10 to 80. Patterns with fewer than 50
        /// points are left unclamped.
        /// </summary>
        private void OnUserDidEditRefinementFittingRange() {
            if (RefinementMode != RefinementMode.ReadyToLoadParameters && RefinementMode != RefinementMode.ReadyForCycle) {
                return;
            }
            if (CurrentObservedPattern == null) {
                return;
            }
            // The first and last plotted points give the data bounds, whichever way the x values
            // run.
            var theObservedPts =
CurrentObservedPattern.InternalObservedSerie.PointsToPlot();
            if (theObservedPts.Count < CDRefinementMinNumberPointsInFittingRange) {
                return;
            }
            var firstObservedPt = theObservedPts.First();
            var lastObservedPt = theObservedPts.Last();
            // The assignments below call back into the setters. Updating makes those callbacks
            // return, so the clamp runs only once.
            Updating = true;
            var min = Math.Min(lastObservedPt.X, firstObservedPt.X);
            var max = Math.Max(lastObservedPt.X, firstObservedPt.X);
            if (MinX < min) {
                MinX = min;
            }
            else if (MinX > max) {
                MinX = max;
            }
            if (MaxX < min) {
                MaxX = min;
            }
            else if (MaxX > max) {
                MaxX = max;
            }
            // A range that collapses or inverts after clamping is replaced by the whole pattern
            // rather than rejected.
            if (MinX >= MaxX) {
                MinX = min;
                MaxX = max;
            }
            // Before parameters are loaded, the new range is only stored; PrepareForNewRefinement
            // reads it at load time.
            if (RefinementMode == RefinementMode.ReadyForCycle) {
                ChangeFittingRangeMidRefinement(MinX, MaxX);
            }
            Updating = false;
        }

        /// <summary>
        /// Reacts to edits of a parameter in the list. Changes this class makes itself are ignored
        /// while Updating is set. Edits are acted on only with valid profile parameters in
        /// ReadyForCycle, and not while an automatic run is in progress.
        /// </summary>
        private void Parameter_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            if (Updating || !IsAutoRefineButtonEnabled || RefinementMode == RefinementMode.RunningAutoCycle) {
                return;
            }
            var parameterToEdit = sender as CDRefinementParameter;
            if (parameterToEdit == null) {
                return;
            }
            // The branches below can write parameter properties again, which raises this event
            // again. With Updating set, those nested calls return at once.
            Updating = true;
            // Only parameters reporting IsUiso are converted. Turning the isotropic switch on
            // converts the values to Uiso form and turning it off converts them to Uij form.
            if (e.PropertyName == "IsIsotropic") {
                if (parameterToEdit == null || !parameterToEdit.IsUiso) {
                    Updating = false;
                    return;
                }
                var displacementParameter = parameterToEdit as CDRefinementDisplacementParameter;
                if (displacementParameter.IsIsotropic) {
                    displacementParameter.ConvertToUiso();
                }
                else {
                    displacementParameter.ConvertToUij();
                }
            }
            else if (e.PropertyName == "Value") {
                ParameterToEditValueChanged(parameterToEdit);
            }
            else if (e.PropertyName == "MinValue" || e.PropertyName == "MaxValue") {
                UpdateMinMaxLimits(parameterToEdit);
            }
            else if (e.PropertyName == "Damping") {
                // Damping is clamped to 0..1: 1.4 becomes 1.0 and -0.2 becomes 0.0. The write
                // raises this event again, and the Updating guard absorbs it.
                if (parameterToEdit.Damping < 0.0) {
                    parameterToEdit.Damping = 0.0;
                }
                else if (parameterToEdit.Damping > 1.0) {
                    parameterToEdit.Damping = 1.0;
                }
            }
            else if (e.PropertyName == "ConstrainSelectedToBeEquivalent") {
                DidChangeConstraintsOptionForParameter(parameterToEdit);
            }
            Updating = false;
        }

        /// <summary>
        /// Keeps MaxValue above MinValue by at least kLambda0, so limits of 5 and 3 become 5 and
        /// 5.01. The pattern is recalculated for this parameter only when NudgeStartValue returns
        /// true.
        /// </summary>
        private void UpdateMinMaxLimits(CDRefinementParameter parameterToEdit) {
            if (parameterToEdit.MaxValue <= parameterToEdit.MinValue) {
                parameterToEdit.MaxValue = parameterToEdit.MinValue + kLambda0;
            }
            var nudgedParameters = new List<CDRefinementParameter>();
            var didNudgeRangeForParameter = parameterToEdit.NudgeStartValue();
            if (didNudgeRangeForParameter) {
                nudgedParameters.Add(parameterToEdit);
            }
            if (nudgedParameters.Count > 0) {
                var parametersToUpdate = nudgedParameters.ToList();
                UpdateCrystalsAndRecalculateIntensitiesAsynchronouslyThenReplot(parametersToUpdate);
            }
        }

        private void ParameterToEditValueChanged(CDRefinementParameter parameterToEdit) {
            UpdateCrystalsAndRecalculateIntensitiesAsynchronouslyThenReplot(new List<CDRefinementParameter> { parameterToEdit });
        }

        /// <summary>
        /// Handles the "constrain selected to be equivalent" checkbox of a displacement parameter.
        /// Unchecking it on a parameter for which IsIndependentEquivalenceParameter is true removes
        /// its constraint. Checking it binds every selected isotropic parameter to this one and
        /// recalculates with them. Any other case only refreshes the view.
        /// </summary>
        private void DidChangeConstraintsOptionForParameter(CDRefinementParameter parameterToEdit) {
            var parameter =(CDRefinementDisplacementParameter) parameterToEdit;
            var constrainToBeEquivalent = parameter.ConstrainSelectedToBeEquivalentBinding;
            if (parameter.IsIndependentEquivalenceParameter() && !constrainToBeEquivalent) {
                // Clear all equivalence constraints and constraint lists.
                parameter.RemoveEquivalenceConstraint();
            }
            else if (constrainToBeEquivalent) {
                var selectedParameters = (SelectedIsotropicParameters()).Cast<CDRefinementParameter>().ToList();
                parameter.AddEquivalenceConstraintForParameters(selectedParameters);
                UpdateCrystalsAndRecalculateIntensitiesAsynchronouslyThenReplot(selectedParameters);
            }
            // Tell UI to update the ConstrainSelectedToBeEquivalent checbox
            OnPropertyChanged("Parameters");
        }

        /// <summary>
        /// Refreshes the profile list and selects its first entry: Gaussian for constant
        /// wavelength, TOF Profile 1 for TOF. The selection change can rebuild the profile when a
        /// refinement is ready for a cycle.
        /// </summary>
        public void SimulationTypeChanged() {
            OnPropertyChanged("ProfileTypes");
            SelectedProfile = ProfileTypes.First();
        }

        /// <summary>
        /// Mirrors RefinementMode into the five booleans. Each listed mode sets only its own flag,
        /// and Unavailable or any other value clears all five.
        /// </summary>
        private void OnRefinementModeChanged() {
            switch (RefinementMode) {
            case RefinementMode.ReadyToLoadParameters:
                RefinementReadyToLoadParameters = true;
                RefinementLoadingParameters = false;
                RefinementReadyForCycle = false;
                RefinementRunningManualCycle = false;
                RefinementRunningAutoCycle = false;
                break;
            case RefinementMode.LoadingParameters:
                RefinementReadyToLoadParameters = false;
                RefinementLoadingParameters = true;
                RefinementReadyForCycle = false;
                RefinementRunningManualCycle = false;
                RefinementRunningAutoCycle = false;
                break;
            case RefinementMode.ReadyForCycle:
                RefinementReadyToLoadParameters = false;
                RefinementLoadingParameters = false;
                RefinementReadyForCycle = true;
                RefinementRunningManualCycle = false;
                RefinementRunningAutoCycle = false;
                break;
            case RefinementMode.RunningManualCycle:
                RefinementReadyToLoadParameters = false;
                RefinementLoadingParameters = false;
                RefinementReadyForCycle = false;
                RefinementRunningManualCycle = true;
                RefinementRunningAutoCycle = false;
                break;
            case RefinementMode.RunningAutoCycle:
                RefinementReadyToLoadParameters = false;
                RefinementLoadingParameters = false;
                RefinementReadyForCycle = false; RefinementRunningManualCycle = false;
                RefinementRunningAutoCycle = true;
                break;
            case RefinementMode.Unavailable:
            default:
                RefinementReadyToLoadParameters = false;
                RefinementLoadingParameters = false;
                RefinementReadyForCycle = false;
                RefinementRunningManualCycle = false;
                RefinementRunningAutoCycle = false;
                break;
            }
        }

        /// <summary>
        /// A profile change takes effect at once only when parameters are loaded and no cycle is
        /// running. Otherwise CreateRefinementProfile reads the new selection at the next load.
        /// </summary>
        private void OnSelectedProfileChanged() {
            if (RefinementReadyForCycle && !RefinementRunningAutoCycle && !RefinementRunningManualCycle) {
                var theNewProfileType = GetRefinementProfileType();
                ChangeProfileMidRefinement(theNewProfileType);
            }
        }

        /// <summary>
        /// RefinementError returns null only for an empty message, and then no alert is shown.
        /// </summary>
        private void ShowAlertForErrorCode(RefinementErrorCode anErrorCode) {
            var anError = RefinementError(anErrorCode);
            if (anError != null) {
                ShowAlertForError(anError);
            }
        }

        /// <summary>
        /// Passes the advice text first and the short message second, matching the Info and Message
        /// fields that RefinementError fills.
        /// </summary>
        private void ShowAlertForError(NSError anError) {
            if (anError == null) {
                return;
            }
            DisplayMessage.ShowAlert(anError.Info, anError.Message);
        }
        #endregion general refinement
        protected void OnPropertyChanged(string name) {
            var handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private void OnCurrentObservedPatternChanged() {
            HandlePatternSelectionChanged();
        }

        private void OnCurrentCrystalPatternsChanged() {
            HandlePatternSelectionChanged();
        }

        /// <summary>
        /// Only runs before parameters are loaded, so choosing other patterns later does not
        /// disturb a refinement. With an observed pattern and at least one crystal pattern, the
        /// load button is enabled and the range resets to the full pattern. Otherwise the mode
        /// drops to Unavailable and the range to 0..0.
        /// </summary>
        private void HandlePatternSelectionChanged() {
            if ((RefinementMode != RefinementMode.Unavailable) &&
                (RefinementMode != RefinementMode.ReadyToLoadParameters)) {
                return;
            }
            if (CurrentObservedPattern != null && CurrentCrystalPatterns != null &&
                CurrentCrystalPatterns.Count > 0) {
                // The mode is set first so that the MinX and MaxX setters below run the clamp.
                // With 50 or more points from 10 to 80 and MaxX still 0, setting MinX to 10 pulls
                // MaxX up to 10. MinX is then not below MaxX, so both reset to 10 and 80, and the
                // later MaxX assignment finds nothing to change.
                RefinementMode = RefinementMode.ReadyToLoadParameters;
                var theObservedPts = CurrentObservedPattern.InternalObservedSerie.PointsToPlot();
                if (theObservedPts != null && theObservedPts.Count > 0) {
                    var firstObservedPt = theObservedPts.First();
                    var lastObservedPt = theObservedPts.Last();
                    var min = Math.Min(lastObservedPt.X, firstObservedPt.X);
                    var max = Math.Max(lastObservedPt.X, firstObservedPt.X);
                    MinX = min;
                    MaxX = max;
                }
            }
            else {
                RefinementMode = RefinementMode.Unavailable;
                MinX = 0;
                MaxX = 0;
            }
        }

        /// <summary>
        /// Starts or resumes trajectory data for the refined pattern, keyed by its series name, and
        /// shows the trajectory window before a cycle starts.
        /// </summary>
        private void PrepareRefinementTrajectoryForNewCycle()
        {
            if (RefinementObservedPattern == null) {
                return;
            }
            var instance = VMRefinementTrajectory.Instance;
            instance.StartOrResumeDataCollection(RefinementObservedPattern.InternalSerie.Name);
            NavigationService.ShowRefinementTrajectory(true);
        }

        /// <summary>
        /// Each χ² value goes out as a one-element array. The same event type carries single values
        /// and whole cycles.
        /// </summary>
        private void UpdateRefinementTrajectoryWithChi2Value(double value) {
            RefinementTrajectoryEvent.Publish(new[] { value });
        }

        private void UpdateRefinementTrajectoryWithChi2Values(Stack<double> chi2Stack) {
            if (chi2Stack == null || chi2Stack.Count < 1) {
                return;
            }
            // Stack.CopyTo writes in pop order, so the array starts with the most recently pushed
            // χ², from the last iteration of the cycle.
            var valueArray = new double[chi2Stack.Count];
            chi2Stack.CopyTo(valueArray, 0);
            RefinementTrajectoryEvent.Publish(valueArray);
        }

        /// <summary>
        /// Used on undo to drop the χ² points that the abandoned cycle added.
        /// </summary>
        private void RemoveChi2ValuesFromRefinementTrajectory(int count) {
            VMRefinementTrajectory.Instance.RemoveDataValues(count);
        }

        /// <summary>
        /// Takes the fitting range from the graph ruler when it is shown. Updating is raised around
        /// the assignment, so the ruler range bypasses the clamp to the data. The mid-refinement
        /// refit is then started explicitly.
        /// </summary>
        private void OnSetRefinementRangeWithRulerCommand() {
            var aGraphModel = ContainerLocator.Container.Resolve<CMIGraphModel>();
            if (!aGraphModel.ShowRuler) {
                return;
            }
            var aRange = new CymeTec.CMRange(aGraphModel.MinRulerPositionX, aGraphModel.MaxRulerPositionX);
            Updating = true;
            MinX = aRange.Min;
            MaxX = aRange.Max;
            Updating = false;
            if (RefinementMode == RefinementMode.ReadyForCycle) {
                ChangeFittingRangeMidRefinement(aRange.Min, aRange.Max);
            }
        }

        /// <summary>
        /// Resets the range to the whole observed pattern, which needs at least two points. Like
        /// the ruler command, it bypasses the clamp and refits explicitly when a refinement is
        /// ready for a cycle.
        /// </summary>
        private void OnSetRefinementRangeWithObservedPatternCommand() {
            if (CurrentObservedPattern == null) {
                return;
            }
            var theObservedPts = CurrentObservedPattern.InternalObservedSerie.PointsToPlot();
            if (theObservedPts == null || theObservedPts.Count < 2) {
                return;
            }
            var firstPt = theObservedPts.First();
            var lastPt = theObservedPts.Last();
            var min = Math.Min(firstPt.X, lastPt.X);
            var max = Math.Max(firstPt.X, lastPt.X);
            Updating = true;
            MinX = min;
            MaxX = max;
            Updating = false;
            if (RefinementMode == RefinementMode.ReadyForCycle) {
                ChangeFittingRangeMidRefinement(min, max);
            }
        }

        /// <summary>
        /// One button both loads and clears. From ReadyToLoadParameters it builds the native
        /// refinement through LoadingParameters and ends in ReadyForCycle, or falls back to
        /// ReadyToLoadParameters after freeing what was allocated. From ReadyForCycle it frees
        /// everything and removes overlays and trajectory. Other modes only reset the log. The
        /// whole load runs on the UI thread under a wait cursor.
        /// </summary>
        private void OnLoadClearRefinementParametersCommand() {
            if (VMUtils.WillShowDemoWindow()) {
                return;
            }
            if (IsRefinementRunning) {
                return;
            }
            Mouse.OverrideCursor = Cursors.Wait;
            LogController.ResetRefinementLog();
            if (RefinementMode == RefinementMode.ReadyToLoadParameters) {
                RefinementMode = RefinementMode.LoadingParameters;
                var refinementWasPrepared = PrepareForNewRefinement();
                if (!refinementWasPrepared) {
                    // A failed preparation may have allocated native memory partway through.
                    // Cleanup frees what exists and zeroes the pointers.
                    PerformCleanupAfterRefinementFinished();
                }
                if (refinementWasPrepared) {
                    RefinementMode = RefinementMode.ReadyForCycle;
                    ReplotCalculatedPatternAfterRefinementCycle();
                    RefinementParameterButtonsHeader = kClearParametersTitle;
                }
                else {
                    RefinementMode = RefinementMode.ReadyToLoadParameters;
                }
            }
            else if (RefinementMode == RefinementMode.ReadyForCycle) {
                PerformCleanupAfterRefinementFinished();
                // Parameters is cleared and the mode set to Unavailable before
                // HandlePatternSelectionChanged runs. That method acts only from Unavailable or
                // ReadyToLoadParameters, so it can return the panel to ReadyToLoadParameters when
                // patterns are still chosen.
                Parameters = null;
                RefinementMode = RefinementMode.Unavailable;
                HandlePatternSelectionChanged();
                RemoveCalculatedPatterns();
                VMRefinementTrajectory.Instance.ClearGraphCommand.Execute(null);
                RefinementParameterButtonsHeader = CDLoadParametersTitle;
            }
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// The run button doubles as cancel. It stays enabled during RunningManualCycle, and a
        /// press while running only sets the cancel flag, which the iteration loop checks. The
        /// cycle runs on a pool thread, and the await resumes on the calling context to restore the
        /// mode and caption.
        /// </summary>
        private async void OnDoRunRefinementCycleCommand() {
            if (VMUtils.WillShowDemoWindow()) {
                return;
            }
            if (IsRefinementRunning) {
                CancelRefinement();
            }
            else {
                RefinementMode = RefinementMode.RunningManualCycle;
                RefineButtonsHeader = CDCancelRefinementTitle;
                PrepareRefinementTrajectoryForNewCycle();
                // StartRefinement and FinishedRefinement run inside the task, so
                // IsRefinementRunning is true only while the worker is active.
                await Task.Run(() => {
                    StartRefinement();
                    LeastSquaresCycle();
                    FinishedRefinement();
                });
                // The mode returns to ReadyForCycle whether the cycle converged, failed or was
                // cancelled.
                RefinementMode = RefinementMode.ReadyForCycle;
                RefineButtonsHeader = CDRunRefinementTitle;
            }
        }

        /// <summary>
        /// Uses the same start-or-cancel pattern as the manual cycle, but runs the scripted
        /// sequence of AutoLeastSquaresCycles instead of a single cycle.
        /// </summary>
        private async void OnDoRunAutoRefinementCyclesCommand() {
            if (VMUtils.WillShowDemoWindow()) {
                return;
            }
            Mouse.OverrideCursor = Cursors.Wait;
            if (IsRefinementRunning) {
                CancelRefinement();
            }
            else {
                RefinementMode = RefinementMode.RunningAutoCycle;
                AutoRefineButtonsHeader = CDCancelRefinementTitle;
                PrepareRefinementTrajectoryForNewCycle();
                await Task.Run(() => {
                    StartRefinement();
                    AutoLeastSquaresCycles();
                    FinishedRefinement();
                });
                RefinementMode = RefinementMode.ReadyForCycle;
                AutoRefineButtonsHeader = CDRunAutoRefinementTitle;
            }
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Steps the timeline back one saved cycle. Profile and range are restored first because a
        /// profile change rebuilds the instrument parameters, so saved values must be applied after
        /// it. Values are restored with Updating set, so the per-parameter handler does not
        /// recalculate for each one. A single recalculation then covers the whole tree.
        /// </summary>
        private void OnRevertToEarlierCycleCommand() {
            if (RefinementTimeline == null || !RefinementTimeline.CanGoBackwards()) {
                return;
            }
            var currentCycle = RefinementTimeline.CurrentCycle;
            var newCycle = RefinementTimeline.LastCycle;
            if (currentCycle == null || newCycle == null) {
                return;
            }
            ChangeProfileMidRefinement(newCycle.profileType);
            ChangeFittingRangeMidRefinement(newCycle.minX, newCycle.maxX);
            Updating = true;
            newCycle.RestoreParameters();
            OnPropertyChanged("Parameters");
            Updating = false;
            SetIncludeParameters();
            NSError error;
            if (UpdateCrystalsAndRecalculateIntensitiesForParameters(Parameters, out error)) {
                ReplotCalculatedPatternAfterRefinementCycle();
            } else {
                RemoveCalculatedPatterns();
            }
            UpdateLogParameters();
            LogController.UpdateValues(newCycle.GOF, newCycle.Rwp, newCycle.Rexp);
            var instance = VMRefinementTrajectory.Instance;
            instance.UpdateValues(newCycle.GOF, newCycle.Rwp, newCycle.Rexp);
            // A cycle saved without a correlation matrix, such as a failed one, clears the
            // correlation view instead.
            if (newCycle.correlationMatrix != IntPtr.Zero) {
                RefinementCorrelationEvent.Publish(new Tuple<IntPtr, List<CDRefinementParameter>>(newCycle.correlationMatrix, IncludedParameters));
            } else {
                ClearRefinementCorrelationEvent.Publish();
            }
            // The χ² points added by the cycle being left are removed from the trajectory.
            RemoveChi2ValuesFromRefinementTrajectory(currentCycle.chi2.Count);
        }

        /// <summary>
        /// Steps forward one saved cycle in the same restore order as the backward step. It then
        /// sends that cycle's correlation matrix again and adds its χ² values back to the
        /// trajectory.
        /// </summary>
        private void OnRevertToLaterCycleCommand() {
            if (!RefinementTimeline.CanGoForwards()) {
                return;
            }
            var newCycle = RefinementTimeline.NextCycle;
            if (newCycle == null) {
                return;
            }
            ChangeProfileMidRefinement(newCycle.profileType);
            ChangeFittingRangeMidRefinement(newCycle.minX, newCycle.maxX);
            newCycle.RestoreParameters();
            OnPropertyChanged("Parameters");
            SetIncludeParameters();
            NSError error;
            if (UpdateCrystalsAndRecalculateIntensitiesForParameters(Parameters, out error)) {
                ReplotCalculatedPatternAfterRefinementCycle();
            } else {
                RemoveCalculatedPatterns();
            }
            UpdateLogParameters();
            LogController.UpdateValues(newCycle.GOF, newCycle.Rwp, newCycle.Rexp);
            var instance = VMRefinementTrajectory.Instance;
            instance.UpdateValues(newCycle.GOF, newCycle.Rwp, newCycle.Rexp);
            RefinementCorrelationEvent.Publish(new Tuple<IntPtr, List<CDRefinementParameter>>(newCycle.correlationMatrix, IncludedParameters));
            UpdateRefinementTrajectoryWithChi2Values(newCycle.chi2);
        }

        /// <summary>
        /// Toggles the whole tree. If any node at any depth is expanded, everything collapses;
        /// otherwise everything expands. The header then names the next action.
        /// </summary>
        private void OnExpandParametersCommand() {
            if (Parameters != null) {
                var children = CDRefinementParameter.FlattenParameterTree(Parameters);
                if (children.Any(p => p.IsExpanded)) {
                    foreach (var aParameter in Parameters) {
                        ExpandParameter(aParameter, false);
                    }
                    ExpandParametersHeader = "Expand List";
                }
                else {
                    foreach (var aParameter in Parameters) {
                        ExpandParameter(aParameter, true);
                    }
                    ExpandParametersHeader = "Collapse List";
                }
            }
        }

        /// <summary>
        /// Sets children before the node itself, depth first, so a whole subtree ends up in one
        /// state.
        /// </summary>
        public static void ExpandParameter(CDRefinementParameter parameter, bool expand) {
            if (parameter.Children != null) {
                foreach (var aChild in parameter.Children) {
                    ExpandParameter(aChild, expand);
                }
            }
            parameter.IsExpanded = expand;
        }

        /// <summary>
        /// Frees all native refinement memory and resets managed state. Each crystal address is
        /// read from its slot in the native dynamic array and freed before the array itself. The
        /// pointers are then reset to IntPtr.Zero, so the zero checks guarding the profile,
        /// matrices and crystal array skip them on a repeated call.
        /// </summary>
        private void PerformCleanupAfterRefinementFinished() {
            if (ProfilePtr != IntPtr.Zero) {
                RefinementWrapper.freeRefinementProfile(ProfilePtr);
            }
            if (RefinementCyclePtr != IntPtr.Zero) {
                RefinementWrapper.freeLeastSquaresMatrices(RefinementCyclePtr);
            }
            if (CrystalsPtr != IntPtr.Zero) {
                var refinementCrystals =
                    Marshal.PtrToStructure<DynamicArrayRec>(CrystalsPtr);
                var crystalSize = Marshal.SizeOf(typeof(IntPtr));
                for (var i = 0; i < refinementCrystals.count; i++) {
                    // Slot i lies i pointer-widths past the array's objects field; ReadIntPtr then
                    // gives the crystal address stored in that slot.
                    var ptr = new IntPtr(((IntPtr)refinementCrystals.objects).ToInt64() + i * crystalSize);
                    if (ptr != IntPtr.Zero) {
                        RefinementWrapper.freeRefinementCrystal(Marshal.ReadIntPtr(ptr));
                    }
                }
                RefinementWrapper.freeDynamicArray(CrystalsPtr);
            }
            RefinementWrapper.freeHashTable(ReflexionDerivativesPtr);
            RefinementWrapper.freeHashTable(ProfileDerivativesPtr);
            RefinementWrapper.freeHashTable(BackgroundDerivativesPtr);
            BackgroundY = null;
            CalculatedY = null;
            Weights = null;
            ObservedX = null;
            ObservedY = null;
            CrystalsPtr = IntPtr.Zero;
            ProfilePtr = IntPtr.Zero;
            RefinementCyclePtr = IntPtr.Zero;
            ReflexionDerivativesPtr = IntPtr.Zero;
            ProfileDerivativesPtr = IntPtr.Zero;
            BackgroundDerivativesPtr = IntPtr.Zero;
            UniqueCrystalNames = null;
            RefinementTimeline = null;
            LogParameters = null;
            numObservedPoints = 0;
            VMRefinementCorrelation.Instance.RequestClearCorrelationMatrix();
        }

        /// <summary>
        /// Copies the observed points inside [theMinX, theMaxX] into ObservedX and ObservedY and
        /// sizes the other per-point arrays. The loop skips points below the range and stops at the
        /// first point above it, so x must increase. Negative counts are stored as 0. Fails when
        /// the pattern or the range holds fewer than 50 points, for example 49 points between x =
        /// 20 and x = 25.
        /// </summary>
        private bool PrepareArraysForObservedPattern(CDObservedPattern theObservedPattern,
            double theMinX, double theMaxX) {
            if (theObservedPattern == null || theObservedPattern.InternalObservedSerie.PointsToPlot() == null) {
                return false;
            }
            var theObservedPts = theObservedPattern.InternalObservedSerie.PointsToPlot();
            if (theObservedPts == null || theObservedPts.Count < CDRefinementMinNumberPointsInFittingRange) {
                return false;
            }
            numObservedPoints = 0;
            ObservedX = null;
            ObservedY = null;
            CalculatedY = null;
            BackgroundY = null;
            Weights = null;
            ObservedX = new List<double>();
            ObservedY = new List<double>();
            foreach (var aPt in theObservedPts) {
                if (aPt.X < theMinX) {
                    continue;
                }
                if (aPt.X > theMaxX) {
                    break;
                }
                ObservedX.Add(aPt.X);
                ObservedY.Add(Math.Max(aPt.Y, 0.0));
                numObservedPoints += 1;
            }
            if (numObservedPoints < CDRefinementMinNumberPointsInFittingRange) {
                return false;
            }
            BackgroundY = new double[numObservedPoints];
            CalculatedY = new List<double>();
            // No error list is passed, so weights come from the observed counts. Points at or
            // below 1 get weight 0 and drop out of the fit.
            Weights = WeightsForPts(ObservedY, null, numObservedPoints);
            if (Weights == null) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds all native state for a new refinement, in a required order: point arrays for the
        /// range, crystals converted and stored, the profile made from the selected type and range,
        /// derivative tables for that profile type, then CreateAllParameters binding parameters to
        /// native crystal and profile fields. Any false return leaves partial allocations for the
        /// caller to free.
        /// </summary>
        private bool PrepareForNewRefinement() {
            if ((CurrentObservedPattern == null) || (CurrentCrystalPatterns == null) ||
                CurrentCrystalPatterns.Count < 1) {
                WindowLog.Instance.Error("No observed pattern or no crystal patterns for refinement");
                return false;
            }
            ClearRefinementFlags();
            UpdateSettings();
            RefinementObservedPattern = CurrentObservedPattern;
            // The observed pattern is fixed at unit relative scale without automatic y scaling, as
            // are the overlays made in PatternForPoints.
            RefinementObservedPattern.InternalSerie.AutoSetYScale = false;
            RefinementObservedPattern.InternalSerie.RelativeScale = 1;
            if (!PrepareArraysForObservedPattern(RefinementObservedPattern, MinX, MaxX)) {
                return false;
            }
            CrystalsPtr = RefinementWrapper.makeDynamicArrayWithCapacity(CurrentCrystalPatterns.Count);
            if (CrystalsPtr == IntPtr.Zero) {
                return false;
            }
            // Names are made before the crystals are converted because the parameter tree and the
            // refined overlays are labelled with them.
            UniqueCrystalNames = GenerateUniqueCrystalPatternNames();
            if (UniqueCrystalNames == null) {
                return false;
            }
            RefinedCrystalPatterns = GenerateCrystalPatternsWithTitles(UniqueCrystalNames, " (Refined)");
            if (RefinedCrystalPatterns == null) {
                return false;
            }
            CrystalPtrs = new List<IntPtr>(CurrentCrystalPatterns.Count);
            Crystals = new List<RefinementCrystal>(CurrentCrystalPatterns.Count);
            foreach (var aCDCrystal in CurrentCrystalPatterns) {
                var refinementCrystal = RefinementBridge.ConvertCDCrystal(aCDCrystal.Crystal);
                if (refinementCrystal == null) {
                    ShowAlertForErrorCode(RefinementErrorCode.RefinementCrystalConversionError);
                    return false;
                }
                var anAllocatedCrystal = refinementCrystal.Item1;
                var refinementCrystalRec = refinementCrystal.Item2;
                // crystalIndex is set on the managed copy to its position in Crystals, the same
                // index used for CrystalPtrs and UniqueCrystalNames.
                refinementCrystalRec.crystalIndex = Crystals.Count;
                RefinementWrapper.addObjectToDynamicArray(CrystalsPtr, anAllocatedCrystal);
                CrystalPtrs.Add(anAllocatedCrystal);
                Crystals.Add(refinementCrystalRec);
            }
            var theProfile = CreateRefinementProfile();
            if (theProfile == null) {
                return false;
            }
            ProfilePtr = theProfile.Item1;
            Profile = theProfile.Item2;
            IncludedParameters = new List<CDRefinementParameter>();
            ReflexionDerivativesPtr = RefinementWrapper.ReflexionDerivativesHashTable();
            ProfileDerivativesPtr = RefinementWrapper.ProfileDerivativesHashTable(Profile.profileType);
            BackgroundDerivativesPtr = RefinementWrapper.BackgroundDerivativesHashTable();
            if (ReflexionDerivativesPtr == IntPtr.Zero ||
                ProfileDerivativesPtr == IntPtr.Zero ||
                BackgroundDerivativesPtr == IntPtr.Zero) {
                return false;
            }
            RefinementCyclePtr = RefinementWrapper.makeRefinementMatrices();
            if (RefinementCyclePtr == IntPtr.Zero) {
                return false;
            }
            RefinementCycle =
                Marshal.PtrToStructure<RefinementMatrices>(RefinementCyclePtr);
            Parameters = CreateAllParameters();
            // The return value is dropped here, but the call still registers the Volume node and,
            // for several phases, the PhaseWeight nodes in ParameterDictionary through
            // ParametersForCrystalIndex. UpdateLogParameters builds LogParameters later.
            CreateLogParameters();
            // TOF refinements skip the initial profile-and-background pass. That pass also returns
            // false by itself for anything that is not constant wavelength.
            if (Profile.refinementType != RefinementType.kRefinementTypeTimeOfFlightNeutrons) {
                AutoRefineProfileTermsAndBackgroundOnLoad();
            }
            // The timeline is made after the initial pass, so that pass's temporary snapshots
            // never appear in the undo history.
            RefinementTimeline = new RefinementStack();
            NSError error;
            // Fills CalculatedY for the first plot; the load reports success whatever this
            // returns.
            RecalculateIntensities(out error);
            return true;
        }

        private void CancelRefinement() {
            Flags.CancelRefinementFlag = true;
        }

        private void FinishedRefinement() {
            Flags.IsRefinementRunningFlag = false;
        }

        /// <summary>
        /// Cancel is cleared at each start, so a cancel pressed after the previous run ended does
        /// not stop the next one.
        /// </summary>
        private void StartRefinement() {
            Flags.CancelRefinementFlag = false;
            Flags.IsRefinementRunningFlag = true;
        }

        /// <summary>
        /// Builds an ordered list of groups of PrettyPath keys and runs them in turn. Keys name
        /// whole categories such as "UnitCell" and "DisplacementParameters", or single leaves such
        /// as "Instrument.GU". The TOF sequence refines the whole Instrument category in one step
        /// and has no separate zero or asymmetry step. A refinement type outside both cases leaves
        /// the list empty, and RunLeastSquaresCycles then returns false.
        /// </summary>
        private bool AutoLeastSquaresCycles() {
            var theCycles = new List<List<string>>();

            List<List<string>> fractionalCoordinateCycle;
            switch (Profile.refinementType) {
            case RefinementType.kRefinementTypeConstantWavelengthXRays:
            case RefinementType.kRefinementTypeConstantWavelengthNeutrons:
                theCycles.Add(new List<string> { "Scale", "Background.B0" });
                theCycles.Add(new List<string> { "Instrument.Zero", "UnitCell" });
                theCycles.Add(new List<string> { "Background.B1", "Background.B2", "Background.B3" });
                // Fractional-coordinate groups, when supplied, go after the first background terms
                // and before the peak widths.
                fractionalCoordinateCycle =
                    AutoRefinementOrderForFractionalCoordinates();
                if (fractionalCoordinateCycle != null) {
                    theCycles.AddRange(fractionalCoordinateCycle);
                }
                theCycles.Add(new List<string> { "Instrument.GU", "Instrument.GV", "Instrument.GW", "Instrument.LX", "Instrument.LY" });
                theCycles.Add(new List<string> { "DisplacementParameters" });
                theCycles.Add(new List<string> { "Background.B4", "Background.B5", "Background.B6" });
                theCycles.Add(new List<string> { "Instrument.Asymmetry" });
                break;
            case RefinementType.kRefinementTypeTimeOfFlightNeutrons:
                theCycles.Add(new List<string> { "Scale", "Background.B0" });
                theCycles.Add(new List<string> { "UnitCell" });
                theCycles.Add(new List<string> { "Background.B1", "Background.B2", "Background.B3" });
                fractionalCoordinateCycle =
                AutoRefinementOrderForFractionalCoordinates();
                if (fractionalCoordinateCycle != null) {
                    theCycles.AddRange(fractionalCoordinateCycle);
                }
                theCycles.Add(new List<string> { CDRefinementCategoryInstrumentName });
                theCycles.Add(new List<string> { "DisplacementParameters" });
                theCycles.Add(new List<string> { "Background.B4", "Background.B5", "Background.B6" });
                break;
            }
            return RunLeastSquaresCycles(theCycles, true, true, true);
        }

        private bool AutoRefineProfileTermsAndBackgroundOnLoad() {
            // On opening refinement mode, with pre-loaded parameters, just try to
            // refine the profile parameters and background once.  This
            // helps prevent nonsensical fitting results when loading a Rietveld
            // structure with high resolution and X-ray radiation.
            if (!IsConstantWavelength) {
                return false;
            }
            NSError notUsed;
            // recalc intensities for initial parameters
            if (!RecalculateIntensities(out notUsed)) {
                return false;
            }
            var theCycles = new List<List<string>>();
            var backgroundScaleParameters = new List<string> { "Scale", "Background.B0" };
            var instrumentGaussianParameters = new List<string> { "Instrument.GU", "Instrument.GV", "Instrument.GW" };
            var instrumentLorentzianParameters = new List<string> { "Instrument.LX", "Instrument.LY" };
            theCycles.Add(backgroundScaleParameters);
            theCycles.Add(instrumentGaussianParameters);
            theCycles.Add(instrumentLorentzianParameters);
            // A local timeline holds snapshots for rollback during this pass only. It is discarded
            // afterwards and never reaches RefinementTimeline.
            var theTimeline = new RefinementStack();
            var aSavedCycle = new CDRefinementSavedCycle(Parameters);
            theTimeline.SaveCycle(aSavedCycle);

            foreach (var aCycle in theCycles) {
                // Include is only ever switched on in this loop, so each group is refined together
                // with all groups before it: first scale and B0, then those plus GU, GV and GW,
                // then all of these plus LX and LY.
                var parameters = ParametersForDictionaryKeys(aCycle);
                if (parameters != null && parameters.Count >= 1) {
                    // Turn on refinement for each parameter in list
                    SetControlStateOnForParameters(parameters);
                    // run least square cycle for parameter
                    var wasSuccessful = LeastSquaresCycleWithOptions(false, false,
                        false);
                    if (wasSuccessful) {
                        var newCycle = new CDRefinementSavedCycle(Parameters);
                        theTimeline.SaveCycle(newCycle);
                    }
                    else {
                        // No dice.  Restore parameters from last cycle and stop
                        // refining profile.
                        var lastCycle = theTimeline.CurrentCycle;
                        if (lastCycle != null) {
                            lastCycle.RestoreParameters();
                        }
                        // After values are rolled back, the native crystals are rebuilt from the
                        // restored tree, so native memory matches what the list shows.
                        UpdateCrystalsWithParameters(Parameters, out notUsed);
                        break;
                    }
                }

            }
            // All Include flags are cleared afterwards, so the user starts with nothing checked.
            UncheckAllParameters();
            return true;
        }

        /// <summary>
        /// Runs groups of parameters in order. Nothing here switches Include off, so each group is
        /// added to what was already included. Keys missing from ParameterDictionary are skipped,
        /// and a group with no match is skipped whole. The first cycle that does not converge, a
        /// cancelled one included, stops the sequence and returns false.
        /// </summary>
        private bool RunLeastSquaresCycles(List<List<string>> theCycles, bool saveMetrics,
            bool showErrors, bool replotPatterns) {
            if (theCycles == null || theCycles.Count < 1) {
                return false;
            }
            foreach (var aCycle in theCycles) {
                var aParameterList = ParametersForDictionaryKeys(aCycle);
                if (aParameterList != null && aParameterList.Count >= 1) {
                    SetControlStateOnForParameters(aParameterList);
                    // run least square cycle for parameter
                    var wasSuccessful = LeastSquaresCycleWithOptions(saveMetrics, showErrors, replotPatterns);
                    if (!wasSuccessful) {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Runs one least-squares cycle over the included parameters. Iterations repeat while
        /// LeastSquaresIteration reports Continue and no cancel is set. With saveMetrics, a
        /// converged fit gets statistics, errors and correlations and is saved to the timeline. A
        /// cycle whose χ² could not decrease is saved and then undone. Returns true only for a
        /// converged cycle. UI work goes through OnUIThread because this runs on a worker.
        /// </summary>
        private bool LeastSquaresCycleWithOptions(bool saveMetrics, bool showErrors,
            bool replotPatterns) {
            if (IsRefinementCancelled) {
                return false;
            }

            WindowLog.Instance.Info("Running least squares cycle");
            string notUsedString;
            if (!ProfileParametersAreValid(out notUsedString)) {
                WindowLog.Instance.Error("*** Error: invalid profile parameters ***");
                return false;
            }
            SetIncludeParameters();
            // Included parameters are collected again from the tree here, so their order sets the
            // column order of the matrices sized next.
            if (IncludedParameters.Count < 1) {
                WindowLog.Instance.Error("*** Error: no parameters for refinement ***");
                return false;
            }
            var success = RefinementWrapper.prepareForRefinementCycle(RefinementCyclePtr,
                numObservedPoints, IncludedParameters.Count);
            if (!success) {
                WindowLog.Instance.Error("*** Error: matrix resizing failed ***");
                return false;
            }
            RefinementCycle = Marshal.PtrToStructure<RefinementMatrices>(RefinementCyclePtr);
            var chi2Stack = new Stack<double>();
            NSError error;
            // Repeat Least Square Minimization until Chi2 does (not) decrease sufficiently
            RefinementCycleStatus status;
            do {
                status = LeastSquaresIteration(out error);
                // Every iteration that did not fail is recorded for the trajectory plot and for
                // the saved cycle.
                if (saveMetrics && status != RefinementCycleStatus.RefinementCycleDecreasingChi2Failed) {
                    chi2Stack.Push(RefinementCycle.chi2);
                    UpdateRefinementTrajectoryWithChi2Value(RefinementCycle.chi2);
                }
            }
            while (!IsRefinementCancelled && (status == RefinementCycleStatus.RefinementCycleContinue));
            // LSM has stopped. Now determine whether convergence has been reached, evaluate uncertainties
            // and whether a decrease in Chi2 has been found.
            if (saveMetrics && status != RefinementCycleStatus.RefinementCycleDecreasingChi2Failed) {
                // Metrics and errors are gathered only when the loop ended without a χ² failure,
                // so a cancelled cycle still computes and shows its statistics.
                double aGOF, anRwp, anRexp;
                CalculateGOF(out aGOF, out anRwp, out anRexp);
                LogController.UpdateValues(aGOF, anRwp, anRexp);
                var instance = VMRefinementTrajectory.Instance;
                instance.UpdateValues(aGOF, anRwp, anRexp);
                // lambda is zeroed on the managed copy and written to native memory, because the
                // extra iteration reads the matrices from RefinementCyclePtr.
                RefinementCycle.lambda = 0; // Set lambda to zero
                Marshal.StructureToPtr(RefinementCycle, RefinementCyclePtr, false);
                status = LeastSquaresIteration(out error); // Calculate parameter errors and correlation matrix
                if (status == RefinementCycleStatus.RefinementCycleConverged &&
                    RefinementWrapper.calculateParameterCorrelationsAndErrors(RefinementCyclePtr)) {
                    var theErrors = new double[IncludedParameters.Count];
                    // paramErrors is in IncludedParameters order, so errors are assigned by
                    // position.
                    PointerToArray(RefinementCycle.paramErrors, theErrors, IncludedParameters.Count);
                    var index = 0;
                    foreach (var aParameter in IncludedParameters) {
                        aParameter.Error = theErrors[index++];
                    }
                    UpdateLogParameters();
                    // The struct is read again so that the published and saved correlation pointer
                    // is the one filled by calculateParameterCorrelationsAndErrors.
                    RefinementCycle = Marshal.PtrToStructure<RefinementMatrices>(RefinementCyclePtr);
                    RefinementCorrelationEvent.Publish(new
                        Tuple<IntPtr, List<CDRefinementParameter>>(RefinementCycle.correlation, IncludedParameters));
                    SaveCycleWithChi2(ref chi2Stack, aGOF, anRwp, anRexp, true);
                }
            }
            // The failed state is saved first so the timeline has a current entry. The revert then
            // restores the cycle before it and trims this cycle's χ² points, and Pop discards the
            // failed entry. During the load-time pass the timeline is still null, so the save,
            // revert and Pop do nothing; that pass rolls back through its own local timeline.
            if (status == RefinementCycleStatus.RefinementCycleDecreasingChi2Failed) {
                // Failed to decrease Chi2. Revert to stored ...
                SaveCycleWithChi2(ref chi2Stack, 0, 0, 0, false);
                OnUIThread(OnRevertToEarlierCycleCommand);
                RefinementTimeline?.Pop();
                if (showErrors && error != null) {
                    ShowAlertForError(error);
                }
            }
            else if (replotPatterns) {
                OnUIThread(ReplotCalculatedPatternAfterRefinementCycle);
            }
            return status == RefinementCycleStatus.RefinementCycleConverged;
        }

        private bool LeastSquaresCycle() {
            return LeastSquaresCycleWithOptions(true, true, true);
        }

        /// <summary>
        /// Walks children first, then refreshes every node bound to a native field from the value
        /// stored there.
        /// </summary>
        private void SetParameterValueToTargetValue(CDRefinementParameter parameter) {
            if (parameter == null) {
                return;
            }
            if (parameter.Children != null) {
                foreach (var aChild in parameter.Children) {
                    SetParameterValueToTargetValue(aChild);
                }
            }
            if (parameter.ValuePointer != IntPtr.Zero) {
                parameter.SetInitialValueUsingPointedToValue();
            }
        }

        /// <summary>
        /// Writes a leaf's value to its native field after doing the same for its linked
        /// parameters. Group nodes are refused with false.
        /// </summary>
        private bool UpdateRefinementValueForParameter(CDRefinementParameter parameter) {
            if (parameter == null || !parameter.IsLeaf) {
                return false;
            }
            if (parameter.LinkedObjects != null) {
                foreach (var aParameter in parameter.LinkedObjects) {
                    UpdateRefinementValueForParameter(aParameter);
                }
            }
            parameter.UpdatePointedToValue();
            return true;
        }

        /// <summary>
        /// Pushes parameter values into native memory and rebuilds only what they affect. A stack
        /// walk with a visited set reaches every leaf under the given nodes, plus linked
        /// parameters, once each. A wavelength change marks every crystal for re-diffraction. A
        /// crystal parameter marks its own crystal, and a site coordinate also marks that crystal's
        /// unit cell. Background leaves mark nothing, because RecalculateIntensities always
        /// recomputes background.
        /// </summary>
        private bool UpdateCrystalsWithParameters(List<CDRefinementParameter> parameters, out NSError error) {
            error = null;
            if (Crystals == null || Crystals.Count < 1 || parameters == null || parameters.Count < 1) {
                return false;
            }
            var crystalStatus = new CrystalStatusRec[Crystals.Count];
            for (var i = 0; i < crystalStatus.Length; i++) {
                crystalStatus[i] = new CrystalStatusRec();
            }
            var parametersDone = new HashSet<object>();
            var parametersToVisit = new Stack<CDRefinementParameter>(parameters);
            while (parametersToVisit.Any()) {
                var aParameter = parametersToVisit.Pop();
                if (parametersDone.Contains(aParameter)) {
                    continue;
                }
                parametersDone.Add(aParameter);
                if (!aParameter.IsLeaf) {
                    foreach (var aChild in aParameter.Children) {
                        parametersToVisit.Push(aChild);
                    }
                }
                else {
                    if (aParameter.LinkedObjects != null) {
                        foreach (var aChild in aParameter.LinkedObjects) {
                            parametersToVisit.Push(aChild);
                        }
                    }
                    aParameter.UpdatePointedToValue();
                    if (aParameter.IsWavelengthParameter) {
                        for (var i = 0; i < Crystals.Count; i++) {
                            crystalStatus[i].requiresDiffractForPlot = true;
                        }
                    }
                    else if (aParameter.IsCrystalParameter) {
                        var theCrystal = aParameter.Crystal;
                        if (theCrystal != IntPtr.Zero) {
                            var theCrystalRec = Marshal.PtrToStructure<RefinementCrystal>(theCrystal);
                            // CrystalStatusRec is a class, so this local refers to the array entry
                            // and the flags set through it stay set.
                            var theCrystalStatus = crystalStatus[theCrystalRec.crystalIndex];
                            theCrystalStatus.requiresDiffractForPlot = true;
                            if (aParameter.Type == CDParameterType.kParameterTypeSiteXYZ) {
                                theCrystalStatus.requiresGenerateUnitCell = true;
                            }
                        }
                    }
                }
            }
            // Native values changed above, so the managed copies of the profile and crystals are
            // read again before use.
            Profile = Marshal.PtrToStructure<RefinementProfile>(ProfilePtr);
            for (var iCrystal = 0; iCrystal < Crystals.Count; iCrystal++) {
                var crystalPtr = CrystalPtrs[iCrystal];
                Crystals[iCrystal] = Marshal.PtrToStructure<RefinementCrystal>(crystalPtr);
                var theCrystal = Crystals[iCrystal];
                var theCrystalStatus = crystalStatus[iCrystal];
                // update refinement cell
                if (theCrystalStatus.requiresGenerateUnitCell) {
                    // The unit cell is regenerated before diffraction so that the moved sites are
                    // used.
                    RefinementWrapper.generateUnitCell(crystalPtr);
                }
                // update reflexion arrays if required
                if (theCrystalStatus.requiresDiffractForPlot) {
                    if (!RefinementCrystalMultithread.diffractRefinementCrystal(crystalPtr, ref theCrystal, ProfilePtr, ref Profile)) {
                        error = RefinementError(RefinementErrorCode.RefinementDiffractCrystalError);
                        return false;
                    }
                    // Diffraction can replace the reflexion array, so the updated managed copy is
                    // stored back. Unmarked crystals only get their peak positions recalculated.
                    Crystals[iCrystal] = theCrystal;
                }
                else {
                    RefinementWrapper.calculatePeakPositionsForPlot(crystalPtr, ProfilePtr);
                }
            }
            return true;
        }

        private bool UpdateCrystalsAndRecalculateIntensities(out NSError error) {
            return UpdateCrystalsAndRecalculateIntensitiesForParameters(IncludedParameters, out error);
        }

        private bool UpdateCrystalsAndRecalculateIntensitiesForParameters(List<CDRefinementParameter> parameters, out NSError error) {
            // Update all crystal and background parameters
            if (!UpdateCrystalsWithParameters(parameters, out error)) {
                WindowLog.Instance.Error("*** Error: An error occurred while updating the phases ***");
                return false;
            }
            // update calculated intensities
            return RecalculateIntensities(out error);
        }

        /// <summary>
        /// Runs on the calling thread. On failure the overlays are removed rather than left showing
        /// a curve that no longer matches the parameters.
        /// </summary>
        private void UpdateCrystalsAndRecalculateIntensitiesAsynchronouslyThenReplot(List<CDRefinementParameter> theParameters) {
            NSError notUsed;
            if (UpdateCrystalsAndRecalculateIntensitiesForParameters(theParameters, out notUsed)) {
                ReplotCalculatedPatternAfterRefinementCycle();
            }
            else {
                RemoveCalculatedPatterns();
            }
        }

        /// <summary>
        /// Rebuilds CalculatedY as background plus, over all crystals and reflexions, scale ×
        /// reflexion intensity × profile at each observed point. Each reflexion touches only nearby
        /// points: from its centre the walk goes left and right until the profile drops below a
        /// thousandth of its value at the reflexion position. Reflexions run in parallel, with
        /// their additions serialized by a lock. A NaN profile value counts as 0 and makes the
        /// result false.
        /// </summary>
        private bool RecalculateIntensities(out NSError error) {
            error = null;
            string errorDetailStr;
            if (!ProfileParametersAreValid(out errorDetailStr)) {
                if (!string.IsNullOrEmpty(errorDetailStr)) {
                    error = RefinementErrorWithMessage(errorDetailStr);
                }
                else {
                    error = RefinementError(RefinementErrorCode.RefinementInvalidProfileParameterError);
                }
                return false;
            }
            RecalculateBackgroundIntensity();
            // Starts from a copy of BackgroundY, so the peak sums leave the background array
            // unchanged.
            CalculatedY = BackgroundY.ToList();
            for (var iCrystal = 0; iCrystal < CrystalPtrs.Count; iCrystal++) {
                var crystalPtr = CrystalPtrs[iCrystal];
                var crystal = Crystals[iCrystal];
                // Crystals that have no reflexion array yet are diffracted before their reflexions
                // are read.
                if (crystal.refs == IntPtr.Zero) {
                    if (!RefinementCrystalMultithread.diffractRefinementCrystal(crystalPtr, ref crystal, ProfilePtr, ref Profile)) {
                        return false;
                    }
                }
                Crystals[iCrystal] = crystal;
            }
            // The profile function is a native function pointer for the current profile type,
            // called directly for each point.
            var aSym = RefinementWrapper.ProfileFuncForProfileType(Profile.profileType);
            var profileFunc = Marshal.GetDelegateForFunctionPointer<RefinementWrapper.ProfileFuncDelegate>(aSym);
            var detectedNaNValues = false;
            var calculatedYLock = new object();
            for (var iCrystal = 0; iCrystal < Crystals.Count; iCrystal++) {
                var crystal = Crystals[iCrystal];
                var reflexionsPtr = crystal.refs;
                var reflexions =
                    Marshal.PtrToStructure<DynamicArrayRec>(reflexionsPtr);
                var ptrSize = Marshal.SizeOf(typeof(IntPtr));

                Parallel.For(0, reflexions.count,
                iRef => {
                    var ptr = new IntPtr(((IntPtr)reflexions.objects).ToInt64() + iRef * ptrSize);
                    var reflexionPtr = Marshal.ReadIntPtr(ptr);
                    var reflexion = Marshal.PtrToStructure<RefinementReflexion>(reflexionPtr);
                    // Store range of reflexion
                    ReflexionRangeRec reflexionRange = new ReflexionRangeRec();
                    // A reflexion whose range cannot be found contributes nothing.
                    if (!RefinementWrapper.FindReflexionRange(reflexionPtr, ObservedX.ToArray(), numObservedPoints, 250, ref reflexionRange)) {
                        return;
                    }
                    var refIntensityAtPoint = new double[reflexionRange.length];
                    // The threshold is relative to this reflexion: a profile of 500 at its
                    // position gives a cutoff of 0.5.
                    var kMinProfile = 1e-3 * profileFunc(reflexion.twoTheta, reflexionPtr, ProfilePtr);
                    var detectedNaNValuesLocally = false;
                    // Stores the contribution for one point and reports whether that point is
                    // still significant. The value is stored even for the first point below the
                    // threshold.
                    Func<int, bool> calculateProfileFunction = iObserved => {
                        var profile = profileFunc(ObservedX[iObserved], reflexionPtr, ProfilePtr);
                        if (double.IsNaN(profile)) {
                            detectedNaNValuesLocally = true;
                            profile = 0;
                        }
                        // Slots in refIntensityAtPoint are relative to iLeft, so point iLeft is
                        // slot 0.
                        refIntensityAtPoint[iObserved - reflexionRange.iLeft] = crystal.scale * reflexion.intensity * profile;
                        return profile > kMinProfile;
                    };
                    // we use the symmetry of the profile function to reduce the range of points to calculate the profile function over.  We
                    // assume the profile function only has one maximum.  All significant components of the profile are within the range
                    // reflexionRange.iLeft to reflexionRange.iRight.  Once we detect a value of profile that falls below the threshold
                    // kMinProfile we can discard all remaining values since they are assumed to be insignificant. The range of points is
                    // calculated seperately for the points to the left and right of the maximum.
                    var iLeftCutoff = reflexionRange.iLeft;
                    var iRightCutoff = reflexionRange.iRight;
                    // Walks left from the centre, inclusive, and right from the centre plus one.
                    // The first point below the threshold on each side stays in the range: with
                    // centre 100 and cutoffs found at 96 and 105, points 96 to 105 are added. If
                    // no point falls below, the range from FindReflexionRange is used whole.
                    for (var iObserved = (reflexionRange.iCenter); iObserved >= reflexionRange.iLeft; iObserved--) {
                        if (!calculateProfileFunction(iObserved)) {
                            iLeftCutoff = iObserved;
                            break;
                        }
                    }
                    for (var iObserved = (reflexionRange.iCenter + 1); iObserved <= reflexionRange.iRight; iObserved++) {
                        if (!calculateProfileFunction(iObserved)) {
                            iRightCutoff = iObserved;
                            break;
                        }
                    }
                    // update range of reflexion with significant points
                    lock (calculatedYLock) {
                        // Only the addition into the shared list is locked; profile evaluation
                        // above runs without the lock.
                        for (var iObserved = iLeftCutoff; iObserved <= iRightCutoff; iObserved++) {
                            CalculatedY[iObserved] += refIntensityAtPoint[iObserved - reflexionRange.iLeft];
                        }
                    }
                    // Each reflexion records NaN locally and copies it to the shared flag. Writes
                    // only ever set that flag to true, so the order of parallel writes does not
                    // matter.
                    if (detectedNaNValuesLocally) {
                        detectedNaNValues = true;
                    }
                });
            }
            if (detectedNaNValues) {
                error = RefinementError(RefinementErrorCode.RefinementNaNDetectedError);
            }
            return !detectedNaNValues;
        }

        /// <summary>
        /// Evaluates the background polynomial at every observed point, using the 13 coefficients
        /// copied from the native profile and the current fitting range. Points are independent, so
        /// they run in parallel and each writes its own BackgroundY slot.
        /// </summary>
        private void RecalculateBackgroundIntensity() {
            var backgroundCoefficients = new double[kNumChebyschevPolynomialTerms];
            RefinementWrapper.copyChebyschevPolynomialParametersToBuffer(ProfilePtr, backgroundCoefficients);

            Parallel.For(0, numObservedPoints,
            iObserved => {
                var observedX = ObservedX[iObserved];
                BackgroundY[iObserved] =
                    RefinementWrapper.BackgroundIntensity(backgroundCoefficients, observedX, MinX, MaxX);
            });
        }

        /// <summary>
        /// Fills the native Jacobian with one row per observed point and one column per included
        /// parameter, in IncludedParameters order. The block is zeroed, background columns come
        /// from the background derivative table, then each reflexion adds the product-rule term
        /// scale × (profile × dI/dp + I × dprofile/dp). Scale 2, profile 0.1, dI/dp 5, I 100 and
        /// dprofile/dp 0.01 give 2 × (0.5 + 1) = 3.
        /// </summary>
        private void RecalculateJacobianAnalytically() {
            var jacobian =
                Marshal.PtrToStructure<CMDynamicMatrixRec>(RefinementCycle.jacobian);
            var nrows = jacobian.nrows;
            var ncols = jacobian.ncols;
            var elementCount = (nrows * ncols);
            var jacobianData = new double[elementCount];
            var jacobianMatrix = new double[nrows][];
            PointerToArray(jacobian.block, jacobianData, elementCount);
            // Zeroing is needed because every later step adds into the matrix rather than
            // assigning.
            for (var i = 0; i < elementCount; i++) {
                jacobianData[i] = 0;
            }
            ArrayToPointer(jacobianData, jacobian.block, elementCount);
            // Rows are copied after zeroing, so jacobianMatrix starts from zero and carries the
            // background columns into the reflexion sums below.
            PointerToMatrix(jacobian, jacobianMatrix);
            var index = (0);
            foreach (var aParameter in IncludedParameters) {
                // Only background columns are filled here; other columns just advance the index so
                // positions stay aligned.
                if (aParameter.Type != CDParameterType.kParameterTypeBackground) {
                    ++index;
                    continue;
                }
                // Background derivatives are looked up by the parameter's Name, such as "B3"; a
                // missing entry leaves that column at zero.
                var aSym =
                    RefinementWrapper.pointerForKey(BackgroundDerivativesPtr, aParameter.Name);
                if (aSym != IntPtr.Zero) {
                    var theDelegate =
                        Marshal.GetDelegateForFunctionPointer<RefinementWrapper.DiffBackgroundDelegate>(aSym);
                    for (var iObserved = (0);
                        iObserved < numObservedPoints;
                        iObserved++) {
                        var observedX = ObservedX[iObserved];
                        jacobianMatrix[iObserved][index] +=
                            theDelegate(observedX, Profile.minX, Profile.maxX);
                    }
                }
                ++index;
            }
            // The background part is written now. The final write repeats it together with the
            // reflexion terms, since jacobianMatrix keeps both.
            MatrixToPointer(jacobianMatrix, jacobian);
            // Loop over crystalPtrs
            var profileFuncPtr =
                RefinementWrapper.ProfileFuncForProfileType(Profile.profileType);
            var profileFunc = Marshal.GetDelegateForFunctionPointer<RefinementWrapper.ProfileFuncDelegate>(profileFuncPtr);
            object jacobianLock = false;
            for (var iCrystal = (0);
                iCrystal < Crystals.Count;
                iCrystal++) {
                var crystal = Crystals[iCrystal];
                var crystalPtr = CrystalPtrs[iCrystal];
                var reflexionsPtr = crystal.refs;
                if (reflexionsPtr == IntPtr.Zero) {
                    if (!RefinementCrystalMultithread.diffractRefinementCrystal(crystalPtr, ref crystal, ProfilePtr, ref Profile)) {
                        return;
                    }
                    reflexionsPtr = crystal.refs;
                }
                var reflexions =
                    Marshal.PtrToStructure<DynamicArrayRec>(reflexionsPtr);
                var ptrSize = Marshal.SizeOf(typeof(IntPtr));
                // For each reflexion, the intensity derivative for every parameter is computed
                // once; only the profile part changes from point to point.
                Parallel.For(0, reflexions.count,
                iRef => {
                    var ptr = new IntPtr(((IntPtr)reflexions.objects).ToInt64() + iRef * ptrSize);
                    var reflexionPtr = Marshal.ReadIntPtr(ptr);
                    var reflexion =
                    Marshal.PtrToStructure<RefinementReflexion>(reflexionPtr);
                    // Store range of reflexion
                    ReflexionRangeRec reflexionRange = new ReflexionRangeRec();
                    if (!RefinementWrapper.FindReflexionRange(reflexionPtr, ObservedX.ToArray(), numObservedPoints, 30, ref reflexionRange)) {
                        return;
                    }
                    var diffRefIntensityWrtParameter = new double[IncludedParameters.Count];
                    var k = (0);
                    foreach (var aParameter in IncludedParameters) {
                        diffRefIntensityWrtParameter[k++] =
                            DiffReflexionIntensity(reflexionPtr, crystalPtr, aParameter);
                    }
                    var diffRefIntensityXProfileAtPointWrtParameters = new double[reflexionRange.length][];
                    for (var iObserved = 0; iObserved < reflexionRange.length; iObserved++) {
                        diffRefIntensityXProfileAtPointWrtParameters[iObserved] = new double[IncludedParameters.Count];
                    }

                    // we use the symmetry of the profile function to reduce the range of points we need to calculate the profile function.  We
                    // assume the profile function only has one maximum.  All significant components of the profile are within the range
                    // reflexionRange.iLeft to reflexionRange.iRight.  Once we detect a value of profile that falls below the threshold
                    // kMinProfile we can discard all remaining values since they are assumed to be insignificant. The range of points is
                    // calculated separately for the points to the left and right of the maximum.
                    Func<int, bool> derivativeFunction = iObserved =>
                    {
                        var observedX = ObservedX[iObserved];
                        var profile = profileFunc(observedX, reflexionPtr, ProfilePtr);
                        var iPt = (iObserved - reflexionRange.iLeft);
                        var localMaxDerivative = 0.0;
                        var theIndex = (0);
                        foreach (var localParam in IncludedParameters) {
                            var diffProfileWrtParameter =
                            DiffProfileAtPt(observedX, reflexionPtr, crystalPtr, localParam);
                            var diffRefIntensityXProfileAtPointWrtParameter =
                            crystal.scale * (profile * diffRefIntensityWrtParameter[theIndex] + reflexion.intensity * diffProfileWrtParameter);
                            diffRefIntensityXProfileAtPointWrtParameters[iPt][theIndex] = diffRefIntensityXProfileAtPointWrtParameter;
                            localMaxDerivative =
                                Math.Max(Math.Abs(diffRefIntensityXProfileAtPointWrtParameter), localMaxDerivative);
                            ++theIndex;
                        }
                        return localMaxDerivative > 1e-3;
                    };
                    // A point stays significant while any parameter's derivative magnitude exceeds
                    // 1e-3. Each side stops at the first point where all of them are at or below
                    // that value, with the same inclusive cutoff rule as in
                    // RecalculateIntensities.
                    var iLeftCutoff = reflexionRange.iLeft;
                    var iRightCutoff = reflexionRange.iRight;
                    for (var iObserved = reflexionRange.iCenter; iObserved >= reflexionRange.iLeft; iObserved--) {
                        if (!derivativeFunction(iObserved)) {
                            iLeftCutoff = iObserved;
                            break;
                        }
                    }
                    for (var iObserved = (reflexionRange.iCenter + 1); iObserved <= reflexionRange.iRight; iObserved++) {
                        if (!derivativeFunction(iObserved)) {
                            iRightCutoff = iObserved;
                            break;
                        }
                    }
                    // Overlapping reflexions add into the same rows, so the addition is
                    // serialized.
                    lock (jacobianLock) {
                        for (var iObserved = iLeftCutoff; iObserved <= iRightCutoff; iObserved++) {
                            var iPt = (iObserved - reflexionRange.iLeft);
                            for (var iParameter = (0); iParameter < IncludedParameters.Count; iParameter++) {
                                jacobianMatrix[iObserved][iParameter] +=
                                    diffRefIntensityXProfileAtPointWrtParameters[iPt][iParameter];
                            }
                        }
                    }

                });
            }
            MatrixToPointer(jacobianMatrix, jacobian);
        }

        /// <summary>
        /// Derivative of one reflexion's profile at an x value with respect to a parameter.
        /// Parameters tied to another crystal, and names missing from the profile derivative table,
        /// give zero. Linked parameters add their own derivatives: TrackMasterValue with weight 1,
        /// TrackMasterShift with its LinkFactor, Locked and Free with nothing. For x linked to z
        /// with factor -1, the result is d/dx plus -1 × d/dz.
        /// </summary>
        private double DiffProfileAtPt(double observedX, IntPtr reflexion, IntPtr crystal, CDRefinementParameter parameter) {
            if (reflexion == IntPtr.Zero || crystal == IntPtr.Zero || parameter == null) {
                return 0;
            }
            if (parameter.Crystal != IntPtr.Zero && parameter.Crystal != crystal) {
                return 0;
            }
            var diffProfileWrtParameter = 0.0;
            var aSym = RefinementWrapper.pointerForKey(ProfileDerivativesPtr, parameter.Name);
            if (aSym == IntPtr.Zero) {
                return 0;
            }
            var theDelegate =
                Marshal.GetDelegateForFunctionPointer<RefinementWrapper.ProfileDiffDelegate>(aSym);
            diffProfileWrtParameter = theDelegate(observedX,
            crystal, reflexion, ProfilePtr);
            if (parameter.LinkedObjects != null) {
                foreach (var aLParameter in parameter.LinkedObjects) {
                    switch (aLParameter.Mode) {
                    case CDParameterMode.kParameterModeTrackMasterValue:
                        diffProfileWrtParameter += DiffProfileAtPt(observedX, reflexion, crystal, aLParameter) * 1;
                        break;
                    case CDParameterMode.kParameterModeTrackMasterShift:
                        diffProfileWrtParameter += DiffProfileAtPt(observedX, reflexion, crystal, aLParameter) *
                                                   aLParameter.LinkFactor;
                        break;
                    case CDParameterMode.kParameterModeLocked:
                    case CDParameterMode.kParameterModeFree:
                        break;
                    default:
                        break;
                    }
                }
            }
            return diffProfileWrtParameter;
        }

        /// <summary>
        /// Derivative of a reflexion's intensity with respect to one parameter. Site, displacement
        /// and occupancy parameters use dedicated native functions. Scale, instrument and unit cell
        /// parameters are looked up by Name in the reflexion derivative table. Every other type,
        /// background included, gives zero here. Linked parameters are folded in the
        /// same way as in DiffProfileAtPt.
        /// </summary>
        private double DiffReflexionIntensity(IntPtr reflexion, IntPtr crystal, CDRefinementParameter parameter) {
            if (reflexion == IntPtr.Zero || crystal == IntPtr.Zero || parameter == null) {
                return 0;
            }
            if (parameter.Crystal != IntPtr.Zero && parameter.Crystal != crystal)  {
                return 0;
            }
            var diffRefIntensityWrtParameter = 0.0;
            var type = parameter.Type;
            switch (type) {
            case CDParameterType.kParameterTypeSiteXYZ:
            {
                var siteParameter = parameter as CDRefinementSiteParameter;
                diffRefIntensityWrtParameter =
                    RefinementWrapper.DiffReflexionIntensityWrtSiteAxis(crystal, reflexion, ProfilePtr,
                        siteParameter.Site, siteParameter.SiteAxis);
                break;
            }

            case CDParameterType.kParameterTypeSiteThermalEllipsoid:
            {
                var displacementParameter = parameter as CDRefinementDisplacementParameter;
                // An isotropic displacement passes its current value; an anisotropic one passes,
                // as an int, which tensor component the parameter stands for.
                if (displacementParameter.IsUiso) {
                    diffRefIntensityWrtParameter =
                        RefinementWrapper.DiffReflexionIntensityWrtSiteIsotropicTempFactor(crystal, reflexion, ProfilePtr,
                            displacementParameter.Site, displacementParameter.Value);
                } else {
                    diffRefIntensityWrtParameter =
                        RefinementWrapper.DiffReflexionIntensityWrtSiteAnisotropicTempFactor(crystal, reflexion, ProfilePtr,
                            displacementParameter.Site, (int)displacementParameter.DisplacementType);
                }
                break;
            }
            case CDParameterType.kParameterTypeSiteOccupancy:
            {
                var occupancyParameter = parameter as CDRefinementOccupancyParameter;
                diffRefIntensityWrtParameter =
                    RefinementWrapper.DiffReflexionIntensityWrtSiteOccupancy(crystal, reflexion, ProfilePtr,
                        occupancyParameter.Site, occupancyParameter.Occupant);
                break;
            }
            case CDParameterType.kParameterTypeScale:
            case CDParameterType.kParameterTypeInstrument:
            case CDParameterType.kParameterTypeUnitCell:
            {
                var aSym =
                    RefinementWrapper.pointerForKey(ReflexionDerivativesPtr, parameter.Name);
                if (aSym == IntPtr.Zero) {
                    return 0;
                }
                var theDelegate =
                    Marshal.GetDelegateForFunctionPointer<RefinementWrapper.DiffReflexionIntensityDelegate>(aSym);
                diffRefIntensityWrtParameter = theDelegate(crystal, reflexion, ProfilePtr);
                break;
            }
            default:
                return 0;
            }
            if (parameter.LinkedObjects == null) {
                return diffRefIntensityWrtParameter;
            }
            foreach (var aLParameter in parameter.LinkedObjects) {
                switch (aLParameter.Mode) {
                case CDParameterMode.kParameterModeTrackMasterValue:
                    diffRefIntensityWrtParameter +=
                        DiffReflexionIntensity(reflexion, crystal, aLParameter) * 1;
                    break;
                case CDParameterMode.kParameterModeTrackMasterShift:
                    diffRefIntensityWrtParameter +=
                        DiffReflexionIntensity(reflexion, crystal, aLParameter) * aLParameter.LinkFactor;
                    break;
                case CDParameterMode.kParameterModeLocked:
                case CDParameterMode.kParameterModeFree:
                    break;
                default:
                    break;
                }
            }
            return diffRefIntensityWrtParameter;
        }

        /// <summary>
        /// Per-point weights in priority order: 1/σ² when a point's error exceeds 1, else 1/y when
        /// the count exceeds 1, else 0. A count of 400 gives 0.0025, and a count of 0.5 gives 0, so
        /// that point has no pull on the fit. Returns null when there are no points.
        /// </summary>
        private List<double> WeightsForPts(List<double> observedY, List<double> yErrors, int numPts) {
            if (observedY == null || numPts < 1) {
                return null;
            }
            var weights = new double[numPts];
            for (var i = 0; i < numPts; i++) {
                if ((yErrors != null) && yErrors[i] > 1.0) {
                    weights[i] = 1 / Math.Pow(yErrors[i], 2.0);
                }
                else if (observedY[i] > 1.0) {
                    weights[i] = 1.0 / observedY[i];
                }
                else {
                    weights[i] = 0.0;
                }
            }
            return weights.ToList();
        }

        /// <summary>
        /// Refreshes the results table. Weight fractions are computed natively. For each phase,
        /// volume is shown only while its unit cell is included, and with several phases the weight
        /// fraction is shown only while Scale is included. A null Include counts as included, since
        /// only false is tested.
        /// </summary>
        private void UpdateLogParameters() {
            if (LogController == null) {
                return;
            }
            if (LogParameters == null) {
                LogParameters = CreateLogParameters();
            }
            var isMultiPhase = IsMultiPhase;
            RefinementWrapper.calculateWeightFractions(CrystalPtrs, Crystals);
            for (var i = 0; i < Crystals.Count; i++) {
                var crystal = Crystals[i];
                var crystalPtr = CrystalPtrs[i];
                var crystalName = UniqueCrystalNames[i];
                // Keys follow the PrettyPath scheme, for example "UnitCell.PhaseQuartz.Volume"
                // with several phases or "UnitCell.Volume" with one.
                var keyExtension =
                    KeyExtensionForCrystalName(crystalName);
                var unitCellKey = "UnitCell" + keyExtension;
                var volumeKey = "UnitCell" + keyExtension + ".Volume";

                var unitCellParameter = ParameterDictionary.ContainsKey(unitCellKey)
                    ? ParameterDictionary[unitCellKey] : null;
                var volumeParameter =
                    ParameterDictionary.ContainsKey(volumeKey)
                        ? ParameterDictionary[volumeKey]
                        : null;
                if (unitCellParameter != null &&
                    unitCellParameter.Include != false) {
                    if (volumeParameter != null) {
                        volumeParameter.Include = true;
                        volumeParameter.Value = crystal.volume;
                        volumeParameter.Error =
                            RefinementWrapper.UnitCellVolumeError(crystalPtr);
                    }
                }
                else if (volumeParameter != null) {
                    volumeParameter.Include = false;
                }
                if (!isMultiPhase) {
                    continue;
                }
                // With several phases, the "Scale" key is the category node, so all phase scales
                // share one include check.
                var scaleParameter = ParameterDictionary["Scale"];
                var phaseWeightParameter =
                    ParameterDictionary["PhaseWeight" + keyExtension + ".PhaseWeight"];
                if (scaleParameter != null && scaleParameter.Include != false) {
                    phaseWeightParameter.Include = true;
                    phaseWeightParameter.Value = crystal.weightFraction;
                    phaseWeightParameter.Error = crystal.errors.weightFractionError;
                }
                else {
                    phaseWeightParameter.Include = false;
                }
            }
            LogController.UpdateRefinedParametersTable(LogParameters);
        }

        /// <summary>
        /// Single-phase trees have no per-phase level, so the extension is empty. Otherwise it is
        /// "." plus the name without spaces, so "Phase Quartz" gives ".PhaseQuartz", matching that
        /// phase's group segment in PrettyPath. Null or empty names give null.
        /// </summary>
        private string KeyExtensionForCrystalName(string theCrystalName) {
            if (string.IsNullOrEmpty(theCrystalName)) {
                return null;
            }
            var strippedName = theCrystalName.Replace(" ", "");
            string theKeyExtension = null;
            if (Crystals.Count == 1) {
                theKeyExtension = "";
            }
            else {
                theKeyExtension = string.Format(".{0}", strippedName);
            }
            return theKeyExtension;
        }

        /// <summary>
        /// Builds the results-table subtree for one phase from nodes found by PrettyPath. Lookups
        /// use the indexer, so each key must already be in the dictionary, and the Scale node must
        /// have exactly one child. New PhaseWeight and Volume leaves are made and registered on
        /// each call, replacing earlier ones. The new category nodes get the main tree's children,
        /// and the unit cell node also gets the Volume leaf.
        /// </summary>
        private List<CDRefinementParameter> ParametersForCrystalIndex(int iCrystal) {
            if (Crystals == null || Crystals.Count <= iCrystal) {
                return null;
            }
            var crystalName = UniqueCrystalNames[iCrystal];
            var keyExtension = KeyExtensionForCrystalName(crystalName);
            var theScaleKey = string.Format("Scale{0}", keyExtension);
            var theUnitCellKey = string.Format("UnitCell{0}", keyExtension);
            var theSiteKey = string.Format("FractionalCoordinates{0}", keyExtension);
            var theDisplacementKey = string.Format("DisplacementParameters{0}", keyExtension);
            var theOccupancyKey = string.Format("SiteOccupancies{0}", keyExtension);
            var theScaleParameter = ParameterDictionary[theScaleKey];
            var theUnitCellParameter = ParameterDictionary[theUnitCellKey];
            var theSiteParameter = ParameterDictionary[theSiteKey];
            var theDisplacementParameter = ParameterDictionary[theDisplacementKey];
            var theOccupancyParameter = ParameterDictionary[theOccupancyKey];
            if (theScaleParameter == null || theUnitCellParameter == null || theSiteParameter == null ||
                theDisplacementParameter == null || theOccupancyParameter == null || theScaleParameter.CountOfChildren != 1) {
                var errorDetail = "*** Error: unable to find all parameters for phase " + crystalName + " ***";
                WindowLog.Instance.Error(errorDetail);
                return null;
            }
            var parameters = new List<CDRefinementParameter>();
            // append all children of the scale parameter
            parameters.AddRange(theScaleParameter.Children);
            var theDictionary = ParameterDictionary;
            if (IsMultiPhase) {
                // add phase fraction parameter
                var thePhaseWeightParameter = new CDRefinementParameter("Phase Weight");
                thePhaseWeightParameter.Crystal = CrystalPtrs[iCrystal];
                thePhaseWeightParameter.PrettyPath = "PhaseWeight" + keyExtension + ".PhaseWeight";
                parameters.Add(thePhaseWeightParameter);
                theDictionary[thePhaseWeightParameter.PrettyPath] = thePhaseWeightParameter;
            }
            // explicitly create volume parameter
            var theVolumeParameter = new CDRefinementParameter("Volume");
            theVolumeParameter.PrettyPath = theUnitCellParameter.PrettyPath + ".Volume";
            theDictionary[theVolumeParameter.PrettyPath] = theVolumeParameter;
            // explicitly append unit cell parameters and volume
            var theCellParameters = new CDRefinementParameter(CDRefinementCategoryUnitCellName);
            theCellParameters.Children = theUnitCellParameter.Children.Concat(new List<CDRefinementParameter> { theVolumeParameter }).ToList();
            parameters.Add(theCellParameters);
            // append site and displacement and occupancy parameters
            var theFractionalCoordinateParameters = new CDRefinementParameter(CDRefinementCategoryFractionalCoordinatesName);
            theFractionalCoordinateParameters.Children = theSiteParameter.Children;
            parameters.Add(theFractionalCoordinateParameters);
            var theDisplacementParameters = new CDRefinementParameter(CDRefinementCategoryDisplacementParametersName);
            theDisplacementParameters.Children = theDisplacementParameter.Children;
            parameters.Add(theDisplacementParameters);
            var theOccupancyParameters = new CDRefinementParameter(CDRefinementCategorySiteOccupanciesName);
            theOccupancyParameters.Children = theOccupancyParameter.Children;
            parameters.Add(theOccupancyParameters);
            return parameters;
        }

        /// <summary>
        /// Results-table tree: background and instrument nodes from the main tree, then one node
        /// per phase from ParametersForCrystalIndex. It needs ParameterDictionary, so it can only
        /// run after CreateAllParameters.
        /// </summary>
        private List<CDRefinementParameter> CreateLogParameters() {
            if (ParameterDictionary == null) {
                return null;
            }
            var newParameters = new List<CDRefinementParameter>();
            var theBackgroundParameters = ParameterDictionary[CDRefinementCategoryBackgroundName];
            newParameters.Add(theBackgroundParameters);
            var theInstrumentParameters = ParameterDictionary[CDRefinementCategoryInstrumentName];
            newParameters.Add(theInstrumentParameters);
            for (int i = 0; i < Crystals.Count; i++) {
                var theCrystalParameters = new CDRefinementParameter(UniqueCrystalNames[i]);
                theCrystalParameters.Children = ParametersForCrystalIndex(i);
                newParameters.Add(theCrystalParameters);
            }
            return newParameters;
        }

        /// <summary>
        /// Builds the seven-category tree, then finishes it in a fixed order: initial values, types
        /// by category, PrettyPath keys, parent links, master links for linked parameters, and last
        /// the dictionary. The dictionary needs the paths and attaches the change handler to every
        /// node.
        /// </summary>
        private List<CDRefinementParameter> CreateAllParameters() {
            var parameters = new List<CDRefinementParameter>();
            var scaleParameter = new CDRefinementParameter("Scale");
            scaleParameter.Children = CreateScaleParameters();
            parameters.Add(scaleParameter);
            var backgroundParameter = new CDRefinementParameter(CDRefinementCategoryBackgroundName);
            backgroundParameter.Children = CreateBackgroundParameters();
            parameters.Add(backgroundParameter);
            var instrumentParameter = new CDRefinementParameter(CDRefinementCategoryInstrumentName);
            instrumentParameter.Children = CreateInstrumentParameters();
            parameters.Add(instrumentParameter);
            var unitCellParameter = new CDRefinementParameter(CDRefinementCategoryUnitCellName);
            unitCellParameter.Children = CreateUnitCellParameters();
            parameters.Add(unitCellParameter);
            var fractionalCoordinatesParameter =
                new CDRefinementParameter(CDRefinementCategoryFractionalCoordinatesName);
            fractionalCoordinatesParameter.Children =
                CreateAtomicCoordinates();
            parameters.Add(fractionalCoordinatesParameter);
            var displacementParametersParameter =
                new CDRefinementParameter(CDRefinementCategoryDisplacementParametersName);
            displacementParametersParameter.Children = CreateAtomicDisplacements();
            parameters.Add(displacementParametersParameter);
            var siteOccupanciesParameter =
                new CDRefinementParameter(CDRefinementCategorySiteOccupanciesName);
            siteOccupanciesParameter.Children = CreateSiteOccupancies();
            parameters.Add(siteOccupanciesParameter);
            CDRefinementParameter.SetInitialValuesForParameters(parameters);
            SetAllParameterTypes(parameters);
            GeneratePrettyPathNamesForParameters(parameters, null);
            SetParent(null, parameters);
            SetMasterForLinkedParameters(parameters);
            ParameterDictionary = GenerateParameterDictionary(parameters);
            return parameters;
        }

        /// <summary>
        /// Breadth-first walk over a working list. It takes the first node, records it by
        /// PrettyPath, subscribes Parameter_PropertyChanged, appends its children and removes it. A
        /// later node with the same path replaces the earlier one.
        /// </summary>
        private Dictionary<string, CDRefinementParameter> GenerateParameterDictionary(List<CDRefinementParameter> theParameters) {
            if (theParameters == null) {
                return null;
            }

            var theDescendants = theParameters.ToList();
            var theDictionary = new Dictionary<string, CDRefinementParameter>();
            while (theDescendants.Count > 0) {
                var aParameter = theDescendants[0];
                theDictionary[aParameter.PrettyPath] = aParameter;
                ((INotifyPropertyChanged)aParameter).PropertyChanged +=
                    Parameter_PropertyChanged;
                if (aParameter.Children != null) {
                    theDescendants.AddRange(aParameter.Children);
                }
                theDescendants.RemoveAt(0);
            }
            return theDictionary;
        }

        /// <summary>
        /// Tags every node under the given ones with the owning native crystal, using an explicit
        /// stack. DiffProfileAtPt and DiffReflexionIntensity use the tag to return zero for other
        /// crystals' reflexions, and UpdateCrystalsWithParameters uses it to find the crystal to
        /// rebuild.
        /// </summary>
        private void PointCrystalParameters(List<CDRefinementParameter> crystalParameters, IntPtr crystal) {
            if (crystalParameters == null || crystalParameters.Count < 1 || crystal == IntPtr.Zero) {
                return;
            }
            var parameters = new Stack<CDRefinementParameter>(crystalParameters);
            while (parameters.Count > 0) {
                var aParameter = parameters.Pop();
                aParameter.Crystal = crystal;
                if (aParameter.Children != null) {
                    foreach (var aChild in aParameter.Children) {
                        parameters.Push(aChild);
                    }
                }
            }
        }

        private void PointCrystalParameter(CDRefinementParameter crystalParameter, IntPtr crystal) {
            if (crystalParameter == null || crystal == IntPtr.Zero) {
                return;
            }
            PointCrystalParameters(new List<CDRefinementParameter> { crystalParameter }, crystal);
        }

        /// <summary>
        /// Makes one parameter per background coefficient, B0 to B12, each bound to the field of
        /// that name in the native profile. Returns null before a profile exists.
        /// </summary>
        private List<CDRefinementParameter> CreateBackgroundParameters() {
            if (ProfilePtr == IntPtr.Zero) {
                return null;
            }
            var theBackgroundParameters = new CDRefinementParameter("B0", RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "B0"));
            var theBackgroundParameters2 = new CDRefinementParameter("B1", RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "B1"));
            var theBackgroundParameters3 = new CDRefinementParameter("B2", RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "B2"));
            var theBackgroundParameters4 = new CDRefinementParameter("B3", RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "B3"));
            var theBackgroundParameters5 = new CDRefinementParameter("B4", RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "B4"));
            var theBackgroundParameters6 = new CDRefinementParameter("B5", RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "B5"));
            var theBackgroundParameters7 = new CDRefinementParameter("B6", RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "B6"));
            var theBackgroundParameters8 = new CDRefinementParameter("B7", RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "B7"));
            var theBackgroundParameters9 = new CDRefinementParameter("B8", RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "B8"));
            var theBackgroundParameters10 = new CDRefinementParameter("B9", RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "B9"));
            var theBackgroundParameters11 = new CDRefinementParameter("B10", RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "B10"));
            var theBackgroundParameters12 = new CDRefinementParameter("B11", RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "B11"));
            var theBackgroundParameters13 = new CDRefinementParameter("B12", RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "B12"));
            return new List<CDRefinementParameter>{
                theBackgroundParameters,
                theBackgroundParameters2,
                theBackgroundParameters3,
                theBackgroundParameters4,
                theBackgroundParameters5,
                theBackgroundParameters6,
                theBackgroundParameters7,
                theBackgroundParameters8,
                theBackgroundParameters9,
                theBackgroundParameters10,
                theBackgroundParameters11,
                theBackgroundParameters12,
                theBackgroundParameters13
                };
        }

        /// <summary>
        /// Wavelength and zero are present for every profile. Width terms depend on the type: GU,
        /// GV and GW for Gaussian, LX and LY for Lorentzian, both sets for pseudo-Voigt, with
        /// asymmetry in all three. Parameters left out of the list are discarded along with their
        /// dampings and limits.
        /// </summary>
        private List<CDRefinementParameter> CreateConstantWavelengthInstrumentParameters() {
            var parameters = new List<CDRefinementParameter>();
            var aWavelengthParameter = new CDRefinementMasterWavelengthParameter("Wavelength", ProfilePtr);
            var aZeroParameter = new CDRefinementParameter(kRefinementZeroName, RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "zero"));
            var aGUParameter = new CDRefinementParameter("GU", RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "GU"));
            var aGVParameter = new CDRefinementParameter("GV", RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "GV"));
            var aGWParameter = new CDRefinementParameter("GW", RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "GW"));
            var aLXParameter = new CDRefinementParameter("LX", RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "LX"));
            var aLYParameter = new CDRefinementParameter("LY", RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "LY"));
            var aAsymParameter = new CDRefinementParameter(kRefinementAsymmetryName, RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "asym"));
            // default dampings
            aGUParameter.Damping = aGVParameter.Damping = aGWParameter.Damping = aLXParameter.Damping = aLYParameter.Damping = 0.5;
            // limits on specific parameters
            aZeroParameter.SetLimits(-10.0, 10.0);
            // Zero is limited to -10..10, GV to -10..0, and the other width terms and asymmetry to
            // 0..10. The width terms start at damping 0.5.
            aGUParameter.SetLimits(0.0, 10.0);
            aGVParameter.SetLimits(-10.0, 0.0);
            aGWParameter.SetLimits(0.0, 10);
            aAsymParameter.SetLimits(0.0, 10.0);
            aLXParameter.SetLimits(0.0, 10.0);
            aLYParameter.SetLimits(0.0, 10.0);
            parameters.Add(aWavelengthParameter);
            parameters.Add(aZeroParameter);
            // Reads the managed Profile copy, so the profile type must already be set there, as
            // PrepareForNewRefinement and ChangeProfileMidRefinement ensure.
            switch (Profile.profileType) {
            case RefinementProfileType.kRefinementConstantWavelengthGaussianProfile:
                parameters.Add(aGUParameter);
                parameters.Add(aGVParameter);
                parameters.Add(aGWParameter);
                parameters.Add(aAsymParameter);
                break;
            case RefinementProfileType.kRefinementConstantWavelengthLorentzianProfile:
                parameters.Add(aLXParameter);
                parameters.Add(aLYParameter);
                parameters.Add(aAsymParameter);
                break;
            case RefinementProfileType.kRefinementConstantWavelengthPseudoVoigtProfile:
                parameters.Add(aGUParameter);
                parameters.Add(aGVParameter);
                parameters.Add(aGWParameter);
                parameters.Add(aLXParameter);
                parameters.Add(aLYParameter);
                parameters.Add(aAsymParameter);
                break;
            }
            return parameters;
        }

        /// <summary>
        /// TOF instrument terms, each bound to the like-named field in the native profile except
        /// 2θ, which binds to twoThetaTOF. Both TOF profiles share 2θ, dtt1, dtt2, zero, sigma0 to
        /// sigma2 and the alpha and beta terms; Profile 2 adds gamma0 to gamma2.
        /// </summary>
        private List<CDRefinementParameter> CreateTimeOfFlightInstrumentParameters() {
            var parameters = new List<CDRefinementParameter>();
            var atwoThetaParameter =
                new CDRefinementParameter("2θ", RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "twoThetaTOF"));
            var adtt1Parameter =
                new CDRefinementParameter("dtt1", RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "dtt1"));
            var adtt2Parameter =
                new CDRefinementParameter("dtt2", RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "dtt2"));
            var aZeroParameter =
                new CDRefinementParameter(kRefinementZeroName,
                    RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "zero"));
            var asigma0Parameter =
                new CDRefinementParameter("sigma0", RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "sigma0"));
            var asigma1Parameter =
                new CDRefinementParameter("sigma1", RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "sigma1"));
            var asigma2Parameter =
                new CDRefinementParameter("sigma2", RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "sigma2"));
            var agamma0Parameter =
                new CDRefinementParameter("gamma0", RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "gamma0"));
            var agamma1Parameter =
                new CDRefinementParameter("gamma1", RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "gamma1"));
            var agamma2Parameter =
                new CDRefinementParameter("gamma2", RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "gamma2"));
            var aalpha0Parameter =
                new CDRefinementParameter("alpha0", RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "alpha0"));
            var abeta0Parameter =
                new CDRefinementParameter("beta0", RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "beta0"));
            var aalpha1Parameter =
                new CDRefinementParameter("alpha1", RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "alpha1"));
            var abeta1Parameter =
                new CDRefinementParameter("beta1", RefinementWrapper.GetPointer<RefinementProfile>(ProfilePtr, "beta1"));
            aZeroParameter.SetLimits(-10.0, 10.0);
            atwoThetaParameter.SetLimits(0, 180);
            asigma1Parameter.SetLimits(0, 10000);
            asigma2Parameter.SetLimits(0, 10000);
            agamma1Parameter.SetLimits(0, 10000);
            agamma2Parameter.SetLimits(0, 10000);
            // The chained assignment clears every flag bit on nine parameters. dtt2, sigma1,
            // sigma2, gamma1 and gamma2 keep their default flags.
            atwoThetaParameter.Flags
                = adtt1Parameter.Flags
                = aZeroParameter.Flags
                = aalpha0Parameter.Flags
                = aalpha1Parameter.Flags
                = abeta0Parameter.Flags
                = abeta1Parameter.Flags
                = asigma0Parameter.Flags
                = agamma0Parameter.Flags = 0;
            atwoThetaParameter.ToolTip = "Detector 2θ angle .";
            adtt1Parameter.ToolTip = "Linear d-spacing to TOF parameter.";
            adtt2Parameter.ToolTip = "Quadratic d-spacing to TOF parameter.";
            asigma0Parameter.ToolTip =
                "Variance of Gaussian component of TOF peak shape.";
            asigma1Parameter.ToolTip =
                "Variance of Gaussian component of TOF peak shape.";
            asigma2Parameter.ToolTip =
                "Variance of Gaussian component of TOF peak shape.";
            agamma0Parameter.ToolTip =
                "Variance of Lorentzian component of TOF peak shape.";
            agamma1Parameter.ToolTip =
                "Variance of Lorentzian component of TOF peak shape.";
            agamma2Parameter.ToolTip =
                "Variance of Lorentzian component of TOF peak shape.";
            aalpha0Parameter.ToolTip = "Fast decay parameter.";
            aalpha1Parameter.ToolTip = "Fast decay parameter.";
            abeta0Parameter.ToolTip = "Slow decay parameter.";
            abeta1Parameter.ToolTip = "Slow decay parameter.";
            parameters.Add(atwoThetaParameter);
            parameters.Add(adtt1Parameter);
            parameters.Add(adtt2Parameter);
            parameters.Add(aZeroParameter);
            switch (Profile.profileType) {
            case RefinementProfileType.kRefinementTimeOfFlightProfile1:
                parameters.Add(asigma0Parameter);
                parameters.Add(asigma1Parameter);
                parameters.Add(asigma2Parameter);
                parameters.Add(aalpha0Parameter);
                parameters.Add(abeta0Parameter);
                parameters.Add(aalpha1Parameter);
                parameters.Add(abeta1Parameter);
                break;
            case RefinementProfileType.kRefinementTimeOfFlightProfile2:
                parameters.Add(asigma0Parameter);
                parameters.Add(asigma1Parameter);
                parameters.Add(asigma2Parameter);
                parameters.Add(agamma0Parameter);
                parameters.Add(agamma1Parameter);
                parameters.Add(agamma2Parameter);
                parameters.Add(aalpha0Parameter);
                parameters.Add(abeta0Parameter);
                parameters.Add(aalpha1Parameter);
                parameters.Add(abeta1Parameter);
                break;
            }
            return parameters;
        }

        private List<CDRefinementParameter> CreateInstrumentParameters() {
            if (Profile.refinementType == RefinementType.kRefinementTypeTimeOfFlightNeutrons) {
                return CreateTimeOfFlightInstrumentParameters();
            }
            return CreateConstantWavelengthInstrumentParameters();
        }

        /// <summary>
        /// One phase gives a flat list holding its single Scale leaf, so its path is "Scale.Scale".
        /// Several phases give one group per phase, named by its unique name, so paths read like
        /// "Scale.PhaseA.Scale".
        /// </summary>
        private List<CDRefinementParameter> CreateScaleParameters() {
            if (Crystals == null || Crystals.Count < 1) {
                return null;
            }
            if (Crystals.Count == 1) {
                return CreateScaleParametersForCrystal(CrystalPtrs[0]);
            }
            var parameters = new List<CDRefinementParameter>(Crystals.Count);
            for (var i = 0; i < Crystals.Count; i++) {
                var aName = UniqueCrystalNames[i];
                var aCrystal = CrystalPtrs[i];
                var aParameter = new CDRefinementParameter(aName);
                aParameter.Children = CreateScaleParametersForCrystal(aCrystal);
                parameters.Add(aParameter);
            }
            return parameters;
        }

        /// <summary>
        /// The scale leaf is bound to the crystal's scale field and to scaleError inside its errors
        /// record. It is limited to 0..1e10, has IsOptional cleared and is tagged with its crystal.
        /// </summary>
        private List<CDRefinementParameter> CreateScaleParametersForCrystal(IntPtr theCrystal) {
            if (theCrystal == IntPtr.Zero) {
                return null;
            }
            var anErrorsPtr = RefinementWrapper.GetPointer<RefinementCrystal>(theCrystal, "errors");
            var aParameter = new CDRefinementParameter("Scale",
                RefinementWrapper.GetPointer<RefinementCrystal>(theCrystal, "scale"), RefinementWrapper.GetPointer<RefinementCrystalErrors>(anErrorsPtr, "scaleError"));
            aParameter.SetLimits(0.0, 1e10);
            aParameter.Flags &= ~(CDRefinementParameterFlags.IsOptional);
            PointCrystalParameter(aParameter, theCrystal);
            return new List<CDRefinementParameter> { aParameter };
        }

        /// <summary>
        /// Same one-phase or several-phase shape as the scale list; each phase's builder receives
        /// both the native address and the managed copy.
        /// </summary>
        private List<CDRefinementParameter> CreateUnitCellParameters() {
            if (Crystals == null || Crystals.Count < 1) {
                return null;
            }
            if (Crystals.Count == 1) {
                return CreateUnitCellParametersForCrystal(CrystalPtrs[0], Crystals[0]);
            }
            var parameters = new List<CDRefinementParameter>(Crystals.Count);
            for (var iCrystal = 0; iCrystal < Crystals.Count; iCrystal++) {
                var aName = UniqueCrystalNames[iCrystal];
                var theRefinementCrystal = Crystals[iCrystal];
                var aCrystal = CrystalPtrs[iCrystal];
                var aParameter = new CDRefinementParameter(aName);
                aParameter.Children = CreateUnitCellParametersForCrystal(aCrystal, theRefinementCrystal);
                parameters.Add(aParameter);
            }
            return parameters;
        }

        /// <summary>
        /// Assigns one mode to each given parameter; null or empty lists are ignored.
        /// </summary>
        private void SetMode(CDParameterMode mode, List<CDRefinementParameter> parameters) {
            if (parameters == null || parameters.Count < 1) {
                return;
            }
            foreach (var aParameter in parameters) {
                aParameter.Mode = mode;
            }
        }

        /// <summary>
        /// Same one-phase or several-phase shape; each site becomes a group of x, y and z leaves.
        /// </summary>
        private List<CDRefinementParameter> CreateAtomicCoordinates() {
            if (Crystals == null || Crystals.Count < 1) {
                return null;
            }
            if (Crystals.Count == 1) {
                return CreateAtomicCoordinatesForCrystal(CrystalPtrs[0], Crystals[0]);
            }
            var parameters = new List<CDRefinementParameter>(Crystals.Count);
            for (var i = 0; i < Crystals.Count; i++) {
                var aParameter = new CDRefinementParameter(UniqueCrystalNames[i]);
                aParameter.Children = CreateAtomicCoordinatesForCrystal(CrystalPtrs[i], Crystals[i]);
                parameters.Add(aParameter);
            }
            return parameters;
        }

        private List<CDRefinementParameter> CreateAtomicCoordinatesForCrystal(IntPtr crystalPtr, RefinementCrystal theCrystal) {
            return CreateSiteParametersForCrystal(crystalPtr, theCrystal, CDParameterType.kParameterTypeSiteXYZ);
        }

        /// <summary>
        /// Makes one parameter per native site for coordinates, displacements or occupancies; any
        /// other type returns null. Displacements start in Uiso form, and all results are tagged
        /// with the crystal.
        /// </summary>
        private List<CDRefinementParameter> CreateSiteParametersForCrystal(IntPtr crystalPtr, RefinementCrystal theCrystal, CDParameterType parameterType) {
            var parameterIsValid = (parameterType == CDParameterType.kParameterTypeSiteXYZ) ||
                                   (parameterType == CDParameterType.kParameterTypeSiteOccupancy) ||
                                   (parameterType == CDParameterType.kParameterTypeSiteThermalEllipsoid);
            if ((crystalPtr == IntPtr.Zero) || !parameterIsValid) {
                return null;
            }
            var sitesPtr = theCrystal.sites;
            if (sitesPtr == IntPtr.Zero) {
                return null;
            }
            var refinementSites =
            Marshal.PtrToStructure<DynamicArrayRec>(sitesPtr);
            var parameters = new List<CDRefinementParameter>(refinementSites.count);
            for (var i = 0; i < refinementSites.count; i++) {
                // Slot i of the sites array lies i pointer-widths past its objects field. The site
                // address is read from the slot, and the slot address, not the site address, is
                // what the builders below receive.
                var ptr = new IntPtr(((IntPtr)refinementSites.objects).ToInt64() + i * IntPtr.Size);
                var rSite =
                    Marshal.PtrToStructure<RefinementSite>(Marshal.ReadIntPtr(ptr));
                var theSymbol = rSite.label;
                if (parameterType == CDParameterType.kParameterTypeSiteXYZ) {
                    var aSiteParameter = new CDRefinementParameter(theSymbol);
                    aSiteParameter.Children = SiteCoordinateParameterForSite(ptr);
                    parameters.Add(aSiteParameter);
                }
                else if (parameterType == CDParameterType.kParameterTypeSiteThermalEllipsoid) {
                    var displacementParameter = CDRefinementDisplacementParameter.DisplacementParametersWithName(
                        theSymbol, crystalPtr, ptr);
                    displacementParameter.ConvertToUiso();
                    parameters.Add(displacementParameter);
                }
                else if (parameterType == CDParameterType.kParameterTypeSiteOccupancy) {
                    var occupancyParameter = new CDRefinementOccupancyParameter(ptr);
                    parameters.Add(occupancyParameter);
                }
            }
            PointCrystalParameters(parameters, crystalPtr);
            return parameters;
        }

        private List<CDRefinementParameter> CreateSiteOccupanciesForCrystal(IntPtr crystalPtr, RefinementCrystal theCrystal) {
            return CreateSiteParametersForCrystal(crystalPtr, theCrystal, CDParameterType.kParameterTypeSiteOccupancy);
        }

        private List<CDRefinementParameter> CreateAtomicDisplacements() {
            if (Crystals == null || Crystals.Count < 1) {
                return null;
            }
            if (Crystals.Count == 1) {
                return CreateAtomicDisplacementsForCrystal(CrystalPtrs[0], Crystals[0]);
            }
            var parameters = new List<CDRefinementParameter>(Crystals.Count);
            for (var i = 0; i < Crystals.Count; i++) {
                var aParameter = new CDRefinementParameter(UniqueCrystalNames[i]);
                aParameter.Children = CreateAtomicDisplacementsForCrystal(CrystalPtrs[i], Crystals[i]);
                parameters.Add(aParameter);
            }
            return parameters;
        }

        private List<CDRefinementParameter> CreateAtomicDisplacementsForCrystal(IntPtr crystalPtr, RefinementCrystal theCrystal) {
            return CreateSiteParametersForCrystal(crystalPtr, theCrystal, CDParameterType.kParameterTypeSiteThermalEllipsoid);
        }

        private List<CDRefinementParameter> CreateSiteOccupancies() {
            if (Crystals == null || Crystals.Count < 1) {
                return null;
            }
            if (Crystals.Count == 1) {
                return CreateSiteOccupanciesForCrystal(CrystalPtrs[0], Crystals[0]);
            }
            var parameters = new List<CDRefinementParameter>(Crystals.Count);
            for (var i = 0; i < Crystals.Count; i++) {
                var aParameter = new CDRefinementParameter(UniqueCrystalNames[i]);
                aParameter.Children = CreateSiteOccupanciesForCrystal(CrystalPtrs[i], Crystals[i]);
                parameters.Add(aParameter);
            }
            return parameters;
        }

        /// <summary>
        /// Builds the x, y and z leaves for one site from its per-axis constraint codes. Free codes
        /// give free axes and Fixed locks an axis. The first DeltaX axis becomes the free master;
        /// later DeltaX axes follow its shift ×1, HalfDeltaX ×0.5 and MinusDeltaX ×-1. Codes
        /// (DeltaX, MinusDeltaX, Fixed) give x free, y following -1 × x's shift, and z locked.
        /// </summary>
        private List<CDRefinementParameter> SiteCoordinateParameterForSite(IntPtr sitePtr) {
            if (sitePtr == IntPtr.Zero) {
                return null;
            }
            // sitePtr is a slot in the sites array, so the site address is read from it first.
            var site = Marshal.PtrToStructure<RefinementSite>(Marshal.ReadIntPtr(sitePtr));
            var parameters = new List<CDRefinementParameter>();
            var theAxisModes = new[] {
                site.siteConstraints.x,
                site.siteConstraints.y,
                site.siteConstraints.z
            };
            CDRefinementSiteParameter theFreeAxisParameter = null; // free axis is tracked by constrainned axis
            var trackingAxes = new List<CDRefinementParameter>();
            for (var i = 0; i < 3; i++) {
                // Axis order is x, y, z for i = 0, 1, 2, and the coordinate address is the
                // matching field of the site.
                var theSymbol = i == 1 ? 'y' : (i == 0 ? 'x' : 'z');
                var coordinateAddress = i == 1 ? RefinementWrapper.GetPointer<RefinementSite>(Marshal.ReadIntPtr(sitePtr), "y") :
                    (i == 0 ? RefinementWrapper.GetPointer<RefinementSite>(Marshal.ReadIntPtr(sitePtr), "x") :
                        RefinementWrapper.GetPointer<RefinementSite>(Marshal.ReadIntPtr(sitePtr), "z"));
                var theSiteParameter = new CDRefinementSiteParameter(theSymbol.ToString(), coordinateAddress, Marshal.ReadIntPtr(sitePtr));
                parameters.Add(theSiteParameter);
                switch (theAxisModes[i]) {
                case (int)RefinementSiteAxisConstraints.RefinementSiteAxisFree3:
                case (int)RefinementSiteAxisConstraints.RefinementSiteAxisFree5:
                    theSiteParameter.Mode = CDParameterMode.kParameterModeFree;
                    break;
                case (int)RefinementSiteAxisConstraints.RefinementSiteAxisConstrainFixed:
                    theSiteParameter.Mode = CDParameterMode.kParameterModeLocked;
                    break;
                case (int)RefinementSiteAxisConstraints.RefinementSiteAxisConstrainDeltaX:
                    if (theFreeAxisParameter == null) {
                        theSiteParameter.Mode = CDParameterMode.kParameterModeFree;
                        theFreeAxisParameter = theSiteParameter;
                    }
                    else {
                        theSiteParameter.Mode = CDParameterMode.kParameterModeTrackMasterShift;
                        theSiteParameter.LinkFactor = 1;
                        trackingAxes.Add(theSiteParameter);
                    }
                    break;
                case (int)RefinementSiteAxisConstraints.RefinementSiteAxisConstrainHalfDeltaX:
                    theSiteParameter.Mode = CDParameterMode.kParameterModeTrackMasterShift;
                    theSiteParameter.LinkFactor = 0.5;
                    trackingAxes.Add(theSiteParameter);
                    break;
                case (int)RefinementSiteAxisConstraints.RefinementSiteAxisConstrainMinusDeltaX:
                    theSiteParameter.Mode = CDParameterMode.kParameterModeTrackMasterShift;
                    theSiteParameter.LinkFactor = -1;
                    trackingAxes.Add(theSiteParameter);
                    break;
                }
            }
            // Linking happens after the loop, so a follower that comes before its master, such as
            // HalfDeltaX on x with DeltaX on y, is still linked. Without a master, followers stay
            // unlinked.
            if (theFreeAxisParameter != null && trackingAxes.Count > 0) {
                theFreeAxisParameter.LinkedObjects = trackingAxes;
            }
            return parameters;
        }

        /// <summary>
        /// Writes a text summary to the log window: fit statistics, every background term, the
        /// refinable instrument terms, then per phase its scale, cell and fractional coordinates.
        /// Phase subtrees come from ParametersForCrystalIndex, so each call also replaces the
        /// Volume and PhaseWeight dictionary entries.
        /// </summary>
        public void OnWriteResultsToLogCommand() {
            var header = string.Format("\\nRietveld Refinement Results for {0}", Application.Current.MainWindow.Title);
            WindowLog.Instance.Info(header);
            double gof, Rwp, Rexp;
            CalculateGOF(out gof, out Rwp, out Rexp);
            header = string.Format("Χν²:    {0:F3}   (goodness-of-fit)", gof);
            WindowLog.Instance.Info(header);
            header = string.Format("Rwp:    {0:F3}%  (weighted residual)", Rwp);
            WindowLog.Instance.Info(header);
            header = string.Format("Rexp:   {0:F3}%  (expected residual)", Rexp);
            WindowLog.Instance.Info(header);
            CDRefinementParameter theBackgroundParameters;
            if (ParameterDictionary.TryGetValue(CDRefinementCategoryBackgroundName, out theBackgroundParameters)) {
                if (theBackgroundParameters.Children.Count > 0) {
                    WindowLog.Instance.Info("\\nBackground\\n");
                    foreach (var aParameter in theBackgroundParameters.Children) {
                        header = string.Format("{0}    {1}", aParameter.Name.PadRight(10), aParameter.FormattedValue);
                        WindowLog.Instance.Info(header);
                    }
                }
            }
            CDRefinementParameter theInstrumentParameters;
            if (ParameterDictionary.TryGetValue(CDRefinementCategoryInstrumentName, out theInstrumentParameters)) {
                if (theInstrumentParameters.Children.Count > 0) {
                    WindowLog.Instance.Info("\\nInstrument\\n");
                    foreach (var aParameter in theInstrumentParameters.Children) {
                        if (aParameter.IsRefinable) {
                            header = string.Format("{0}    {1}", aParameter.Name.PadRight(10), aParameter.FormattedValue);
                            WindowLog.Instance.Info(header);
                        }
                    }
                }
            }
            for (var i = 0; i < Crystals.Count; i++) {
                var aName = UniqueCrystalNames[i];
                header = null;
                // With several phases the header counts them, as in "Phase 2 of 3: Phase Quartz";
                // a single phase shows only its name.
                if (Crystals.Count > 1) {
                    header = string.Format("\\nPhase {0} of {1}: {2}\\n", 1 + i, Crystals.Count, aName);
                }
                else {
                    header = string.Format("\\n{0}\\n", aName);
                }
                WindowLog.Instance.Info(header);
                var parameter = new CDRefinementParameter(aName);
                parameter.Children = ParametersForCrystalIndex(i);
                WriteCrystalParametersToLog(parameter);
            }
        }

        /// <summary>
        /// Nodes are found by display Name among direct children only. A missing cell leaves its
        /// section out, and a missing scale writes nothing.
        /// </summary>
        private void WriteCrystalParametersToLog(CDRefinementParameter crystalParameters) {
            var theScaleParameter = SearchRefinementParameter(crystalParameters, "Scale");
            WriteParameterToLog(theScaleParameter, "");
            var theCellParameter = SearchRefinementParameter(crystalParameters, CDRefinementCategoryUnitCellName);
            if (theCellParameter != null) {
                WindowLog.Instance.Info("\\nUnit Cell");
                var theAParameter = SearchRefinementParameter(theCellParameter, "a");
                var theBParameter = SearchRefinementParameter(theCellParameter, "b");
                var theCParameter = SearchRefinementParameter(theCellParameter, "c");
                var theAlphaParameter = SearchRefinementParameter(theCellParameter, "alpha");
                var theBetaParameter = SearchRefinementParameter(theCellParameter, "beta");
                var theGammaParameter = SearchRefinementParameter(theCellParameter, "gamma");
                WriteParameterToLog(theAParameter, "");
                WriteParameterToLog(theBParameter, "");
                WriteParameterToLog(theCParameter, "");
                WriteParameterToLog(theAlphaParameter, "α");
                WriteParameterToLog(theBetaParameter, "β");
                WriteParameterToLog(theGammaParameter, "γ");
            }
            var theSiteParameter = SearchRefinementParameter(crystalParameters, CDRefinementCategoryFractionalCoordinatesName);
            if (theSiteParameter != null) {
                WindowLog.Instance.Info("\\nFractional Coordinates");
                foreach (var aParameter in theSiteParameter.Children) {
                    WriteGroupParametersToLog(aParameter);
                }
            }
        }

        /// <summary>
        /// Writes one line per site: the name padded to 10 characters, then each coordinate.
        /// Non-negative values get five spaces before them and negative values four, so the extra
        /// space stands in for the minus sign and 0.25 and -0.25 start their digits in the same
        /// column.
        /// </summary>
        public void WriteGroupParametersToLog(CDRefinementParameter parameter) {
            if (parameter == null) {
                return;
            }
            var header = parameter.Name.PadRight(10);
            foreach (var aChild in parameter.Children) {
                string theParameterString;
                // Implicitly refinable values fall back to an empty string when FormattedValue is
                // null; fixed values print with four decimals and trailing spaces.
                if (aChild.IsRefinable) {
                    theParameterString = aChild.FormattedValue;
                }
                else if (aChild.IsImplicitlyRefinable) {
                    theParameterString = aChild.FormattedValue ?? "";
                }
                else {
                    theParameterString = string.Format("{0:F4}   ", aChild.Value);
                }
                if (aChild.Value >= 0.0) {
                    header = header + "     " + theParameterString;
                }
                else {
                    header = header + "    " + theParameterString;
                }
            }
            WindowLog.Instance.Info(header);
        }

        /// <summary>
        /// The label defaults to the parameter's Name. Non-refinable values print right-aligned in
        /// 7 characters with two decimals, so 5.4 appears as "   5.40".
        /// </summary>
        private void WriteParameterToLog(CDRefinementParameter parameter, String label) {
            if (parameter == null) {
                return;
            }
            if (string.IsNullOrEmpty(label)) {
                label = parameter.Name;
            }
            String theString;
            if (parameter.IsRefinable) {
                theString = parameter.FormattedValue;
            }
            else {
                theString = string.Format("{0,7:F2}", parameter.Value);
            }
            var line = label.PadRight(10);
            line += theString;
            WindowLog.Instance.Info(line);
        }

        /// <summary>
        /// Searches direct children only; the first exact, case-sensitive Name match wins.
        /// </summary>
        private CDRefinementParameter SearchRefinementParameter(CDRefinementParameter parameter, String name) {
            if (parameter.Children == null) {
                return null;
            }
            foreach (var aParameter in parameter.Children) {
                if (aParameter.Name.Equals(name)) {
                    return aParameter;
                }
            }
            return null;
        }

        /// <summary>
        /// Swaps the profile type mid-refinement. The new type is written to native memory, the
        /// selection is synced, and the profile derivative table is rebuilt. The instrument subtree
        /// is recreated for the new type, saved states are restored onto it, its paths and parents
        /// are regenerated, and the whole dictionary is rebuilt so the new leaves resolve by key. A
        /// call with the same type returns at once.
        /// </summary>
        private void ChangeProfileMidRefinement(RefinementProfileType theNewProfileType) {
            if ((ProfilePtr == IntPtr.Zero) ||
                ParameterDictionary == null || Parameters == null) {
                return;
            }
            var oldProfileType = Profile.profileType;
            if (theNewProfileType == oldProfileType) {
                return;
            }
            Profile.profileType = theNewProfileType;
            Marshal.StructureToPtr(Profile, ProfilePtr, false);
            // This sets SelectedProfile; its handler calls back into this method, and that nested
            // call returns at the type check above.
            UpdateSelectedProfile(Profile.profileType);
            if (ProfileDerivativesPtr != IntPtr.Zero) {
                RefinementWrapper.freeHashTable(ProfileDerivativesPtr);
            }
            ProfileDerivativesPtr = RefinementWrapper.ProfileDerivativesHashTable(Profile.profileType);
            if (ProfileDerivativesPtr == IntPtr.Zero) {
                return;
            }
            CDRefinementParameter theInstrumentParameters = null;
            if (!ParameterDictionary.TryGetValue(CDRefinementCategoryInstrumentName, out theInstrumentParameters) || theInstrumentParameters.Children == null) {
                return;
            }
            // States of the old instrument leaves are saved here and restored onto the rebuilt
            // list below.
            var theSavedStates =
            CDRefinementParameter.SaveStatesForParameters(theInstrumentParameters.Children);
            theInstrumentParameters.Children =
            CreateInstrumentParameters();
            var theParameters = new List<CDRefinementParameter> { theInstrumentParameters };
            CDRefinementParameter.SetInitialValuesForParameters(theParameters);
            SetAllParameterTypes(theParameters);
            // Paths are generated from the Instrument node with a null prefix, giving the same
            // "Instrument.GU" form as the full build.
            GeneratePrettyPathNamesForParameters(theParameters, null);
            SetParent(theInstrumentParameters, theInstrumentParameters.Children);
            ParameterDictionary = GenerateParameterDictionary(Parameters);
            CDRefinementParameter.RestoreParameters(theInstrumentParameters.Children, theSavedStates);
            theInstrumentParameters.IncludeChanged();
            OnPropertyChanged("Parameters");
            NSError error;
            if (!RecalculateIntensities(out error)) {
                RemoveCalculatedPatterns();
                return;
            }
            ReplotCalculatedPatternAfterRefinementCycle();
        }

        /// <summary>
        /// Chooses the refinement type from the simulation type: XRD maps to constant-wavelength
        /// X-rays, TOF to TOF neutrons, anything else to constant-wavelength neutrons. It then
        /// creates the native profile for the selected profile type, wavelength and fitting range.
        /// Extra fields are set on the managed copy and written back before both are returned.
        /// </summary>
        private Tuple<IntPtr, RefinementProfile> CreateRefinementProfile() {
            if (PlotSpecs == null) {
                return null;
            }
            RefinementType aRefinementType;
            var simulationType = PlotSpecs.SimulationType;
            switch (simulationType) {
            case SimulationType.XRD:
                aRefinementType = RefinementType.kRefinementTypeConstantWavelengthXRays;
                break;
            case SimulationType.TOF:
                aRefinementType = RefinementType.kRefinementTypeTimeOfFlightNeutrons;
                break;
            default:
                aRefinementType = RefinementType.kRefinementTypeConstantWavelengthNeutrons;
                break;
            }
            var theProfileType = GetRefinementProfileType();
            var aProfilePtr = RefinementWrapper.makeRefinementProfile(aRefinementType,
            PlotSpecs.RadiationType, theProfileType, PlotSpecs.Lambda, MinX, MaxX);
            if (aProfilePtr == IntPtr.Zero) {
                return null;
            }
            var aProfile =
            Marshal.PtrToStructure<RefinementProfile>(aProfilePtr);
            // Non-monochromatic X-rays use a second wavelength and an intensity ratio from the
            // plot settings.
            if (simulationType == SimulationType.XRD && !PlotSpecs.Monochromatic) {
                aProfile.lambda2Angstroms = PlotSpecs.Lambda2;
                aProfile.radiationIntensityRatio = PlotSpecs.LambdaRatio;
                aProfile.isDualWavelength = true;
            }
            if (aRefinementType == RefinementType.kRefinementTypeTimeOfFlightNeutrons) {
                // twoThetaTOF is ThetaTOF doubled and multiplied by RadToDeg; dtt1 is
                // TOFForDSpacing(1) multiplied by 1000.
                aProfile.twoThetaTOF = PlotSpecs.ThetaTOF * 2.0 * CymeTec.MathExtension.RadToDeg;
                aProfile.dtt1 = PlotSpecs.TOFForDSpacing(1) * 1000;
            }
            Marshal.StructureToPtr(aProfile, aProfilePtr, false);
            return Tuple.Create(aProfilePtr, aProfile);
        }

        /// <summary>
        /// Wraps points in a new observed pattern styled as a solid 1.5-wide line with no markers,
        /// no offset and no automatic y scaling, and leaves it unselected.
        /// </summary>
        private CDObservedPattern PatternForPoints(List<CymeTec.DataPoint> patternPoints) {
            if (patternPoints == null) {
                return null;
            }
            var pattern = PatternFactory.NewObservedPattern(patternPoints, string.Empty, false);
            pattern.InternalObservedSerie.DataPoints = patternPoints;
            pattern.InternalObservedSerie.LineStyle = LineStyle.Solid;
            pattern.InternalObservedSerie.MarkerStyle = MarkerStyle.None;
            pattern.InternalObservedSerie.AutoSetYScale = false;
            pattern.InternalObservedSerie.YOffset = 0.0;
            pattern.InternalObservedSerie.LineWidth = 1.5;
            pattern.Selected = false;
            return pattern;
        }

        /// <summary>
        /// Builds the calculated, background and difference points in one pass over the fitting
        /// range. Difference is observed minus calculated, so 120 observed over 100 calculated
        /// plots at 20.
        /// </summary>
        private void UpdateCalculatedArray(ref List<CymeTec.DataPoint> theCalculatedPts,
            ref List<CymeTec.DataPoint> theBackgroundPts, ref List<CymeTec.DataPoint> theDifferencePts) {
            var calculatedPts = new List<CymeTec.DataPoint>(numObservedPoints);
            var backgroundPts = new List<CymeTec.DataPoint>(numObservedPoints);
            var differencePts = new List<CymeTec.DataPoint>(numObservedPoints);
            for (var index = 0; index < numObservedPoints; index++) {
                var theX = ObservedX[index];
                var theCalculatedPoint = new CymeTec.DataPoint(theX, CalculatedY[index]);
                var theBackgroundPt = new CymeTec.DataPoint(theX, BackgroundY[index]);
                var theDifferencePt = new CymeTec.DataPoint(theX, ObservedY[index] - CalculatedY[index]);
                calculatedPts.Add(theCalculatedPoint);
                backgroundPts.Add(theBackgroundPt);
                differencePts.Add(theDifferencePt);
            }
            theCalculatedPts = calculatedPts;
            theBackgroundPts = backgroundPts;
            theDifferencePts = differencePts;
        }

        /// <summary>
        /// Single-series versions of the loop in UpdateCalculatedArray.
        /// </summary>
        private List<CymeTec.DataPoint> CalculatedPatternPoints() {
            var retval = new List<CymeTec.DataPoint>(numObservedPoints);
            for (var index = 0; index < numObservedPoints; index++) {
                var pt = new CymeTec.DataPoint(ObservedX[index], CalculatedY[index]);
                retval.Add(pt);
            }
            return retval;
        }

        private List<CymeTec.DataPoint> BackgroundPatternPoints() {
            var retval = new List<CymeTec.DataPoint>(numObservedPoints);
            for (var index = 0; index < numObservedPoints; index++) {
                var pt = new CymeTec.DataPoint(ObservedX[index], BackgroundY[index]);
                retval.Add(pt);
            }
            return retval;
        }

        private List<CymeTec.DataPoint> DifferencePatternPoints() {
            var retval = new List<CymeTec.DataPoint>(numObservedPoints);
            for (var index = 0; index < numObservedPoints; index++) {
                var pt = new CymeTec.DataPoint(ObservedX[index], ObservedY[index] - CalculatedY[index]);
                retval.Add(pt);
            }
            return retval;
        }

        /// <summary>
        /// Pushes the current arrays to the graph. Each overlay is updated in place while the graph
        /// still shows it, or recreated and published otherwise; the difference overlay starts
        /// hidden. Each refined phase pattern gets a crystal converted from the native record at
        /// the same index. Needs at least one crystal, a non-zero first crystal pointer and valid
        /// profile parameters. A replot request goes out at the end.
        /// </summary>
        private void ReplotCalculatedPatternAfterRefinementCycle() {
            if (Crystals == null || Crystals.Count < 1) {
                return;
            }
            if (CrystalPtrs[0] == IntPtr.Zero) {
                return;
            }
            string notUsedString;
            if (!ProfileParametersAreValid(out notUsedString)) {
                return;
            }
            List<CymeTec.DataPoint> theCalculatedPts = null;
            List<CymeTec.DataPoint> theBackgroundPts = null;
            List<CymeTec.DataPoint> theDifferencePts = null;
            UpdateCalculatedArray(ref theCalculatedPts, ref theBackgroundPts, ref theDifferencePts);
            if (PatternIsPresent(CalculatedPattern)) {
                CalculatedPattern.InternalObservedSerie.DataPoints = theCalculatedPts;
            }
            else {
                CalculatedPattern = PatternForPoints(theCalculatedPts);
                CalculatedPattern.InternalObservedSerie.Name = "Calculated";
                CalculatedPattern.InternalObservedSerie.Color = System.Windows.Media.Colors.Orange;
                CalculatedPattern.InternalObservedSerie.Visible = true;
                EventAggregator.GetEvent<AddPatternEvent>().Publish(CalculatedPattern);
            }
            if (PatternIsPresent(BackgroundPattern)) {
                BackgroundPattern.InternalObservedSerie.DataPoints = theBackgroundPts;
            }
            else {
                BackgroundPattern = PatternForPoints(theBackgroundPts);
                BackgroundPattern.InternalObservedSerie.Name = CDRefinementCategoryBackgroundName;
                BackgroundPattern.InternalObservedSerie.Color = System.Windows.Media.Colors.Blue;
                BackgroundPattern.InternalObservedSerie.Visible = true;
                EventAggregator.GetEvent<AddPatternEvent>().Publish(BackgroundPattern);
            }
            if (PatternIsPresent(DifferencePattern)) {
                DifferencePattern.InternalObservedSerie.DataPoints = theDifferencePts;
            }
            else {
                DifferencePattern = PatternForPoints(theDifferencePts);
                DifferencePattern.InternalObservedSerie.Name = "Difference";
                DifferencePattern.InternalObservedSerie.Color = System.Windows.Media.Colors.Red;
                DifferencePattern.InternalObservedSerie.Visible = false;
                EventAggregator.GetEvent<AddPatternEvent>().Publish(DifferencePattern);
            }
            var count = 0;
            // RemoveCalculatedPatterns sets this list to null; after that, phase overlays are not
            // shown again until a new load creates them.
            if (RefinedCrystalPatterns != null) {
                foreach (var aCDCrystalPattern in RefinedCrystalPatterns) {
                    // Pairing by index relies on RefinedCrystalPatterns being made in the same
                    // order as Crystals.
                    var newCDCrystal = RefinementBridge.ConvertRefinementCrystal(Crystals[count++], Profile);
                    if (newCDCrystal != null) {
                        if (PatternIsPresent(aCDCrystalPattern)) {
                            aCDCrystalPattern.ReplaceCrystal(newCDCrystal);
                            aCDCrystalPattern.RecalculateDiffraction(PlotSpecs, false, false);
                        }
                        else {
                            aCDCrystalPattern.ReplaceCrystal(newCDCrystal);
                            aCDCrystalPattern.Selected = false;
                            PatternFactory.CreateSerieForCrystalPattern(aCDCrystalPattern, aCDCrystalPattern.Title, false);
                            aCDCrystalPattern.InternalSerie.Visible = false;
                            aCDCrystalPattern.RecalculateDiffraction(PlotSpecs, false, false);
                            EventAggregator.GetEvent<AddPatternEvent>().Publish(aCDCrystalPattern);
                        }
                    }
                }
            }
            RequestReplotEvent.Publish();
        }

        /// <summary>
        /// Asks the graph to remove each overlay and then forgets it, so the next replot creates
        /// fresh ones.
        /// </summary>
        private void RemoveCalculatedPatterns() {
            var theEvent = EventAggregator.GetEvent<RemovePatternEvent>();
            if (CalculatedPattern != null) {
                theEvent.Publish(CalculatedPattern);
            }
            if (BackgroundPattern != null) {
                theEvent.Publish(BackgroundPattern);
            }
            if (DifferencePattern != null) {
                theEvent.Publish(DifferencePattern);
            }
            if (RefinedCrystalPatterns != null) {
                foreach (var aCDCrystalPattern in RefinedCrystalPatterns) {
                    theEvent.Publish(aCDCrystalPattern);
                }
            }
            CalculatedPattern = null;
            DifferencePattern = null;
            BackgroundPattern = null;
            RefinedCrystalPatterns = null;
        }

        /// <summary>
        /// Delegates to the host callback and throws when none was set.
        /// </summary>
        private bool PatternIsPresent(CDPattern thePattern) {
            if (PatternIsPresentFunc == null) {
                throw new Exception("PatternIsPresentFunc must be set in Refinement");
            }
            return PatternIsPresentFunc(thePattern);
        }

        /// <summary>
        /// Maps an error code to a short message and advice text. Unknown codes get a generic
        /// message with the code in the advice. Every case sets a message, so the result here is
        /// never null.
        /// </summary>
        private NSError RefinementError(RefinementErrorCode errorCode) {
            string theMessage = null;
            string theInfo = null;
            switch (errorCode) {
            case RefinementErrorCode.RefinementInvalidProfileParameterError:
                theMessage = "Invalid profile parameters were detected during fitting!";
                theInfo = "Check the profile parameters are sensible.";
                break;
            case RefinementErrorCode.RefinementNegativeCovarianceDiagonalError:
                theMessage = "Failed to calculate the correlation matrix.";
                theInfo = "Try refining fewer parameters or expanding the fitting range.";
                break;
            case RefinementErrorCode.RefinementCannotEstimateUncertaintiesError:
                theMessage = "Failed to estimate parameter errors due to singular matrix.";
                theInfo = "Try refining fewer parameters or expanding the fitting range.";
                break;
            case RefinementErrorCode.RefinementZeroDiagonalElementError:
                theMessage = "A zero diagonal was encountered during fitting.";
                theInfo = "Try refining fewer parameters or expanding the fitting range.";
                break;
            case RefinementErrorCode.RefinementMatrixIsSingularError:
                theMessage = "The matrix cannot be inverted!";
                theInfo = "Try refining fewer parameters.";
                break;
            case RefinementErrorCode.RefinementDiffractCrystalError:
                theMessage = "Failed to diffract the crystal.";
                theInfo = "Check crystal parameters are valid.";
                break;
            case RefinementErrorCode.RefinementNaNDetectedError:
                theMessage = "NaN detected in least squares method.";
                theInfo = "Check refinement parameters are valid.";
                break;
            case RefinementErrorCode.RefinementInfinityDetectedError:
                theMessage = "Infinity detected in least squares method";
                theInfo = "Check refinement parameters are valid.";
                break;
            case RefinementErrorCode.RefinementInsufficentDataPointsError:
                theMessage = "Insufficient data points for refinement.";
                break;
            case RefinementErrorCode.RefinementCrystalConversionError:
                theMessage = "Failed to convert crystal pattern for refinement.";
                break;
            default:
                theMessage = "The operation could not be completed.";
                theInfo = string.Format("An unexpected error occurred (Error Code {0})", errorCode);
                break;
            }
            return RefinementErrorWithMessage(theMessage, theInfo, errorCode);
        }

        /// <summary>
        /// An empty message yields null, which callers treat as no error to show.
        /// </summary>
        private NSError RefinementErrorWithMessage(string theMessage, string theInfo, RefinementErrorCode theErrorCode) {
            if (string.IsNullOrEmpty(theMessage)) {
                return null;
            }
            var anError = new NSError { Message = theMessage, Info = theInfo, ErrorCode = theErrorCode };
            return anError;
        }

        private NSError RefinementErrorWithMessage(string theMessage, string theInfo) {
            return RefinementErrorWithMessage(theMessage, theInfo, RefinementErrorCode.RefinementGenericError);
        }

        private NSError RefinementErrorWithMessage(string theMessage) {
            return RefinementErrorWithMessage(theMessage, null);
        }

        /// <summary>
        /// Gives each crystal pattern a unique title starting "Phase ". A series name made only of
        /// letters, digits, separators and punctuation is kept; anything else, such as a name with
        /// a plus sign, becomes "Untitled". Duplicates get a counter appended to the growing
        /// string, so three patterns named A give "Phase A", "Phase A2" and "Phase A23".
        /// </summary>
        private List<string> GenerateUniqueCrystalPatternNames() {
            if (CurrentCrystalPatterns == null) {
                return null;
            }
            var crystalCount = CurrentCrystalPatterns.Count;
            if (crystalCount < 1) {
                return null;
            }
            var theNames = new HashSet<string>();
            var theTitles = new List<string>(crystalCount);

            foreach (var aCDCrystalPattern in CurrentCrystalPatterns) {
                var aName = aCDCrystalPattern.InternalSerie.Name.All(c => char.IsLetterOrDigit(c)
                                                                     || char.IsSeparator(c)
                                                                     || char.IsPunctuation(c))
                    ? aCDCrystalPattern.InternalSerie.Name
                    : "Untitled";
                var theString = "Phase " + aName;
                var i = 1u;
                while (theNames.Contains(theString)) {
                    theString += string.Format("{0}", ++i);
                }
                theNames.Add(theString);
                theTitles.Add(theString);
            }
            return theTitles;
        }

        /// <summary>
        /// Creates pattern objects with no series yet, titled with the suffix, as in "Phase Quartz
        /// (Refined)". ReplotCalculatedPatternAfterRefinementCycle creates each series when the
        /// pattern is first shown.
        /// </summary>
        private List<CDCrystalPattern> GenerateCrystalPatternsWithTitles(List<string> theTitles,
            string addedString) {
            if (theTitles == null || theTitles.Count < 1) {
                return null;
            }
            var theCrystals = new List<CDCrystalPattern>(theTitles.Count);
            for (var index = 0; index < theTitles.Count; index++) {
                var theTitle = theTitles[index];
                if (addedString != null) {
                    theTitle += addedString;
                }
                var crystalPattern = PatternFactory.NewCrystalPatternWithoutSerie(null, theTitle, false);
                crystalPattern.Title = theTitle;
                theCrystals.Add(crystalPattern);
            }
            return theCrystals;
        }

        /// <summary>
        /// Rebuilds IncludedParameters from the whole tree in FlattenParameterTree order, taking
        /// refinable nodes whose Include is true; a null Include counts as false. HitLimit is reset
        /// on every node each time this runs.
        /// </summary>
        private void SetIncludeParameters() {
            var includedParameters = new List<CDRefinementParameter>();
            foreach (var aParameter in CDRefinementParameter.FlattenParameterTree(Parameters)) {
                aParameter.HitLimit = false;
                if (aParameter.Include.GetValueOrDefault() && aParameter.IsRefinable) {
                    includedParameters.Add(aParameter);
                }
            }
            IncludedParameters = includedParameters;
        }

        /// <summary>
        /// PrettyPath is the chain of names, with spaces removed, joined by dots. "Unit Cell" with
        /// no prefix gives "UnitCell", and its child "a" gives "UnitCell.a". These paths are the
        /// dictionary keys used throughout.
        /// </summary>
        private void GeneratePrettyPathNamesForParameters(List<CDRefinementParameter> parameters, String prefixString) {
            foreach (var aParameter in parameters) {
                var theName = aParameter.Name.Replace(" ", "");
                if (prefixString == null) {
                    aParameter.PrettyPath = theName;
                }
                else {
                    aParameter.PrettyPath = prefixString + "." + theName;
                }
                if (aParameter.Children != null) {
                    GeneratePrettyPathNamesForParameters(aParameter.Children, aParameter.PrettyPath);
                }
            }
        }

        /// <summary>
        /// Top-level nodes get the given parent, null for the full tree; every child below points
        /// to its own parent.
        /// </summary>
        private void SetParent(CDRefinementParameter parent, List<CDRefinementParameter> children) {
            if (children == null || children.Count < 1) {
                return;
            }
            foreach (var aChild in children) {
                aChild.Parent = parent;
                SetParent(aChild, aChild.Children);
            }
        }

        /// <summary>
        /// Gives each linked parameter a back-reference to the parameter whose LinkedObjects list
        /// holds it.
        /// </summary>
        private void SetMasterForLinkedParameters(List<CDRefinementParameter> allParameters) {
            foreach (var aParameter in CDRefinementParameter.FlattenParameterTree(allParameters)) {
                if (aParameter.LinkedObjects != null) {
                    foreach (var aLParameter in aParameter.LinkedObjects) {
                        aLParameter.Master = aParameter;
                    }
                }
            }
        }

        /// <summary>
        /// Types a top-level node from its category Name. Unknown names get None, which is logged
        /// at debug level and makes SetAllParameterTypes skip that subtree.
        /// </summary>
        private CDParameterType ClassifyParameterType(CDRefinementParameter parameter) {
            CDParameterType theParameterType;
            if (parameter.Name.Equals("Scale")) {
                theParameterType = CDParameterType.kParameterTypeScale;
            }
            else if (parameter.Name.Equals(CDRefinementCategoryBackgroundName)) {
                theParameterType = CDParameterType.kParameterTypeBackground;
            }
            else if (parameter.Name.Equals(CDRefinementCategoryInstrumentName)) {
                theParameterType = CDParameterType.kParameterTypeInstrument;
            }
            else if (parameter.Name.Equals(CDRefinementCategoryUnitCellName)) {
                theParameterType = CDParameterType.kParameterTypeUnitCell;
            }
            else if (parameter.Name.Equals(CDRefinementCategoryFractionalCoordinatesName)) {
                theParameterType = CDParameterType.kParameterTypeSiteXYZ;
            }
            else if (parameter.Name.Equals(CDRefinementCategoryDisplacementParametersName)) {
                theParameterType = CDParameterType.kParameterTypeSiteThermalEllipsoid;
            }
            else if (parameter.Name.Equals(CDRefinementCategorySiteOccupanciesName)) {
                theParameterType = CDParameterType.kParameterTypeSiteOccupancy;
            }
            else {
                theParameterType = CDParameterType.kParameterTypeNone;
                var errorString = string.Format("*** Error classifying parameter with path {0} ***", parameter.PrettyPath);
                WindowLog.Instance.Debug(errorString);
            }
            return theParameterType;
        }

        /// <summary>
        /// Only leaves take the type; group nodes such as phase or site groups are left as they
        /// are.
        /// </summary>
        private void RecursivelySetParameters(List<CDRefinementParameter> parameters, CDParameterType theType) {
            if (parameters == null || parameters.Count < 1) {
                return;
            }
            foreach (var aParameter in parameters) {
                if (aParameter.IsLeaf) {
                    aParameter.Type = theType;
                }
                RecursivelySetParameters(aParameter.Children, theType);
            }
        }

        private void SetAllParameterTypes(List<CDRefinementParameter> parameters) {
            foreach (var aParameter in parameters) {
                var theType = ClassifyParameterType(aParameter);
                if (theType != CDParameterType.kParameterTypeNone) {
                    RecursivelySetParameters(aParameter.Children, theType);
                }
            }
        }

        /// <summary>
        /// The weighted sum of squares and χ² come from native code, then goodness of fit and the
        /// residual percentages use the point count and RefinementCycle.nParams. It reads the
        /// managed RefinementCycle, so the residuals are those from its last read.
        /// </summary>
        private void CalculateGOF(out double gof, out double rwp, out double rexp) {
            var weightedSumSquares = RefinementWrapper.calculateWeightedSumSquares(ObservedY.ToArray(),
                Weights.ToArray(), numObservedPoints);
            var chi2 = RefinementWrapper.calculateChi2(RefinementCycle.residuals, Weights.ToArray());
            var aGOF = RefinementWrapper.calculateGoodnessOfFit(chi2, numObservedPoints, RefinementCycle.nParams);
            var aRwp = RefinementWrapper.calculateWeightedProfileResidual(chi2, weightedSumSquares);
            var aRexp = RefinementWrapper.calculateExpectedProfileResidual(numObservedPoints, RefinementCycle.nParams, weightedSumSquares);
            gof = aGOF;
            rwp = aRwp;
            rexp = aRexp;
        }

        private void ClearRefinementFlags() {
            Flags = new CDRefinementFlagsRec();
        }

        /// <summary>
        /// Maps the selected name to a profile type; any name other than the first four gives TOF
        /// Profile 2.
        /// </summary>
        private RefinementProfileType GetRefinementProfileType() {
            RefinementProfileType theProfileType;
            if (SelectedProfile.Equals(CDRefinementCWAsymmetricGaussianProfileName)) {
                theProfileType = RefinementProfileType.kRefinementConstantWavelengthGaussianProfile;
            }
            else if (SelectedProfile.Equals(CDRefinementCWLorentzianProfileName)) {
                theProfileType = RefinementProfileType.kRefinementConstantWavelengthLorentzianProfile;
            }
            else if (SelectedProfile.Equals(CDRefinementCWAsymmetricPseudoVoigtProfileName)) {
                theProfileType = RefinementProfileType.kRefinementConstantWavelengthPseudoVoigtProfile;
            }
            else if (SelectedProfile.Equals(CDRefinementTOFProfile1Name)) {
                theProfileType = RefinementProfileType.kRefinementTimeOfFlightProfile1;
            }
            else {
                theProfileType = RefinementProfileType.kRefinementTimeOfFlightProfile2;
            }
            return theProfileType;
        }

        /// <summary>
        /// Reverse of GetRefinementProfileType. An unknown type is logged and leaves the selection
        /// unchanged.
        /// </summary>
        private void UpdateSelectedProfile(RefinementProfileType theProfileType) {
            switch (theProfileType) {
            case RefinementProfileType.kRefinementConstantWavelengthGaussianProfile:
                SelectedProfile = CDRefinementCWAsymmetricGaussianProfileName;
                break;
            case RefinementProfileType.kRefinementConstantWavelengthLorentzianProfile:
                SelectedProfile = CDRefinementCWLorentzianProfileName;
                break;
            case RefinementProfileType.kRefinementConstantWavelengthPseudoVoigtProfile:
                SelectedProfile = CDRefinementCWAsymmetricPseudoVoigtProfileName;
                break;
            case RefinementProfileType.kRefinementTimeOfFlightProfile1:
                SelectedProfile = CDRefinementTOFProfile1Name;
                break;
            case RefinementProfileType.kRefinementTimeOfFlightProfile2:
                SelectedProfile = CDRefinementTOFProfile2Name;
                break;
            default: {
                var errorString = string.Format("*** Error: unknown profile type {0} ***", theProfileType);
                Logger.Instance.Error(errorString);
                WindowLog.Instance.Error(errorString);
                break;
            }
            }
        }

        /// <summary>
        /// Asks native code whether the profile parameters are valid and reads its error buffer as
        /// ANSI, then decodes those bytes again as UTF-8. It also records the result in the invalid
        /// flag and refreshes the dependent button states, so calling it updates the UI even when
        /// the answer is discarded.
        /// </summary>
        private bool ProfileParametersAreValid(out String errorStr) {
            var anEmptyPtr = IntPtr.Zero;
            errorStr = null;
            var profileParametersAreValid = (RefinementWrapper.ProfileParametersAreValid(ProfilePtr, anEmptyPtr));
            errorStr = Marshal.PtrToStringAnsi(RefinementWrapper.GetErrorBuffer());
            errorStr = System.Text.Encoding.UTF8.GetString(System.Text.Encoding.Default.GetBytes(errorStr));
            Flags.InvalidParametersFlag = !profileParametersAreValid;
            IsParametersListEnabled = Parameters != null && Parameters.Any();

            OnPropertyChanged("IsUndoCycleButtonEnabled");
            OnPropertyChanged("IsRedoCycleButtonEnabled");
            OnPropertyChanged("IsManualRefineButtonEnabled");
            OnPropertyChanged("IsAutoRefineButtonEnabled");
            return profileParametersAreValid;
        }

        /// <summary>
        /// Snapshots the parameters, profile, χ² history and statistics into the timeline; the
        /// correlation pointer is kept only when saveMatrix is true. With no timeline nothing is
        /// saved.
        /// </summary>
        private void SaveCycleWithChi2(ref Stack<double> chi2Stack, double GOF, double Rwp, double Rexp, bool saveMatrix) {
            IntPtr correlationMatrix = saveMatrix ? RefinementCycle.correlation : IntPtr.Zero;
            var newCycle = new CDRefinementSavedCycle(Parameters,
            correlationMatrix, ProfilePtr, chi2Stack, GOF, Rwp, Rexp);
            RefinementTimeline?.SaveCycle(newCycle);
        }

        public uint NumPhasesLoaded {
            get {
                if (Crystals == null) {
                    return 0;
                }
                return (uint)Crystals.Count;
            }
        }

        /// <summary>
        /// More than one loaded crystal makes the tree and its keys per-phase.
        /// </summary>
        public bool IsMultiPhase => NumPhasesLoaded > 1;

        /// <summary>
        /// Reads the managed Profile copy; false until a native profile exists.
        /// </summary>
        public bool IsConstantWavelength {
            get {
                if (ProfilePtr == IntPtr.Zero) {
                    return false;
                }
                var type = Profile.refinementType;
                return type == RefinementType.kRefinementTypeConstantWavelengthXRays ||
                       type == RefinementType.kRefinementTypeConstantWavelengthNeutrons;
            }
        }

        private void UncheckAllParameters() {
            SetControlStateOffForParameters(Parameters);
        }

        private void SetControlStateOnForParameters(List<CDRefinementParameter> theParameters) {
            SetControlState(true, theParameters);
        }

        private void SetControlStateOffForParameters(List<CDRefinementParameter> theParameters) {
            SetControlState(false, theParameters);
        }

        /// <summary>
        /// Writes the same Include value to each given node. The static
        /// DoNotPropagateIncludeChanges is held true for the loop and reset afterwards, so while it
        /// is set it affects every parameter instance.
        /// </summary>
        private void SetControlState(bool? controlState, List<CDRefinementParameter> theParameters) {
            if (theParameters == null || theParameters.Count < 1) {
                return;
            }
            CDRefinementParameter.DoNotPropagateIncludeChanges = true;
            foreach (var aParameter in theParameters) {
                aParameter.Include = controlState;
                aParameter.IncludeChanged();
            }
            CDRefinementParameter.DoNotPropagateIncludeChanges = false;
        }

        internal class ParameterScatterRec {
            public string dictKey;
            public double scatterStrength;
        }

        /// <summary>
        /// Error record passed to alerts: Message is the headline and Info the advice.
        /// </summary>
        public class NSError {
            public string Info { get; set; }
            public string Message { get; set; }
            public RefinementErrorCode ErrorCode { get; set; }
        }

        /// <summary>
        /// Per-crystal rebuild flags gathered by UpdateCrystalsWithParameters; as a class, every
        /// alias shares the same state.
        /// </summary>
        public class CrystalStatusRec {
            public bool requiresGenerateUnitCell { get; set; }
            public bool requiresDiffractForPlot { get; set; }
        }

        /// <summary>
        /// Resolves PrettyPath keys, silently skipping missing ones. The result can be empty, and
        /// is null only when there are no keys or no dictionary.
        /// </summary>
        private List<CDRefinementParameter> ParametersForDictionaryKeys(List<String> theParameterKeys) {
            if (theParameterKeys == null || theParameterKeys.Count < 1) {
                return null;
            }
            if (ParameterDictionary == null) {
                return null;
            }
            var parameters = new List<CDRefinementParameter>(theParameterKeys.Count);
            foreach (var aKey in theParameterKeys) {
                CDRefinementParameter aParameter;
                if (ParameterDictionary.TryGetValue(aKey, out aParameter)) {
                    if (aParameter != null) {
                        parameters.Add(aParameter);
                    }
                }
            }
            return parameters;
        }

        private List<CDRefinementParameter> LeafParametersForDictionaryKeys(List<String> theParameterKeys) {
            var parameters = ParametersForDictionaryKeys(theParameterKeys);
            if (parameters == null || parameters.Count < 1) {
                return null;
            }
            return CDRefinementParameter.FlattenParameterTree(parameters);
        }

        private List<CDRefinementParameter> LeafParametersForDictionaryKey(String theParameterKey) {
            if (theParameterKey == null) {
                return null;
            }
            return LeafParametersForDictionaryKeys(new List<String> { theParameterKey });
        }

        /// <summary>
        /// Collects each distinct non-null parent of the nodes under the "FractionalCoordinates"
        /// key, in first-seen order, across all phases.
        /// </summary>
        private List<CDRefinementParameter> SiteFractionalCoordinatesForAllPhases() {
            if (Crystals == null || Crystals.Count < 1) {
                return null;
            }
            var theParameters = LeafParametersForDictionaryKey("FractionalCoordinates");
            var theSiteParameters = new List<CDRefinementParameter>();
            var theIdentifiers = new HashSet<object>();
            foreach (var aParameter in theParameters) {
                var parent = aParameter.Parent;
                if (parent != null && !theIdentifiers.Contains(parent)) {
                    theIdentifiers.Add(parent);
                    theSiteParameters.Add(parent);
                }
            }
            return theSiteParameters;
        }

        /// <summary>
        /// Snapshot of the current selection filtered to Uiso parameters.
        /// </summary>
        private List<CDRefinementDisplacementParameter> SelectedIsotropicParameters() {
            var theChangingParameters = SelectedParameters.ToList();
            var isotropicParameters = new List<CDRefinementDisplacementParameter>();
            foreach (var aParameter in theChangingParameters) {
                if (aParameter.IsUiso) {
                    isotropicParameters.Add(aParameter as CDRefinementDisplacementParameter);
                }
            }
            return isotropicParameters;
        }

        /// <summary>
        /// True when |num| &lt; 1e-7, so 5e-8 counts as zero.
        /// </summary>
        public static bool isZero(double num) {
            return Math.Abs(num) < TOLERANCE;
        }

        /// <summary>
        /// The native matrix keeps one pointer per row in m. Each row pointer is read and ncols
        /// doubles are copied; the managed rows are allocated here.
        /// </summary>
        private void PointerToMatrix(CMDynamicMatrixRec dynamicMatrix, double[][] matrix) {
            for (var i = (0); i < dynamicMatrix.nrows; i++) {
                matrix[i] = new double[dynamicMatrix.ncols];
                Marshal.Copy(Marshal.ReadIntPtr(dynamicMatrix.m + IntPtr.Size * i),
                matrix[i], 0, dynamicMatrix.ncols);
            }
        }

        /// <summary>
        /// Copies each managed row back to the native row at the same pointer. The managed matrix
        /// must have nrows rows of ncols values each.
        /// </summary>
        private void MatrixToPointer(double[][] matrix, CMDynamicMatrixRec dynamicMatrix) {
            for (var i = (0); i < dynamicMatrix.nrows; i++) {
                Marshal.Copy(matrix[i], 0, Marshal.ReadIntPtr(dynamicMatrix.m + IntPtr.Size * i),
                dynamicMatrix.ncols);
            }
        }

        /// <summary>
        /// Counts are in doubles, not bytes.
        /// </summary>
        private void PointerToArray(IntPtr ptr, double[] array, int size) {
            Marshal.Copy(ptr, array, 0, size);
        }

        private void ArrayToPointer(double[] array, IntPtr ptr, int size) {
            Marshal.Copy(array, 0, ptr, size);
        }

        /// <summary>
        /// Decides whether the equivalence checkbox is offered. Only isotropic Uiso displacement
        /// parameters qualify. An independent one is always offered and a dependent one never is.
        /// Otherwise the parameter must itself be selected, together with at least one other
        /// selected isotropic parameter that has no equivalence constraint yet.
        /// </summary>
        private bool ConstrainSelectedToBeEquivalentOptionIsEnabled() {
            var displacementParameter = ParameterToEdit as CDRefinementDisplacementParameter;
            if (displacementParameter == null) {
                return false;
            }
            if (!(displacementParameter.IsUiso && displacementParameter.IsIsotropic)) {
                return false;
            }
            if (displacementParameter.IsIndependentEquivalenceParameter()) {
                return true;
            }
            if (displacementParameter.IsDependentEquivalenceParameter()) {
                return false;
            }
            var currentParameterIsSelected = false;
            var anotherParameterIsNotEquivalent = false;
            var theSelectedParameters = SelectedIsotropicParameters();
            foreach (var aParameter in theSelectedParameters) {
                if (aParameter == displacementParameter) {
                    currentParameterIsSelected = true;
                }
                else {
                    if (!aParameter.HasEquivalenceConstraint()) {
                        anotherParameterIsNotEquivalent = true;
                    }
                }
            }
            return currentParameterIsSelected && anotherParameterIsNotEquivalent;
        }

        /// <summary>
        /// Records the parameter being edited and sets the two static option flags that the
        /// displacement editor reads.
        /// </summary>
        private void OnEditParameterCommand(Object parameter) {
            ParameterToEdit = parameter as CDRefinementParameter;
            if (ParameterToEdit == null) {
                return;
            }
            VMRefinementDisplacementParameters.CanAdjustIsotropicOption =
            CanAdjustIsotropicOption();
            VMRefinementDisplacementParameters.ConstrainSelectedToBeEquivalentOptionIsEnabled =
            ConstrainSelectedToBeEquivalentOptionIsEnabled();
            Logger.Instance.Info(string.Format("ConstrainSelectedToBeEquivalentOptionIsEnabled: {0}",
            VMRefinementDisplacementParameters.ConstrainSelectedToBeEquivalentOptionIsEnabled));
        }

        /// <summary>
        /// The isotropic switch is locked while the parameter has any equivalence constraint.
        /// </summary>
        private bool CanAdjustIsotropicOption() {
            var displacementParameter = ParameterToEdit as CDRefinementDisplacementParameter;
            if (displacementParameter == null) {
                return false;
            }
            if (displacementParameter.HasEquivalenceConstraint()) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Replaces the managed copy and writes it to native memory so both hold the same values.
        /// </summary>
        private void UpdateRefinementCycle(RefinementMatrices fit) {
            RefinementCycle = fit;
            Marshal.StructureToPtr(RefinementCycle, RefinementCyclePtr, false);
        }
    }
}
