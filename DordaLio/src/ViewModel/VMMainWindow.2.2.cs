using CMControlLibrary;
using CMControlLibrary.FilterControl;
using DordaLio.DataType;
using DordaLio.Properties;
using DordaLio.Resources;
using DordaLio.Resources.Export;
using CMDragDrop.Wpf;
using Microsoft.Practices.Unity;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Logging;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using DordaLio.DataType.Graph;
using DordaLio.View;

namespace DordaLio.ViewModel
{
    public partial class VMMainWindow : DefaultDropHandler, INotifyPropertyChanged
    {
        /// <summary>
        /// Every command property in this file follows the same pattern. The getter returns the
        /// backing field, and the private setter lets only this class replace the command. It
        /// raises PropertyChanged only when the value actually changes.
        /// </summary>
        public ICommand ResetLabelFormatCommand
        {
            get
            {
                return this.dn;
            }
            private set
            {
                // object.Equals tolerates null on either side, so setting null over null is a
                // no-op and setting null over a command still notifies. Commands that do not
                // override Equals compare by reference, so only a different instance counts as a
                // change.
                if (object.Equals(this.dn, value))
                {
                    // Returning early keeps bindings from re-querying the command and
                    // re-evaluating CanExecute when the same instance is assigned again.
                    return;
                }
                // The backing field is written before the event is raised. A listener that reads
                // ResetLabelFormatCommand while handling the event therefore sees the new command.
                this.dn = value;
                // The name passed here must equal the property name character for character. A
                // mismatch raises the event for a name nothing binds to, and the UI keeps the old
                // command.
                this.OnPropertyChanged("ResetLabelFormatCommand");
            }
        }
        /// <summary>
        /// Loading a pattern: replaced only from within this class, with a notification only on a
        /// real change.
        /// </summary>
        public ICommand LoadPatternCommand
        {
            get
            {
                return this.dp;
            }
            private set
            {
                if (object.Equals(this.dp, value))
                {
                    return;
                }
                this.dp = value;
                this.OnPropertyChanged("LoadPatternCommand");
            }
        }
        /// <summary>
        /// A bound control picks up a replacement instance of this command only through the
        /// notification below.
        /// </summary>
        public ICommand NewMixtureWithSelectionCommand
        {
            get
            {
                return this.dq;
            }
            private set
            {
                if (object.Equals(this.dq, value))
                {
                    return;
                }
                this.dq = value;
                this.OnPropertyChanged("NewMixtureWithSelectionCommand");
            }
        }
        public ICommand EditObservedPatternCommand
        {
            get
            {
                return this.dr;
            }
            private set
            {
                if (object.Equals(this.dr, value))
                {
                    return;
                }
                this.dr = value;
                this.OnPropertyChanged("EditObservedPatternCommand");
            }
        }
        public ICommand EditCrystalPatternCommand
        {
            get
            {
                return this.ds;
            }
            private set
            {
                if (object.Equals(this.ds, value))
                {
                    return;
                }
                this.ds = value;
                this.OnPropertyChanged("EditCrystalPatternCommand");
            }
        }
        /// <summary>
        /// Shares the guard pattern. Assigning the same instance twice raises nothing.
        /// </summary>
        public ICommand EditPatternCommand
        {
            get
            {
                return this.dt;
            }
            private set
            {
                if (object.Equals(this.dt, value))
                {
                    return;
                }
                this.dt = value;
                this.OnPropertyChanged("EditPatternCommand");
            }
        }
        public ICommand NewMixturePatternCommand
        {
            get
            {
                return this.du;
            }
            private set
            {
                if (object.Equals(this.du, value))
                {
                    return;
                }
                this.du = value;
                this.OnPropertyChanged("NewMixturePatternCommand");
            }
        }
        /// <summary>
        /// Duplicate command: the null-safe equality check allows clearing it to null, and that
        /// raises one notification.
        /// </summary>
        public ICommand DuplicatePatternCommand
        {
            get
            {
                return this.dv;
            }
            private set
            {
                if (object.Equals(this.dv, value))
                {
                    return;
                }
                this.dv = value;
                this.OnPropertyChanged("DuplicatePatternCommand");
            }
        }
        public ICommand AddPatternCommand
        {
            get
            {
                return this.dw;
            }
            private set
            {
                if (object.Equals(this.dw, value))
                {
                    return;
                }
                this.dw = value;
                this.OnPropertyChanged("AddPatternCommand");
            }
        }
        public ICommand DeletePatternCommand
        {
            get
            {
                return this.dx;
            }
            private set
            {
                if (object.Equals(this.dx, value))
                {
                    return;
                }
                this.dx = value;
                this.OnPropertyChanged("DeletePatternCommand");
            }
        }
        /// <summary>
        /// ShowCommand and HideCommand are separate instances. Each notifies only under its own
        /// name.
        /// </summary>
        public ICommand ShowCommand
        {
            get
            {
                return this.dy;
            }
            private set
            {
                if (object.Equals(this.dy, value))
                {
                    return;
                }
                this.dy = value;
                this.OnPropertyChanged("ShowCommand");
            }
        }
        public ICommand HideCommand
        {
            get
            {
                return this.dz;
            }
            private set
            {
                if (object.Equals(this.dz, value))
                {
                    return;
                }
                this.dz = value;
                this.OnPropertyChanged("HideCommand");
            }
        }
        /// <summary>
        /// Resetting and spectrum colouring are kept in separate fields, so replacing one never
        /// notifies the other.
        /// </summary>
        public ICommand ResetColoursCommand
        {
            get
            {
                return this.ea;
            }
            private set
            {
                if (object.Equals(this.ea, value))
                {
                    return;
                }
                this.ea = value;
                this.OnPropertyChanged("ResetColoursCommand");
            }
        }
        public ICommand ApplySpectrumColoursCommand
        {
            get
            {
                return this.eb;
            }
            private set
            {
                if (object.Equals(this.eb, value))
                {
                    return;
                }
                this.eb = value;
                this.OnPropertyChanged("ApplySpectrumColoursCommand");
            }
        }
        /// <summary>
        /// The four sort commands each notify under their own literal name. Keep each literal in
        /// step with its property when renaming.
        /// </summary>
        public ICommand SortByTitleCommand
        {
            get
            {
                return this.ec;
            }
            private set
            {
                if (object.Equals(this.ec, value))
                {
                    return;
                }
                this.ec = value;
                this.OnPropertyChanged("SortByTitleCommand");
            }
        }
        public ICommand SortByVisibilityCommand
        {
            get
            {
                return this.ed;
            }
            private set
            {
                if (object.Equals(this.ed, value))
                {
                    return;
                }
                this.ed = value;
                this.OnPropertyChanged("SortByVisibilityCommand");
            }
        }
        public ICommand SortByColourCommand
        {
            get
            {
                return this.ee;
            }
            private set
            {
                if (object.Equals(this.ee, value))
                {
                    return;
                }
                this.ee = value;
                this.OnPropertyChanged("SortByColourCommand");
            }
        }
        public ICommand SortByKindCommand
        {
            get
            {
                return this.ef;
            }
            private set
            {
                if (object.Equals(this.ef, value))
                {
                    return;
                }
                this.ef = value;
                this.OnPropertyChanged("SortByKindCommand");
            }
        }
        /// <summary>
        /// The selection commands follow the same rule: no event when the assigned value equals the
        /// current one.
        /// </summary>
        public ICommand SelectVisibleCommand
        {
            get
            {
                return this.eg;
            }
            private set
            {
                if (object.Equals(this.eg, value))
                {
                    return;
                }
                this.eg = value;
                this.OnPropertyChanged("SelectVisibleCommand");
            }
        }
        public ICommand SelectHiddenCommand
        {
            get
            {
                return this.eh;
            }
            private set
            {
                if (object.Equals(this.eh, value))
                {
                    return;
                }
                this.eh = value;
                this.OnPropertyChanged("SelectHiddenCommand");
            }
        }
        /// <summary>
        /// The file commands (new, open, close, save, save as) are bound to the menu. Swapping an
        /// instance updates the menu only through the notifications raised in these setters.
        /// </summary>
        public ICommand NewCommand
        {
            get
            {
                return this.ei;
            }
            private set
            {
                if (object.Equals(this.ei, value))
                {
                    return;
                }
                this.ei = value;
                this.OnPropertyChanged("NewCommand");
            }
        }
        public ICommand OpenCommand
        {
            get
            {
                return this.ej;
            }
            private set
            {
                if (object.Equals(this.ej, value))
                {
                    return;
                }
                this.ej = value;
                this.OnPropertyChanged("OpenCommand");
            }
        }
        public ICommand CloseCommand
        {
            get
            {
                return this.ek;
            }
            private set
            {
                if (object.Equals(this.ek, value))
                {
                    return;
                }
                this.ek = value;
                this.OnPropertyChanged("CloseCommand");
            }
        }
        public ICommand SaveCommand
        {
            get
            {
                return this.el;
            }
            private set
            {
                if (object.Equals(this.el, value))
                {
                    return;
                }
                this.el = value;
                this.OnPropertyChanged("SaveCommand");
            }
        }
        public ICommand SaveAsCommand
        {
            get
            {
                return this.em;
            }
            private set
            {
                if (object.Equals(this.em, value))
                {
                    return;
                }
                this.em = value;
                this.OnPropertyChanged("SaveAsCommand");
            }
        }
        /// <summary>
        /// The export commands each hold their own field. The name literal in each setter
        /// identifies which binding refreshes.
        /// </summary>
        public ICommand ExportProfileCommand
        {
            get
            {
                return this.en;
            }
            private set
            {
                if (object.Equals(this.en, value))
                {
                    return;
                }
                this.en = value;
                this.OnPropertyChanged("ExportProfileCommand");
            }
        }
        public ICommand ExportGraphicsCommand
        {
            get
            {
                return this.eo;
            }
            private set
            {
                if (object.Equals(this.eo, value))
                {
                    return;
                }
                this.eo = value;
                this.OnPropertyChanged("ExportGraphicsCommand");
            }
        }
        public ICommand ExportReflexionsCommand
        {
            get
            {
                return this.ep;
            }
            private set
            {
                if (object.Equals(this.ep, value))
                {
                    return;
                }
                this.ep = value;
                this.OnPropertyChanged("ExportReflexionsCommand");
            }
        }
        public ICommand ExportStructureFactorsCommand
        {
            get
            {
                return this.eq;
            }
            private set
            {
                if (object.Equals(this.eq, value))
                {
                    return;
                }
                this.eq = value;
                this.OnPropertyChanged("ExportStructureFactorsCommand");
            }
        }
        public ICommand ExportCMTXCommand
        {
            get
            {
                return this.er;
            }
            private set
            {
                if (object.Equals(this.er, value))
                {
                    return;
                }
                this.er = value;
                this.OnPropertyChanged("ExportCMTXCommand");
            }
        }
        public ICommand ExportCIFCommand
        {
            get
            {
                return this.es;
            }
            private set
            {
                if (object.Equals(this.es, value))
                {
                    return;
                }
                this.es = value;
                this.OnPropertyChanged("ExportCIFCommand");
            }
        }
        /// <summary>
        /// Copying graphics is bound like the other commands. Reassigning an equal instance is
        /// ignored.
        /// </summary>
        public ICommand CopyGraphicsCommand
        {
            get
            {
                return this.eu;
            }
            private set
            {
                if (object.Equals(this.eu, value))
                {
                    return;
                }
                this.eu = value;
                this.OnPropertyChanged("CopyGraphicsCommand");
            }
        }
        /// <summary>
        /// PageSetupCommand and PrintCommand notify independently, so a binding to one is not
        /// refreshed when the other changes.
        /// </summary>
        public ICommand PageSetupCommand
        {
            get
            {
                return this.ev;
            }
            private set
            {
                if (object.Equals(this.ev, value))
                {
                    return;
                }
                this.ev = value;
                this.OnPropertyChanged("PageSetupCommand");
            }
        }
        public ICommand PrintCommand
        {
            get
            {
                return this.ew;
            }
            private set
            {
                if (object.Equals(this.ew, value))
                {
                    return;
                }
                this.ew = value;
                this.OnPropertyChanged("PrintCommand");
            }
        }
        public ICommand PreferencesCommand
        {
            get
            {
                return this.ex;
            }
            private set
            {
                if (object.Equals(this.ex, value))
                {
                    return;
                }
                this.ex = value;
                this.OnPropertyChanged("PreferencesCommand");
            }
        }
        /// <summary>
        /// Among the plot setting commands, the wavelength command is compared with object.Equals,
        /// so a command type that overrides Equals may suppress a notification even when a
        /// different instance is assigned.
        /// </summary>
        public ICommand WavelengthCommand
        {
            get
            {
                return this.ey;
            }
            private set
            {
                if (object.Equals(this.ey, value))
                {
                    return;
                }
                this.ey = value;
                this.OnPropertyChanged("WavelengthCommand");
            }
        }
        public ICommand ReflexionsLimitCommand
        {
            get
            {
                return this.ez;
            }
            private set
            {
                if (object.Equals(this.ez, value))
                {
                    return;
                }
                this.ez = value;
                this.OnPropertyChanged("ReflexionsLimitCommand");
            }
        }
        public ICommand InstrumentalBroadeningCommand
        {
            get
            {
                return this.fa;
            }
            private set
            {
                if (object.Equals(this.fa, value))
                {
                    return;
                }
                this.fa = value;
                this.OnPropertyChanged("InstrumentalBroadeningCommand");
            }
        }
        public ICommand PlotRangeCommand
        {
            get
            {
                return this.fb;
            }
            private set
            {
                if (object.Equals(this.fb, value))
                {
                    return;
                }
                this.fb = value;
                this.OnPropertyChanged("PlotRangeCommand");
            }
        }
        /// <summary>
        /// Setting the plot title and toggling its visibility are distinct commands with distinct
        /// notifications.
        /// </summary>
        public ICommand SetPlotTitleCommand
        {
            get
            {
                return this.fc;
            }
            private set
            {
                if (object.Equals(this.fc, value))
                {
                    return;
                }
                this.fc = value;
                this.OnPropertyChanged("SetPlotTitleCommand");
            }
        }
        public ICommand ShowPlotTitleCommand
        {
            get
            {
                return this.fd;
            }
            private set
            {
                if (object.Equals(this.fd, value))
                {
                    return;
                }
                this.fd = value;
                this.OnPropertyChanged("ShowPlotTitleCommand");
            }
        }
        public ICommand ShowLegendCommand
        {
            get
            {
                return this.fe;
            }
            private set
            {
                if (object.Equals(this.fe, value))
                {
                    return;
                }
                this.fe = value;
                this.OnPropertyChanged("ShowLegendCommand");
            }
        }
        public ICommand ShowGridLinesCommand
        {
            get
            {
                return this.ff;
            }
            private set
            {
                if (object.Equals(this.ff, value))
                {
                    return;
                }
                this.ff = value;
                this.OnPropertyChanged("ShowGridLinesCommand");
            }
        }
        public ICommand GridLinesColorCommand
        {
            get
            {
                return this.fg;
            }
            private set
            {
                if (object.Equals(this.fg, value))
                {
                    return;
                }
                this.fg = value;
                this.OnPropertyChanged("GridLinesColorCommand");
            }
        }
        public ICommand FileAssociationsCommand
        {
            get
            {
                return this.fh;
            }
            private set
            {
                if (object.Equals(this.fh, value))
                {
                    return;
                }
                this.fh = value;
                this.OnPropertyChanged("FileAssociationsCommand");
            }
        }
        public ICommand FontsCommand
        {
            get
            {
                return this.fi;
            }
            private set
            {
                if (object.Equals(this.fi, value))
                {
                    return;
                }
                this.fi = value;
                this.OnPropertyChanged("FontsCommand");
            }
        }
        /// <summary>
        /// The four layering commands (forward, front, backward, back) are notified separately.
        /// Each literal must match its own property.
        /// </summary>
        public ICommand BringForwardCommand
        {
            get
            {
                return this.fj;
            }
            private set
            {
                if (object.Equals(this.fj, value))
                {
                    return;
                }
                this.fj = value;
                this.OnPropertyChanged("BringForwardCommand");
            }
        }
        public ICommand BringToFrontCommand
        {
            get
            {
                return this.fk;
            }
            private set
            {
                if (object.Equals(this.fk, value))
                {
                    return;
                }
                this.fk = value;
                this.OnPropertyChanged("BringToFrontCommand");
            }
        }
        public ICommand SendBackwardCommand
        {
            get
            {
                return this.fl;
            }
            private set
            {
                if (object.Equals(this.fl, value))
                {
                    return;
                }
                this.fl = value;
                this.OnPropertyChanged("SendBackwardCommand");
            }
        }
        public ICommand SendToBackCommand
        {
            get
            {
                return this.fm;
            }
            private set
            {
                if (object.Equals(this.fm, value))
                {
                    return;
                }
                this.fm = value;
                this.OnPropertyChanged("SendToBackCommand");
            }
        }
        public ICommand PeakCommand
        {
            get
            {
                return this.fn;
            }
            private set
            {
                if (object.Equals(this.fn, value))
                {
                    return;
                }
                this.fn = value;
                this.OnPropertyChanged("PeakCommand");
            }
        }
        public ICommand ShowPeakOverlayCommand
        {
            get
            {
                return this.fo;
            }
            private set
            {
                if (object.Equals(this.fo, value))
                {
                    return;
                }
                this.fo = value;
                this.OnPropertyChanged("ShowPeakOverlayCommand");
            }
        }
        public ICommand ShowLabelsCommand
        {
            get
            {
                return this.fp;
            }
            private set
            {
                if (object.Equals(this.fp, value))
                {
                    return;
                }
                this.fp = value;
                this.OnPropertyChanged("ShowLabelsCommand");
            }
        }
        public ICommand ShowShadowCommand
        {
            get
            {
                return this.fq;
            }
            private set
            {
                if (object.Equals(this.fq, value))
                {
                    return;
                }
                this.fq = value;
                this.OnPropertyChanged("ShowShadowCommand");
            }
        }
        /// <summary>
        /// The line and marker style commands use the same equality guard. A null assignment over a
        /// null field changes nothing.
        /// </summary>
        public ICommand LineStyleCommand
        {
            get
            {
                return this.fr;
            }
            private set
            {
                if (object.Equals(this.fr, value))
                {
                    return;
                }
                this.fr = value;
                this.OnPropertyChanged("LineStyleCommand");
            }
        }
        public ICommand LineWidthCommand
        {
            get
            {
                return this.fs;
            }
            private set
            {
                if (object.Equals(this.fs, value))
                {
                    return;
                }
                this.fs = value;
                this.OnPropertyChanged("LineWidthCommand");
            }
        }
        public ICommand MarkerStyleCommand
        {
            get
            {
                return this.ft;
            }
            private set
            {
                if (object.Equals(this.ft, value))
                {
                    return;
                }
                this.ft = value;
                this.OnPropertyChanged("MarkerStyleCommand");
            }
        }
        public ICommand MarkerSizeCommand
        {
            get
            {
                return this.fu;
            }
            private set
            {
                if (object.Equals(this.fu, value))
                {
                    return;
                }
                this.fu = value;
                this.OnPropertyChanged("MarkerSizeCommand");
            }
        }
        public ICommand XScaleCommand
        {
            get
            {
                return this.fv;
            }
            private set
            {
                if (object.Equals(this.fv, value))
                {
                    return;
                }
                this.fv = value;
                this.OnPropertyChanged("XScaleCommand");
            }
        }
        public ICommand PatternColorCommand
        {
            get
            {
                return this.fw;
            }
            private set
            {
                if (object.Equals(this.fw, value))
                {
                    return;
                }
                this.fw = value;
                this.OnPropertyChanged("PatternColorCommand");
            }
        }
        /// <summary>
        /// The label commands (hkl, d-spacing, relative intensity, phase name, two-theta,
        /// threshold) each raise their own notification when replaced.
        /// </summary>
        public ICommand LabelHKLCommand
        {
            get
            {
                return this.fx;
            }
            private set
            {
                if (object.Equals(this.fx, value))
                {
                    return;
                }
                this.fx = value;
                this.OnPropertyChanged("LabelHKLCommand");
            }
        }
        public ICommand LabelDSpacingCommand
        {
            get
            {
                return this.fy;
            }
            private set
            {
                if (object.Equals(this.fy, value))
                {
                    return;
                }
                this.fy = value;
                this.OnPropertyChanged("LabelDSpacingCommand");
            }
        }
        public ICommand LabelRelativeIntensityCommand
        {
            get
            {
                return this.fz;
            }
            private set
            {
                if (object.Equals(this.fz, value))
                {
                    return;
                }
                this.fz = value;
                this.OnPropertyChanged("LabelRelativeIntensityCommand");
            }
        }
        public ICommand LabelPhaseNameCommand
        {
            get
            {
                return this.ga;
            }
            private set
            {
                if (object.Equals(this.ga, value))
                {
                    return;
                }
                this.ga = value;
                this.OnPropertyChanged("LabelPhaseNameCommand");
            }
        }
        public ICommand LabelTwoThetaCommand
        {
            get
            {
                return this.gb;
            }
            private set
            {
                if (object.Equals(this.gb, value))
                {
                    return;
                }
                this.gb = value;
                this.OnPropertyChanged("LabelTwoThetaCommand");
            }
        }
        public ICommand LabelThresholdCommand
        {
            get
            {
                return this.gc;
            }
            private set
            {
                if (object.Equals(this.gc, value))
                {
                    return;
                }
                this.gc = value;
                this.OnPropertyChanged("LabelThresholdCommand");
            }
        }
        public ICommand VisualizeCrystalStructureCommand
        {
            get
            {
                return this.gd;
            }
            private set
            {
                if (object.Equals(this.gd, value))
                {
                    return;
                }
                this.gd = value;
                this.OnPropertyChanged("VisualizeCrystalStructureCommand");
            }
        }
        /// <summary>
        /// The maximize command is paired with MaximizeCommandHeader below. Changing one does not
        /// notify the other, so they are set separately.
        /// </summary>
        public ICommand MaximizeCommand
        {
            get
            {
                return this.ge;
            }
            private set
            {
                if (object.Equals(this.ge, value))
                {
                    return;
                }
                this.ge = value;
                this.OnPropertyChanged("MaximizeCommand");
            }
        }
        /// <summary>
        /// This text is bound as the caption of the maximize menu item and is set only from inside
        /// this class, since the setter is private.
        /// </summary>
        public string MaximizeCommandHeader
        {
            get
            {
                return this.gf;
            }
            private set
            {
                // Ordinal comparison means a header that differs only in letter case or
                // culture-specific form counts as a change and raises a notification. Two null
                // headers compare equal, so clearing an already empty header stays silent.
                if (string.Equals(this.gf, value, StringComparison.Ordinal))
                {
                    return;
                }
                // The field is stored before the notification so that a binding re-reading
                // MaximizeCommandHeader inside the handler gets the new text, not the old one.
                this.gf = value;
                // The string must match the property name exactly. The compiler does not check it,
                // so renaming the property without this literal leaves the menu header stale.
                this.OnPropertyChanged("MaximizeCommandHeader");
            }
        }
        public ICommand MinimizeCommand
        {
            get
            {
                return this.gg;
            }
            private set
            {
                if (object.Equals(this.gg, value))
                {
                    return;
                }
                this.gg = value;
                this.OnPropertyChanged("MinimizeCommand");
            }
        }
        /// <summary>
        /// TileWindowsCommand and StackWindowsCommand arrange the windows and follow the same
        /// guarded setter.
        /// </summary>
        public ICommand TileWindowsCommand
        {
            get
            {
                return this.gh;
            }
            private set
            {
                if (object.Equals(this.gh, value))
                {
                    return;
                }
                this.gh = value;
                this.OnPropertyChanged("TileWindowsCommand");
            }
        }
        public ICommand StackWindowsCommand
        {
            get
            {
                return this.gi;
            }
            private set
            {
                if (object.Equals(this.gi, value))
                {
                    return;
                }
                this.gi = value;
                this.OnPropertyChanged("StackWindowsCommand");
            }
        }
        /// <summary>
        /// The help menu commands follow the shared pattern. Only this class can replace them, and
        /// only a real change notifies the UI.
        /// </summary>
        public ICommand HelpCommand
        {
            get
            {
                return this.gj;
            }
            private set
            {
                if (object.Equals(this.gj, value))
                {
                    return;
                }
                this.gj = value;
                this.OnPropertyChanged("HelpCommand");
            }
        }
        public ICommand UsersGuideCommand
        {
            get
            {
                return this.gk;
            }
            private set
            {
                if (object.Equals(this.gk, value))
                {
                    return;
                }
                this.gk = value;
                this.OnPropertyChanged("UsersGuideCommand");
            }
        }
        public ICommand TutorialCommand
        {
            get
            {
                return this.gl;
            }
            private set
            {
                if (object.Equals(this.gl, value))
                {
                    return;
                }
                this.gl = value;
                this.OnPropertyChanged("TutorialCommand");
            }
        }
        public ICommand ReleaseNotesCommand
        {
            get
            {
                return this.gm;
            }
            private set
            {
                if (object.Equals(this.gm, value))
                {
                    return;
                }
                this.gm = value;
                this.OnPropertyChanged("ReleaseNotesCommand");
            }
        }
        public ICommand WhatsNewCommand
        {
            get
            {
                return this.gn;
            }
            private set
            {
                if (object.Equals(this.gn, value))
                {
                    return;
                }
                this.gn = value;
                this.OnPropertyChanged("WhatsNewCommand");
            }
        }
        public ICommand WebSupportResourcesCommand
        {
            get
            {
                return this.go;
            }
            private set
            {
                if (object.Equals(this.go, value))
                {
                    return;
                }
                this.go = value;
                this.OnPropertyChanged("WebSupportResourcesCommand");
            }
        }
        public ICommand RequestTechnicalSupportCommand
        {
            get
            {
                return this.gp;
            }
            private set
            {
                if (object.Equals(this.gp, value))
                {
                    return;
                }
                this.gp = value;
                this.OnPropertyChanged("RequestTechnicalSupportCommand");
            }
        }
        /// <summary>
        /// Register and About close the help group. Their setters behave like all the others, an
        /// early return on equal values and otherwise store then notify.
        /// </summary>
        public ICommand RegisterCommand
        {
            get
            {
                return this.gq;
            }
            private set
            {
                if (object.Equals(this.gq, value))
                {
                    return;
                }
                this.gq = value;
                this.OnPropertyChanged("RegisterCommand");
            }
        }
        public ICommand AboutCommand
        {
            get
            {
                return this.gr;
            }
            private set
            {
                if (object.Equals(this.gr, value))
                {
                    return;
                }
                this.gr = value;
                this.OnPropertyChanged("AboutCommand");
            }
        }
    }
}
