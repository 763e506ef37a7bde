/*
 * Exposes a long run of bindable ICommand properties, two header strings and one bool flag, each
 * backed by its own field and announced through OnPropertyChanged under the property's name. Every
 * setter compares the incoming value with the stored field and returns at once when they match.
 * Otherwise it writes the field and then raises the name, so only real changes reach listeners.
 * Commands and headers can be assigned only from inside VMMainWindow. PreserveUnitCellSymmetry is
 * publicly writable and calls OnPreserveUnitCellSymmetryChanged between storing and announcing. No
 * getter creates anything: each returns whatever its field holds, null included.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Forms;
using System.Windows.Input;
using DordaLio.View;
using CMWpfUtils;
using Point = System.Windows.Point;
using Binding = System.Windows.Data.Binding;
using System.Windows;
using System.Windows.Threading;
using CMDragDrop.Wpf;
using CymeTec;

namespace DordaLio.ViewModel
{
    public partial class VMMainWindow : DefaultDropHandler, INotifyPropertyChanged
    {
        
        /// <summary>
        /// Every command property in this file has the same shape. It has a public getter and a
        /// private setter, so only this class assigns commands. A guard stops a notification when
        /// the same instance is assigned again.
        /// </summary>
        public ICommand SortByVisibilityCommand
        {
            get
            {
                // The getter returns the field as it is, with no lazy creation. It yields null
                // until the command is assigned, and a control bound to it has no command until
                // then.
                return this._sortByVisibilityCommand;
            }
            private set
            {
                // The static object.Equals accepts null on either side, so clearing a command or
                // setting one for the first time never throws. For commands that do not override
                // Equals this is a reference check. A new command object always raises a
                // notification, even if it behaves like the old one.
                if (object.Equals(this._sortByVisibilityCommand, value))
                {
                    // Returning here also skips the write. The static object.Equals falls back to
                    // an Equals override on the command type, so a distinct instance that compares
                    // equal to the stored one is dropped. The field keeps the earlier object, no
                    // name is raised, and later reads of the getter return that earlier object
                    // rather than the one just passed in.
                    return;
                }
                // The field is written before PropertyChanged is raised, so a binding reacting to
                // the event reads the new command through the getter, not the old one.
                this._sortByVisibilityCommand = value;
                // The string must equal the property name exactly. WPF bindings ignore a
                // notification under any other name, so a renamed property with a stale string
                // stops updating the view without any error.
                this.OnPropertyChanged("SortByVisibilityCommand");
            }
        }
        
        /// <summary>
        /// Trace of one slot: the field starts null. Assigning command A notifies once, and
        /// assigning A again is silent. Assigning a different command B notifies a second time, and
        /// assigning null notifies a third time, after which the getter returns null again.
        /// </summary>
        public ICommand SortByColourCommand
        {
            get
            {
                // The getter hands out the reference held in the field and does not copy the
                // command object. Every reader and every bound control share the one instance that
                // last got past the guard.
                return this._sortByColourCommand;
            }
            private set
            {
                if (object.Equals(this._sortByColourCommand, value))
                {
                    return;
                }
                this._sortByColourCommand = value;
                this.OnPropertyChanged("SortByColourCommand");
            }
        }
        
        /// <summary>
        /// ICommand here resolves to System.Windows.Input.ICommand, the interface that WPF command
        /// sources such as buttons and menu items take in their Command property.
        /// </summary>
        public ICommand SortByKindCommand
        {
            get
            {
                return this._sortByKindCommand;
            }
            private set
            {
                if (object.Equals(this._sortByKindCommand, value))
                {
                    return;
                }
                this._sortByKindCommand = value;
                // A listener reacting to this notification may assign another property of this
                // class from inside its handler. That setter runs its own guard, writes its own
                // field and raises its own name in the middle of this one. Listeners therefore see
                // the inner name before this call has returned, and neither property reads the
                // other's field.
                this.OnPropertyChanged("SortByKindCommand");
            }
        }
        
        public ICommand SelectVisibleCommand
        {
            get
            {
                return this._selectVisibleCommand;
            }
            private set
            {
                if (object.Equals(this._selectVisibleCommand, value))
                {
                    return;
                }
                this._selectVisibleCommand = value;
                // If OnPropertyChanged throws, the field has already been replaced, so the getter
                // returns the new command even though the notification did not finish. Assigning
                // the same instance again is then silent, because the guard sees no change.
                this.OnPropertyChanged("SelectVisibleCommand");
            }
        }
        
        /// <summary>
        /// The two selection commands use separate fields. One command instance may be stored in
        /// both: each field then holds the same reference, each name is raised once, and controls
        /// bound to either property run that same object.
        /// </summary>
        public ICommand SelectHiddenCommand
        {
            get
            {
                return this._selectHiddenCommand;
            }
            private set
            {
                if (object.Equals(this._selectHiddenCommand, value))
                {
                    return;
                }
                this._selectHiddenCommand = value;
                this.OnPropertyChanged("SelectHiddenCommand");
            }
        }
        
        /// <summary>
        /// File commands. A binding created before one of these is assigned first reads null and
        /// only picks up the command through the notification raised by the setter.
        /// </summary>
        public ICommand NewCommand
        {
            get
            {
                // Reading has no side effect and raises nothing. Bindings and code may read this
                // any number of times between assignments and always get the same reference.
                return this._newCommand;
            }
            private set
            {
                if (object.Equals(this._newCommand, value))
                {
                    return;
                }
                this._newCommand = value;
                // A notification goes out for every change, including a change to null. A listener
                // that reacts by calling into the command must read the getter and allow for null
                // first.
                this.OnPropertyChanged("NewCommand");
            }
        }
        
        public ICommand OpenCommand
        {
            get
            {
                return this._openCommand;
            }
            private set
            {
                // The guard looks only at the stored field. A stored null counts as a value, so
                // assigning null to an empty slot raises nothing, just as assigning the current
                // command does.
                if (object.Equals(this._openCommand, value))
                {
                    return;
                }
                this._openCommand = value;
                this.OnPropertyChanged("OpenCommand");
            }
        }
        
        public ICommand CloseCommand
        {
            get
            {
                return this._closeCommand;
            }
            private set
            {
                if (object.Equals(this._closeCommand, value))
                {
                    return;
                }
                // The replaced command is only overwritten. The setter neither calls nor inspects
                // it, so whatever the previous object holds or is subscribed to is left as it was.
                this._closeCommand = value;
                this.OnPropertyChanged("CloseCommand");
            }
        }
        
        public ICommand SaveCommand
        {
            get
            {
                return this._saveCommand;
            }
            private set
            {
                if (object.Equals(this._saveCommand, value))
                {
                    return;
                }
                // No check rejects null or any particular command type. Whatever ICommand is
                // passed, null included, becomes what bound controls read after the notification.
                this._saveCommand = value;
                this.OnPropertyChanged("SaveCommand");
            }
        }
        
        /// <summary>
        /// A binding attached after this property is assigned still gets the current command,
        /// because WPF reads the getter when the binding activates. The notification matters only
        /// to bindings already in place.
        /// </summary>
        public ICommand SaveAsCommand
        {
            get
            {
                return this._saveAsCommand;
            }
            private set
            {
                if (object.Equals(this._saveAsCommand, value))
                {
                    return;
                }
                this._saveAsCommand = value;
                this.OnPropertyChanged("SaveAsCommand");
            }
        }
        
        /// <summary>
        /// Export commands. Each notifies only under its own name, so replacing one export command
        /// refreshes only the controls bound to that command.
        /// </summary>
        public ICommand ExportProfileCommand
        {
            get
            {
                return this._exportProfileCommand;
            }
            private set
            {
                if (object.Equals(this._exportProfileCommand, value))
                {
                    return;
                }
                this._exportProfileCommand = value;
                // Each setter must write its own field and raise its own name. A property paired
                // with a neighbour's field or string would either share one value with that
                // neighbour or leave a binding without updates. Nothing at compile time checks the
                // string.
                this.OnPropertyChanged("ExportProfileCommand");
            }
        }
        
        /// <summary>
        /// ExportGraphicsCommand and CopyGraphicsCommand below are unrelated slots. Assigning one
        /// raises nothing for the other, even when both receive the same instance.
        /// </summary>
        public ICommand ExportGraphicsCommand
        {
            get
            {
                return this._exportGraphicsCommand;
            }
            private set
            {
                if (object.Equals(this._exportGraphicsCommand, value))
                {
                    return;
                }
                this._exportGraphicsCommand = value;
                this.OnPropertyChanged("ExportGraphicsCommand");
            }
        }
        
        public ICommand ExportReflexionsCommand
        {
            get
            {
                // Code in this class may call Execute on the returned command directly. The
                // property never consults CanExecute, so any such check is the caller's job, and
                // so is allowing for a null result.
                return this._exportReflexionsCommand;
            }
            private set
            {
                if (object.Equals(this._exportReflexionsCommand, value))
                {
                    return;
                }
                this._exportReflexionsCommand = value;
                this.OnPropertyChanged("ExportReflexionsCommand");
            }
        }
        
        public ICommand ExportStructureFactorsCommand
        {
            get
            {
                return this._exportStructureFactorsCommand;
            }
            private set
            {
                if (object.Equals(this._exportStructureFactorsCommand, value))
                {
                    return;
                }
                this._exportStructureFactorsCommand = value;
                this.OnPropertyChanged("ExportStructureFactorsCommand");
            }
        }
        
        public ICommand ExportCMTXCommand
        {
            get
            {
                return this._exportCMTXCommand;
            }
            private set
            {
                if (object.Equals(this._exportCMTXCommand, value))
                {
                    return;
                }
                this._exportCMTXCommand = value;
                this.OnPropertyChanged("ExportCMTXCommand");
            }
        }
        
        public ICommand ExportCIFCommand
        {
            get
            {
                return this._exportCIFCommand;
            }
            private set
            {
                if (object.Equals(this._exportCIFCommand, value))
                {
                    return;
                }
                this._exportCIFCommand = value;
                this.OnPropertyChanged("ExportCIFCommand");
            }
        }
        
        public ICommand CopyGraphicsCommand
        {
            get
            {
                return this._copyGraphicsCommand;
            }
            private set
            {
                if (object.Equals(this._copyGraphicsCommand, value))
                {
                    return;
                }
                this._copyGraphicsCommand = value;
                this.OnPropertyChanged("CopyGraphicsCommand");
            }
        }
        
        /// <summary>
        /// Reassigning the command object is the only change these properties report. Whether a
        /// command can run right now is signalled by the command's own CanExecuteChanged, not from
        /// here.
        /// </summary>
        public ICommand PageSetupCommand
        {
            get
            {
                return this._pageSetupCommand;
            }
            private set
            {
                if (object.Equals(this._pageSetupCommand, value))
                {
                    return;
                }
                this._pageSetupCommand = value;
                this.OnPropertyChanged("PageSetupCommand");
            }
        }
        
        /// <summary>
        /// Trace of ordering: assigning PageSetupCommand and then PrintCommand raises
        /// "PageSetupCommand" first and "PrintCommand" second. A listener handling the first name
        /// still reads PrintCommand's earlier value.
        /// </summary>
        public ICommand PrintCommand
        {
            get
            {
                return this._printCommand;
            }
            private set
            {
                if (object.Equals(this._printCommand, value))
                {
                    return;
                }
                this._printCommand = value;
                this.OnPropertyChanged("PrintCommand");
            }
        }
        
        /// <summary>
        /// Header text that goes with ExportProfileCommand. It is held and announced on its own, so
        /// changing the command does not refresh this text and changing this text does not refresh
        /// the command.
        /// </summary>
        public string ExportProfileCommandHeader
        {
            get
            {
                return this._exportProfileCommandHeader;
            }
            private set
            {
                // Ordinal comparison checks characters exactly, with no culture or case rules, so
                // text that differs only in case still counts as a change and is announced. Two
                // nulls compare equal and raise nothing. Null and an empty string differ, so
                // switching between them does notify.
                if (string.Equals(this._exportProfileCommandHeader, value, StringComparison.Ordinal))
                {
                    return;
                }
                // Assigning ExportProfileCommand and this header together gives two separate
                // notifications, in the order the assignments run. Between them, a control showing
                // the header and invoking the command can pair the new text with the old command,
                // or the reverse.
                this._exportProfileCommandHeader = value;
                this.OnPropertyChanged("ExportProfileCommandHeader");
            }
        }
        
        /// <summary>
        /// Settings commands. Assigning the same instance again raises nothing, so setting them
        /// more than once with the same object leaves bound controls untouched.
        /// </summary>
        public ICommand PreferencesCommand
        {
            get
            {
                return this._preferencesCommand;
            }
            private set
            {
                // Because of the guard, code that assigns every command slot again with mostly the
                // same instances notifies only for the slots whose instance actually changed.
                // Repeating a full assignment pass is therefore cheap for bound controls.
                if (object.Equals(this._preferencesCommand, value))
                {
                    return;
                }
                this._preferencesCommand = value;
                this.OnPropertyChanged("PreferencesCommand");
            }
        }
        
        public ICommand WavelengthCommand
        {
            get
            {
                return this._wavelengthCommand;
            }
            private set
            {
                // Comparing with == would use reference equality, because ICommand declares no ==
                // operator. object.Equals first checks references and nulls and then defers to the
                // stored command's Equals. That is what lets a command type with its own equality
                // treat two instances as the same.
                if (object.Equals(this._wavelengthCommand, value))
                {
                    return;
                }
                this._wavelengthCommand = value;
                this.OnPropertyChanged("WavelengthCommand");
            }
        }
        
        public ICommand ReflexionsLimitCommand
        {
            get
            {
                return this._reflexionsLimitCommand;
            }
            private set
            {
                // The setter returns nothing and reports nothing to its caller. Whether a
                // notification went out can only be observed from a PropertyChanged listener.
                if (object.Equals(this._reflexionsLimitCommand, value))
                {
                    return;
                }
                this._reflexionsLimitCommand = value;
                this.OnPropertyChanged("ReflexionsLimitCommand");
            }
        }
        
        public ICommand InstrumentalBroadeningCommand
        {
            get
            {
                return this._instrumentalBroadeningCommand;
            }
            private set
            {
                if (object.Equals(this._instrumentalBroadeningCommand, value))
                {
                    return;
                }
                this._instrumentalBroadeningCommand = value;
                // No property here reads another, so the settings commands can be assigned in any
                // order. Setting InstrumentalBroadeningCommand before or after its neighbours
                // gives the same final state, and only the order of notifications differs.
                this.OnPropertyChanged("InstrumentalBroadeningCommand");
            }
        }
        
        public ICommand PlotRangeCommand
        {
            get
            {
                return this._plotRangeCommand;
            }
            private set
            {
                if (object.Equals(this._plotRangeCommand, value))
                {
                    return;
                }
                this._plotRangeCommand = value;
                this.OnPropertyChanged("PlotRangeCommand");
            }
        }
        
        public ICommand SetPlotTitleCommand
        {
            get
            {
                return this._setPlotTitleCommand;
            }
            private set
            {
                if (object.Equals(this._setPlotTitleCommand, value))
                {
                    return;
                }
                this._setPlotTitleCommand = value;
                // The set and show title commands are two independent slots. One may be null while
                // the other holds a command, and each getter reports only its own field.
                this.OnPropertyChanged("SetPlotTitleCommand");
            }
        }
        
        /// <summary>
        /// Despite the Show prefix, this and the other Show properties hold commands, not bool
        /// states. Nothing in them records whether a title, legend, grid, overlay, labels or shadow
        /// is currently shown.
        /// </summary>
        public ICommand ShowPlotTitleCommand
        {
            get
            {
                return this._showPlotTitleCommand;
            }
            private set
            {
                if (object.Equals(this._showPlotTitleCommand, value))
                {
                    return;
                }
                this._showPlotTitleCommand = value;
                this.OnPropertyChanged("ShowPlotTitleCommand");
            }
        }
        
        public ICommand ShowLegendCommand
        {
            get
            {
                return this._showLegendCommand;
            }
            private set
            {
                if (object.Equals(this._showLegendCommand, value))
                {
                    return;
                }
                this._showLegendCommand = value;
                this.OnPropertyChanged("ShowLegendCommand");
            }
        }
        
        public ICommand ShowGridLinesCommand
        {
            get
            {
                return this._showGridLinesCommand;
            }
            private set
            {
                if (object.Equals(this._showGridLinesCommand, value))
                {
                    return;
                }
                this._showGridLinesCommand = value;
                this.OnPropertyChanged("ShowGridLinesCommand");
            }
        }
        
        public ICommand GridLinesColorCommand
        {
            get
            {
                return this._gridLinesColorCommand;
            }
            private set
            {
                if (object.Equals(this._gridLinesColorCommand, value))
                {
                    return;
                }
                this._gridLinesColorCommand = value;
                // Only the command is stored. No colour value is held or compared here, so a
                // colour changing elsewhere raises nothing under this name.
                this.OnPropertyChanged("GridLinesColorCommand");
            }
        }
        
        public ICommand FileAssociationsCommand
        {
            get
            {
                return this._fileAssociationsCommand;
            }
            private set
            {
                if (object.Equals(this._fileAssociationsCommand, value))
                {
                    return;
                }
                this._fileAssociationsCommand = value;
                this.OnPropertyChanged("FileAssociationsCommand");
            }
        }
        
        public ICommand FontsCommand
        {
            get
            {
                return this._fontsCommand;
            }
            private set
            {
                if (object.Equals(this._fontsCommand, value))
                {
                    return;
                }
                this._fontsCommand = value;
                this.OnPropertyChanged("FontsCommand");
            }
        }
        
        public ICommand GalleryCommand
        {
            get
            {
                return this._galleryCommand;
            }
            private set
            {
                if (object.Equals(this._galleryCommand, value))
                {
                    return;
                }
                this._galleryCommand = value;
                this.OnPropertyChanged("GalleryCommand");
            }
        }
        
        public ICommand LogWindowCommand
        {
            get
            {
                return this._logWindowCommand;
            }
            private set
            {
                if (object.Equals(this._logWindowCommand, value))
                {
                    return;
                }
                this._logWindowCommand = value;
                // LogWindowCommand and LogScaleCommand further down share only a prefix. Each has
                // its own field and its own notification name.
                this.OnPropertyChanged("LogWindowCommand");
            }
        }
        
        public ICommand ZoomInCommand
        {
            get
            {
                return this._zoomInCommand;
            }
            private set
            {
                if (object.Equals(this._zoomInCommand, value))
                {
                    return;
                }
                this._zoomInCommand = value;
                // Trace: assigning ZoomInCommand and then ZoomOutCommand raises "ZoomInCommand"
                // first. A listener handling that first name still reads ZoomOutCommand's earlier
                // value, which is null if it was never set, and sees the new one only after the
                // second notification.
                this.OnPropertyChanged("ZoomInCommand");
            }
        }
        
        public ICommand ZoomOutCommand
        {
            get
            {
                return this._zoomOutCommand;
            }
            private set
            {
                if (object.Equals(this._zoomOutCommand, value))
                {
                    return;
                }
                this._zoomOutCommand = value;
                this.OnPropertyChanged("ZoomOutCommand");
            }
        }
        
        /// <summary>
        /// Drawing order commands. These four are separate properties. Assigning one sends no
        /// notification for the others, so each has to be assigned on its own.
        /// </summary>
        public ICommand BringForwardCommand
        {
            get
            {
                return this._bringForwardCommand;
            }
            private set
            {
                if (object.Equals(this._bringForwardCommand, value))
                {
                    return;
                }
                this._bringForwardCommand = value;
                this.OnPropertyChanged("BringForwardCommand");
            }
        }
        
        public ICommand BringToFrontCommand
        {
            get
            {
                return this._bringToFrontCommand;
            }
            private set
            {
                if (object.Equals(this._bringToFrontCommand, value))
                {
                    return;
                }
                this._bringToFrontCommand = value;
                this.OnPropertyChanged("BringToFrontCommand");
            }
        }
        
        public ICommand SendBackwardCommand
        {
            get
            {
                return this._sendBackwardCommand;
            }
            private set
            {
                if (object.Equals(this._sendBackwardCommand, value))
                {
                    return;
                }
                this._sendBackwardCommand = value;
                this.OnPropertyChanged("SendBackwardCommand");
            }
        }
        
        public ICommand SendToBackCommand
        {
            get
            {
                return this._sendToBackCommand;
            }
            private set
            {
                if (object.Equals(this._sendToBackCommand, value))
                {
                    return;
                }
                // Trace: assigning the four drawing-order commands with fresh instances raises
                // four names, in assignment order. Assigning them again with the same four
                // instances raises none. Swapping only SendToBackCommand raises just this name.
                this._sendToBackCommand = value;
                this.OnPropertyChanged("SendToBackCommand");
            }
        }
        
        public ICommand PeakCommand
        {
            get
            {
                // Like every getter here, this returns null until the slot is assigned. Code that
                // calls a method on the result must allow for that.
                return this._peakCommand;
            }
            private set
            {
                if (object.Equals(this._peakCommand, value))
                {
                    return;
                }
                this._peakCommand = value;
                this.OnPropertyChanged("PeakCommand");
            }
        }
        
        public ICommand ShowPeakOverlayCommand
        {
            get
            {
                return this._showPeakOverlayCommand;
            }
            private set
            {
                if (object.Equals(this._showPeakOverlayCommand, value))
                {
                    return;
                }
                this._showPeakOverlayCommand = value;
                this.OnPropertyChanged("ShowPeakOverlayCommand");
            }
        }
        
        public ICommand ShowLabelsCommand
        {
            get
            {
                return this._showLabelsCommand;
            }
            private set
            {
                if (object.Equals(this._showLabelsCommand, value))
                {
                    return;
                }
                this._showLabelsCommand = value;
                this.OnPropertyChanged("ShowLabelsCommand");
            }
        }
        
        public ICommand ShowShadowCommand
        {
            get
            {
                return this._showShadowCommand;
            }
            private set
            {
                if (object.Equals(this._showShadowCommand, value))
                {
                    return;
                }
                this._showShadowCommand = value;
                this.OnPropertyChanged("ShowShadowCommand");
            }
        }
        
        public ICommand LineStyleCommand
        {
            get
            {
                return this._lineStyleCommand;
            }
            private set
            {
                if (object.Equals(this._lineStyleCommand, value))
                {
                    return;
                }
                this._lineStyleCommand = value;
                this.OnPropertyChanged("LineStyleCommand");
            }
        }
        
        public ICommand LineWidthCommand
        {
            get
            {
                return this._lineWidthCommand;
            }
            private set
            {
                if (object.Equals(this._lineWidthCommand, value))
                {
                    return;
                }
                this._lineWidthCommand = value;
                // Only a command is held here. No width value is stored or range-checked in this
                // setter, so any limit on line width is not enforced by this property.
                this.OnPropertyChanged("LineWidthCommand");
            }
        }
        
        public ICommand MarkerStyleCommand
        {
            get
            {
                return this._markerStyleCommand;
            }
            private set
            {
                if (object.Equals(this._markerStyleCommand, value))
                {
                    return;
                }
                this._markerStyleCommand = value;
                this.OnPropertyChanged("MarkerStyleCommand");
            }
        }
        
        public ICommand MarkerSizeCommand
        {
            get
            {
                return this._markerSizeCommand;
            }
            private set
            {
                if (object.Equals(this._markerSizeCommand, value))
                {
                    return;
                }
                this._markerSizeCommand = value;
                this.OnPropertyChanged("MarkerSizeCommand");
            }
        }
        
        public ICommand FillOpacityCommand
        {
            get
            {
                return this._fillOpacityCommand;
            }
            private set
            {
                if (object.Equals(this._fillOpacityCommand, value))
                {
                    return;
                }
                this._fillOpacityCommand = value;
                // As with the width and size slots nearby, an ICommand is stored, not an opacity,
                // so no opacity value passes through this guard.
                this.OnPropertyChanged("FillOpacityCommand");
            }
        }
        
        public ICommand UseSolidFillCommand
        {
            get
            {
                return this._useSolidFillCommand;
            }
            private set
            {
                if (object.Equals(this._useSolidFillCommand, value))
                {
                    return;
                }
                this._useSolidFillCommand = value;
                // This holds a command, not the fill mode. Reading it says nothing about whether
                // solid fill is on.
                this.OnPropertyChanged("UseSolidFillCommand");
            }
        }
        
        public ICommand XScaleCommand
        {
            get
            {
                return this._xScaleCommand;
            }
            private set
            {
                if (object.Equals(this._xScaleCommand, value))
                {
                    return;
                }
                this._xScaleCommand = value;
                this.OnPropertyChanged("XScaleCommand");
            }
        }
        
        public ICommand PatternColorCommand
        {
            get
            {
                return this._patternColorCommand;
            }
            private set
            {
                if (object.Equals(this._patternColorCommand, value))
                {
                    return;
                }
                this._patternColorCommand = value;
                this.OnPropertyChanged("PatternColorCommand");
            }
        }
        
        /// <summary>
        /// AutoSetYScaleCommand and AutoScaleYCommand further down are different properties with
        /// different fields and names. A control bound to one never picks up assignments to the
        /// other.
        /// </summary>
        public ICommand AutoSetYScaleCommand
        {
            get
            {
                return this._autoSetYScaleCommand;
            }
            private set
            {
                if (object.Equals(this._autoSetYScaleCommand, value))
                {
                    return;
                }
                this._autoSetYScaleCommand = value;
                this.OnPropertyChanged("AutoSetYScaleCommand");
            }
        }
        
        /// <summary>
        /// Label commands. Each kind of label has its own command and notification name. The
        /// threshold command further down is assigned and announced separately from them.
        /// </summary>
        public ICommand LabelHKLCommand
        {
            get
            {
                return this._labelHKLCommand;
            }
            private set
            {
                if (object.Equals(this._labelHKLCommand, value))
                {
                    return;
                }
                this._labelHKLCommand = value;
                // Trace: assigning all five label-kind commands with new instances raises five
                // notifications, in assignment order. Reassigning only LabelTwoThetaCommand
                // afterwards raises just that one name.
                this.OnPropertyChanged("LabelHKLCommand");
            }
        }
        
        public ICommand LabelDSpacingCommand
        {
            get
            {
                return this._labelDSpacingCommand;
            }
            private set
            {
                if (object.Equals(this._labelDSpacingCommand, value))
                {
                    return;
                }
                this._labelDSpacingCommand = value;
                this.OnPropertyChanged("LabelDSpacingCommand");
            }
        }
        
        public ICommand LabelRelativeIntensityCommand
        {
            get
            {
                return this._labelRelativeIntensityCommand;
            }
            private set
            {
                if (object.Equals(this._labelRelativeIntensityCommand, value))
                {
                    return;
                }
                this._labelRelativeIntensityCommand = value;
                this.OnPropertyChanged("LabelRelativeIntensityCommand");
            }
        }
        
        public ICommand LabelPhaseNameCommand
        {
            get
            {
                return this._labelPhaseNameCommand;
            }
            private set
            {
                if (object.Equals(this._labelPhaseNameCommand, value))
                {
                    return;
                }
                this._labelPhaseNameCommand = value;
                this.OnPropertyChanged("LabelPhaseNameCommand");
            }
        }
        
        public ICommand LabelTwoThetaCommand
        {
            get
            {
                return this._labelTwoThetaCommand;
            }
            private set
            {
                if (object.Equals(this._labelTwoThetaCommand, value))
                {
                    return;
                }
                this._labelTwoThetaCommand = value;
                this.OnPropertyChanged("LabelTwoThetaCommand");
            }
        }
        
        public ICommand LabelThresholdCommand
        {
            get
            {
                return this._labelThresholdCommand;
            }
            private set
            {
                if (object.Equals(this._labelThresholdCommand, value))
                {
                    return;
                }
                this._labelThresholdCommand = value;
                this.OnPropertyChanged("LabelThresholdCommand");
            }
        }
        
        public ICommand VisualizeCrystalStructureCommand
        {
            get
            {
                return this._visualizeCrystalStructureCommand;
            }
            private set
            {
                if (object.Equals(this._visualizeCrystalStructureCommand, value))
                {
                    return;
                }
                this._visualizeCrystalStructureCommand = value;
                this.OnPropertyChanged("VisualizeCrystalStructureCommand");
            }
        }
        
        /// <summary>
        /// This command is independent of PreserveUnitCellSymmetry. Assigning it neither reads the
        /// flag nor runs the symmetry hook, and flipping the flag leaves this slot untouched.
        /// </summary>
        public ICommand RestoreOriginalCellCommand
        {
            get
            {
                return this._restoreOriginalCellCommand;
            }
            private set
            {
                if (object.Equals(this._restoreOriginalCellCommand, value))
                {
                    return;
                }
                this._restoreOriginalCellCommand = value;
                this.OnPropertyChanged("RestoreOriginalCellCommand");
            }
        }
        
        /// <summary>
        /// This command and the PreserveUnitCellSymmetry flag below are separate properties.
        /// Assigning the command notifies under the command's name only, and a change of the flag
        /// does not refresh the command.
        /// </summary>
        public ICommand PreserveUnitCellSymmetryCommand
        {
            get
            {
                return this._preserveUnitCellSymmetryCommand;
            }
            private set
            {
                if (object.Equals(this._preserveUnitCellSymmetryCommand, value))
                {
                    return;
                }
                this._preserveUnitCellSymmetryCommand = value;
                // Assigning this command never calls OnPreserveUnitCellSymmetryChanged. Only
                // writes to the bool flag below reach that hook.
                this.OnPropertyChanged("PreserveUnitCellSymmetryCommand");
            }
        }
        
        /// <summary>
        /// Unlike the command properties in this file, this flag has a public setter, so views and
        /// other classes can change it directly. Every real change runs the symmetry hook first and
        /// then notifies bindings.
        /// </summary>
        public bool PreserveUnitCellSymmetry
        {
            get
            {
                // While the hook runs, this getter already returns the new value. If the hook
                // writes the opposite value, a nested change stores it, calls the hook again and
                // notifies. The outer setter then notifies a second time, with the flag left at
                // the value the hook wrote.
                return this._preserveUnitCellSymmetry;
            }
            // Trace from false: writing true runs the hook and notifies. Writing true again does
            // neither. Writing false runs the hook and notifies again, so three writes give two
            // hook calls and two notifications.
            set
            {
                // Assigning the current value does nothing here. The hook is not run and no
                // notification goes out, so repeated identical writes from a two-way binding cost
                // nothing and cannot trigger the hook twice.
                if (this._preserveUnitCellSymmetry == value)
                {
                    return;
                }
                // The field is stored before the hook runs, so the hook and anything it calls read
                // the new value through the getter. If the hook writes the same value back, the
                // guard above returns at once instead of starting a second round.
                this._preserveUnitCellSymmetry = value;
                // The hook runs before PropertyChanged is raised. Anything handling the
                // notification therefore sees the state the hook leaves behind. Swapping these two
                // lines would let the user interface react before that work is done. If the hook
                // throws, the field keeps the new value but no notification is sent, so the view
                // and the stored flag can disagree until the next change.
                this.OnPreserveUnitCellSymmetryChanged();
                // Raised last, after both the field and the hook, so this is the final step of a
                // change. The string must match the property name for bindings to update.
                this.OnPropertyChanged("PreserveUnitCellSymmetry");
            }
        }
        
        /// <summary>
        /// Window layout commands. MaximizeCommand's header is a separate string property, so a
        /// binding on the header needs its own notification when the text changes.
        /// </summary>
        public ICommand MaximizeCommand
        {
            get
            {
                return this._maximizeCommand;
            }
            private set
            {
                if (object.Equals(this._maximizeCommand, value))
                {
                    return;
                }
                this._maximizeCommand = value;
                this.OnPropertyChanged("MaximizeCommand");
            }
        }
        
        /// <summary>
        /// Header text that goes with MaximizeCommand. Only this class can set it, and it is
        /// announced separately from the command itself.
        /// </summary>
        public string MaximizeCommandHeader
        {
            get
            {
                return this._maximizeCommandHeader;
            }
            private set
            {
                // Same exact, ordinal match as the export header: only a change in at least one
                // character, or to or from null, raises a notification.
                if (string.Equals(this._maximizeCommandHeader, value, StringComparison.Ordinal))
                {
                    return;
                }
                // Trace: null to "A" notifies, and "A" to "A" is silent. "A" to "a" notifies, "a"
                // to "" notifies, and "" to null notifies once more.
                this._maximizeCommandHeader = value;
                this.OnPropertyChanged("MaximizeCommandHeader");
            }
        }
        
        public ICommand MinimizeCommand
        {
            get
            {
                return this._minimizeCommand;
            }
            private set
            {
                if (object.Equals(this._minimizeCommand, value))
                {
                    return;
                }
                this._minimizeCommand = value;
                // Unlike MaximizeCommand, this command has no paired header property here, so no
                // text for it is announced by this class.
                this.OnPropertyChanged("MinimizeCommand");
            }
        }
        
        public ICommand TileWindowsCommand
        {
            get
            {
                return this._tileWindowsCommand;
            }
            private set
            {
                if (object.Equals(this._tileWindowsCommand, value))
                {
                    return;
                }
                this._tileWindowsCommand = value;
                this.OnPropertyChanged("TileWindowsCommand");
            }
        }
        
        public ICommand StackWindowsCommand
        {
            get
            {
                return this._stackWindowsCommand;
            }
            private set
            {
                if (object.Equals(this._stackWindowsCommand, value))
                {
                    return;
                }
                this._stackWindowsCommand = value;
                this.OnPropertyChanged("StackWindowsCommand");
            }
        }
        
        public ICommand ScreenToolCommand
        {
            get
            {
                return this._screenToolCommand;
            }
            private set
            {
                if (object.Equals(this._screenToolCommand, value))
                {
                    return;
                }
                this._screenToolCommand = value;
                this.OnPropertyChanged("ScreenToolCommand");
            }
        }
        
        /// <summary>
        /// PatternsCommand and PatternColorCommand earlier on are different slots. An assignment to
        /// one raises nothing under the other's name.
        /// </summary>
        public ICommand PatternsCommand
        {
            get
            {
                return this._patternsCommand;
            }
            private set
            {
                if (object.Equals(this._patternsCommand, value))
                {
                    return;
                }
                this._patternsCommand = value;
                this.OnPropertyChanged("PatternsCommand");
            }
        }
        
        public ICommand InspectorCommand
        {
            get
            {
                return this._inspectorCommand;
            }
            private set
            {
                if (object.Equals(this._inspectorCommand, value))
                {
                    return;
                }
                this._inspectorCommand = value;
                this.OnPropertyChanged("InspectorCommand");
            }
        }
        
        public ICommand NotesCommand
        {
            get
            {
                return this._notesCommand;
            }
            private set
            {
                if (object.Equals(this._notesCommand, value))
                {
                    return;
                }
                this._notesCommand = value;
                this.OnPropertyChanged("NotesCommand");
            }
        }
        
        public ICommand ParametersCommand
        {
            get
            {
                return this._parametersCommand;
            }
            private set
            {
                if (object.Equals(this._parametersCommand, value))
                {
                    return;
                }
                this._parametersCommand = value;
                this.OnPropertyChanged("ParametersCommand");
            }
        }
        
        public ICommand LogScaleCommand
        {
            get
            {
                return this._logScaleCommand;
            }
            private set
            {
                if (object.Equals(this._logScaleCommand, value))
                {
                    return;
                }
                this._logScaleCommand = value;
                // This holds a command only. Nothing here records whether the scale is currently
                // logarithmic.
                this.OnPropertyChanged("LogScaleCommand");
            }
        }
        
        public ICommand LoupeCommand
        {
            get
            {
                return this._loupeCommand;
            }
            private set
            {
                if (object.Equals(this._loupeCommand, value))
                {
                    return;
                }
                this._loupeCommand = value;
                this.OnPropertyChanged("LoupeCommand");
            }
        }
        
        public ICommand RulerCommand
        {
            get
            {
                return this._rulerCommand;
            }
            private set
            {
                if (object.Equals(this._rulerCommand, value))
                {
                    return;
                }
                this._rulerCommand = value;
                this.OnPropertyChanged("RulerCommand");
            }
        }
        
        public ICommand CursorCommand
        {
            get
            {
                return this._cursorCommand;
            }
            private set
            {
                if (object.Equals(this._cursorCommand, value))
                {
                    return;
                }
                this._cursorCommand = value;
                this.OnPropertyChanged("CursorCommand");
            }
        }
        
        public ICommand PeakTipsCommand
        {
            get
            {
                return this._peakTipsCommand;
            }
            private set
            {
                if (object.Equals(this._peakTipsCommand, value))
                {
                    return;
                }
                this._peakTipsCommand = value;
                this.OnPropertyChanged("PeakTipsCommand");
            }
        }
        
        /// <summary>
        /// PeakLabelsCommand, ShowLabelsCommand and the label-kind commands are all separate slots
        /// with separate notifications. A control bound to one never refreshes when another is
        /// reassigned.
        /// </summary>
        public ICommand PeakLabelsCommand
        {
            get
            {
                return this._peakLabelsCommand;
            }
            private set
            {
                if (object.Equals(this._peakLabelsCommand, value))
                {
                    return;
                }
                this._peakLabelsCommand = value;
                this.OnPropertyChanged("PeakLabelsCommand");
            }
        }
        
        public ICommand AutoScaleYCommand
        {
            get
            {
                return this._autoScaleYCommand;
            }
            private set
            {
                if (object.Equals(this._autoScaleYCommand, value))
                {
                    return;
                }
                this._autoScaleYCommand = value;
                this.OnPropertyChanged("AutoScaleYCommand");
            }
        }
        
        /// <summary>
        /// Notifies under its own name only and shares no notification with AutoScaleYCommand
        /// above. Assigning one of the two leaves controls bound to the other unchanged.
        /// </summary>
        public ICommand AutoScaleXYCommand
        {
            get
            {
                return this._autoScaleXYCommand;
            }
            private set
            {
                if (object.Equals(this._autoScaleXYCommand, value))
                {
                    return;
                }
                this._autoScaleXYCommand = value;
                // This is the last command slot. Every slot follows the same order: compare with
                // the field, return on a match, write the field, then raise the exact property
                // name. A new slot that changes that order would notify listeners before the
                // getter returns the new value.
                this.OnPropertyChanged("AutoScaleXYCommand");
            }
        }
    }
}
