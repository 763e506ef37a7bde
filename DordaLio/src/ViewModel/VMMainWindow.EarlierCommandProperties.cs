/*
 * Publishes the main window view model's commands to WPF data binding as ICommand properties, plus
 * one string that holds the caption text for the maximize command. Each setter returns early when
 * object.Equals (or ordinal string equality for the caption) finds the new value equal to the
 * stored one. Otherwise it writes the field and calls OnPropertyChanged with the property's name.
 * That call is the only signal a binding gets to read the getter again. Every property has its own
 * field and its own name, so none depends on another. No setter validates its argument, so null is
 * stored like any other value.
 */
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
            // The getter reads the field and nothing else. It is cheap to call repeatedly, never
            // builds a command on demand, and returns exactly what the setter last stored.
            get
            {
                // A null result here leaves a WPF control bound to ResetLabelFormatCommand with no
                // command to execute.
                return this._resetLabelFormatCommand;
            }
            // Because this setter is private, only members of VMMainWindow can replace
            // ResetLabelFormatCommand. Outside code, including XAML bindings, can only read it.
            private set
            {
                // object.Equals tolerates null on either side, so setting null over null is a
                // no-op and setting null over a command still notifies. Commands that do not
                // override Equals compare by reference, so only a different instance counts as a
                // change.
                if (object.Equals(this._resetLabelFormatCommand, value))
                {
                    // Returning early keeps bindings from re-querying the command and
                    // re-evaluating CanExecute when the same instance is assigned again.
                    return;
                }
                // The backing field is written before the event is raised. A listener that reads
                // ResetLabelFormatCommand while handling the event therefore sees the new command.
                this._resetLabelFormatCommand = value;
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
            // The stored reference is returned without copying. Every control bound to
            // LoadPatternCommand therefore shares one ICommand instance and gets the same
            // CanExecute answers.
            get
            {
                return this._loadPatternCommand;
            }
            private set
            {
                // Trace: with command A stored, assigning A again makes object.Equals(A, A) true
                // by reference, and the setter leaves at once. Assigning a second instance B gives
                // false unless A's type overrides Equals to say otherwise, so the write and the
                // notification follow.
                if (object.Equals(this._loadPatternCommand, value))
                {
                    return;
                }
                // The old instance is simply overwritten. This class keeps no record of earlier
                // commands, so there is nothing to restore one from.
                this._loadPatternCommand = value;
                this.OnPropertyChanged("LoadPatternCommand");
            }
        }
        /// <summary>
        /// A bound control picks up a replacement instance of this command only through the
        /// notification below.
        /// </summary>
        public ICommand NewMixtureWithSelectionCommand
        {
            // This property adds no check of its own. Whether NewMixtureWithSelectionCommand can
            // run is left entirely to the stored command's CanExecute.
            get
            {
                return this._newMixtureWithSelectionCommand;
            }
            private set
            {
                // Starting from a field that holds neither, assigning X, X, Y in a row raises two
                // notifications, not three, because the repeated X returns here.
                if (object.Equals(this._newMixtureWithSelectionCommand, value))
                {
                    return;
                }
                this._newMixtureWithSelectionCommand = value;
                this.OnPropertyChanged("NewMixtureWithSelectionCommand");
            }
        }
        /// <summary>
        /// EditObservedPatternCommand and EditCrystalPatternCommand keep separate fields. One can
        /// be replaced or cleared while the other keeps its instance.
        /// </summary>
        public ICommand EditObservedPatternCommand
        {
            get
            {
                return this._editObservedPatternCommand;
            }
            private set
            {
                if (object.Equals(this._editObservedPatternCommand, value))
                {
                    return;
                }
                this._editObservedPatternCommand = value;
                this.OnPropertyChanged("EditObservedPatternCommand");
            }
        }
        /// <summary>
        /// Each setter compares only against its own field. Giving EditCrystalPatternCommand the
        /// same object that EditObservedPatternCommand already holds still stores it and notifies
        /// under this name.
        /// </summary>
        public ICommand EditCrystalPatternCommand
        {
            get
            {
                return this._editCrystalPatternCommand;
            }
            private set
            {
                if (object.Equals(this._editCrystalPatternCommand, value))
                {
                    return;
                }
                this._editCrystalPatternCommand = value;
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
                // Only _editPatternCommand is read, so this returns its own instance whatever the
                // two preceding edit properties hold.
                return this._editPatternCommand;
            }
            private set
            {
                if (object.Equals(this._editPatternCommand, value))
                {
                    return;
                }
                this._editPatternCommand = value;
                this.OnPropertyChanged("EditPatternCommand");
            }
        }
        /// <summary>
        /// NewMixturePatternCommand and NewMixtureWithSelectionCommand use separate fields and
        /// separate names. A binding to one is never refreshed because the other changed.
        /// </summary>
        public ICommand NewMixturePatternCommand
        {
            get
            {
                return this._newMixturePatternCommand;
            }
            private set
            {
                if (object.Equals(this._newMixturePatternCommand, value))
                {
                    return;
                }
                this._newMixturePatternCommand = value;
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
                // Once the command is cleared this returns null, so code that calls Execute
                // directly on the result needs its own null check.
                return this._duplicatePatternCommand;
            }
            private set
            {
                if (object.Equals(this._duplicatePatternCommand, value))
                {
                    return;
                }
                this._duplicatePatternCommand = value;
                this.OnPropertyChanged("DuplicatePatternCommand");
            }
        }
        /// <summary>
        /// AddPatternCommand and DeletePatternCommand share no state here. Replacing either one
        /// leaves the other's bindings untouched.
        /// </summary>
        public ICommand AddPatternCommand
        {
            get
            {
                return this._addPatternCommand;
            }
            private set
            {
                if (object.Equals(this._addPatternCommand, value))
                {
                    return;
                }
                this._addPatternCommand = value;
                this.OnPropertyChanged("AddPatternCommand");
            }
        }
        public ICommand DeletePatternCommand
        {
            get
            {
                return this._deletePatternCommand;
            }
            // The setter never calls CanExecute or touches CanExecuteChanged on the old or the new
            // instance. A bound control learns of the swap only from the property notification.
            private set
            {
                if (object.Equals(this._deletePatternCommand, value))
                {
                    return;
                }
                this._deletePatternCommand = value;
                // If OnPropertyChanged throws, DeletePatternCommand already holds the new value.
                // Repeating the same assignment then returns early, and the notification is not
                // retried.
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
                // A bound control keeps using the instance it fetched last until ShowCommand is
                // announced again. Only then does it read this getter afresh.
                return this._showCommand;
            }
            private set
            {
                if (object.Equals(this._showCommand, value))
                {
                    return;
                }
                this._showCommand = value;
                this.OnPropertyChanged("ShowCommand");
            }
        }
        public ICommand HideCommand
        {
            get
            {
                return this._hideCommand;
            }
            private set
            {
                // Whatever ShowCommand holds plays no part here. HideCommand's guard looks at its
                // own field alone, even if both were handed the same instance.
                if (object.Equals(this._hideCommand, value))
                {
                    return;
                }
                this._hideCommand = value;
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
                return this._resetColoursCommand;
            }
            private set
            {
                // A handler of the ResetColoursCommand notification that assigns the same command
                // again lands here and returns, so such re-entry cannot loop. Assigning a
                // different command from the handler would raise a nested notification.
                if (object.Equals(this._resetColoursCommand, value))
                {
                    return;
                }
                this._resetColoursCommand = value;
                this.OnPropertyChanged("ResetColoursCommand");
            }
        }
        /// <summary>
        /// ApplySpectrumColoursCommand is typed as ICommand, so any implementation can be stored.
        /// Whether two different instances count as equal is decided by the stored object's Equals.
        /// </summary>
        public ICommand ApplySpectrumColoursCommand
        {
            get
            {
                return this._applySpectrumColoursCommand;
            }
            private set
            {
                if (object.Equals(this._applySpectrumColoursCommand, value))
                {
                    return;
                }
                this._applySpectrumColoursCommand = value;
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
                // The four sort properties are independent getters. Nothing here requires them to
                // be set together or in any order.
                return this._sortByTitleCommand;
            }
            private set
            {
                // Two distinct command objects of a type without an Equals override are never
                // equal here. Assigning a fresh instance on every refresh therefore raises a
                // notification each time.
                if (object.Equals(this._sortByTitleCommand, value))
                {
                    return;
                }
                this._sortByTitleCommand = value;
                this.OnPropertyChanged("SortByTitleCommand");
            }
        }
        /// <summary>
        /// Each sort command keeps its own field, so SortByVisibilityCommand can be null while the
        /// other sort commands are set.
        /// </summary>
        public ICommand SortByVisibilityCommand
        {
            get
            {
                return this._sortByVisibilityCommand;
            }
            private set
            {
                if (object.Equals(this._sortByVisibilityCommand, value))
                {
                    return;
                }
                this._sortByVisibilityCommand = value;
                this.OnPropertyChanged("SortByVisibilityCommand");
            }
        }
        /// <summary>
        /// SortByColourCommand's getter reads _sortByColourCommand directly. No default instance is
        /// supplied when the field is null.
        /// </summary>
        public ICommand SortByColourCommand
        {
            get
            {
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
        public ICommand SortByKindCommand
        {
            get
            {
                // This getter returns the reference itself. Replacing the command later does not
                // alter what an earlier caller already holds.
                return this._sortByKindCommand;
            }
            private set
            {
                if (object.Equals(this._sortByKindCommand, value))
                {
                    return;
                }
                this._sortByKindCommand = value;
                this.OnPropertyChanged("SortByKindCommand");
            }
        }
        /// <summary>
        /// The selection commands follow the same rule: no event when the assigned value equals the
        /// current one.
        /// </summary>
        public ICommand SelectVisibleCommand
        {
            // SelectVisibleCommand and SelectHiddenCommand are separate fields. Clearing one to
            // null leaves the other callable.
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
                // Until this notification, a control bound to SelectVisibleCommand keeps the
                // previous instance and its CanExecute state.
                this.OnPropertyChanged("SelectVisibleCommand");
            }
        }
        public ICommand SelectHiddenCommand
        {
            get
            {
                return this._selectHiddenCommand;
            }
            private set
            {
                // Two different instances of a command type that overrides Equals and reports them
                // equal would stop here, so SelectHiddenCommand would keep the older one.
                if (object.Equals(this._selectHiddenCommand, value))
                {
                    return;
                }
                this._selectHiddenCommand = value;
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
                // Nothing in this class prompts a binding to re-read NewCommand except the
                // notification in its setter.
                return this._newCommand;
            }
            private set
            {
                if (object.Equals(this._newCommand, value))
                {
                    return;
                }
                this._newCommand = value;
                this.OnPropertyChanged("NewCommand");
            }
        }
        /// <summary>
        /// OpenCommand's setter compares, writes and notifies in that order, and it raises at most
        /// one notification per call.
        /// </summary>
        public ICommand OpenCommand
        {
            get
            {
                return this._openCommand;
            }
            private set
            {
                if (object.Equals(this._openCommand, value))
                {
                    return;
                }
                this._openCommand = value;
                this.OnPropertyChanged("OpenCommand");
            }
        }
        /// <summary>
        /// CloseCommand can be reassigned any number of times. Each call with a value unequal to
        /// the stored one produces exactly one notification.
        /// </summary>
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
                this._closeCommand = value;
                this.OnPropertyChanged("CloseCommand");
            }
        }
        public ICommand SaveCommand
        {
            get
            {
                // SaveCommand and SaveAsCommand return their own fields, so a binding to
                // SaveCommand does not see a change to SaveAsCommand.
                return this._saveCommand;
            }
            private set
            {
                if (object.Equals(this._saveCommand, value))
                {
                    return;
                }
                // If the notification below throws, _saveCommand already holds the new value. The
                // getter then returns it even though bindings were never told.
                this._saveCommand = value;
                this.OnPropertyChanged("SaveCommand");
            }
        }
        public ICommand SaveAsCommand
        {
            get
            {
                // Returns _saveAsCommand unchanged. Even if it is the same object as SaveCommand,
                // each property is announced only through its own setter.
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
        /// The export commands each hold their own field. The name literal in each setter
        /// identifies which binding refreshes.
        /// </summary>
        public ICommand ExportProfileCommand
        {
            get
            {
                // ExportProfileCommand returns the stored reference. A caller that keeps it keeps
                // that instance even after the property is replaced.
                return this._exportProfileCommand;
            }
            private set
            {
                if (object.Equals(this._exportProfileCommand, value))
                {
                    return;
                }
                this._exportProfileCommand = value;
                this.OnPropertyChanged("ExportProfileCommand");
            }
        }
        /// <summary>
        /// ExportGraphicsCommand and CopyGraphicsCommand live in separate fields. Replacing one
        /// leaves the other's binding unaffected.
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
        /// <summary>
        /// ExportReflexionsCommand and ExportStructureFactorsCommand each compare only with their
        /// own field, so one instance assigned to both notifies under both names.
        /// </summary>
        public ICommand ExportReflexionsCommand
        {
            get
            {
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
        /// <summary>
        /// ExportCMTXCommand is typed as ICommand, so the setter accepts any implementation and
        /// does no check on what is passed.
        /// </summary>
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
        /// <summary>
        /// ExportCIFCommand returns whatever was last stored, which may be null. A control bound to
        /// it then has no command to run.
        /// </summary>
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
        /// <summary>
        /// Copying graphics is bound like the other commands. Reassigning an equal instance is
        /// ignored.
        /// </summary>
        public ICommand CopyGraphicsCommand
        {
            get
            {
                return this._copyGraphicsCommand;
            }
            private set
            {
                // Trace: the field holds C1, and a new C2 of a type without an Equals override is
                // assigned. object.Equals(C1, C2) is false, so C2 is stored and
                // CopyGraphicsCommand is announced once.
                if (object.Equals(this._copyGraphicsCommand, value))
                {
                    return;
                }
                this._copyGraphicsCommand = value;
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
                // PageSetupCommand's getter does not consult PrintCommand or any other state. It
                // returns _pageSetupCommand alone.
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
        public ICommand PrintCommand
        {
            get
            {
                // A caller that read PrintCommand before a replacement still holds the old
                // instance. Only later reads return the new one.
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
        public ICommand PreferencesCommand
        {
            // PreferencesCommand's getter returns the stored reference and reads no preference
            // values itself.
            get
            {
                return this._preferencesCommand;
            }
            private set
            {
                if (object.Equals(this._preferencesCommand, value))
                {
                    return;
                }
                this._preferencesCommand = value;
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
                return this._wavelengthCommand;
            }
            private set
            {
                // Example: if a command type's Equals treated all its instances as equal, every
                // later assignment of a new instance would return here, and WavelengthCommand
                // would keep the first one.
                if (object.Equals(this._wavelengthCommand, value))
                {
                    return;
                }
                this._wavelengthCommand = value;
                this.OnPropertyChanged("WavelengthCommand");
            }
        }
        /// <summary>
        /// ReflexionsLimitCommand, InstrumentalBroadeningCommand and PlotRangeCommand each guard
        /// only their own field. Setting them together raises one notification per property that
        /// actually changed.
        /// </summary>
        public ICommand ReflexionsLimitCommand
        {
            get
            {
                return this._reflexionsLimitCommand;
            }
            private set
            {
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
            // InstrumentalBroadeningCommand's getter returns its field without looking at any
            // other plot setting.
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
                this.OnPropertyChanged("InstrumentalBroadeningCommand");
            }
        }
        /// <summary>
        /// PlotRangeCommand stores any ICommand, null included, without checking it.
        /// </summary>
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
        /// <summary>
        /// Setting the plot title and toggling its visibility are distinct commands with distinct
        /// notifications.
        /// </summary>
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
                this.OnPropertyChanged("SetPlotTitleCommand");
            }
        }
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
        /// <summary>
        /// ShowLegendCommand, ShowGridLinesCommand and GridLinesColorCommand are independent. None
        /// of their setters touches another field or raises another name.
        /// </summary>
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
                // Null assigned over a stored ShowGridLinesCommand is not equal, so the field is
                // cleared and the change announced. The next null assignment stops here.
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
                this.OnPropertyChanged("GridLinesColorCommand");
            }
        }
        public ICommand FileAssociationsCommand
        {
            // FileAssociationsCommand's getter does no work besides returning the field.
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
        /// <summary>
        /// FontsCommand, like every command here, accepts a replacement only from inside the class.
        /// Outside code can read it but not assign it.
        /// </summary>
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
        /// <summary>
        /// The four layering commands (forward, front, backward, back) are notified separately.
        /// Each literal must match its own property.
        /// </summary>
        public ICommand BringForwardCommand
        {
            // The layering commands are four fields with four setters. Changing one never changes
            // or announces another.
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
                // Returns _bringToFrontCommand as is. A null stored value is passed straight
                // through.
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
        /// <summary>
        /// SendBackwardCommand and SendToBackCommand are separate. Giving them one shared instance
        /// still takes two assignments and raises two notifications.
        /// </summary>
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
                // A different instance that reports equality through an overridden Equals stops
                // here, leaving SendToBackCommand on its older object.
                if (object.Equals(this._sendToBackCommand, value))
                {
                    return;
                }
                this._sendToBackCommand = value;
                this.OnPropertyChanged("SendToBackCommand");
            }
        }
        /// <summary>
        /// PeakCommand and ShowPeakOverlayCommand are stored and announced independently of each
        /// other.
        /// </summary>
        public ICommand PeakCommand
        {
            get
            {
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
        /// <summary>
        /// ShowLabelsCommand stores whatever is assigned. The label commands further down are
        /// separate fields and do not react to it.
        /// </summary>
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
        /// <summary>
        /// ShowShadowCommand's notification is raised only after _showShadowCommand has been
        /// written, and only once per call.
        /// </summary>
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
        /// <summary>
        /// The line and marker style commands use the same equality guard. A null assignment over a
        /// null field changes nothing.
        /// </summary>
        public ICommand LineStyleCommand
        {
            get
            {
                return this._lineStyleCommand;
            }
            // Store and notify run only when the values differ. A routine that reassigns every
            // style command on each pass would raise nothing for those that are unchanged.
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
        /// <summary>
        /// LineWidthCommand and MarkerSizeCommand are unrelated fields. Replacing either does not
        /// touch the other.
        /// </summary>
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
                this.OnPropertyChanged("LineWidthCommand");
            }
        }
        public ICommand MarkerStyleCommand
        {
            // MarkerStyleCommand returns the stored reference, so all controls bound to it share
            // one instance.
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
        /// <summary>
        /// XScaleCommand's setter has no range or type check. It accepts any ICommand or null.
        /// </summary>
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
        /// <summary>
        /// PatternColorCommand is separate from ResetColoursCommand and
        /// ApplySpectrumColoursCommand. Replacing any one of them announces only its own name.
        /// </summary>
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
                // If the same PatternColorCommand value arrives twice, only the first call reaches
                // this notification.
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
                // Returns _labelHKLCommand unchanged. Each label property reads only its own
                // field.
                return this._labelHKLCommand;
            }
            private set
            {
                if (object.Equals(this._labelHKLCommand, value))
                {
                    return;
                }
                this._labelHKLCommand = value;
                this.OnPropertyChanged("LabelHKLCommand");
            }
        }
        /// <summary>
        /// LabelDSpacingCommand and LabelTwoThetaCommand are independent. One can be null while the
        /// other is set.
        /// </summary>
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
                // Trace: the field is null and instance L is assigned. object.Equals(null, L) is
                // false, so L is stored and LabelRelativeIntensityCommand is announced. Assigning
                // L again then returns here.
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
            // LabelPhaseNameCommand's getter does nothing beyond returning the field, so bindings
            // may call it freely.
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
                // Bindings cannot see the field write just above until this notification tells
                // them to read LabelTwoThetaCommand again.
                this._labelTwoThetaCommand = value;
                this.OnPropertyChanged("LabelTwoThetaCommand");
            }
        }
        /// <summary>
        /// LabelThresholdCommand holds only the command object. No threshold value is stored in
        /// this property.
        /// </summary>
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
        /// <summary>
        /// VisualizeCrystalStructureCommand returns the shared reference. Callers holding it keep
        /// that instance after a replacement.
        /// </summary>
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
        /// The maximize command is paired with MaximizeCommandHeader below. Changing one does not
        /// notify the other, so they are set separately.
        /// </summary>
        public ICommand MaximizeCommand
        {
            get
            {
                // MaximizeCommand returns its own field. Reading it does not refresh
                // MaximizeCommandHeader.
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
        /// This text is bound as the caption of the maximize menu item and is set only from inside
        /// this class, since the setter is private.
        /// </summary>
        public string MaximizeCommandHeader
        {
            get
            {
                // Returns the stored caption as is. It may be null, and nothing here substitutes a
                // default text.
                return this._maximizeCommandHeader;
            }
            private set
            {
                // Ordinal comparison means a header that differs only in letter case or
                // culture-specific form counts as a change and raises a notification. Two null
                // headers compare equal, so clearing an already empty header stays silent.
                if (string.Equals(this._maximizeCommandHeader, value, StringComparison.Ordinal))
                {
                    // Trace: the stored value is "A" and "a" is assigned. Ordinal comparison sees
                    // different characters, so the new text is written and announced. Assigning
                    // "a" again then returns here.
                    return;
                }
                // The field is stored before the notification so that a binding re-reading
                // MaximizeCommandHeader inside the handler gets the new text, not the old one.
                this._maximizeCommandHeader = value;
                // The string must match the property name exactly. The compiler does not check it,
                // so renaming the property without this literal leaves the menu header stale.
                this.OnPropertyChanged("MaximizeCommandHeader");
            }
        }
        /// <summary>
        /// MinimizeCommand and MaximizeCommand are separate fields and notify under separate names.
        /// </summary>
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
                // TileWindowsCommand's getter returns its field alone and reads nothing from
                // StackWindowsCommand.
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
                // Reassigning StackWindowsCommand the instance it already holds stops here, so
                // repeated setup raises no notification.
                if (object.Equals(this._stackWindowsCommand, value))
                {
                    return;
                }
                this._stackWindowsCommand = value;
                this.OnPropertyChanged("StackWindowsCommand");
            }
        }
        /// <summary>
        /// The help menu commands follow the shared pattern. Only this class can replace them, and
        /// only a real change notifies the UI.
        /// </summary>
        public ICommand HelpCommand
        {
            // HelpCommand and UsersGuideCommand are distinct fields. Pointing both at one object
            // still takes two assignments and raises two notifications.
            get
            {
                return this._helpCommand;
            }
            private set
            {
                if (object.Equals(this._helpCommand, value))
                {
                    return;
                }
                this._helpCommand = value;
                this.OnPropertyChanged("HelpCommand");
            }
        }
        public ICommand UsersGuideCommand
        {
            get
            {
                return this._usersGuideCommand;
            }
            private set
            {
                if (object.Equals(this._usersGuideCommand, value))
                {
                    return;
                }
                this._usersGuideCommand = value;
                this.OnPropertyChanged("UsersGuideCommand");
            }
        }
        /// <summary>
        /// TutorialCommand returns the stored reference. A caller keeps that instance even after
        /// TutorialCommand is replaced.
        /// </summary>
        public ICommand TutorialCommand
        {
            get
            {
                return this._tutorialCommand;
            }
            private set
            {
                if (object.Equals(this._tutorialCommand, value))
                {
                    return;
                }
                this._tutorialCommand = value;
                this.OnPropertyChanged("TutorialCommand");
            }
        }
        /// <summary>
        /// ReleaseNotesCommand and WhatsNewCommand never announce each other. Each setter raises
        /// only its own name.
        /// </summary>
        public ICommand ReleaseNotesCommand
        {
            get
            {
                return this._releaseNotesCommand;
            }
            private set
            {
                if (object.Equals(this._releaseNotesCommand, value))
                {
                    return;
                }
                this._releaseNotesCommand = value;
                this.OnPropertyChanged("ReleaseNotesCommand");
            }
        }
        public ICommand WhatsNewCommand
        {
            get
            {
                return this._whatsNewCommand;
            }
            private set
            {
                if (object.Equals(this._whatsNewCommand, value))
                {
                    return;
                }
                this._whatsNewCommand = value;
                this.OnPropertyChanged("WhatsNewCommand");
            }
        }
        /// <summary>
        /// WebSupportResourcesCommand stores any ICommand, null included, with no check on what is
        /// passed.
        /// </summary>
        public ICommand WebSupportResourcesCommand
        {
            get
            {
                return this._webSupportResourcesCommand;
            }
            private set
            {
                if (object.Equals(this._webSupportResourcesCommand, value))
                {
                    return;
                }
                this._webSupportResourcesCommand = value;
                this.OnPropertyChanged("WebSupportResourcesCommand");
            }
        }
        public ICommand RequestTechnicalSupportCommand
        {
            get
            {
                return this._requestTechnicalSupportCommand;
            }
            private set
            {
                // A value that object.Equals finds equal to the stored
                // RequestTechnicalSupportCommand returns here. Any other value is stored and
                // announced once.
                if (object.Equals(this._requestTechnicalSupportCommand, value))
                {
                    return;
                }
                this._requestTechnicalSupportCommand = value;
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
                return this._registerCommand;
            }
            private set
            {
                if (object.Equals(this._registerCommand, value))
                {
                    return;
                }
                this._registerCommand = value;
                // RegisterCommand is announced only when the stored instance actually changes.
                // Otherwise a control bound to it keeps its current instance and CanExecute state.
                this.OnPropertyChanged("RegisterCommand");
            }
        }
        /// <summary>
        /// AboutCommand ends the list. Like the rest, it offers no public way to assign a command
        /// from outside the class.
        /// </summary>
        public ICommand AboutCommand
        {
            get
            {
                return this._aboutCommand;
            }
            private set
            {
                if (object.Equals(this._aboutCommand, value))
                {
                    return;
                }
                this._aboutCommand = value;
                this.OnPropertyChanged("AboutCommand");
            }
        }
    }
}
