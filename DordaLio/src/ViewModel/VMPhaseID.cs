/*
 * Identifies crystal phases in the plot's current observed pattern by matching its peak positions
 * against a library of structures held by a CDDatabaseController, then exposes the ranked
 * candidates for selection. Selecting a candidate publishes a spike pattern of that phase's
 * reflexions onto the plot, replacing the one published before. The load command opens the
 * candidate's structure file from a local path or downloads it first. The library is created by
 * whichever command first needs it, and after each library change the cache header and the
 * can-execute state of the append and clear commands are refreshed by hand. Peak finding, plotting
 * and file opening go through event-aggregator events rather than direct calls.
 */
using CMControlLibrary;
using DordaLio.Model;
using DordaLio.Services;
using DordaLio.Utils;
using CymeTec;
using CMWpfUtils;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Input;

namespace DordaLio.ViewModel
{
	public class VMPhaseID : VMCrystalDiffractInspector
	{
		private IDisplayMessage DisplayMessage;
		private IEventAggregator EventAggregator;
		/// <summary>
		/// Published when the current pattern has no peaks; its handlers are expected to fill the
		/// pattern's PeakPositions, which OnPerformPhaseIDCommand checks again after a delay.
		/// </summary>
		private FindPeakPositionsEvent FindPeakPositionsEvent;
		/// <summary>
		/// Carries a file path to open, for both local structure files and downloaded ones.
		/// </summary>
		private LoadPathEvent LoadPathEvent;

		private DordaLio.Model.CDObservedPattern currentObservedPattern;
		/// <summary>
		/// PerformPhaseIDCommand can execute only while this is non-null, and its can-execute is
		/// re-evaluated each time this property changes.
		/// </summary>
		public DordaLio.Model.CDObservedPattern CurrentObservedPattern
		{
			get
			{
				return currentObservedPattern;
			}

			set
			{
				if (Object.Equals(currentObservedPattern, value))
				{
					return;
				}

				currentObservedPattern = value;
				this.OnCurrentObservedPatternChanged();

				this.OnPropertyChanged("CurrentObservedPattern");
			}
		}
		private ICommand performPhaseIDCommand;
		public ICommand PerformPhaseIDCommand
		{
			get
			{
				return performPhaseIDCommand;
			}

			private set
			{
				if (object.Equals(performPhaseIDCommand, value))
				{
					return;
				}

				performPhaseIDCommand = value;
				this.OnPropertyChanged("PerformPhaseIDCommand");
			}
		}


		private double maxDSpacingTolerance;
		/// <summary>
		/// Tolerance passed to IdentifyPhase; each change reruns identification at once through
		/// OnMaxDSpacingToleranceChanged.
		/// </summary>
		public double MaxDSpacingTolerance
		{
			get
			{
				return maxDSpacingTolerance;
			}

			set
			{
				if (maxDSpacingTolerance == value)
				{
					return;
				}

				maxDSpacingTolerance = value;
				this.OnMaxDSpacingToleranceChanged();

				this.OnPropertyChanged("MaxDSpacingTolerance");
			}
		}

		private bool importSourceFilePaths;
		/// <summary>
		/// Passed to folder imports, and overwritten by the user's answer every time an external
		/// library is chosen.
		/// </summary>
		public bool ImportSourceFilePaths
		{
			get
			{
				return importSourceFilePaths;
			}

			set
			{
				if (importSourceFilePaths == value)
				{
					return;
				}

				importSourceFilePaths = value;

				this.OnPropertyChanged("ImportSourceFilePaths");
			}
		}

		private bool generateNeutronData;
		/// <summary>
		/// Passed to folder imports; nothing in this class sets it, so it stays false unless set
		/// from outside.
		/// </summary>
		public bool GenerateNeutronData
		{
			get
			{
				return generateNeutronData;
			}

			set
			{
				if (generateNeutronData == value)
				{
					return;
				}

				generateNeutronData = value;

				this.OnPropertyChanged("GenerateNeutronData");
			}
		}


