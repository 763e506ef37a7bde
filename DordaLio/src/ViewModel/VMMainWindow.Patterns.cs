using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Media;
using AutoMapper;
using CMGraphView.Model;
using CymeTec;
using DordaLio.Model;

namespace DordaLio.ViewModel
{
    /// <summary>
    /// The commands of the pattern list (delete, show and hide, sort, select, duplicate, drawing
    /// order, mixtures, edit, notes, parameters and the hkl search) and those of a pattern's look
    /// that need more than a property of its serie set (colour, peak options, X scale, auto Y
    /// scale).
    /// </summary>
    public partial class VMMainWindow
    {
        private const string NewMixtureTitle = "Mixture";

        #region The list

        /// <summary>Deletes the selected patterns and their series; a mixture's children go with it.</summary>
        private void OnDeletePatternCommand()
        {
            foreach (CDPattern pattern in SelectedPatterns.ToList())
            {
                RemovePattern(pattern);
            }
            Saved = false;
            NewSelectedPatterns(new CDPattern[0], true);
        }

        private void OnShowCommand()
        {
            ShowSelectedPatterns(true);
        }

        private void OnHideCommand()
        {
            ShowSelectedPatterns(false);
        }

        private void ShowSelectedPatterns(bool visible)
        {
            foreach (CDPattern pattern in SelectedPatterns.Where(p => p.InternalSerie != null))
            {
                pattern.InternalSerie.Visible = visible;
            }
            Saved = false;
            RaiseCommandsCanExecuteChanged();
        }

        private void OnSortByTitleCommand()
        {
            CDPatternOrder.SortByTitle(Patterns);
        }

        private void OnSortByVisibilityCommand()
        {
            CDPatternOrder.SortByVisibility(Patterns);
        }

        /// <summary>By the hue of the pattern's colour, then its brightness.</summary>
        private void OnSortByColourCommand()
        {
            CDPatternOrder.Sort(Patterns, p =>
            {
                Color c = p.InternalSerie?.Color ?? Colors.Black;
                System.Drawing.Color colour = System.Drawing.Color.FromArgb(c.R, c.G, c.B);
                return (colour.GetHue(), colour.GetBrightness());
            });
        }

        private void OnSortByKindCommand()
        {
            CDPatternOrder.SortByKind(Patterns);
        }

        private void OnSelectVisibleCommand()
        {
            NewSelectedPatterns(Patterns.Where(p => p.InternalSerie?.Visible == true), true);
        }

        private void OnSelectHiddenCommand()
        {
            NewSelectedPatterns(Patterns.Where(p => p.InternalSerie?.Visible == false), true);
        }

        private void OnBringForwardCommand()
        {
            CDPatternOrder.BringForward(Patterns, SelectedPatterns);
        }

        private void OnBringToFrontCommand()
        {
            CDPatternOrder.BringToFront(Patterns, SelectedPatterns);
        }

        private void OnSendBackwardCommand()
        {
            CDPatternOrder.SendBackward(Patterns, SelectedPatterns);
        }

        private void OnSendToBackCommand()
        {
            CDPatternOrder.SendToBack(Patterns, SelectedPatterns);
        }

        /// <summary>
        /// The hkl search: three whole numbers ("1 1 1", "2,0,0", or "220" with one digit each)
        /// select that reflexion of the selected crystal pattern, and the search is kept in the
        /// history.
        /// </summary>
        private void OnSearchChanged()
        {
            string text = Search ?? string.Empty;
            var numbers = Regex.Matches(text, text.Any(c => char.IsWhiteSpace(c) || c == ',' || c == ';') ? @"-?\d+" : @"-?\d").Cast<Match>().Select(m => int.Parse(m.Value)).ToList();
            CDReflexion found = numbers.Count != 3 ? null : (SelectedPattern as CDCrystalPattern)?.Crystal?.Reflexions?
                .FirstOrDefault(r => r.H == numbers[0] && r.K == numbers[1] && r.L == numbers[2]);
            if (found == null)
            {
                return;
            }
            SelectedReflexion = found;
            if (History != null && !History.Contains(text))
            {
                History.Insert(0, text);
            }
        }

        #endregion

        #region Duplicates and mixtures

