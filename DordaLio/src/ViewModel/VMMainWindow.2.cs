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
                return this.un;
            }
            private set
            {
                // The static object.Equals accepts null on either side, so clearing a command or
                // setting one for the first time never throws. For commands that do not override
                // Equals this is a reference check. A new command object always raises a
                // notification, even if it behaves like the old one.
                if (object.Equals(this.un, value))
                {
                    return;
                }
                // The field is written before PropertyChanged is raised, so a binding reacting to
                // the event reads the new command through the getter, not the old one.
                this.un = value;
                // The string must equal the property name exactly. WPF bindings ignore a
                // notification under any other name, so a renamed property with a stale string
                // stops updating the view without any error.
                this.OnPropertyChanged("SortByVisibilityCommand");
            }
        }
        
        public ICommand SortByColourCommand
        {
            get
            {
                return this.uo;
            }
            private set
            {
                if (object.Equals(this.uo, value))
                {
                    return;
                }
                this.uo = value;
                this.OnPropertyChanged("SortByColourCommand");
            }
        }
        
        public ICommand SortByKindCommand
        {
            get
            {
                return this.up;
            }
            private set
            {
                if (object.Equals(this.up, value))
                {
                    return;
                }
                this.up = value;
                this.OnPropertyChanged("SortByKindCommand");
            }
        }
        
        public ICommand SelectVisibleCommand
        {
            get
            {
                return this.uq;
            }
            private set
            {
                if (object.Equals(this.uq, value))
                {
                    return;
                }
                this.uq = value;
                this.OnPropertyChanged("SelectVisibleCommand");
            }
        }
        
        public ICommand SelectHiddenCommand
        {
            get
            {
                return this.ur;
            }
            private set
            {
                if (object.Equals(this.ur, value))
                {
                    return;
                }
                this.ur = value;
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
                return this.us;
            }
            private set
            {
                if (object.Equals(this.us, value))
                {
                    return;
                }
                this.us = value;
                this.OnPropertyChanged("NewCommand");
            }
        }
        
        public ICommand OpenCommand
        {
            get
            {
                return this.ut;
            }
            private set
            {
                if (object.Equals(this.ut, value))
                {
                    return;
                }
                this.ut = value;
                this.OnPropertyChanged("OpenCommand");
            }
        }
        
        public ICommand CloseCommand
        {
            get
            {
                return this.uu;
            }
            private set
            {
                if (object.Equals(this.uu, value))
                {
                    return;
                }
                this.uu = value;
                this.OnPropertyChanged("CloseCommand");
            }
        }
        
        public ICommand SaveCommand
        {
            get
            {
                return this.uv;
            }
            private set
            {
                if (object.Equals(this.uv, value))
                {
                    return;
                }
                this.uv = value;
                this.OnPropertyChanged("SaveCommand");
            }
        }
        
        public ICommand SaveAsCommand
        {
            get
            {
                return this.uw;
            }
            private set
            {
                if (object.Equals(this.uw, value))
                {
                    return;
                }
                this.uw = value;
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
                return this.ux;
            }
            private set
            {
                if (object.Equals(this.ux, value))
                {
                    return;
                }
                this.ux = value;
                this.OnPropertyChanged("ExportProfileCommand");
            }
        }
        
        public ICommand ExportGraphicsCommand
        {
            get
            {
                return this.uy;
            }
            private set
            {
                if (object.Equals(this.uy, value))
                {
                    return;
                }
                this.uy = value;
                this.OnPropertyChanged("ExportGraphicsCommand");
            }
        }
        
        public ICommand ExportReflexionsCommand
        {
            get
            {
                return this.uz;
            }
            private set
            {
                if (object.Equals(this.uz, value))
                {
                    return;
                }
                this.uz = value;
                this.OnPropertyChanged("ExportReflexionsCommand");
            }
        }
        
        public ICommand ExportStructureFactorsCommand
        {
            get
            {
                return this.va;
            }
            private set
            {
                if (object.Equals(this.va, value))
                {
                    return;
                }
                this.va = value;
                this.OnPropertyChanged("ExportStructureFactorsCommand");
            }
        }
        
        public ICommand ExportCMTXCommand
        {
            get
            {
                return this.vb;
            }
            private set
            {
                if (object.Equals(this.vb, value))
                {
                    return;
                }
                this.vb = value;
                this.OnPropertyChanged("ExportCMTXCommand");
            }
        }
        
        public ICommand ExportCIFCommand
        {
            get
            {
                return this.vc;
            }
            private set
            {
                if (object.Equals(this.vc, value))
                {
                    return;
                }
                this.vc = value;
                this.OnPropertyChanged("ExportCIFCommand");
            }
        }
        
        public ICommand CopyGraphicsCommand
        {
            get
            {
                return this.vd;
            }
            private set
            {
                if (object.Equals(this.vd, value))
                {
                    return;
                }
                this.vd = value;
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
                return this.ve;
            }
            private set
            {
                if (object.Equals(this.ve, value))
                {
                    return;
                }
                this.ve = value;
                this.OnPropertyChanged("PageSetupCommand");
            }
        }
        
        public ICommand PrintCommand
        {
            get
            {
                return this.vf;
            }
            private set
            {
                if (object.Equals(this.vf, value))
                {
                    return;
                }
                this.vf = value;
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
                return this.vg;
            }
            private set
            {
                // Ordinal comparison checks characters exactly, with no culture or case rules, so
                // text that differs only in case still counts as a change and is announced. Two
                // nulls compare equal and raise nothing. Null and an empty string differ, so
                // switching between them does notify.
                if (string.Equals(this.vg, value, StringComparison.Ordinal))
                {
                    return;
                }
                this.vg = value;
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
                return this.vh;
            }
            private set
            {
                if (object.Equals(this.vh, value))
                {
                    return;
                }
                this.vh = value;
                this.OnPropertyChanged("PreferencesCommand");
            }
        }
        
        public ICommand WavelengthCommand
        {
            get
            {
                return this.vi;
            }
            private set
            {
                if (object.Equals(this.vi, value))
                {
                    return;
                }
                this.vi = value;
                this.OnPropertyChanged("WavelengthCommand");
            }
        }
        
        public ICommand ReflexionsLimitCommand
        {
            get
            {
                return this.vj;
            }
            private set
            {
                if (object.Equals(this.vj, value))
                {
                    return;
                }
                this.vj = value;
                this.OnPropertyChanged("ReflexionsLimitCommand");
            }
        }
        
        public ICommand InstrumentalBroadeningCommand
        {
            get
            {
                return this.vk;
            }
            private set
            {
                if (object.Equals(this.vk, value))
                {
                    return;
                }
                this.vk = value;
                this.OnPropertyChanged("InstrumentalBroadeningCommand");
            }
        }
        
        public ICommand PlotRangeCommand
        {
            get
            {
                return this.vl;
            }
            private set
            {
                if (object.Equals(this.vl, value))
                {
                    return;
                }
                this.vl = value;
                this.OnPropertyChanged("PlotRangeCommand");
            }
        }
        
        public ICommand SetPlotTitleCommand
        {
            get
            {
                return this.vm;
            }
            private set
            {
                if (object.Equals(this.vm, value))
                {
                    return;
                }
                this.vm = value;
                this.OnPropertyChanged("SetPlotTitleCommand");
            }
        }
        
        public ICommand ShowPlotTitleCommand
        {
            get
            {
                return this.vn;
            }
            private set
            {
                if (object.Equals(this.vn, value))
                {
                    return;
                }
                this.vn = value;
                this.OnPropertyChanged("ShowPlotTitleCommand");
            }
        }
        
        public ICommand ShowLegendCommand
        {
            get
            {
                return this.vo;
            }
            private set
            {
                if (object.Equals(this.vo, value))
                {
                    return;
                }
                this.vo = value;
                this.OnPropertyChanged("ShowLegendCommand");
            }
        }
        
        public ICommand ShowGridLinesCommand
        {
            get
            {
                return this.vp;
            }
            private set
            {
                if (object.Equals(this.vp, value))
                {
                    return;
                }
                this.vp = value;
                this.OnPropertyChanged("ShowGridLinesCommand");
            }
        }
        
        public ICommand GridLinesColorCommand
        {
            get
            {
                return this.vq;
            }
            private set
            {
                if (object.Equals(this.vq, value))
                {
                    return;
                }
                this.vq = value;
                this.OnPropertyChanged("GridLinesColorCommand");
            }
        }
        
        public ICommand FileAssociationsCommand
        {
            get
            {
                return this.vr;
            }
            private set
            {
                if (object.Equals(this.vr, value))
                {
                    return;
                }
                this.vr = value;
                this.OnPropertyChanged("FileAssociationsCommand");
            }
        }
        
        public ICommand FontsCommand
        {
            get
            {
                return this.vs;
            }
            private set
            {
                if (object.Equals(this.vs, value))
                {
                    return;
                }
                this.vs = value;
                this.OnPropertyChanged("FontsCommand");
            }
        }
        
        public ICommand GalleryCommand
        {
            get
            {
                return this.vt;
            }
            private set
            {
                if (object.Equals(this.vt, value))
                {
                    return;
                }
                this.vt = value;
                this.OnPropertyChanged("GalleryCommand");
            }
        }
        
        public ICommand LogWindowCommand
        {
            get
            {
                return this.vu;
            }
            private set
            {
                if (object.Equals(this.vu, value))
                {
                    return;
                }
                this.vu = value;
                this.OnPropertyChanged("LogWindowCommand");
            }
        }
        
        public ICommand ZoomInCommand
        {
            get
            {
                return this.vv;
            }
            private set
            {
                if (object.Equals(this.vv, value))
                {
                    return;
                }
                this.vv = value;
                this.OnPropertyChanged("ZoomInCommand");
            }
        }
        
        public ICommand ZoomOutCommand
        {
            get
            {
                return this.vw;
            }
            private set
            {
                if (object.Equals(this.vw, value))
                {
                    return;
                }
                this.vw = value;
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
                return this.vx;
            }
            private set
            {
                if (object.Equals(this.vx, value))
                {
                    return;
                }
                this.vx = value;
                this.OnPropertyChanged("BringForwardCommand");
            }
        }
        
        public ICommand BringToFrontCommand
        {
            get
            {
                return this.vy;
            }
            private set
            {
                if (object.Equals(this.vy, value))
                {
                    return;
                }
                this.vy = value;
                this.OnPropertyChanged("BringToFrontCommand");
            }
        }
        
        public ICommand SendBackwardCommand
        {
            get
            {
                return this.vz;
            }
            private set
            {
                if (object.Equals(this.vz, value))
                {
                    return;
                }
                this.vz = value;
                this.OnPropertyChanged("SendBackwardCommand");
            }
        }
        
        public ICommand SendToBackCommand
        {
            get
            {
                return this.wa;
            }
            private set
            {
                if (object.Equals(this.wa, value))
                {
                    return;
                }
                this.wa = value;
                this.OnPropertyChanged("SendToBackCommand");
            }
        }
        
        public ICommand PeakCommand
        {
            get
            {
                return this.wb;
            }
            private set
            {
                if (object.Equals(this.wb, value))
                {
                    return;
                }
                this.wb = value;
                this.OnPropertyChanged("PeakCommand");
            }
        }
        
        public ICommand ShowPeakOverlayCommand
        {
            get
            {
                return this.wc;
            }
            private set
            {
                if (object.Equals(this.wc, value))
                {
                    return;
                }
                this.wc = value;
                this.OnPropertyChanged("ShowPeakOverlayCommand");
            }
        }
        
        public ICommand ShowLabelsCommand
        {
            get
            {
                return this.wd;
            }
            private set
            {
                if (object.Equals(this.wd, value))
                {
                    return;
                }
                this.wd = value;
                this.OnPropertyChanged("ShowLabelsCommand");
            }
        }
        
        public ICommand ShowShadowCommand
        {
            get
            {
                return this.we;
            }
            private set
            {
                if (object.Equals(this.we, value))
                {
                    return;
                }
                this.we = value;
                this.OnPropertyChanged("ShowShadowCommand");
            }
        }
        
        public ICommand LineStyleCommand
        {
            get
            {
                return this.wf;
            }
            private set
            {
                if (object.Equals(this.wf, value))
                {
                    return;
                }
                this.wf = value;
                this.OnPropertyChanged("LineStyleCommand");
            }
        }
        
        public ICommand LineWidthCommand
        {
            get
            {
                return this.wg;
            }
            private set
            {
                if (object.Equals(this.wg, value))
                {
                    return;
                }
                this.wg = value;
                this.OnPropertyChanged("LineWidthCommand");
            }
        }
        
        public ICommand MarkerStyleCommand
        {
            get
            {
                return this.wh;
            }
            private set
            {
                if (object.Equals(this.wh, value))
                {
                    return;
                }
                this.wh = value;
                this.OnPropertyChanged("MarkerStyleCommand");
            }
        }
        
        public ICommand MarkerSizeCommand
        {
            get
            {
                return this.wi;
            }
            private set
            {
                if (object.Equals(this.wi, value))
                {
                    return;
                }
                this.wi = value;
                this.OnPropertyChanged("MarkerSizeCommand");
            }
        }
        
        public ICommand FillOpacityCommand
        {
            get
            {
                return this.wj;
            }
            private set
            {
                if (object.Equals(this.wj, value))
                {
                    return;
                }
                this.wj = value;
                this.OnPropertyChanged("FillOpacityCommand");
            }
        }
        
        public ICommand UseSolidFillCommand
        {
            get
            {
                return this.wk;
            }
            private set
            {
                if (object.Equals(this.wk, value))
                {
                    return;
                }
                this.wk = value;
                this.OnPropertyChanged("UseSolidFillCommand");
            }
        }
        
        public ICommand XScaleCommand
        {
            get
            {
                return this.wl;
            }
            private set
            {
                if (object.Equals(this.wl, value))
                {
                    return;
                }
                this.wl = value;
                this.OnPropertyChanged("XScaleCommand");
            }
        }
        
        public ICommand PatternColorCommand
        {
            get
            {
                return this.wm;
            }
            private set
            {
                if (object.Equals(this.wm, value))
                {
                    return;
                }
                this.wm = value;
                this.OnPropertyChanged("PatternColorCommand");
            }
        }
        
        public ICommand AutoSetYScaleCommand
        {
            get
            {
                return this.wn;
            }
            private set
            {
                if (object.Equals(this.wn, value))
                {
                    return;
                }
                this.wn = value;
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
                return this.wo;
            }
            private set
            {
                if (object.Equals(this.wo, value))
                {
                    return;
                }
                this.wo = value;
                this.OnPropertyChanged("LabelHKLCommand");
            }
        }
        
        public ICommand LabelDSpacingCommand
        {
            get
            {
                return this.wp;
            }
            private set
            {
                if (object.Equals(this.wp, value))
                {
                    return;
                }
                this.wp = value;
                this.OnPropertyChanged("LabelDSpacingCommand");
            }
        }
        
        public ICommand LabelRelativeIntensityCommand
        {
            get
            {
                return this.wq;
            }
            private set
            {
                if (object.Equals(this.wq, value))
                {
                    return;
                }
                this.wq = value;
                this.OnPropertyChanged("LabelRelativeIntensityCommand");
            }
        }
        
        public ICommand LabelPhaseNameCommand
        {
            get
            {
                return this.wr;
            }
            private set
            {
                if (object.Equals(this.wr, value))
                {
                    return;
                }
                this.wr = value;
                this.OnPropertyChanged("LabelPhaseNameCommand");
            }
        }
        
        public ICommand LabelTwoThetaCommand
        {
            get
            {
                return this.ws;
            }
            private set
            {
                if (object.Equals(this.ws, value))
                {
                    return;
                }
                this.ws = value;
                this.OnPropertyChanged("LabelTwoThetaCommand");
            }
        }
        
        public ICommand LabelThresholdCommand
        {
            get
            {
                return this.wt;
            }
            private set
            {
                if (object.Equals(this.wt, value))
                {
                    return;
                }
                this.wt = value;
                this.OnPropertyChanged("LabelThresholdCommand");
            }
        }
        
        public ICommand VisualizeCrystalStructureCommand
        {
            get
            {
                return this.wu;
            }
            private set
            {
                if (object.Equals(this.wu, value))
                {
                    return;
                }
                this.wu = value;
                this.OnPropertyChanged("VisualizeCrystalStructureCommand");
            }
        }
        
        public ICommand RestoreOriginalCellCommand
        {
            get
            {
                return this.wv;
            }
            private set
            {
                if (object.Equals(this.wv, value))
                {
                    return;
                }
                this.wv = value;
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
                return this.ww;
            }
            private set
            {
                if (object.Equals(this.ww, value))
                {
                    return;
                }
                this.ww = value;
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
                return this.wx;
            }
            set
            {
                // Assigning the current value does nothing here. The hook is not run and no
                // notification goes out, so repeated identical writes from a two-way binding cost
                // nothing and cannot trigger the hook twice.
                if (this.wx == value)
                {
                    return;
                }
                // The field is stored before the hook runs, so the hook and anything it calls read
                // the new value through the getter. If the hook writes the same value back, the
                // guard above returns at once instead of starting a second round.
                this.wx = value;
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
                return this.wy;
            }
            private set
            {
                if (object.Equals(this.wy, value))
                {
                    return;
                }
                this.wy = value;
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
                return this.wz;
            }
            private set
            {
                // Same exact, ordinal match as the export header: only a change in at least one
                // character, or to or from null, raises a notification.
                if (string.Equals(this.wz, value, StringComparison.Ordinal))
                {
                    return;
                }
                this.wz = value;
                this.OnPropertyChanged("MaximizeCommandHeader");
            }
        }
        
        public ICommand MinimizeCommand
        {
            get
            {
                return this.xa;
            }
            private set
            {
                if (object.Equals(this.xa, value))
                {
                    return;
                }
                this.xa = value;
                this.OnPropertyChanged("MinimizeCommand");
            }
        }
        
        public ICommand TileWindowsCommand
        {
            get
            {
                return this.xb;
            }
            private set
            {
                if (object.Equals(this.xb, value))
                {
                    return;
                }
                this.xb = value;
                this.OnPropertyChanged("TileWindowsCommand");
            }
        }
        
        public ICommand StackWindowsCommand
        {
            get
            {
                return this.xc;
            }
            private set
            {
                if (object.Equals(this.xc, value))
                {
                    return;
                }
                this.xc = value;
                this.OnPropertyChanged("StackWindowsCommand");
            }
        }
        
        public ICommand ScreenToolCommand
        {
            get
            {
                return this.xd;
            }
            private set
            {
                if (object.Equals(this.xd, value))
                {
                    return;
                }
                this.xd = value;
                this.OnPropertyChanged("ScreenToolCommand");
            }
        }
        
        public ICommand PatternsCommand
        {
            get
            {
                return this.xe;
            }
            private set
            {
                if (object.Equals(this.xe, value))
                {
                    return;
                }
                this.xe = value;
                this.OnPropertyChanged("PatternsCommand");
            }
        }
        
        public ICommand InspectorCommand
        {
            get
            {
                return this.xf;
            }
            private set
            {
                if (object.Equals(this.xf, value))
                {
                    return;
                }
                this.xf = value;
                this.OnPropertyChanged("InspectorCommand");
            }
        }
        
        public ICommand NotesCommand
        {
            get
            {
                return this.xg;
            }
            private set
            {
                if (object.Equals(this.xg, value))
                {
                    return;
                }
                this.xg = value;
                this.OnPropertyChanged("NotesCommand");
            }
        }
        
        public ICommand ParametersCommand
        {
            get
            {
                return this.xh;
            }
            private set
            {
                if (object.Equals(this.xh, value))
                {
                    return;
                }
                this.xh = value;
                this.OnPropertyChanged("ParametersCommand");
            }
        }
        
        public ICommand LogScaleCommand
        {
            get
            {
                return this.xi;
            }
            private set
            {
                if (object.Equals(this.xi, value))
                {
                    return;
                }
                this.xi = value;
                this.OnPropertyChanged("LogScaleCommand");
            }
        }
        
        public ICommand LoupeCommand
        {
            get
            {
                return this.xj;
            }
            private set
            {
                if (object.Equals(this.xj, value))
                {
                    return;
                }
                this.xj = value;
                this.OnPropertyChanged("LoupeCommand");
            }
        }
        
        public ICommand RulerCommand
        {
            get
            {
                return this.xk;
            }
            private set
            {
                if (object.Equals(this.xk, value))
                {
                    return;
                }
                this.xk = value;
                this.OnPropertyChanged("RulerCommand");
            }
        }
        
        public ICommand CursorCommand
        {
            get
            {
                return this.xl;
            }
            private set
            {
                if (object.Equals(this.xl, value))
                {
                    return;
                }
                this.xl = value;
                this.OnPropertyChanged("CursorCommand");
            }
        }
        
        public ICommand PeakTipsCommand
        {
            get
            {
                return this.xm;
            }
            private set
            {
                if (object.Equals(this.xm, value))
                {
                    return;
                }
                this.xm = value;
                this.OnPropertyChanged("PeakTipsCommand");
            }
        }
        
        public ICommand PeakLabelsCommand
        {
            get
            {
                return this.xn;
            }
            private set
            {
                if (object.Equals(this.xn, value))
                {
                    return;
                }
                this.xn = value;
                this.OnPropertyChanged("PeakLabelsCommand");
            }
        }
        
        public ICommand AutoScaleYCommand
        {
            get
            {
                return this.xo;
            }
            private set
            {
                if (object.Equals(this.xo, value))
                {
                    return;
                }
                this.xo = value;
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
                return this.xq;
            }
            private set
            {
                if (object.Equals(this.xq, value))
                {
                    return;
                }
                this.xq = value;
                this.OnPropertyChanged("AutoScaleXYCommand");
            }
        }
    }
}