		/// <summary>
		/// The first count is 0 or 1 because only a single selection exists; e.g. 12 candidates
		/// with one selected gives "1 of 12 phases selected". It has no backing field, so the
		/// setters of SelectedCandidatePhase and CandidatePhases raise it.
		/// </summary>
		public string SelectedStatus
		{
			get
			{
				int selectedCount = this.SelectedCandidatePhase != null ? 1 : 0;
				int totalCount = CandidatePhases != null ? CandidatePhases.Count : 0;

				return String.Format("{0} of {1} phases selected", selectedCount, totalCount);
			}
		}

		private DordaLio.Model.CDDatabaseFitObject selectedCandidatePhase;
		public DordaLio.Model.CDDatabaseFitObject SelectedCandidatePhase
		{
			get
			{
				return selectedCandidatePhase;
			}

			set
			{
				if (Object.Equals(selectedCandidatePhase, value))
				{
					return;
				}

				selectedCandidatePhase = value;
				OnPropertyChanged("SelectedStatus");
				// Updates the plot overlay for the new selection before the property's own
				// notification goes out.
				this.OnSelectedCandidatePhaseChanged();

				this.OnPropertyChanged("SelectedCandidatePhase");
			}
		}

		private List<DordaLio.Model.CDDatabaseFitObject> candidatePhases;
		/// <summary>
		/// Only ever replaced as a whole list in this class, so reference inequality is what raises
		/// the notifications that re-evaluate the load and clear-results commands.
		/// </summary>
		public List<CDDatabaseFitObject> CandidatePhases
		{
			get
			{
				return candidatePhases;
			}

			set
			{
				if (Object.Equals(CandidatePhases, value))
				{
					return;
				}

				candidatePhases = value;
				OnPropertyChanged("SelectedStatus");
				this.OnPropertyChanged("CandidatePhases");
			}
		}

		private ICommand loadPhaseIdCandidateCommand;
		public ICommand LoadPhaseIdCandidateCommand
		{
			get
			{
				return loadPhaseIdCandidateCommand;
			}

			private set
			{
				if (object.Equals(loadPhaseIdCandidateCommand, value))
				{
					return;
				}

				loadPhaseIdCandidateCommand = value;
				this.OnPropertyChanged("LoadPhaseIdCandidateCommand");
			}
		}

		private ICommand clearResultsCommand;
		public ICommand ClearResultsCommand
		{
			get
			{
				return clearResultsCommand;
			}

			private set
			{
				if (object.Equals(clearResultsCommand, value))
				{
					return;
				}

				clearResultsCommand = value;
				this.OnPropertyChanged("ClearResultsCommand");
			}
		}

		private ICommand loadInternalLibraryCommand;
		public ICommand LoadInternalLibraryCommand
		{
			get
			{
				return loadInternalLibraryCommand;
			}

			private set
			{
				if (object.Equals(loadInternalLibraryCommand, value))
				{
					return;
				}

				loadInternalLibraryCommand = value;
				this.OnPropertyChanged("LoadInternalLibraryCommand");
			}
		}

		private ICommand loadExternalLibraryCommand;
		public ICommand LoadExternalLibraryCommand
		{
			get
			{
				return loadExternalLibraryCommand;
			}

			private set
			{
				if (object.Equals(loadExternalLibraryCommand, value))
				{
					return;
				}

				loadExternalLibraryCommand = value;
				this.OnPropertyChanged("LoadExternalLibraryCommand");
			}
		}

		private ICommand appendExternalLibraryCommand;
		public ICommand AppendExternalLibraryCommand
		{
			get
			{
				return appendExternalLibraryCommand;
			}

			private set
			{
				if (object.Equals(appendExternalLibraryCommand, value))
				{
					return;
				}

				appendExternalLibraryCommand = value;
				this.OnPropertyChanged("AppendExternalLibraryCommand");
			}
		}

		private ICommand clearLibraryDiffractionCacheCommand;
		public ICommand ClearLibraryDiffractionCacheCommand
		{
			get
			{
				return clearLibraryDiffractionCacheCommand;
			}

			private set
			{
				if (object.Equals(clearLibraryDiffractionCacheCommand, value))
				{
					return;
				}

				clearLibraryDiffractionCacheCommand = value;
				OnPropertyChanged("ClearLibraryDiffractionCacheCommand");
			}
		}