        /// <summary>Duplicates each shown selected pattern beside it, a mixture with copies of its children, and selects the copies.</summary>
        private void OnDuplicateCommand()
        {
            var copies = new List<CDPattern>();
            foreach (CDPattern pattern in SelectedPatterns.Where(p => p.InternalSerie?.Visible == true).ToList())
            {
                CDPattern copy = ClonePattern(pattern, true);
                if (pattern is CDMixturePattern mixture && copy is CDMixturePattern mixtureCopy)
                {
                    // Unlocked while the children join, so that each keeps its fraction.
                    bool locked = mixtureCopy.MixtureManager.LockOccupancyTotal;
                    mixtureCopy.MixtureManager.LockOccupancyTotal = false;
                    foreach (CDPattern child in mixture.Children)
                    {
                        mixtureCopy.Children.Add(ClonePattern(child, false));
                    }
                    mixtureCopy.MixtureManager.LockOccupancyTotal = locked;
                }
                copies.Add(copy);
            }
            Saved = false;
            NewSelectedPatterns(copies, true);
        }

        /// <summary>
        /// A copy of the pattern with its own serie, which App's maps style as the original's;
        /// the points, the peak positions and the background nodes are copied here, so that the
        /// copy is independent of the original. A crystal pattern's copy has a copy of the
        /// crystal; a mixture's copy has no children yet. With insert, the copy follows the
        /// original in its list.
        /// </summary>
        private CDPattern ClonePattern(CDPattern pattern, bool insert)
        {
            var copy = (CDPattern)pattern.Clone();
            CMISerie serie = pattern.InternalSerie;
            string title = pattern.Title;
            if (copy is CDCrystalPattern crystalCopy)
            {
                PatternFactory.CreateSerieForCrystalPattern(crystalCopy, title, serie?.Visible ?? true);
            }
            else if (copy is CDObservedPattern)
            {
                copy.InternalSerie = GraphModel.AddObservedSerie(title, null);
            }
            else
            {
                copy.InternalSerie = GraphModel.AddMixtureSerie(title, null);
            }
            if (serie != null)
            {
                Mapper.Map(serie, copy.InternalSerie);
            }
            if (serie is CMIObservedSerie observed && copy.InternalSerie is CMIObservedSerie observedCopy)
            {
                Mapper.Map(observed, observedCopy);
                observedCopy.DataPoints = observed.DataPoints?.Select(p => new DataPoint(p.X, p.Y)).ToList();
                observedCopy.PeakPositions = observed.PeakPositions?.Select(p => new CDPeakPosition { X = p.X, Y = p.Y, DSpacing = p.DSpacing, RelativeIntensity = p.RelativeIntensity, Include = p.Include }).ToList();
                GraphModel.AddBackgroundNodes(observedCopy, observed.BackgroundNodes?.Select(n => CopyNode(n, 1)).ToList());
            }
            if (insert)
            {
                if (pattern.Parent != null)
                {
                    pattern.Parent.Children.Insert(pattern.Parent.Children.IndexOf(pattern) + 1, copy);
                }
                else
                {
                    InsertPattern(copy, Patterns.IndexOf(pattern) + 1);
                }
            }
            return copy;
        }

        /// <summary>A copy of a background node with its x values multiplied by xFactor.</summary>
        private static CMBackgroundNode CopyNode(CMBackgroundNode node, double xFactor)
        {
            Func<CMBackgroundNodePoint, CMBackgroundNodePoint> copy = p => p?.DataPoint == null ? null : new CMBackgroundNodePoint { DataPoint = new DataPoint(p.DataPoint.X * xFactor, p.DataPoint.Y) };
            return new CMBackgroundNode { Anchor = copy(node.Anchor), LeftHandle = copy(node.LeftHandle), RightHandle = copy(node.RightHandle) };
        }

        /// <summary>An empty mixture at the end of the list, onto which patterns can be dropped.</summary>
        private void OnNewMixture()
        {
            CDMixturePattern mixture = PatternFactory.NewMixturePattern(new List<DataPoint>(), NewMixtureTitle);
            InsertPattern(mixture, Patterns.Count);
            NewSelectedPatterns(new[] { mixture }, true);
        }

        /// <summary>A mixture of the selected patterns, in their order, where the first of them stood; each takes an equal share.</summary>
        private void OnNewMixtureWithSelection()
        {
            List<CDPattern> parts = Patterns.Where(SelectedPatterns.Contains).ToList();
            CDMixturePattern mixture = PatternFactory.NewMixturePattern(new List<DataPoint>(), NewMixtureTitle);
            InsertPattern(mixture, Patterns.IndexOf(parts[0]));
            foreach (CDPattern part in parts)
            {
                Patterns.Remove(part);
                mixture.Children.Add(part);
            }
            mixture.IsExpanded = true;
            NewSelectedPatterns(new[] { mixture }, true);
        }

        #endregion

        #region Edit, notes and parameters

