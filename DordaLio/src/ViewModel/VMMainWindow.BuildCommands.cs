/*
 * Creates every command the main window view model exposes by wrapping handlers in Prism
 * DelegateCommand objects, most with a canExecute predicate that reads the current selection
 * (SelectedPattern, SelectedPatterns) or graph state. Many commands are thin lambdas that flip a
 * boolean on GraphModel or on the selected pattern's InternalSerie. The others hand off to named
 * handlers, NavigationService or CheckCommand. Prism rechecks these predicates only when a command
 * raises CanExecuteChanged. The background commands call UpdateBackgroundCommands after each
 * change, and several toggles write their new state back to a matching two-state toolbar button.
 */
using CMControlLibrary;
using CMControlLibrary.FontChooser;
using DordaLio.Model;
using DordaLio.Services;
using DordaLio.View;
using CMDragDrop.Wpf;
using CMGraphView;
using CMGraphView.Model;
using CymeTec;
using CMWpfUtils;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Printing;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace DordaLio.ViewModel
{
	public partial class VMMainWindow : DefaultDropHandler, INotifyPropertyChanged
	{
		/// <summary>
		/// Assigns the command properties in one pass; a command built without a predicate is
		/// always enabled, and a lambda that reads another command property reads it when it runs,
		/// not when it is built.
		/// </summary>
		void BuildCommands()
		{
			LibraryDialogCommand = new DelegateCommand(() => NavigationService.ShowLibrary());
			AddPatternCommand = new DelegateCommand(OnAddSerieCommand);
			DeletePatternCommand = new DelegateCommand(OnDeletePatternCommand);
			// Show and Hide split on visibility: Show needs at least one hidden selected pattern
			// and Hide at least one visible one, so a mixed selection enables both and an empty
			// selection enables neither.
			ShowCommand = new DelegateCommand(OnShowCommand, () => SelectedPatterns.Any(p => p.InternalSerie.Visible == false));
			HideCommand = new DelegateCommand(OnHideCommand, () => SelectedPatterns.Any(p => p.InternalSerie.Visible));
			ResetColoursCommand = new DelegateCommand(() => GraphModel.ResetColours());
			ApplySpectrumColoursCommand = new DelegateCommand(() => GraphModel.ApplySpectrumColours());
			SortByTitleCommand = new DelegateCommand(OnSortByTitleCommand);
			SortByVisibilityCommand = new DelegateCommand(OnSortByVisibilityCommand);
			SortByColourCommand = new DelegateCommand(OnSortByColourCommand);
			SortByKindCommand = new DelegateCommand(OnSortByKindCommand);
			SelectVisibleCommand = new DelegateCommand(OnSelectVisibleCommand);
			SelectHiddenCommand = new DelegateCommand(OnSelectHiddenCommand);
			// Add and delete background are mutually exclusive for an observed pattern, keyed on
			// HasBackground. Any other pattern kind, or no selection, disables both.
			AddBackgroundCommand = new DelegateCommand(() => { GraphModel.AddBackground(); UpdateBackgroundCommands(); }, () => SelectedPattern is CDObservedPattern opattern && !opattern.InternalObservedSerie.HasBackground);
			DeleteBackgroundCommand = new DelegateCommand(() => { GraphModel.DeleteBackground(); UpdateBackgroundCommands(); }, () => SelectedPattern is CDObservedPattern opattern && opattern.InternalObservedSerie.HasBackground);
			// Adding a point needs an existing background that is not in strip mode, while
			// deleting one depends only on GraphModel.PointSelected.
			AddPointCommand = new DelegateCommand(() => { GraphModel.AddPoint(); UpdateBackgroundCommands(); }, () => SelectedPattern is CDObservedPattern opattern && opattern.InternalObservedSerie.HasBackground && !opattern.InternalObservedSerie.StripBackground);
			DeletePointCommand = new DelegateCommand(() => { GraphModel.DeletePoint(); UpdateBackgroundCommands(); }, () => GraphModel.PointSelected);
			ResetLabelFormatCommand = new DelegateCommand(() => GraphModel.ResetLabelFormat(), () => SelectedPattern != null);

			AutoCalculateBackgroundCommand = new DelegateCommand(() => { SelectedObservedPattern?.OnAutoCalculateBackgroundCommand(); UpdateBackgroundCommands(); },
				() => SelectedPattern is CDObservedPattern opattern && !opattern.InternalObservedSerie.HasBackground);
			RemoveBackgroundCommand = new DelegateCommand(() => { SelectedObservedPattern?.OnRemoveBackgroundCommand(); UpdateBackgroundCommands(); },
				() => SelectedPattern is CDObservedPattern opattern && opattern.InternalObservedSerie.HasBackground);
			// Reset removes the background and adds a new one. If SelectedObservedPattern is null,
			// the removal is skipped but AddBackground and the update still run. The predicate
			// needs a non-null, non-empty BackgroundNodes list.
			ResetBackgroundCommand = new DelegateCommand(() => { SelectedObservedPattern?.OnRemoveBackgroundCommand(); GraphModel.AddBackground(); UpdateBackgroundCommands(); },
				() => SelectedPattern is CDObservedPattern opattern && opattern.InternalObservedSerie.HasBackground && opattern.InternalObservedSerie.BackgroundNodes != null && opattern.InternalObservedSerie.BackgroundNodes.Any());

			LoadPatternCommand = new DelegateCommand<object>(OnLoadFile);
			// A new mixture needs at least one selected pattern, and none of them may be a mixture
			// or have a Parent, so patterns already inside a mixture cannot be taken into another
			// one.
			NewMixtureWithSelectionCommand = new DelegateCommand(OnNewMixtureWithSelection, () => SelectedPatterns.Count > 0 && !SelectedPatterns.Any(p => p is CDMixturePattern || p.Parent != null));
			EditObservedPatternCommand = new DelegateCommand<object>(OnEditObservedPatternCommand);
			EditCrystalPatternCommand = new DelegateCommand<object>(OnEditCrystalPatternCommand);
			// Editing needs exactly one selected pattern that is not a mixture; Count() here is
			// LINQ over the selection.
			EditPatternCommand = new DelegateCommand(OnEditPatternCommand, () => SelectedPatterns.Count() == 1 && !(SelectedPattern is CDMixturePattern));
			NewMixturePatternCommand = new DelegateCommand(OnNewMixture);
			DuplicatePatternCommand = new DelegateCommand(OnDuplicateCommand, () => SelectedPatterns.Any(p => p.InternalSerie.Visible));
			NewCommand = new DelegateCommand(OnNewCommand, () => Patterns.Count > 0);
			OpenCommand = new DelegateCommand<object>(OnOpenCommand);
			// The command parameter must be the Window to close; it is cast with as and closed
			// directly.
			CloseCommand = new DelegateCommand<object>(w => (w as Window).Close());
			// Save and the export, print and preferences commands pass their handler to
			// CheckCommand as a delegate rather than calling it directly.
			SaveCommand = new DelegateCommand(() => CheckCommand(OnSaveCommand));
			SaveAsCommand = new DelegateCommand(() => CheckCommand(OnSaveAsCommand));
			// The underscore in the header marks the access key in a WPF menu item.
			ExportProfileCommandHeader = "_Profile...";
			ExportProfileCommand = new DelegateCommand(() => CheckCommand(OnExportProfileCommand), () => SelectedPatterns.Count() >= 1);
			ExportGraphicsCommand = new DelegateCommand(() => CheckCommand(OnExportGraphicsCommand));
			// The reflexion, structure factor, CMTX and CIF exports all need exactly one selected
			// pattern that is a crystal pattern.
			ExportReflexionsCommand = new DelegateCommand(() => CheckCommand(OnExportReflexionsCommand), () => SelectedPatterns.Count() == 1 && SelectedPattern is CDCrystalPattern);
			ExportStructureFactorsCommand = new DelegateCommand(() => CheckCommand(OnExportStructureFactorsCommand), () => SelectedPatterns.Count() == 1 && SelectedPattern is CDCrystalPattern);
			ExportCMTXCommand = new DelegateCommand(() => CheckCommand(OnExportCMTXCommand), () => SelectedPatterns.Count() == 1 && SelectedPattern is CDCrystalPattern);
			ExportCIFCommand = new DelegateCommand(() => CheckCommand(OnExportCIFCommand), () => SelectedPatterns.Count() == 1 && SelectedPattern is CDCrystalPattern);
			CopyGraphicsCommand = new DelegateCommand(() => GraphModel.CopyGraphicsToClipboard());
			PageSetupCommand = new DelegateCommand(OnPageSetupCommand);
			PrintCommand = new DelegateCommand<object>((o) => CheckCommand(OnPrintCommand, o));
			PreferencesCommand = new DelegateCommand(() => CheckCommand(OnPreferencesCommand));
			WavelengthCommand = new DelegateCommand(OnWavelengthCommand);
			ReflexionsLimitCommand = new DelegateCommand(OnReflexionsLimitCommand);
			InstrumentalBroadeningCommand = new DelegateCommand(OnInstrumentalBroadeningCommand);
			FileAssociationsCommand = new DelegateCommand(OnFileAssociationsCommand);
			FontsCommand = new DelegateCommand(() =>
			{
				// The font chooser is a modal dialog owned by the application's main window and
				// centred on it, with a fresh VMFontChooser as its data context each time.
				var owner = System.Windows.Application.Current.MainWindow;
				var FontWindow = new CMControlLibrary.FontChooser.FontChooserWindow
				{
					Owner = owner,
					WindowStartupLocation = WindowStartupLocation.CenterOwner,
					DataContext = new VMFontChooser()
				};

				FontWindow.ShowDialog();
			});

			// View ----------------------------------------------------------------------------------
			PlotRangeCommand = new DelegateCommand(OnPlotRangeCommand);
			SetPlotTitleCommand = new DelegateCommand(() => GraphModel.EditTitle());
			// These View toggles negate the current GraphModel flag, so repeated calls alternate
			// on and off.
			ShowPlotTitleCommand = new DelegateCommand(() => GraphModel.ShowTitle = !GraphModel.ShowTitle);
			ShowLegendCommand = new DelegateCommand(() => GraphModel.ShowLegend = !GraphModel.ShowLegend);
			ShowGridLinesCommand = new DelegateCommand(() => GraphModel.ShowGridLines = !GraphModel.ShowGridLines);

			// Shared predicate for label and peak commands: true only for a crystal or mixture
			// pattern, so observed patterns and an empty selection disable them.
			Func<bool> SimulatedPatternSelected = () => SelectedPattern != null && (SelectedPattern is CDCrystalPattern || SelectedPattern is CDMixturePattern);
			// All four z-order commands share this rule: a non-empty selection in which no pattern
			// has a Parent.
			Func<bool> CanBringForward = () => SelectedPatterns.Count > 0 && SelectedPatterns.Any(p => p.Parent != null) == false;

			BringForwardCommand = new DelegateCommand(OnBringForwardCommand, CanBringForward);
			BringToFrontCommand = new DelegateCommand(OnBringToFrontCommand, CanBringForward);
			SendBackwardCommand = new DelegateCommand(OnSendBackwardCommand, CanBringForward);
			SendToBackCommand = new DelegateCommand(OnSendToBackCommand, CanBringForward);
			PeakCommand = new DelegateCommand(OnPeakCommand, SimulatedPatternSelected);
			// These lambdas dereference SelectedPattern without a null check and rely on the
			// canExecute predicate to keep it non-null.
			ShowLabelsCommand = new DelegateCommand(() => SelectedPattern.ShowLabels = !SelectedPattern.ShowLabels, SimulatedPatternSelected);
			ShowPeakOverlayCommand = new DelegateCommand(() => SelectedPattern.InternalSerie.ShowOverlay = !SelectedPattern.InternalSerie.ShowOverlay, SimulatedPatternSelected);
			ShowShadowCommand = new DelegateCommand(() => SelectedPattern.InternalSerie.Shadow = !SelectedPattern.InternalSerie.Shadow, () => SelectedPattern != null);
			// The parameter must already be a boxed LineStyle; the same holds for MarkerStyle
			// below.
			LineStyleCommand = new DelegateCommand<object>((o) => SelectedPattern.InternalSerie.LineStyle = (LineStyle)o, (o) => SelectedPattern != null);
			LineWidthCommand = new DelegateCommand<object>((o) => SelectedPattern.InternalSerie.LineWidth = Convert.ToDouble(o, CultureInfo.InvariantCulture), (o) => SelectedPattern != null);
			MarkerStyleCommand = new DelegateCommand<object>((o) => SelectedPattern.InternalSerie.MarkerStyle = (MarkerStyle)o, (o) => SelectedPattern != null);
			MarkerSizeCommand = new DelegateCommand<object>((o) => SelectedPattern.InternalSerie.MarkerSize = Convert.ToDouble(o, CultureInfo.InvariantCulture), (o) => SelectedPattern != null);
			FillOpacityCommand = new DelegateCommand<object>((o) => SelectedPattern.InternalSerie.Opacity = Convert.ToDouble(o, CultureInfo.InvariantCulture), (o) => SelectedPattern != null);
			UseSolidFillCommand = new DelegateCommand(() => SelectedPattern.InternalSerie.SolidFill = !SelectedPattern.InternalSerie.SolidFill, () => SelectedPattern != null);

			XScaleCommand = new DelegateCommand(OnXScaleCommand, () => SelectedPattern != null && SelectedPattern is CDObservedPattern);
			PatternColorCommand = new DelegateCommand(OnPatternColorCommand, () => SelectedPattern != null);
			AutoSetYScaleCommand = new DelegateCommand(OnAutoSetYScaleCommand, () => SelectedPattern != null);

			// Each label option negates one flag on the selected pattern; the flags are
			// independent, so several can be on at once.
			LabelHKLCommand = new DelegateCommand(() => { SelectedPattern.LabelHKL = !SelectedPattern.LabelHKL; }, SimulatedPatternSelected);
			LabelDSpacingCommand = new DelegateCommand(() => { SelectedPattern.LabelDSpacing = !SelectedPattern.LabelDSpacing; }, SimulatedPatternSelected);
			LabelRelativeIntensityCommand = new DelegateCommand(() => { SelectedPattern.LabelRelativeIntensity = !SelectedPattern.LabelRelativeIntensity; }, SimulatedPatternSelected);
			LabelPhaseNameCommand = new DelegateCommand(() => { SelectedPattern.LabelPhaseName = !SelectedPattern.LabelPhaseName; }, SimulatedPatternSelected);
			LabelTwoThetaCommand = new DelegateCommand(() => { SelectedPattern.LabelTwoTheta = !SelectedPattern.LabelTwoTheta; }, SimulatedPatternSelected);
			// The threshold's canExecute ignores its parameter and reuses the shared
			// simulated-pattern predicate.
			LabelThresholdCommand = new DelegateCommand<object>((o) => { SelectedPattern.LabelThreshold = Convert.ToDouble(o, CultureInfo.InvariantCulture); }, (o) => SimulatedPatternSelected());
			VisualizeCrystalStructureCommand = new DelegateCommand(OnVisualizeCrystalStructureCommand, () => SelectedPattern != null && SelectedPattern is CDCrystalPattern);
			// Restoring the original cell applies only to crystal patterns; any other selection
			// leaves the command disabled. The pattern is calculated again with the cell.
			RestoreOriginalCellCommand = new DelegateCommand(() => SelectedCrystal?.RestoreOriginalCell(), () => SelectedPattern != null && SelectedPattern is CDCrystalPattern);
			// Toggles the view model's PreserveUnitCellSymmetry flag and has no predicate, so it
			// is always enabled.
			PreserveUnitCellSymmetryCommand = new DelegateCommand(() => PreserveUnitCellSymmetry = !PreserveUnitCellSymmetry);

			ReflexionsCommand = new DelegateCommand(() => { ShowReflexionsList = !ShowReflexionsList; });
			VerticalLayoutCommand = new DelegateCommand(() => { UseVerticalReflexionsList = !UseVerticalReflexionsList; });
			// Selecting a reflexion needs exactly one selected pattern, as does SelectPeakCommand
			// below.
			SelectReflexionCommand = new DelegateCommand<object>(OnSelectReflexion, (o) => SelectedPatterns.Count() == 1);

			// Starts History as an empty collection and sets the search field's initial text.
			History = new ObservableCollection<string>();
			Search = "hkl";
			SelectPeakCommand = new DelegateCommand<object>(OnSelectPeakCommand, (o) => SelectedPatterns.Count() == 1);
			// First() relies on the exactly-one-selected rule. Label all sets the threshold to 0;
			// the reset command puts it back to 0.1.
			LabelAllCommand = new DelegateCommand(() => { SelectedPatterns.First().LabelThreshold = 0; }, () => SelectedPatterns.Count() == 1);
			ResetLabelThresholdCommand = new DelegateCommand(() => { SelectedPatterns.First().LabelThreshold = 0.1; }, () => SelectedPatterns.Count() == 1);

			// Arrange Menu
			StackCommand = new DelegateCommand(() => Stack(), () => GraphModel.FilmMode == false);
			// Stack and Collapse are disabled while the graph is in film mode; Collapse also needs
			// SelectionPatterns to be non-null.
			CollapseCommand = new DelegateCommand(() => Collapse(), () => GraphModel.FilmMode == false && SelectionPatterns != null);
			PatternsCommand = new DelegateCommand(() => IsPatternListVisible = !IsPatternListVisible);

			// Windows
			InspectorCommand = new DelegateCommand(() => IsInspectorVisible = !IsInspectorVisible);
			// Notes and parameters windows are handled by named handlers; the pattern list and
			// inspector toggles above just flip visibility flags.
			NotesCommand = new DelegateCommand(OnNotesCommand);
			ParametersCommand = new DelegateCommand(OnParametersCommand);


			// view ----------------------------------------------------------------------------------------

			CursorCommand = new DelegateCommand(() => GraphModel.ShowCursor = !GraphModel.ShowCursor);
			// Cursor, ruler and loupe overlays each toggle one GraphModel flag and have no
			// predicate.
			RulerCommand = new DelegateCommand(() => GraphModel.ShowRuler = !GraphModel.ShowRuler);
			LoupeCommand = new DelegateCommand(() => GraphModel.ShowLoupe = !GraphModel.ShowLoupe);
			PeakTipsCommand = new DelegateCommand(() =>
			{
				// After flipping the flag, the matching toolbar button is found among the visible
				// items by comparing its ExecuteCommand with this command. It is updated only if
				// it is a two-state item.
				GraphModel.ShowPeakTips = !GraphModel.ShowPeakTips;

				// Update button state
				if (Toolbar.VisibleItems.FirstOrDefault(i => i.ExecuteCommand == PeakTipsCommand) is CMToolbarTwoStatesItem twoStateItem)
				{
					twoStateItem.IsChecked = GraphModel.ShowPeakTips;
				}
			});
			PeakLabelsCommand = new DelegateCommand(() =>
			{
				GraphModel.ShowLabels = !GraphModel.ShowLabels;

				// Update button state
				if (Toolbar.VisibleItems.FirstOrDefault(i => i.ExecuteCommand == PeakLabelsCommand) is CMToolbarTwoStatesItem twoStateItem)
				{
					// The button's checked state is set to the inverse of ShowLabels, unlike the
					// peak tips and log scale buttons, which mirror their flag directly.
					twoStateItem.IsChecked = !GraphModel.ShowLabels;
				}
			});

			LogScaleCommand = new DelegateCommand(() =>
			{
				// The log scale flag is flipped first, then copied to the matching two-state
				// toolbar button if one is visible.
				GraphModel.UseLogScale = !GraphModel.UseLogScale;

				// Update button state
				if (Toolbar.VisibleItems.FirstOrDefault(i => i.ExecuteCommand == LogScaleCommand) is CMToolbarTwoStatesItem twoStateItem)
				{
					twoStateItem.IsChecked = GraphModel.UseLogScale;
				}
			});

			FilmCommand = new DelegateCommand<object>((o) => {
				// A bool parameter equal to the current FilmMode makes this a no-op; for example,
				// passing true while film mode is already on returns at once. A null parameter
				// always calls FilmMode().
				if (o != null && (bool)o == GraphModel.FilmMode)
				{
					return;
				}
				FilmMode();

				// Update button state
				if (Toolbar.VisibleItems.FirstOrDefault(i => i.ExecuteCommand == FilmCommand) is CMToolbarTwoStatesItem twoStateItem)
				{
					// The button's checked state is read back from GraphModel.FilmMode after
					// FilmMode() has run, so it shows the resulting state.
					twoStateItem.IsChecked = GraphModel.FilmMode;
				}
			});

			FilmTypeCommand = new DelegateCommand<object>((o) => {
				// The parameter must be a boxed FilmType; GraphModel is assigned only when the
				// type actually changes.
				var filmType = (FilmType)o;
				if (GraphModel.FilmType != filmType)
				{
					GraphModel.FilmType = filmType;
				}
			});

			// Grid line colour is handled by a named handler and is always enabled.
			GridLinesColorCommand = new DelegateCommand(OnGridLinesColorCommand);

			// Windows -----------------------------------------------------------------------------------------

			MaximizeCommand = new DelegateCommand(() => 
			{
				// Toggles between Maximized and Normal. A minimized window is not Maximized, so
				// this command takes it to Maximized.
				WindowState = (WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized);
			},
			() => {
				// The canExecute predicate also updates the menu header as a side effect and
				// always returns true. The header only refreshes when the predicate is evaluated.
				MaximizeCommandHeader = WindowState == WindowState.Maximized ? "Restore" : "Maximize";
				return true;
			});

			// Minimize always sets Minimized; Tile and Stack windows use named handlers.
			MinimizeCommand = new DelegateCommand(() => WindowState = WindowState.Minimized);
			TileWindowsCommand = new DelegateCommand(OnTileCommand);
			StackWindowsCommand = new DelegateCommand(OnStackCommand);
			// The log window and gallery are opened through NavigationService; the gallery call
			// passes the fixed arguments true and false.
			LogWindowCommand = new DelegateCommand(() => NavigationService.ShowOutputLog());
			GalleryCommand = new DelegateCommand(() => NavigationService.ShowGallery(true, false));

			// Inspector
			AutoCloseGroupsCommand = new DelegateCommand(() => {
				// Flips the auto-close flag, then stores it in the loaded preferences object and
				// passes it to UpdateUserPreference under the AutoCloseInspectorGroups name.
				AutoCloseDisclosureGroups = !AutoCloseDisclosureGroups;
				var userPreferences = Preferences<CDPreferences>.Load(false);
				userPreferences.UserPreferences.AutoCloseInspectorGroups = AutoCloseDisclosureGroups;
				userPreferences.UpdateUserPreference(nameof(CDPreferences.AutoCloseInspectorGroups), AutoCloseDisclosureGroups);
			});
			// Expand and collapse share ExpandGroups and differ only in the flag passed.
			ExpandGroupsCommand = new DelegateCommand(() => ExpandGroups(true));
			CollapseGroupsCommand = new DelegateCommand(() => ExpandGroups(false));

			// The auto-scale calls sit between InitBatchUpdate and EndBatchUpdate(true), so the X
			// and Y rescaling in the XY command is applied as one batch update.
			AutoScaleYCommand = new DelegateCommand(()=> { GraphModel.InitBatchUpdate(); GraphModel.AutoScaleY(); GraphModel.EndBatchUpdate(true); });
			AutoScaleXYCommand = new DelegateCommand(()=> { GraphModel.InitBatchUpdate(); GraphModel.AutoScaleX(); GraphModel.AutoScaleY(); GraphModel.EndBatchUpdate(true); });

			ZoomInCommand = new DelegateCommand(()=> GraphModel.ZoomIn());
			ZoomOutCommand = new DelegateCommand(()=> GraphModel.ZoomOut());

			// The command parameter type is a nullable CDScreenTool, so a null parameter reaches
			// OnScreenToolCommand as null rather than failing the cast.
			ScreenToolCommand = new DelegateCommand<CDScreenTool?>(OnScreenToolCommand);
		}
	}
}
