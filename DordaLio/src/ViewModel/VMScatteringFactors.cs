using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Input;
using CMGraphView.Model;
using DordaLio.Model;
using Prism.Commands;

namespace DordaLio.ViewModel
{
    /// <summary>
    /// The table of atomic scattering factors that the program uses, shown and edited in the
    /// scattering-factors window. The defaults come from the embedded resource
    /// src/Resources/ScatteringFactors.txt; the factors that the user edits or adds are saved, in
    /// the same form, to CustomFactorsPath and take the place of the defaults. Fody raises
    /// PropertyChanged from the setters; the main window calculates the patterns again on it.
    /// </summary>
    public class VMScatteringFactors : INotifyPropertyChanged
    {
        /// <summary>
        /// Manifest name of the default table (the project's root namespace and the file's path).
        /// </summary>
        private const string DefaultTableResource = "DordaLio.src.Resources.ScatteringFactors.txt";

        private CMIGraphModel graphModel;

        /// <summary>
        /// Fills the table with the defaults.
        /// </summary>
        private VMScatteringFactors()
        {
            ResetFactoryCommand = new DelegateCommand(ResetFactory);
            EditFactorsCommand = new DelegateCommand(() => IsEditing = !IsEditing);
            SaveFactorsCommand = new DelegateCommand(SaveFactors);
            UndoFactorCommand = new DelegateCommand(ResetFactory);
            RevertFactorCommand = new DelegateCommand(RevertFactor);
            DeleteCustomAtomCommand = new DelegateCommand(DeleteCustomAtom);
            RevertAllFactorsCommand = new DelegateCommand(RevertAllFactors);
            ResetFactory();
        }

        /// <summary>
        /// Gets or sets the file of the saved factors, in the folder of the application's data
        /// under the company and product names of the program.
        /// </summary>
        public static string CustomFactorsPath { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            FileVersionInfo.GetVersionInfo(typeof(VMScatteringFactors).Assembly.Location).CompanyName ?? string.Empty,
            FileVersionInfo.GetVersionInfo(typeof(VMScatteringFactors).Assembly.Location).ProductName ?? string.Empty,
            "ScatteringFactors.txt");

        /// <summary>Gets the one table of the program, filled with the defaults on first use.</summary>
        public static VMScatteringFactors Instance { get; } = new VMScatteringFactors();

        /// <summary>Raised when a property changes; ScatteringFactors changes when the defaults are reloaded.</summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Gets the scattering factors, one per element or ion symbol.</summary>
        public ObservableCollection<CDAtomicScatteringFactor> ScatteringFactors { get; private set; }

        /// <summary>Gets or sets the factor selected in the window.</summary>
        public CDAtomicScatteringFactor SelectedFactor { get; set; }

        /// <summary>Gets or sets whether the window's table can be edited and rows added to it.</summary>
        public bool IsEditing { get; set; }

        /// <summary>Gets the command that fills the table with the defaults and the saved factors.</summary>
        public ICommand ResetFactoryCommand { get; }

        /// <summary>Gets the command that starts or ends the editing.</summary>
        public ICommand EditFactorsCommand { get; }

        /// <summary>Gets the command that saves the factors that differ from the defaults, and applies them.</summary>
        public ICommand SaveFactorsCommand { get; }

        /// <summary>Gets the command that drops the edits made since the last save.</summary>
        public ICommand UndoFactorCommand { get; }

        /// <summary>Gets the command that gives the selected factor its default values.</summary>
        public ICommand RevertFactorCommand { get; }

        /// <summary>Gets the command that removes the selected factor when it is not one of the defaults.</summary>
        public ICommand DeleteCustomAtomCommand { get; }

        /// <summary>Gets the command that forgets every saved factor: the table holds the defaults again.</summary>
        public ICommand RevertAllFactorsCommand { get; }

        /// <summary>
        /// Gets the graph model through which the scattering-factors window plots the curves. It is
        /// made on first access, since WPF objects cannot be made everywhere the table is used.
        /// </summary>
        public CMIGraphModel GraphModel
        {
            get
            {
                if (graphModel == null)
                {
                    graphModel = CMGraphViewModel.GetModel();
                }
                return graphModel;
            }
        }

        /// <summary>
        /// The factor for a symbol: the one with exactly that symbol, else the one named by the
        /// symbol's leading letters (the element of an ion such as "Fe5+", or of a label such as
        /// "O1"); null if there is neither.
        /// </summary>
        /// <param name="symbol">Element or ion symbol.</param>
        public static CDAtomicScatteringFactor FactorForSymbol(string symbol)
        {
            if (string.IsNullOrEmpty(symbol))
            {
                return null;
            }

            CDAtomicScatteringFactor factor = Find(symbol);
            if (factor != null)
            {
                return factor;
            }

            int letters = 0;
            while (letters < symbol.Length && char.IsLetter(symbol[letters]))
            {
                letters++;
            }
            if (letters == 0 || letters == symbol.Length)
            {
                return null;
            }
            return Find(symbol.Substring(0, letters));
        }