		/// <summary>
		/// E.g. 250 loaded phases give "Clear Library Cache (250 structures)"; with no controller,
		/// no database or zero phases, the plain text remains. It must be raised by hand after
		/// library changes because it has no setter.
		/// </summary>
		public String ClearLibraryDiffractionCacheCommandHeader
		{
			get
			{
				String s = "Clear Library Cache";
				if(this.DatabaseController != null && this.DatabaseController.HasDatabase())
				{
					uint numPhases = this.DatabaseController.NumDatabasePhases;
					if(numPhases > 0)
					{
						s += String.Format(" ({0} structures)", numPhases);
					}
				}
				return s;
			}


		}
		/// <summary>
		/// Null until a command first needs a library; every user creates it on demand.
		/// </summary>
		private CDDatabaseController DatabaseController;
		/// <summary>
		/// The reflexion pattern last published to the plot, kept so it can be removed when the
		/// selection changes.
		/// </summary>
		private CDObservedPattern DatabasePatternPeakPositions;

		public VMPhaseID() : base("PhaseID")
		{
			// Services come from the Prism container, so the container must be set up before this
			// view model is built.
			this.DisplayMessage = ContainerLocator.Container.Resolve<IDisplayMessage>();
			this.EventAggregator = ContainerLocator.Container.Resolve<IEventAggregator>();
			this.FindPeakPositionsEvent = this.EventAggregator.GetEvent<FindPeakPositionsEvent>();
			this.LoadPathEvent = this.EventAggregator.GetEvent<LoadPathEvent>();

			this.ImagePath = "PlotMagnification";

			// ObservesProperty makes the command query its can-execute delegate again whenever the
			// named property raises PropertyChanged.
			this.PerformPhaseIDCommand = new DelegateCommand(
				this.OnPerformPhaseIDCommand,
				() =>
				{
					return this.CurrentObservedPattern != null;
				}
			).ObservesProperty(() => this.CurrentObservedPattern);

			this.LoadPhaseIdCandidateCommand = new DelegateCommand(
				this.OnLoadPhaseIdCandidateCommand,
				() =>
				{
					return (this.CandidatePhases != null && this.CandidatePhases.Any() && this.SelectedCandidatePhase != null);
				}
			).ObservesProperty(() => this.CandidatePhases)
			.ObservesProperty(() => this.SelectedCandidatePhase);

			this.ClearResultsCommand = new DelegateCommand(
				this.OnClearResultsCommand,
				() =>
				{
					return (this.CandidatePhases != null && this.CandidatePhases.Any());
				}
			).ObservesProperty(() => this.CandidatePhases);

			this.LoadInternalLibraryCommand = new DelegateCommand(
				this.OnLoadInternalLibraryCommand
			);

			this.LoadExternalLibraryCommand = new DelegateCommand(
				this.OnLoadExternalLibraryCommand
			);

			// These two observe no property; their can-execute change is raised by hand after
			// every library load, import or clear.
			this.AppendExternalLibraryCommand = new DelegateCommand(
				this.OnAppendExternalLibraryCommand
				, () =>
				{
					if (this.DatabaseController != null && this.DatabaseController.HasDatabase())
					{
						if (this.DatabaseController.NumDatabasePhases > 0)
						{
							return true;
						}
					}
					return false;
				}
			);

			this.ClearLibraryDiffractionCacheCommand = new DelegateCommand(
				 this.OnClearLibraryDiffractionCacheCommand
				 , () =>
				  {
					  if (this.DatabaseController != null && this.DatabaseController.HasDatabase())
					  {
						  if (this.DatabaseController.NumDatabasePhases > 0)
						  {
							  return true;
						  }
					  }
					  return false;
				  }
			);

			// Assigned through the setter, which runs OnPerformPhaseIDCommand; that returns
			// immediately because CurrentObservedPattern is still null.
			this.MaxDSpacingTolerance = 0.01;
			this.ImportSourceFilePaths = true;
		}

