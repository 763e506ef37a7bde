/*
 * Declares the private state of the VMMainWindow partial class: one ICommand field per command,
 * two strings named after two of those commands, and one flag. None of these fields has an
 * initializer, so each command and string starts as null and the flag starts as false until other
 * code assigns them.
 */
using System.Windows.Input;
using DordaLio.Model;

namespace DordaLio.ViewModel
{
    public partial class VMMainWindow
    {
        // The backing fields that the properties of VMMainWindow.CommandProperties.cs and VMMainWindow.Constructor.cs read and write.
        private ICommand _sortByVisibilityCommand, _sortByColourCommand, _sortByKindCommand, _selectVisibleCommand, _selectHiddenCommand, _newCommand, _openCommand, _saveCommand, _saveAsCommand, _exportProfileCommand, _exportGraphicsCommand, _exportReflexionsCommand, _exportStructureFactorsCommand, _exportCMTXCommand, _exportCIFCommand, _copyGraphicsCommand, _pageSetupCommand, _preferencesCommand, _wavelengthCommand, _reflexionsLimitCommand, _instrumentalBroadeningCommand, _plotRangeCommand, _setPlotTitleCommand, _showPlotTitleCommand, _showGridLinesCommand, _gridLinesColorCommand, _fileAssociationsCommand, _fontsCommand, _galleryCommand, _logWindowCommand, _bringForwardCommand, _bringToFrontCommand, _sendBackwardCommand,
            _sendToBackCommand, _peakCommand, _showPeakOverlayCommand, _showLabelsCommand, _showShadowCommand, _lineStyleCommand, _lineWidthCommand, _markerStyleCommand, _markerSizeCommand, _fillOpacityCommand, _useSolidFillCommand, _xScaleCommand, _patternColorCommand, _autoSetYScaleCommand, _labelHKLCommand, _labelDSpacingCommand, _labelRelativeIntensityCommand, _labelPhaseNameCommand, _labelTwoThetaCommand, _labelThresholdCommand, _visualizeCrystalStructureCommand, _restoreOriginalCellCommand, _preserveUnitCellSymmetryCommand, _maximizeCommand, _minimizeCommand, _tileWindowsCommand, _stackWindowsCommand, _screenToolCommand, _patternsCommand, _inspectorCommand, _notesCommand, _parametersCommand, _logScaleCommand, _loupeCommand, _rulerCommand, _cursorCommand, _peakTipsCommand, _peakLabelsCommand, _autoScaleYCommand, _autoScaleXYCommand;
        /// <summary>
        /// These strings share their names with _exportProfileCommand and _maximizeCommand plus a
        /// Header suffix. They hold null until assigned.
        /// </summary>
        private string _exportProfileCommandHeader, _maximizeCommandHeader;
        /// <summary>
        /// This flag shares its name with _preserveUnitCellSymmetryCommand and starts false.
        /// </summary>
        private bool _preserveUnitCellSymmetry;
        /// <summary>
        /// These further command fields also start null, like those declared above.
        /// </summary>
        private ICommand _resetLicenceCommand, _checkUpdateCommand, _factorsCommand, _filmCommand, _filmTypeCommand, _reflexionsCommand, _selectReflexionCommand, _labelAllCommand, _resetLabelThresholdCommand, _stackCommand, _collapseCommand;
    }
}