        /// <summary>
        /// Raises PropertyChanged; Fody calls it from the setters.
        /// </summary>
        /// <param name="propertyName">Name of the property that changed.</param>
        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The factor whose symbol is exactly the one given, or null.
        /// </summary>
        private static CDAtomicScatteringFactor Find(string symbol)
        {
            foreach (CDAtomicScatteringFactor factor in Instance.ScatteringFactors)
            {
                if (string.Equals(factor.Symbol, symbol, StringComparison.Ordinal))
                {
                    return factor;
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces the table with the defaults read from the embedded resource, each saved factor
        /// in place of the default of its symbol or, when new, after them.
        /// </summary>
        private void ResetFactory()
        {
            List<CDAtomicScatteringFactor> factors = Defaults();
            if (File.Exists(CustomFactorsPath))
            {
                using (StreamReader reader = new StreamReader(CustomFactorsPath))
                {
                    foreach (CDAtomicScatteringFactor saved in Read(reader))
                    {
                        int i = factors.FindIndex(f => f.Symbol == saved.Symbol);
                        if (i >= 0)
                        {
                            factors[i] = saved;
                        }
                        else
                        {
                            factors.Add(saved);
                        }
                    }
                }
            }
            IsEditing = false;
            ScatteringFactors = new ObservableCollection<CDAtomicScatteringFactor>(factors);
        }

        private static List<CDAtomicScatteringFactor> Defaults()
        {
            using (Stream stream = typeof(VMScatteringFactors).Assembly.GetManifestResourceStream(DefaultTableResource))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("The resource " + DefaultTableResource + " is missing.");
                }
                using (StreamReader reader = new StreamReader(stream))
                {
                    return Read(reader);
                }
            }
        }

        /// <summary>Writes the factors that differ from the defaults, or that have none, and applies the table.</summary>
        private void SaveFactors()
        {
            Dictionary<string, string> defaults = Defaults().ToDictionary(f => f.Symbol, Line);
            List<string> custom = ScatteringFactors.Where(f => !string.IsNullOrEmpty(f.Symbol))
                .Select(Line).Where(line => !defaults.ContainsValue(line)).ToList();
            Directory.CreateDirectory(Path.GetDirectoryName(CustomFactorsPath));
            File.WriteAllLines(CustomFactorsPath, custom);
            IsEditing = false;
            OnPropertyChanged(nameof(ScatteringFactors));
        }

        private void RevertFactor()
        {
            CDAtomicScatteringFactor defaultFactor = Defaults().FirstOrDefault(f => f.Symbol == SelectedFactor?.Symbol);
            if (defaultFactor != null)
            {
                ScatteringFactors[ScatteringFactors.IndexOf(SelectedFactor)] = defaultFactor;
                SelectedFactor = defaultFactor;
                OnPropertyChanged(nameof(ScatteringFactors));
            }
        }

        private void DeleteCustomAtom()
        {
            if (SelectedFactor != null && !Defaults().Any(f => f.Symbol == SelectedFactor.Symbol))
            {
                ScatteringFactors.Remove(SelectedFactor);
                SelectedFactor = null;
                OnPropertyChanged(nameof(ScatteringFactors));
            }
        }

        private void RevertAllFactors()
        {
            File.Delete(CustomFactorsPath);
            ResetFactory();
        }

        /// <summary>A factor as a line of the table that Read reads.</summary>
        private static string Line(CDAtomicScatteringFactor f)
        {
            var values = new[] { f.Mass, f.B, f.XLo0, f.XLo1, f.XLo2, f.XLo3, f.XLo4, f.XLo5, f.XLo6, f.XLo7, f.XLo8 }
                .Select(v => v.ToString("R", CultureInfo.InvariantCulture)).ToArray();
            if (!f.HasB)
            {
                values[1] = "-";
            }
            return f.Symbol + " " + string.Join(" ", values);
        }

        /// <summary>
        /// Reads a table: '#' starts a comment line; every other non-blank line is
        /// "Symbol Mass b a1 a2 a3 a4 b1 b2 b3 b4 c" (see CDAtomicScatteringFactor for the X-ray
        /// form), with '-' for an unknown neutron length b. The table has no high-angle forms.
        /// </summary>
        private static List<CDAtomicScatteringFactor> Read(TextReader reader)
        {
            List<CDAtomicScatteringFactor> factors = new List<CDAtomicScatteringFactor>();
            int lineNumber = 0;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                lineNumber++;
                string trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed[0] == '#')
                {
                    continue;
                }

                string[] columns = trimmed.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (columns.Length != 12)
                {
                    throw new FormatException(string.Format(CultureInfo.InvariantCulture,
                        "Scattering factors, line {0}: 12 columns expected, {1} found.", lineNumber, columns.Length));
                }

                double[] values = new double[11];
                for (int i = 0; i < values.Length; i++)
                {
                    if (i == 1 && columns[2] == "-")
                    {
                        continue;
                    }
                    if (!double.TryParse(columns[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                    {
                        throw new FormatException(string.Format(CultureInfo.InvariantCulture,
                            "Scattering factors, line {0}: '{1}' is not a number.", lineNumber, columns[i + 1]));
                    }
                }

                factors.Add(new CDAtomicScatteringFactor
                {
                    Symbol = columns[0],
                    Mass = values[0],
                    HasB = columns[2] != "-",
                    B = values[1],
                    HasXHi = false,
                    HasXLo = true,
                    XLo0 = values[2],
                    XLo1 = values[3],
                    XLo2 = values[4],
                    XLo3 = values[5],
                    XLo4 = values[6],
                    XLo5 = values[7],
                    XLo6 = values[8],
                    XLo7 = values[9],
                    XLo8 = values[10],
                });
            }
            return factors;
        }
    }
}
