using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using CMGraphView;
using CMGraphView.Model;
using CMWpfUtils;
using DordaLio.Model;

namespace DordaLio.ViewModel
{
    /// <summary>
    /// The plot's settings, the tools to move around it, film mode, and the arrangement of the
    /// inspector groups and of the program's windows.
    /// </summary>
    public partial class VMMainWindow
    {
        /// <summary>Set while ExpandGroups opens every group, so that auto-close leaves them open.</summary>
        private bool expandingGroups;

        #region Plot settings

        /// <summary>Shows the x and y ranges chosen in the plot range dialog; the plot specs follow the x range.</summary>
        private void OnPlotRangeCommand()
        {
            var range = new VMPlotRange(GraphModel.XAxisFormat, GraphModel.YAxisFormat);
            if (NavigationService.ShowMenuWindow(range) == true)
            {
                GraphModel.InitBatchUpdate();
                range.Apply(GraphModel.XAxisFormat, GraphModel.YAxisFormat);
                GraphModel.EndBatchUpdate(true);
                GraphModel.RequestSimulationUpdate();
            }
        }

        /// <summary>The colour chosen for the grid lines, which are then shown.</summary>
        private void OnGridLinesColorCommand()
        {
            var colour = new VMColor("Grid Lines Colour", GraphModel.GridLinesColor);
            if (NavigationService.ShowMenuWindow(colour) == true)
            {
                GraphModel.GridLinesColor = colour.Color;
                GraphModel.ShowGridLines = true;
            }
        }

        #endregion

        #region Navigation

        /// <summary>The tool the mouse works with on the graph; no tool is the arrow.</summary>
        private void OnScreenToolCommand(CDScreenTool? tool)
        {
            GraphModel.ScreenTool = tool ?? CDScreenTool.kScreenToolArrow;
        }

        /// <summary>The pattern that a serie draws, among the patterns and the mixtures' children.</summary>
        private CDPattern PatternOf(CMISerie serie)
        {
            return AllPatterns.FirstOrDefault(p => p.InternalSerie == serie);
        }

        /// <summary>
        /// The reflexion nearest x (on the graph, with the serie's offset) within tolerance, of the
        /// crystal pattern that the serie draws or of the crystals of its mixture, with its pattern.
        /// </summary>
        private (CDCrystalPattern Pattern, CDReflexion Reflexion) ReflexionAt(double x, double tolerance, CMISerie serie)
        {
            var pattern = PatternOf(serie);
            var crystals = pattern is CDMixturePattern mixture ? mixture.Children.OfType<CDCrystalPattern>() : new[] { pattern }.OfType<CDCrystalPattern>();
            return crystals.Select(c => (Pattern: c, Reflexion: c.ReflexionAt(x - serie.XOffset, tolerance)))
                .Where(found => found.Reflexion != null)
                .OrderBy(found => Math.Abs(found.Reflexion.TwoTheta + serie.XOffset - x))
                .FirstOrDefault();
        }

        /// <summary>
        /// The peak under the mouse in a serie, with its tip: a reflexion near x, when the mouse is
        /// not above the top of the profile there.
        /// </summary>
        private CDPeak PeakAt(double x, double y, double tolerance, CMISerie serie)
        {
            var found = ReflexionAt(x, tolerance, serie);
            if (found.Reflexion == null)
            {
                return null;
            }
            CDReflexion r = found.Reflexion;
            double top = (PatternOf(serie).YValueAtX(r.TwoTheta) * serie.RelativeScale * serie.MixtureFraction) + serie.YOffset;
            if (y > top)
            {
                return null;
            }
            string units = PlotSpecs.XUnits;
            var tip = new CDPeakTip
            {
                Header = found.Pattern.Title,
                Subheader = string.Format(CultureInfo.InvariantCulture, "  ({0} {1} {2})", r.H, r.K, r.L),
                TwoTheta = string.Format(CultureInfo.InvariantCulture, "{0:F3} {1}", r.TwoTheta, units),
                DSpacing = string.Format(CultureInfo.InvariantCulture, "{0:F4} Å", r.DSpacing),
                Intensity = string.Format(CultureInfo.InvariantCulture, "{0:F1} %", r.RelativeIntensity),
                Multiplicity = r.Multiplicity.ToString(CultureInfo.InvariantCulture),
                FWHM = string.Format(CultureInfo.InvariantCulture, "{0:F3} {1}", r.HalfWidth, units),
                Color = serie.Color
            };
            return new CDPeak { X = r.TwoTheta + serie.XOffset, Y = top, TipContent = tip };
        }