		/// <summary>
		/// Entered again from the peak-wait timer, from the library-load callback and from
		/// tolerance changes, so a single request can take several passes: one to find peaks, one
		/// to load the library, one to match.
		/// </summary>
		public async void OnPerformPhaseIDCommand()
		{
			if (this.CurrentObservedPattern == null)
			{
				return;
			}

			// Cleared first, so a pass that ends waiting for peaks or for the library leaves an
			// empty list showing meanwhile.
			this.CandidatePhases = new List<CDDatabaseFitObject>();

			// if no peaks, find peaks
			if (this.CurrentObservedPattern.InternalObservedSerie.PeakPositions == null || this.CurrentObservedPattern.InternalObservedSerie.PeakPositions.Count < 1)
			{
				// The end of Publish does not prove that peaks were found, hence the single
				// delayed check below.
				await Task.Run(() =>
				{
					this.FindPeakPositionsEvent.Publish();
				});

				// Starts timer to wait until peak positions are found
				System.Timers.Timer aTimer = new System.Timers.Timer(2000);
				// Captured on the calling thread so the elapsed handler, which runs on a pool
				// thread, posts back here before touching the pattern and properties; without a
				// context it falls back to the default one, which posts to the thread pool.
				var uiContext = System.Threading.SynchronizationContext.Current ?? new System.Threading.SynchronizationContext();
				aTimer.Elapsed += (s, e) => uiContext.Post(_ =>
				{
					if (CurrentObservedPattern.InternalObservedSerie.PeakPositions != null && CurrentObservedPattern.InternalObservedSerie.PeakPositions.Count > 0)
					{
						OnPerformPhaseIDCommand();
					}
					else
					{
						Logger.Instance.Debug("no peak positions");
					}
				}, null);
				// Fires once: if there are still no peaks after 2000 ms, only a debug message is
				// logged and the search is not retried.
				aTimer.AutoReset = false;
				aTimer.Start();
			}

			else
			{
				// The d-spacing range currently shown on the plot limits which reflexions are
				// matched.
				CMRange dRange = this.CurrentObservedPattern.DSpacingRangeForPlot(this.PlotSpecs);

				if (this.DatabaseController == null)
				{
					this.DatabaseController = new CDDatabaseController();
				}
				if (!this.DatabaseController.HasDatabase())
				{
					// The callback runs this method again once the library is loaded; returning
					// here leaves the matching to that later pass.
					this.DatabaseController.LoadInternalDatabase(() =>
					{
						this.OnPerformPhaseIDCommand();
					});
					VMUtils.RaiseCanExecuteChanged.Invoke(this.ClearLibraryDiffractionCacheCommand);
					VMUtils.RaiseCanExecuteChanged.Invoke(this.AppendExternalLibraryCommand);
					return;
				}

				OnPropertyChanged("ClearLibraryDiffractionCacheCommandHeader");

				bool useXRays;
				// Whether to match the phases' X-ray reflexions: only TOF and Neutrons simulation
				// types pass false, so they use the neutron reflexions where a phase has them.
				if (this.PlotSpecs.SimulationType == SimulationType.TOF || this.PlotSpecs.SimulationType == SimulationType.Neutrons)
				{
					useXRays = false;
				}
				else
				{
					useXRays = true;
				}
				var candidates = this.DatabaseController.IdentifyPhase(this.CurrentObservedPattern.InternalObservedSerie.PeakPositions, dRange, this.MaxDSpacingTolerance, useXRays);
				
				// A null result keeps the empty list set above; otherwise the best score comes
				// first and is selected, which draws its pattern.
				if (candidates != null)
				{
					this.CandidatePhases = candidates
						.OrderByDescending(p => p.Score)
						.ToList();
					this.SelectedCandidatePhase = this.CandidatePhases.FirstOrDefault();
				}
			}
		}

		public void OnCurrentObservedPatternChanged()
		{
			if (this.CurrentObservedPattern == null)
			{
				return;
			}
		}

		private void OnMaxDSpacingToleranceChanged()
		{
			this.OnPerformPhaseIDCommand();
		}

		/// <summary>
		/// Removes the last published overlay, then builds and publishes one for a non-null
		/// selection; setting the selection to null only removes the old overlay.
		/// </summary>
		private void OnSelectedCandidatePhaseChanged()
		{
			if (this.CurrentObservedPattern == null)
			{
				return;
			}

			// remove previous databse pattern
			if (DatabasePatternPeakPositions != null)
			{
				this.EventAggregator.GetEvent<RemovePatternEvent>().Publish(this.DatabasePatternPeakPositions);
			}

			if(this.SelectedCandidatePhase != null)
			{
				double yMax = this.CurrentObservedPattern.YMaxInRange(0, 0);
				CMRange dRange = this.CurrentObservedPattern.DSpacingRangeForPlot(this.PlotSpecs);

				int maxPeaks = 0;
				// Counts peaks whose Include flag is set, e.g. 8 of 10 peaks included gives 8.
				foreach(var peak in this.CurrentObservedPattern.InternalObservedSerie.PeakPositions)
				{
					if(peak.Include)
					{
						maxPeaks += 1;
					}
				}

				this.DatabasePatternPeakPositions = this.PatternForDatabaseObject(this.SelectedCandidatePhase.DatabaseObject, maxPeaks, dRange, yMax);
				this.EventAggregator.GetEvent<AddPatternEvent>().Publish(this.DatabasePatternPeakPositions);
			}
			
		}

