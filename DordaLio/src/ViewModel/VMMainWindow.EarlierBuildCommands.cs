/*
 * Creates the main window view model's menu, toolbar and help commands as Prism DelegateCommands,
 * each pairing an action with an optional can-execute predicate. Most predicates read the current
 * selection (SelectedPattern, SelectedPatterns) and its pattern kind, whether observed, crystal or
 * mixture, so a command is enabled only for a fitting selection. Others read GraphModel or
 * WindowState flags. Actions either flip a flag on GraphModel, WindowState or the selected
 * pattern, call a GraphModel operation, or hand off to an On... handler. File, export, print and
 * preferences actions pass through CheckCommand first. BuildCommands assigns every command
 * property it touches and also sets up History and Search, so it has to run before the view binds
 * to them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Xceed.Wpf.Toolkit;
using CMAppHelpers;
using DordaLio.Controller;
using DordaLio.Events;
using DordaLio.Model;
using DordaLio.View;
using CMControlLibrary;
using CMControlLibrary.FontChooser;
using CMControlLibrary.FormField;
using CMDragDrop.Wpf;
using CMStructureModel;
using static CymeTec.PublicConstants;
using CMForm = CMControlLibrary.CMForm;
using CMGraphView;
using CMMessageBox = CMControlLibrary.CMMessageBox;
using CMPenStyleEditor = CMControlLibrary.CMPenStyleEditor;
using CMPeriodicTable = CMControlLibrary.CMPeriodicTable;
using Clipboard = System.Windows.Clipboard;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Path = System.IO.Path;
using FileAttributes = System.IO.FileAttributes;
using Rectangle = System.Windows.Shapes.Rectangle;
using SearchOption = System.IO.SearchOption;
using CymeTec;
using CymeTec.Mixtures;
using Microsoft.Practices.ServiceLocation;
using Prism.Commands;
using static DordaLio.AppValues;
// ReSharper disable CanBeReplacedWithTryCastAndCheckForNull

namespace DordaLio.ViewModel {
    public partial class VMMainWindow : DefaultDropHandler, INotifyPropertyChanged {

        private void BuildCommands() {
            #region Patterns
            AddPatternCommand = new DelegateCommand(OnAddSerieCommand); //Add from File...
            DeletePatternCommand = new DelegateCommand(OnDeletePatternCommand); //Delete
            // Show and Hide are checked independently. A selection with one visible and one hidden
            // pattern enables both, while an empty selection enables neither, because Any on an
            // empty list is false.
            ShowCommand = new DelegateCommand(OnShowCommand, () => SelectedPatterns.Any(p => !p.InternalSerie.Visible));//Show
            HideCommand = new DelegateCommand(OnHideCommand, () => SelectedPatterns.Any(p => p.InternalSerie.Visible));//Hide
            ResetColoursCommand = new DelegateCommand(() => { GraphModel.ResetColours(); }); //Reset Pattern Colours
            ApplySpectrumColoursCommand = new DelegateCommand(() => { GraphModel.ApplySpectrumColours(); }); //Apply Spectrum Pattern Colours
            SortByTitleCommand = new DelegateCommand(OnSortByTitleCommand); //Sort By Title
            SortByVisibilityCommand = new DelegateCommand(OnSortByVisibilityCommand); //Sort By Visibility
            SortByColourCommand = new DelegateCommand(OnSortByColourCommand); //Sort By Colour
            SortByKindCommand = new DelegateCommand(OnSortByKindCommand); //Sort By Kind
            SelectVisibleCommand = new DelegateCommand(OnSelectVisibleCommand); //Select Visible
            SelectHiddenCommand = new DelegateCommand(OnSelectHiddenCommand); //Select Hidden
            #endregion

            #region Observed Pattern Background
            // The predicate compares a lifted nullable bool. When SelectedPattern is not a
            // CDObservedPattern, the ?. yields null and null == false is false, so the command
            // stays disabled instead of throwing.
            AddBackgroundCommand = new DelegateCommand(() => { //Add Background
                // UpdateBackgroundCommands runs only after the GraphModel call has finished, so it
                // sees the background as it is after the change. The other three background
                // commands follow the same order.
                GraphModel.AddBackground();
                UpdateBackgroundCommands();
                
            }, () => (SelectedPattern as CDObservedPattern)?.InternalObservedSerie.HasBackground == false);

            DeleteBackgroundCommand = new DelegateCommand(() => { //Delete Background
                GraphModel.DeleteBackground();
                UpdateBackgroundCommands();
                
            }, () => (SelectedPattern as CDObservedPattern)?.InternalObservedSerie.HasBackground == true);

            // Adding a point needs an observed pattern that has a background which is not
            // stripped. A non-observed selection gives null on both sides, and each comparison is
            // then false.
            AddPointCommand = new DelegateCommand(() => { //Add Background Point
                GraphModel.AddPoint();
                UpdateBackgroundCommands();
                
            }, () => (SelectedPattern as CDObservedPattern)?.InternalObservedSerie.HasBackground == true &&
                     (SelectedPattern as CDObservedPattern)?.InternalObservedSerie.StripBackground == false);

            // Unlike the other background commands, this one ignores the pattern kind and is
            // enabled whenever GraphModel reports a selected point.
            DeletePointCommand = new DelegateCommand(() => { //Delete Background Point
                GraphModel.DeletePoint();
                UpdateBackgroundCommands();
                
            }, () => GraphModel.PointSelected);
            #endregion

            #region Pattern Properties
            ResetLabelFormatCommand = new DelegateCommand(() => {
                GraphModel.ResetLabelFormat();
            }, () => SelectedPattern != null);
            LoadPatternCommand = new DelegateCommand<object>(OnLoadFile);
            NewMixtureWithSelectionCommand = new DelegateCommand(OnNewMixtureWithSelection,
              () => SelectedPatterns.Count > 0 && !SelectedPatterns.Any(p => p is CDMixturePattern || p.Parent != null));
            EditObservedPatternCommand = new DelegateCommand<object>(OnEditObservedPatternCommand);
            EditCrystalPatternCommand = new DelegateCommand<object>(OnEditCrystalPatternCommand);
            // Requires exactly one selected pattern, and SelectedPattern must not be a mixture.
            // Mixtures are edited through other commands.
            EditPatternCommand = new DelegateCommand(OnEditPatternCommand, () => SelectedPatterns.Count() == 1 && !(SelectedPattern is CDMixturePattern));
            NewMixturePatternCommand = new DelegateCommand(OnNewMixture);
            // Duplicate is enabled only if at least one selected pattern is visible, so a
            // selection made up only of hidden patterns disables it.
            DuplicatePatternCommand = new DelegateCommand(OnDuplicateCommand, () => SelectedPatterns.Any(p => p.InternalSerie.Visible)); //Duplicate
            #endregion

            #region Files
            // New is disabled while Patterns is empty.
            NewCommand = new DelegateCommand(OnNewCommand, () => Patterns.Count > 0); //New
            OpenCommand = new DelegateCommand<object>(OnOpenCommand); //Open
            // The command parameter must be a Window. Any other parameter makes the as-cast return
            // null, and Close then throws.
            CloseCommand = new DelegateCommand<object>(w => (w as Window).Close()); //Close
            // Save, Save As, the exports, Print and Preferences hand their handler to CheckCommand
            // instead of calling it directly, so CheckCommand decides how and whether it runs.
            SaveCommand = new DelegateCommand(() => { CheckCommand(OnSaveCommand); }); //Save
            SaveAsCommand = new DelegateCommand(() => { CheckCommand(OnSaveAsCommand); }); //Save As...

            // Export Profile accepts any single selected pattern. The four exports below also
            // require that pattern to be a CDCrystalPattern.
            ExportProfileCommand = new DelegateCommand(() => { CheckCommand(OnExportProfileCommand); },
              () => SelectedPatterns.Count() == 1); //Export Profile...

            ExportGraphicsCommand = new DelegateCommand(() => { CheckCommand(OnExportGraphicsCommand); }); //Export Graphics...

            ExportReflexionsCommand = new DelegateCommand(() => { CheckCommand(OnExportReflexionsCommand); },
              () => SelectedPatterns.Count() == 1 && SelectedPattern is CDCrystalPattern); //Export Reflexions...

            ExportStructureFactorsCommand = new DelegateCommand(() => { CheckCommand(OnExportStructureFactorsCommand); },
              () => SelectedPatterns.Count() == 1 && SelectedPattern is CDCrystalPattern); //Export Structure Factors...

            ExportCMTXCommand = new DelegateCommand(() => { CheckCommand(OnExportCMTXCommand); },
              () => SelectedPatterns.Count() == 1 && SelectedPattern is CDCrystalPattern); //Export CMTX File...

            ExportCIFCommand = new DelegateCommand(() => { CheckCommand(OnExportCIFCommand); },
              () => SelectedPatterns.Count() == 1 && SelectedPattern is CDCrystalPattern); //Export CIF File...
            #endregion

            #region Other
            CopyGraphicsCommand = new DelegateCommand(() => { GraphModel.CopyGraphicsToClipboard(); });
            PageSetupCommand = new DelegateCommand(OnPageSetupCommand); //Page Setup...
            // Print passes its command parameter on through the two-argument CheckCommand
            // overload.
            PrintCommand = new DelegateCommand<object>(o => { CheckCommand(OnPrintCommand, o); }); //Print...
            PreferencesCommand = new DelegateCommand(() => { CheckCommand(OnPreferencesCommand); }); //Preferences...
            #endregion

            #region Settings
            WavelengthCommand = new DelegateCommand(OnWavelengthCommand); //Wavelength...
            ReflexionsLimitCommand = new DelegateCommand(OnReflexionsLimitCommand); //Reflexion Limit...
            InstrumentalBroadeningCommand = new DelegateCommand(OnInstrumentalBroadeningCommand); //Instrumental Broadening...
            FileAssociationsCommand = new DelegateCommand(OnFileAssociationsCommand); //File Associations...
            // Each use builds a new modal chooser with a fresh VMFontChooser, centred over the
            // application's main window.
            FontsCommand = new DelegateCommand(() => { //Fonts...
                var fontWindow = new FontChooserWindow {
                    Owner = Application.Current.MainWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    DataContext = new VMFontChooser()
                };
                fontWindow.ShowDialog();
            });
            PlotRangeCommand = new DelegateCommand(OnPlotRangeCommand); //Plot Range...
            SetPlotTitleCommand = new DelegateCommand(() => { GraphModel.EditTitle(); }); //Plot Title...
            ShowPlotTitleCommand = new DelegateCommand(() => { GraphModel.ShowTitle = !GraphModel.ShowTitle; }); //Show Plot Title
            ShowLegendCommand = new DelegateCommand(() => { GraphModel.ShowLegend = !GraphModel.ShowLegend; }); //Show Legend
            ShowGridLinesCommand = new DelegateCommand(() => { GraphModel.ShowGridLines = !GraphModel.ShowGridLines; }); //Show GridLines
            #endregion

            #region Pattern  Commands

            // True only for crystal or mixture patterns. A null SelectedPattern matches neither
            // type, so the peak and label commands that share this predicate stay disabled with
            // nothing selected.
            Func<bool> SimulatedPatternSelected = () =>
              SelectedPattern is CDCrystalPattern || SelectedPattern is CDMixturePattern;

            #region Pattern Commands

            #region Position

            // Layer-order commands need a non-empty selection with no child patterns. For example,
            // one top-level pattern plus one pattern whose Parent is set gives false.
            Func<bool> ModifyPatternPosition = () => SelectedPatterns.Count > 0 ? !SelectedPatterns.Any(p => p.Parent != null) : false;

            BringForwardCommand = new DelegateCommand(OnBringForwardCommand,
              ModifyPatternPosition); //Bring Forward
            BringToFrontCommand = new DelegateCommand(OnBringToFrontCommand,
              ModifyPatternPosition); //Bring To Front
            SendBackwardCommand = new DelegateCommand(OnSendBackwardCommand,
              ModifyPatternPosition); //Send Backward
            SendToBackCommand = new DelegateCommand(OnSendToBackCommand,
              ModifyPatternPosition); //Send To Back
            #endregion

            #region Peak Visual Elements
            PeakCommand = new DelegateCommand(OnPeakCommand, SimulatedPatternSelected); //Peak Options...
            // These toggles act on SelectedPattern alone and leave the other selected patterns
            // unchanged.
            ShowLabelsCommand = new DelegateCommand(() => { SelectedPattern.ShowLabels = !SelectedPattern.ShowLabels; }, SimulatedPatternSelected); //Show Labels
            ShowPeakOverlayCommand = new DelegateCommand(() => { SelectedPattern.InternalSerie.ShowOverlay = !SelectedPattern.InternalSerie.ShowOverlay; }, SimulatedPatternSelected); //Gaussian Profiles
            // Shadow, line, marker and colour only need a non-null SelectedPattern, so they also
            // apply to observed patterns, unlike the peak options above.
            ShowShadowCommand = new DelegateCommand(() => { SelectedPattern.InternalSerie.Shadow = !SelectedPattern.InternalSerie.Shadow; }, () => SelectedPattern != null); //Peak Shadow
            // The parameter must be a boxed LineStyle. Any other type throws on the cast, and
            // MarkerStyleCommand has the same rule for MarkerStyle.
            LineStyleCommand = new DelegateCommand<object>(o => { SelectedPattern.InternalSerie.LineStyle = (LineStyle)o; }, o => SelectedPattern != null); //Line Style
            // Conversion uses the invariant culture, so the string "1.5" becomes 1.5 even when the
            // user's locale uses a comma as the decimal separator.
            LineWidthCommand = new DelegateCommand<object>(o => { SelectedPattern.InternalSerie.LineWidth = Convert.ToDouble(o, CultureInfo.InvariantCulture); }, o => SelectedPattern != null); //Line Width
            MarkerStyleCommand = new DelegateCommand<object>(o => { SelectedPattern.InternalSerie.MarkerStyle = (MarkerStyle)o; }, o => SelectedPattern != null); //Marker Style
            MarkerSizeCommand = new DelegateCommand<object>(o => { SelectedPattern.InternalSerie.MarkerSize = Convert.ToDouble(o, CultureInfo.InvariantCulture); },
              o => SelectedPattern != null); //Marker Size
            // Only observed patterns can have their X scale edited.
            XScaleCommand = new DelegateCommand(OnXScaleCommand, () => SelectedPattern != null && SelectedPattern is CDObservedPattern);
            PatternColorCommand = new DelegateCommand(OnPatternColorCommand, () => SelectedPattern != null); //Peak Color
            #endregion

            #region Label Visibility
            LabelHKLCommand = new DelegateCommand(() => { SelectedPattern.LabelHKL = !SelectedPattern.LabelHKL; }, SimulatedPatternSelected); //Label miller indices
            LabelDSpacingCommand = new DelegateCommand(() => { SelectedPattern.LabelDSpacing = !SelectedPattern.LabelDSpacing; }, SimulatedPatternSelected); //Label dspacing
            LabelRelativeIntensityCommand = new DelegateCommand(() => { SelectedPattern.LabelRelativeIntensity = !SelectedPattern.LabelRelativeIntensity; }, SimulatedPatternSelected); //Label relative intensity
            LabelPhaseNameCommand = new DelegateCommand(() => { SelectedPattern.LabelPhaseName = !SelectedPattern.LabelPhaseName; }, SimulatedPatternSelected); //Label Phase Name
            LabelTwoThetaCommand = new DelegateCommand(() => { SelectedPattern.LabelTwoTheta = !SelectedPattern.LabelTwoTheta; }, SimulatedPatternSelected); //Label Two_Theta
            // The can-execute check ignores the parameter and only tests the pattern kind. The
            // threshold value itself comes from the parameter, parsed with the invariant culture.
            LabelThresholdCommand = new DelegateCommand<object>(o => SelectedPattern.LabelThreshold = Convert.ToDouble(o, CultureInfo.InvariantCulture),
              o => SimulatedPatternSelected()); //Set Label Threshold
            #endregion

            #region Other Pattern Commands
            VisualizeCrystalStructureCommand = new DelegateCommand(OnVisualizeCrystalStructureCommand,
              () => SelectedPattern != null && SelectedPattern is CDCrystalPattern); //Visualize Crystal Structure
            #endregion

            #endregion

            #endregion

            #region Help Window Commands
            HelpCommand = new DelegateCommand(OnHelpCommand); //Help
            UsersGuideCommand = new DelegateCommand(OnUsersGuideCommand); //Help >> User's Guide
            TutorialCommand = new DelegateCommand(OnTutorialCommand); //Help >> Tutorial
            ReleaseNotesCommand = new DelegateCommand(OnReleaseNotesCommand); //Help >> Release Notes
            WhatsNewCommand = new DelegateCommand(OnWhatsNewCommand); //Help >> What's New in CrystalDiffract
            WebSupportResourcesCommand = new DelegateCommand(OnWebSupportResourcesCommand); //Help >> Web Support Resources
            RequestTechnicalSupportCommand = new DelegateCommand(OnRequestTechnicalSupportCommand); //Help >> Request Technical Support
            RegisterCommand = new DelegateCommand(OnRegisterCommand); //Help >> Send Registration
            AboutCommand = new DelegateCommand(OnAboutCommand); //Help >> About CrystalDiffract
            ResetLicenceCommand = new DelegateCommand(OnResetLicenceCommand); //Help >> Reset Licence
            // Always enabled. The parameter must be a boxed bool, because the cast throws on null
            // or on any other type.
            CheckUpdateCommand = new DelegateCommand<object>(b => { OnCheckForUpdateCommand((bool)b); }, b => true); //Help >> Check for Update Command
            #endregion

            #region GraphView Commands

            #region Windows
            // ReflexionsCommand, PatternsCommand and InspectorCommand flip WindowState flags
            // instead of opening windows directly.
            ReflexionsCommand = new DelegateCommand(() => { WindowState.ShowReflexions = !WindowState.ShowReflexions; });
            SelectReflexionCommand = new DelegateCommand<object>(OnSelectReflexion, o => SelectedPatterns.Count() == 1);
            // BuildCommands also starts a new, empty History collection and gives Search the
            // initial text "hkl".
            History = new ObservableCollection<string>();
            Search = "hkl";
            // Uses SelectedPatterns.First() rather than SelectedPattern. The predicate guarantees
            // exactly one selected pattern, so First cannot fail on an empty list. Label All sets
            // the threshold to 0, and the reset command below restores 0.1.
            LabelAllCommand = new DelegateCommand(() => SelectedPatterns.First().LabelThreshold = 0, //Label All
              () => SelectedPatterns.Count() == 1);
            ResetLabelThresholdCommand = new DelegateCommand(() => SelectedPatterns.First().LabelThreshold = 0.1,
              () => SelectedPatterns.Count() == 1); //Reset default label threshold
            // Stacking is unavailable in film mode. Collapse also needs SelectionPatterns, which
            // is a different property from SelectedPatterns, to be non-null.
            StackCommand = new DelegateCommand(() => { Stack(); }, () => !GraphModel.FilmMode); //Stack graphs
            CollapseCommand = new DelegateCommand(() => { Collapse(); }, () => !GraphModel.FilmMode && SelectionPatterns != null); //Collapse graph
            FactorsCommand = new DelegateCommand(OnFactorsCommand); //Structure Factors Window
            PatternsCommand = new DelegateCommand(() => { WindowState.ShowPatterns = !WindowState.ShowPatterns; });
            InspectorCommand = new DelegateCommand(() => { WindowState.ShowInspector = !WindowState.ShowInspector; });
            #endregion

            #region Tools
            CursorCommand = new DelegateCommand(() => { GraphModel.ShowCursor = !GraphModel.ShowCursor; }); //Cursor (tool)
            RulerCommand = new DelegateCommand(() => { GraphModel.ShowRuler = !GraphModel.ShowRuler; }); //Ruler (tool)
            LoupeCommand = new DelegateCommand(() => { GraphModel.ShowLoupe = !GraphModel.ShowLoupe; }); //Loupe (tool)
            // After flipping the flag, the matching toolbar item's check state is set to the new
            // value. First throws if no visible toolbar item runs this command, and the as-cast
            // gives null if that item is not a CMToolbarTwoStatesItem. Log Scale below follows the
            // same pattern.
            PeakTipsCommand = new DelegateCommand(() => { //Peak Tips (tool)
                GraphModel.ShowPeakTips = !GraphModel.ShowPeakTips;
                (Toolbar.VisibleItems.First(i => i.ExecuteCommand == PeakTipsCommand) as CMToolbarTwoStatesItem).IsChecked =
                  GraphModel.ShowPeakTips;
            });
            LogScaleCommand = new DelegateCommand(() => { //Log Scale (tool)
                GraphModel.UseLogScale = !GraphModel.UseLogScale;
                (Toolbar.VisibleItems.First(i => i.ExecuteCommand == LogScaleCommand) as CMToolbarTwoStatesItem).IsChecked =
                  GraphModel.UseLogScale;
            });
            // A bool parameter that equals the current mode does nothing. For example, with film
            // mode off, true calls FilmMode() and false returns at once. A null parameter always
            // calls FilmMode(). Afterwards the toolbar item is set to GraphModel.FilmMode.
            FilmCommand = new DelegateCommand<object>(o => {
                if (o != null && (bool)o == GraphModel.FilmMode) //if o is null, always call FilmMode
                    return;
                FilmMode();
                (Toolbar.VisibleItems.First(i => i.ExecuteCommand == FilmCommand) as CMToolbarTwoStatesItem).IsChecked =
                  GraphModel.FilmMode;
            }); //Film Mode (tool)
            // The parameter must be a boxed FilmType. The setter runs only when the value differs,
            // so choosing the current type again leaves GraphModel untouched.
            FilmTypeCommand = new DelegateCommand<object>(o => {
                FilmType filmType = (FilmType)o;
                if (GraphModel.FilmType != filmType)
                    GraphModel.FilmType = filmType; //Film Type
            });
            GridLinesColorCommand = new DelegateCommand(OnGridLinesColorCommand); //GridLinesColor
            // Execute switches between Maximized and Normal. The can-execute delegate always
            // returns true, but it also sets MaximizeCommandHeader each time WPF queries it, for
            // example to "Restore" while the window is maximized, which keeps the menu label in
            // step with the window state.
            MaximizeCommand = new DelegateCommand(() => { WindowState.WindowState = WindowState.WindowState == System.Windows.WindowState.Maximized ? System.Windows.WindowState.Normal : System.Windows.WindowState.Maximized; }, () => {
                MaximizeCommandHeader = WindowState.WindowState == System.Windows.WindowState.Maximized ? "Restore" : "Maximize";
                return true;
            }); //Maximize Window
            // Minimize always sets Minimized and has no can-execute check.
            MinimizeCommand = new DelegateCommand(() => { WindowState.WindowState = System.Windows.WindowState.Minimized; }); //Minimize Window
            TileWindowsCommand = new DelegateCommand(OnTileCommand); //Tile Windows
            StackWindowsCommand = new DelegateCommand(OnStackCommand); //Stack Windows
            AutoScaleYCommand = new DelegateCommand(() => { GraphModel.AutoScaleY(); GraphModel.EndBatchUpdate(true); }); //Autoscale Y
            // Both axes are rescaled between InitBatchUpdate and EndBatchUpdate(true), with X
            // scaled before Y.
            AutoScaleXYCommand = new DelegateCommand(() => {
                GraphModel.InitBatchUpdate();
                GraphModel.AutoScaleX();
                GraphModel.AutoScaleY();
                GraphModel.EndBatchUpdate(true);
            }); //Autoscale XY
            #endregion

            #endregion
        } //BuildCommands
    }
}