        /// <summary>A click on a peak with its tip selects its pattern and its reflexion.</summary>
        private void ClickPeakAt(double x, CMISerie serie)
        {
            var found = ReflexionAt(x, 1e-9, serie);
            if (found.Reflexion != null)
            {
                NewSelectedPatterns(new[] { found.Pattern }, true);
                SelectedReflexion = found.Reflexion;
            }
        }

        private void Stack()
        {
            GraphModel.Stack();
        }

        /// <summary>The selected patterns (all, when none is selected) back on the baseline, and y fitted to them.</summary>
        private void Collapse()
        {
            GraphModel.InitBatchUpdate();
            foreach (CDPattern p in (SelectionPatterns.Any() ? SelectionPatterns : Patterns).Where(p => p.InternalSerie != null))
            {
                p.InternalSerie.YOffset = 0;
            }
            GraphModel.AutoScaleY();
            GraphModel.EndBatchUpdate(true);
        }

        /// <summary>Film mode on or off; on, the film group of the inspector opens.</summary>
        private void FilmMode()
        {
            GraphModel.FilmMode = !GraphModel.FilmMode;
            if (GraphModel.FilmMode)
            {
                CDWindowState.Film.IsExpanded = true;
            }
        }

        #endregion

        #region Panels and windows

        private void ExpandGroups(bool expand)
        {
            expandingGroups = true;
            foreach (VMCrystalDiffractInspector panel in CDWindowState.InspectorPanels.Where(p => p.Visible))
            {
                panel.IsExpanded = expand;
            }
            expandingGroups = false;
        }

        /// <summary>With auto-close, a group that opens closes the others (not while a document restores the groups open in it).</summary>
        private void InspectorPanel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (AutoCloseDisclosureGroups && !expandingGroups && !RestoringState && e.PropertyName == nameof(VMCrystalDiffractInspector.IsExpanded) && ((VMCrystalDiffractInspector)sender).IsExpanded)
            {
                foreach (VMCrystalDiffractInspector other in CDWindowState.InspectorPanels.Where(p => p != sender))
                {
                    other.IsExpanded = false;
                }
            }
        }

        /// <summary>The program's windows shown and not minimised, the main window first.</summary>
        private static List<Window> ArrangedWindows()
        {
            return Application.Current.Windows.OfType<Window>().Where(w => w.IsVisible && w.WindowState != System.Windows.WindowState.Minimized)
                .OrderBy(w => w == Application.Current.MainWindow ? 0 : 1).ToList();
        }

        /// <summary>The working area of the main window's screen, in device-independent units.</summary>
        private static Rect WorkingArea()
        {
            var main = Application.Current.MainWindow;
            var size = WindowsUtil.GetMaximumResolutionIndependentSize(main);
            return new Rect(WindowsUtil.WindowPosResolutionIndependent(size, main), size);
        }

        private static void Place(Window window, Rect frame)
        {
            window.WindowState = System.Windows.WindowState.Normal;
            window.Left = frame.Left;
            window.Top = frame.Top;
            window.Width = frame.Width;
            window.Height = frame.Height;
        }

        /// <summary>The windows side by side in a grid that fills the screen.</summary>
        private void OnTileCommand()
        {
            var windows = ArrangedWindows();
            if (windows.Count == 0)
            {
                return;
            }
            Rect area = WorkingArea();
            int columns = (int)Math.Ceiling(Math.Sqrt(windows.Count)), rows = (int)Math.Ceiling(windows.Count / (double)columns);
            double width = area.Width / columns, height = area.Height / rows;
            for (int i = 0; i < windows.Count; i++)
            {
                Place(windows[i], new Rect(area.Left + (i % columns * width), area.Top + (i / columns * height), width, height));
            }
        }

        /// <summary>
        /// The windows one over the other, each a title bar lower and to the right of the one
        /// before and in front of it.
        /// </summary>
        private void OnStackCommand()
        {
            var windows = ArrangedWindows();
            Rect area = WorkingArea();
            double step = SystemParameters.CaptionHeight + SystemParameters.ResizeFrameHorizontalBorderHeight;
            double width = area.Width * 2 / 3, height = area.Height * 2 / 3;
            for (int i = 0; i < windows.Count; i++)
            {
                double offset = i * step % Math.Max(step, area.Height - height);
                Place(windows[i], new Rect(area.Left + offset, area.Top + offset, width, height));
                windows[i].Activate();
            }
        }

        #endregion
    }
}