		/// <summary>
		/// Builds an unfilled red spike plot of the phase's reflexions within dRange, choosing
		/// X-ray or neutron reflexions by the same simulation-type rule as the search. Returns null
		/// when no profile can be built from them.
		/// </summary>
		private CDObservedPattern PatternForDatabaseObject(CDDatabaseObject phase, int maxPeaks, CMRange dRange, double yScale)
		{
			bool useXRays;
			if (this.PlotSpecs.SimulationType == SimulationType.TOF || this.PlotSpecs.SimulationType == SimulationType.Neutrons)
			{
				useXRays = false;
			}
			else
			{
				useXRays = true;
			}

			List<CDDatabaseReflexion> dbReflexions = phase.ReflexionsInRange(dRange, useXRays);

			// Uses the same singleton as the PlotSpecs property.
			var profilePoints = CDCrystalPattern.profileForDatabaseReflexions(dbReflexions, Model.CDPlotSpecs.Instance);
			if (profilePoints == null)
			{
				return null;
			}

			var newPattern = ContainerLocator.Container.Resolve<IPatternFactory>().NewObservedPattern(profilePoints
				, $"{phase.Title} (Top {dbReflexions.Count} Peaks)"
				, true);

			newPattern.InternalObservedSerie.Color = new CymeTec.CMColor(1, 0, 0, 1).ToColor();
			newPattern.Selected = false;
			newPattern.InternalObservedSerie.MarkerStyle = CMGraphView.MarkerStyle.None;
			newPattern.InternalObservedSerie.LineStyle = CMGraphView.LineStyle.Spike;
			newPattern.InternalObservedSerie.SolidFill = false;
			newPattern.InternalObservedSerie.LineWidth = 1;

			// The scale makes the tallest spike match the observed maximum; e.g. an observed
			// maximum of 5000 and a profile maximum of 100 give a scale of 50.
			double refY = this.CurrentObservedPattern.YMaxInRange(0, 0);
			double newY = newPattern.YMaxInRange(0, 0);
			newPattern.InternalSerie.RelativeScale = refY / newY;

			return newPattern;
		}
		

		/// <summary>
		/// A stored FilePath takes priority; otherwise the CODCode is appended to the configured
		/// structure database URL with ".cif", e.g. code 1234567 gives the base URL followed by
		/// 1234567.cif, saved in the temp folder as 1234567.cif.
		/// </summary>
		private void OnLoadPhaseIdCandidateCommand()
		{
			var theDatabaseFit = this.SelectedCandidatePhase;
			if (theDatabaseFit == null)
			{
				return;
			}

			if (!String.IsNullOrEmpty(theDatabaseFit.FilePath))
			{
				this.LoadLocalURL(theDatabaseFit.FilePath);
			}
			else
			{
				string codCode = theDatabaseFit.CODCode;
				if (!String.IsNullOrEmpty(codCode))
				{
					string remoteUrl = String.Format("{0}{1}.cif", Preferences<CDPreferences>.Load(false).UserPreferences.StructureDatabaseURL, codCode);
					try
					{
						LoadRemoteURL(remoteUrl, codCode + ".cif");
					}
					catch (Exception)
					{
						// The download error has already been logged.
					}
				}
			}
		}

		/// <summary>
		/// Path.Combine returns an absolute second argument unchanged, so a downloaded temp file
		/// passes through as it is.
		/// </summary>
		private void LoadLocalURL(string fitURL)
		{
			// A path relative to the program's folder, as the internal library stores them, is
			// taken from there. A missing file is ignored without a message.
			fitURL = Path.Combine(VMUtils.GetExecutingPath(), fitURL);
			if (!File.Exists(fitURL))
			{
				return;
			}
			this.LoadPathEvent.Publish(fitURL);
		}

