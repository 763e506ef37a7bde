using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows.Input;
using CMGraphView.Model;
using DordaLio.Model;
using Prism.Commands;

namespace DordaLio.ViewModel
{
    /// <summary>
    /// The table of atomic scattering factors that the program uses, shown and edited in the
    /// scattering-factors window. The defaults come from the embedded resource
    /// src/Resources/ScatteringFactors.txt. Fody raises PropertyChanged from the setters.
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
            ResetFactory();
        }

        /// <summary>Gets the one table of the program, filled with the defaults on first use.</summary>
        public static VMScatteringFactors Instance { get; } = new VMScatteringFactors();

        /// <summary>Raised when a property changes; ScatteringFactors changes when the defaults are reloaded.</summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Gets the scattering factors, one per element or ion symbol.</summary>
        public ObservableCollection<CDAtomicScatteringFactor> ScatteringFactors { get; private set; }

        /// <summary>Gets the command that replaces the table with the defaults.</summary>
        public ICommand ResetFactoryCommand { get; }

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
        /// Replaces the table with the defaults read from the embedded resource.
        /// </summary>
        private void ResetFactory()
        {
            using (Stream stream = typeof(VMScatteringFactors).Assembly.GetManifestResourceStream(DefaultTableResource))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("The resource " + DefaultTableResource + " is missing.");
                }
                using (StreamReader reader = new StreamReader(stream))
                {
                    ScatteringFactors = new ObservableCollection<CDAtomicScatteringFactor>(Read(reader));
                }
            }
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
