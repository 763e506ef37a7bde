using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using DordaLio.Model;

namespace DordaLio.ViewModel
{
    /// <summary>
    /// The simulation settings, the editing of the selected crystal, the reflexion list and the
    /// scattering-factors window.
    /// </summary>
    public partial class VMMainWindow
    {
        /// <summary>
        /// Gets the crystal of the selected crystal pattern as the inspector's crystal panels edit
        /// it; null when the selection starts with another kind of pattern.
        /// </summary>
        public VMCrystal SelectedCrystal { get; private set; }

        /// <summary>Follows the selection.</summary>
        private void UpdateSelectedCrystal()
        {
            SelectedCrystal = SelectedPattern is CDCrystalPattern crystal ? new VMCrystal(crystal, PlotSpecs, PreserveUnitCellSymmetry) : null;
        }

        /// <summary>A site of the selected crystal taken out or put back: its pattern is calculated again.</summary>
        private void OnSiteInclusion(VMSite site)
        {
            if (SelectedCrystal?.Sites.Contains(site) == true)
            {
                SelectedCrystal.Recalculate();
            }
        }

        /// <summary>Cell edits keep the crystal system's metric from now on; switching it on gives the cell that metric.</summary>
        private void OnPreserveUnitCellSymmetryChanged()
        {
            if (SelectedCrystal != null)
            {
                SelectedCrystal.PreserveSymmetry = PreserveUnitCellSymmetry;
                if (PreserveUnitCellSymmetry)
                {
                    SelectedCrystal.ApplyCellSymmetry();
                }
            }
        }

        /// <summary>The wavelengths stand in the inspector's Instrument panel, which this shows open.</summary>
        private void OnWavelengthCommand()
        {
            ShowInspectorPanel(CDWindowState.Instrument);
        }

        /// <summary>The smallest d-spacing and the most reflexions stand in the Instrument panel too.</summary>
        private void OnReflexionsLimitCommand()
        {
            ShowInspectorPanel(CDWindowState.Instrument);
        }

        /// <summary>
        /// Asks for the instrumental peak width in the units of the simulation type; the plot
        /// specs take it, within the dialog's range, and the patterns are calculated again.
        /// </summary>
        private void OnInstrumentalBroadeningCommand()
        {
            CDPlotSpecs ps = PlotSpecs;
            switch (ps.SimulationType)
            {
                case SimulationType.EDX:
                    AskInstrumentalBroadening("keV", 2, 0.001, ps.PeakWidthEDX, w => ps.PeakWidthEDX = w);
                    break;
                case SimulationType.TEM:
                    AskInstrumentalBroadening("Å⁻¹", 0.1, 0.0001, ps.PeakWidthTEM, w => ps.PeakWidthTEM = w);
                    break;
                case SimulationType.TOF:
                    AskInstrumentalBroadening("Δt/t", 0.01, 0.00001, ps.ResolutionTOF, w => ps.ResolutionTOF = w);
                    break;
                default:
                    AskInstrumentalBroadening("°2θ", 5, 0.001, ps.PeakWidthTTH, w => ps.PeakWidthTTH = w);
                    break;
            }
        }

        private void AskInstrumentalBroadening(string units, double max, double min, double width, Action<double> set)
        {
            var vm = new VMInstrumentalBroadening(units, max, min) { PeakWidth = width };
            if (NavigationService.ShowMenuWindow(vm) == true)
            {
                set(Math.Min(max, Math.Max(min, vm.PeakWidth)));
            }
        }

        /// <summary>Shows the scattering-factors window, the one already open if there is one.</summary>
        private void OnFactorsCommand()
        {
            Window window = Application.Current.Windows.OfType<AtomicScatteringFactorsWindow>().FirstOrDefault() ?? new AtomicScatteringFactorsWindow { Owner = Application.Current.MainWindow };
            window.Show();
            window.Activate();
        }

        /// <summary>A reflexion chosen in the list becomes the selected one, and the cursor marks it on the plot.</summary>
        private void OnSelectReflexion(object parameter)
        {
            if (parameter is CDReflexion reflexion)
            {
                SelectedReflexion = reflexion;
                GraphModel.ShowCursor = true;
                GraphModel.CursorPosition = reflexion.TwoTheta;
                GraphModel.CursorAxisValue = reflexion.DSpacing;
            }
        }

        /// <summary>
        /// The selected crystal's reflexion nearest to a position (the parameter, or the cursor's
        /// without one) becomes the selected one, in the reflexion list shown.
        /// </summary>
        private void OnSelectPeakCommand(object parameter)
        {
            double x = parameter == null ? GraphModel.CursorPosition : Convert.ToDouble(parameter, CultureInfo.InvariantCulture);
            CDReflexion nearest = (SelectedCrystal?.Reflexions ?? new List<CDReflexion>()).OrderBy(r => Math.Abs(r.TwoTheta - x)).FirstOrDefault();
            if (nearest != null)
            {
                ShowReflexionsList = true;
                SelectedReflexion = nearest;
            }
        }
    }
}
