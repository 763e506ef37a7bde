/*
 * Holds the fit statistics and the list of refinement parameters shown in the log, with commands
 * to expand or collapse that list and to export it as CSV. Callers push statistics through
 * UpdateValues or ResetRefinementLog and parameters through UpdateRefinedParametersTable.
 * Replacing RefinedParameters re-evaluates both commands, so they are enabled only while the list
 * is non-empty. Export walks the flattened parameter tree, so nested children appear in the file
 * as well as the top-level entries.
 */
using Prism.Commands;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;

using CymeTec;
using Microsoft.Win32;

namespace DordaLio.ViewModel.Refinement
{
	public class VMRefinementResults : INotifyPropertyChanged
    {
		#region Properties

		private double _goodnessOfFit;
		public double GoodnessOfFit {
			get { return _goodnessOfFit; }
			set {
				if(_goodnessOfFit == value) return;

				_goodnessOfFit = value;
				NotifyPropertyChanged();
			}
		}

		private double _weightedProfileResidual;
		public double WeightedProfileResidual {
			get { return _weightedProfileResidual; }
			set {
				if(_weightedProfileResidual == value) return;

				_weightedProfileResidual = value;
				NotifyPropertyChanged();
			}
		}


		private double _expectedProfileResidual;
		public double ExpectedProfileResidual {
			get { return _expectedProfileResidual; }
			set {
				if(_expectedProfileResidual == value) return;

				_expectedProfileResidual = value;
				NotifyPropertyChanged();
			}
		}


		private List<CDRefinementParameter> _refinedParameters;
		public List<CDRefinementParameter> RefinedParameters {
			get { return _refinedParameters; }
			set {
				// Equals compares List references here, so every new list, including one with the
				// same contents, raises PropertyChanged and re-queries the commands.
				if(Equals(RefinedParameters, value)) return;

				_refinedParameters = value;
				NotifyPropertyChanged();
			}
		}

		private ICommand _exportRefineParametersCommand;
		public ICommand ExportRefineParametersCommand {
			get { return _exportRefineParametersCommand; }
			private set {
				if(Equals(_exportRefineParametersCommand, value)) return;

				_exportRefineParametersCommand = value;
				NotifyPropertyChanged();
			}
		}


		private ICommand _expandParametersCommand;
		public ICommand ExpandParametersCommand {
			get { return _expandParametersCommand; }
			private set {
				if(Equals(_expandParametersCommand, value)) return;

				_expandParametersCommand = value;
				NotifyPropertyChanged();
			}
		}

		private string _expandParametersHeader;
		public string ExpandParametersHeader {
			get { return _expandParametersHeader; }
			private set {
				if(string.Equals(_expandParametersHeader, value, System.StringComparison.Ordinal)) return;

				_expandParametersHeader = value;
				NotifyPropertyChanged();
			}
		}

		#endregion
		#region Constructors

		public VMRefinementResults() {
			// ObservesProperty makes Prism re-check the can-execute lambda whenever
			// RefinedParameters raises PropertyChanged; without it the buttons would keep their
			// first state.
			this.ExportRefineParametersCommand = new DelegateCommand(this.OnExportRefineParametersCommand,() => (RefinedParameters != null && RefinedParameters.Any()))
				.ObservesProperty(() => RefinedParameters);
			this.ExpandParametersHeader = "Expand List";
			this.ExpandParametersCommand = new DelegateCommand(this.OnExpandParametersCommand, () => RefinedParameters != null && RefinedParameters.Any()).ObservesProperty(() => RefinedParameters);

		}

		#endregion
		#region Public methods

		public void ResetRefinementLog() {
			this.GoodnessOfFit = 0;
			this.WeightedProfileResidual = 0;
			this.ExpectedProfileResidual = 0;
		}


		public void UpdateValues(double GOF, double Rwp, double Rexp) {
			this.GoodnessOfFit = GOF;
			this.WeightedProfileResidual = Rwp;
			this.ExpectedProfileResidual = Rexp;
		}


		public void UpdateRefinedParametersTable(List<CDRefinementParameter> allParameters) {
			// A null input keeps the previous list, while an empty input replaces it and disables
			// both commands.
			if(allParameters == null) return;

			List<CDRefinementParameter> listParameters = new List<CDRefinementParameter>();
			// Only the top-level entries are filtered here; nested children are reached later
			// through FlattenParameterTree.
			foreach(CDRefinementParameter currParameter in allParameters) {
				if(currParameter.ShowParameterInLog()) {
					listParameters.Add(currParameter);
				}
			}

			RefinedParameters = listParameters;
		}

        #endregion

        #region Private Methods

        private void OnExpandParametersCommand() {
			if(RefinedParameters == null) return;

			// The whole tree is searched, so a single expanded nested child is enough to collapse
			// everything. Expansion happens only when no node at any depth is expanded. The header
			// then names the next action.
			if(CDRefinementParameter.FlattenParameterTree(RefinedParameters).Any(p => p.IsExpanded)) {
				foreach(CDRefinementParameter parameter in RefinedParameters) {
					VMRefinement.ExpandParameter(parameter, false);
				}

				ExpandParametersHeader = "Expand List";
			} else {
				foreach(CDRefinementParameter parameter in RefinedParameters) {
					VMRefinement.ExpandParameter(parameter, true);
				}

				ExpandParametersHeader = "Collapse List";
			}
		}


		private void OnExportRefineParametersCommand() {
			SaveFileDialog dialog = new SaveFileDialog();
			dialog.RestoreDirectory = true;
			dialog.Filter = "Export File (*.csv)|*.csv";
			dialog.FilterIndex = 1;
			dialog.FileName = "Refined Parameters";

			bool? result = dialog.ShowDialog();
			// ShowDialog returns false or null on cancel, and only true writes. FileMode.Create
			// truncates an existing file of that name.
			if(result == true) {
				using(FileStream hFile = new FileStream(dialog.FileName, FileMode.Create)) {
					using(StreamWriter writer = new StreamWriter(hFile)) {
						this.WriteRefinedParametersToCSV(writer);
                    }
                }
            }
		}

		private void WriteRefinedParametersToCSV(StreamWriter writer) {
			// With no parameters, nothing is written, not even the header, so the chosen file is
			// left empty.
			if(RefinedParameters == null || RefinedParameters.Count < 1) return;

			List<CDRefinementParameter> allParameters = CDRefinementParameter.FlattenParameterTree(RefinedParameters);
			if(allParameters == null || allParameters.Count < 1) return;

			writer.WriteLine("Parameter, Value");

			foreach(CDRefinementParameter parameter in allParameters) {
				// Flattening brings in children that were not filtered in
				// UpdateRefinedParametersTable, so the log filter is applied again per row.
				if(parameter.ShowParameterInLog()) {
					// Unexpanded parameters have an empty formatted value
					string valueString = parameter.FormattedValue;
					if(!string.IsNullOrEmpty(valueString)) {
						// Both the path and the value go through ToUTF8 with quoting, so each row
						// is written as two quoted fields.
						string line = StringUtils.ToUTF8(parameter.PrettyPath, addQuotes:true) + "," + StringUtils.ToUTF8(valueString, addQuotes: true);
						writer.WriteLine(line);
					}
                }
            }
        }


		#endregion

		#region PropertyChanged

		[field: NonSerialized]
		public event PropertyChangedEventHandler PropertyChanged;

		protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null) {
			// Copying the handler to a local first means an unsubscribe between the null check and
			// the call cannot leave a null delegate to invoke.
			PropertyChangedEventHandler handler = PropertyChanged;
			if(handler != null) {
				handler(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		#endregion
	}
}