		/// <summary>
		/// Downloads synchronously on the calling thread into the temp folder under the given name,
		/// then opens the file through LoadLocalURL. Any error is logged and rethrown to the
		/// caller.
		/// </summary>
		private void LoadRemoteURL(string remoteURL, string filename)
		{
			string destinationFilePath = Path.Combine(Path.GetTempPath(), filename);
			try
			{
				using (WebClient client = new WebClient())
				{
					client.DownloadFile(remoteURL, destinationFilePath);
				}
				LoadLocalURL(destinationFilePath);
			}
			catch (Exception ex)
			{
				Logger.Instance.ErrorFormat("Error downloading file! {0}", ex.ToString());
				throw;
			}
		}

		private void OnLoadInternalLibraryCommand()
		{
			if(this.DatabaseController == null)
			{
				this.DatabaseController = new CDDatabaseController();
			}

			// With a null callback nothing runs again after loading; the refresh below runs as
			// soon as this call returns.
			this.DatabaseController.LoadInternalDatabase(null);

			OnPropertyChanged("ClearLibraryDiffractionCacheCommandHeader");
			VMUtils.RaiseCanExecuteChanged.Invoke(this.ClearLibraryDiffractionCacheCommand);
			VMUtils.RaiseCanExecuteChanged.Invoke(this.AppendExternalLibraryCommand);
		}

		private void OnLoadExternalLibraryCommand()
		{
			LoadExternalLibraryAndReplaceOriginal(true);
		}
		private void OnAppendExternalLibraryCommand()
		{
			LoadExternalLibraryAndReplaceOriginal(false);
		}

		/// <summary>
		/// A replace value of true creates the library from the folder's files, and false appends
		/// them to the existing one. A cancelled folder dialog stops before the user is asked
		/// anything, and UpdateCommandsAndHeaders is handed to the controller as the completion
		/// callback.
		/// </summary>
		private void LoadExternalLibraryAndReplaceOriginal(bool replace)
		{
			string folderPath = VMUtils.FolderBrowserDialog();
			if(folderPath == null)
			{
				return;
			}

			// The answer replaces the constructor's default of true for this and later imports.
			this.ImportSourceFilePaths = this.DisplayMessage.Ask("Load file paths?", "Load file paths?");

			if(this.DatabaseController == null)
			{
				this.DatabaseController = new CDDatabaseController();
			}

			if (replace)
			{
				this.DatabaseController.CreateDatabaseFromFolder(folderPath, this.ImportSourceFilePaths, this.GenerateNeutronData, this.UpdateCommandsAndHeaders);
			}
			else
			{
				this.DatabaseController.AppendDatabaseFromFolder(folderPath, this.ImportSourceFilePaths, this.GenerateNeutronData, this.UpdateCommandsAndHeaders);
			}
		}

		private void UpdateCommandsAndHeaders()
		{
			OnPropertyChanged("ClearLibraryDiffractionCacheCommandHeader");
			VMUtils.RaiseCanExecuteChanged.Invoke(this.ClearLibraryDiffractionCacheCommand);
			VMUtils.RaiseCanExecuteChanged.Invoke(this.AppendExternalLibraryCommand);
		}

		private void OnClearLibraryDiffractionCacheCommand()
		{
			// This is reached only through the command, whose can-execute requires a controller
			// holding phases.
			this.DatabaseController.ClearDatabase();

			OnPropertyChanged("ClearLibraryDiffractionCacheCommandHeader");
			VMUtils.RaiseCanExecuteChanged.Invoke(this.ClearLibraryDiffractionCacheCommand);
			VMUtils.RaiseCanExecuteChanged.Invoke(this.AppendExternalLibraryCommand);
		}

		private void OnClearResultsCommand()
		{
			// An empty list disables this command and the load command through ObservesProperty,
			// and sets the status total to 0.
			this.CandidatePhases = new List<CDDatabaseFitObject>();
		}

		/// <summary>
		/// Every plot setting read here comes from the shared CDPlotSpecs singleton.
		/// </summary>
		private CDPlotSpecs PlotSpecs { get { return CDPlotSpecs.Instance; } }

	}
}