        private void OnEditPatternCommand()
        {
            if (SelectedPattern is CDObservedPattern)
            {
                OnEditObservedPatternCommand(SelectedPattern);
            }
            else
            {
                OnEditCrystalPatternCommand(SelectedPattern);
            }
        }

        /// <summary>Selects the crystal pattern given (or the selected one) and opens the inspector on its unit cell.</summary>
        private void OnEditCrystalPatternCommand(object parameter)
        {
            EditPattern(parameter as CDCrystalPattern ?? SelectedPattern as CDCrystalPattern, CDWindowState.UnitCell);
        }

        /// <summary>Selects the observed pattern given (or the selected one) and opens the inspector on its background.</summary>
        private void OnEditObservedPatternCommand(object parameter)
        {
            EditPattern(parameter as CDObservedPattern ?? SelectedObservedPattern, CDWindowState.Background);
        }

        private void EditPattern(CDPattern pattern, VMCrystalDiffractInspector panel)
        {
            if (pattern != null)
            {
                NewSelectedPatterns(new[] { pattern }, true);
                ShowInspectorPanel(panel);
            }
        }

        /// <summary>
        /// Shows the inspector on the tab that holds the panel (0 the display panels, 1 the
        /// simulation ones) and expands the panel; with auto-close, InspectorPanel_PropertyChanged
        /// closes the others.
        /// </summary>
        private void ShowInspectorPanel(VMCrystalDiffractInspector panel)
        {
            IsInspectorVisible = true;
            CDWindowState.InspectorTabChoice = CDWindowState.SimulateInspectorPanels.Contains(panel) ? 1 : 0;
            panel.Visible = true;
            panel.IsExpanded = true;
        }

        /// <summary>Shows or hides the notes of the selected pattern.</summary>
        private void OnNotesCommand()
        {
            CDWindowState.ShowNotes = !CDWindowState.ShowNotes;
        }

        /// <summary>Shows the inspector on the simulation parameters, or hides it when it shows them.</summary>
        private void OnParametersCommand()
        {
            bool shown = IsInspectorVisible && CDWindowState.InspectorTabChoice == 1;
            IsInspectorVisible = !shown;
            CDWindowState.InspectorTabChoice = 1;
        }

        #endregion

        #region Look

        /// <summary>The colour dialog; the colour chosen is given to the lines and labels of the selected patterns.</summary>
        private void OnPatternColorCommand()
        {
            var color = new VMColor("Pattern Colour", SelectedPattern.InternalSerie.Color);
            if (NavigationService.ShowMenuWindow(color) == true)
            {
                foreach (CDPattern pattern in SelectedPatterns.Where(p => p.InternalSerie != null))
                {
                    pattern.InternalSerie.Color = pattern.InternalSerie.LabelColor = color.Color;
                }
                Saved = false;
            }
        }

        /// <summary>The peak options: the inspector's peak overlay panel.</summary>
        private void OnPeakCommand()
        {
            ShowInspectorPanel(CDWindowState.PeakOverlay);
        }

        /// <summary>Multiplies the x values of the selected observed patterns, and of their backgrounds, by the factor asked for.</summary>
        private void OnXScaleCommand()
        {
            var scale = new VMXScale { Factor = 1 };
            if (NavigationService.ShowMenuWindow(scale) != true || scale.Factor <= 0)
            {
                return;
            }
            foreach (CDObservedPattern pattern in SelectedPatterns.OfType<CDObservedPattern>())
            {
                CMIObservedSerie serie = pattern.InternalObservedSerie;
                List<CMBackgroundNode> nodes = serie.BackgroundNodes?.Select(n => CopyNode(n, scale.Factor)).ToList();
                serie.DataPoints = serie.DataPoints?.Select(p => new DataPoint(p.X * scale.Factor, p.Y)).ToList();
                CDObservedPattern.ScalePeakPositions(serie.PeakPositions, scale.Factor, PlotSpecs);
                GraphModel.AddBackgroundNodes(serie, nodes);
                pattern.Parent?.Replot(PlotSpecs);
            }
            Saved = false;
        }

        /// <summary>Turns the automatic y scale of the selected patterns on or off, as the first of them is not.</summary>
        private void OnAutoSetYScaleCommand()
        {
            bool autoSet = !SelectedPattern.InternalSerie.AutoSetYScale;
            foreach (CDPattern pattern in SelectedPatterns.Where(p => p.InternalSerie != null))
            {
                pattern.InternalSerie.AutoSetYScale = autoSet;
            }
            Saved = false;
        }

        #endregion
    }
}
