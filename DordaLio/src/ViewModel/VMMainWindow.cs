/*
 * Holds the state and commands that the main window binds to. That state covers the document name,
 * path and saved flag, search text and history, selected patterns, preferences, the graph model,
 * font lists, the refinement and measurement view models, the toolbar, a print image, and the
 * services and timers the class uses. Most settable properties compare the new value with the held
 * one and call OnPropertyChanged with the property's name only on a change. Search notifies on
 * every assignment, while PlotSpecs, CDWindowState and RecentFiles forward to shared objects and
 * raise nothing. RestoringState and Search run their hooks before notifying.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

using DordaLio.Model;
using DordaLio.Services;

using CMDragDrop;
using CMDragDrop.Wpf;

using AutoMapper;

using CMControlLibrary;

using CMGraphView;
using CMGraphView.Model;
using CMGraphView.ViewModel;
using CMGraphView.View;

using CMWpfUtils;

using CymeTec;
using System.Drawing.Printing;

namespace DordaLio.ViewModel
{
    public partial class VMMainWindow : DefaultDropHandler, INotifyPropertyChanged
    {
        private void ShowDemo()
        {
            // The call goes straight to NavigationService, so it throws a NullReferenceException
            // if that field has not been assigned yet. This method adds no check or logging of its
            // own.
            NavigationService.ShowDemo();
        }

        /// <summary>
        /// The logger is looked up on first use and then cached in _Log.
        /// </summary>
        private log4net.ILog Logger
        {
            // On the first read _Log is null, so the ?? branch fetches the logger for this type
            // and stores it in the same expression. Later reads return the stored one. If two
            // threads read it for the first time at once, both could fetch, and the second write
            // simply replaces the first.
            get { return _Log ?? (_Log = log4net.LogManager.GetLogger(typeof(VMMainWindow))); }
        }
        private log4net.ILog _Log;

        #region Properties

        public bool RestoringState
        {
            get
            {
                return _restoringState;
            }
            set
            {
                if (_restoringState == value)
                    return;

                // The field is written before the hook, so OnRestoringStateChanged reads the new
                // value through RestoringState rather than the old one.
                _restoringState = value;

                // The hook runs before the notification, so whatever it changes is already set
                // when bindings react. Assigning the value already held does neither.
                OnRestoringStateChanged();
                // If OnRestoringStateChanged throws, the field already holds the new value but
                // this notification is skipped. Bindings then keep showing the old state, and
                // assigning the same value again is stopped by the guard above.
                OnPropertyChanged("RestoringState");
            }
        }
        /// <summary>
        /// Starts as false, so a first assignment of true is a change and runs the hook, while a
        /// first assignment of false does nothing.
        /// </summary>
        private bool _restoringState;

        public Preferences<CDPreferences> Preferences
        {
            get
            {
                return _Preferences;
            }
            // The setter is private, so only this class can install a different preferences
            // wrapper. Bindings can read it but not replace it.
            private set
            {
                // The static Equals treats two nulls as equal, so assigning null over null raises
                // nothing.
                if (Equals(Preferences, value))
                    return;

                _Preferences = value;
                OnPropertyChanged("Preferences");
            }
        }
        private Preferences<CDPreferences> _Preferences;

        public CDPreferences UserPreferences
        {
            get
            {
                return _UserPreferences;
            }
            set
            {
                // After its null checks, the static Equals calls the instance Equals. If
                // CDPreferences overrides it, a different object that compares equal is ignored
                // and the held instance is kept. Unlike Preferences, this setter is public.
                if (Equals(_UserPreferences, value))
                    return;

                _UserPreferences = value;
                OnPropertyChanged("UserPreferences");
            }
        }
        private CDPreferences _UserPreferences;

        public CDPlotSpecs PlotSpecs
        {
            get
            {
                // This always returns the shared singleton, and nothing here raises a change for
                // this property.
                return CDPlotSpecs.Instance;
            }
        }

        public CMIGraphModel GraphModel
        {
            get
            {
                // Reads the Graph field, which is null until the first assignment.
                return Graph;
            }

            private set
            {
                if (Equals(Graph, value))
                    return;

                // Assigning the Graph field directly bypasses this setter and the notification, so
                // bindings on GraphModel would not refresh.
                Graph = value;

                OnPropertyChanged("GraphModel");
            }
        }
        private CMIGraphModel Graph;

        /// <summary>
        /// The list is static, so one list is shared by every instance, and only this class can
        /// replace it.
        /// </summary>
        public static IList<String> Fonts { get; private set; }

        public ObservableCollection<FamilyTypeface> FontStyles
        {
            get { return _fontStyles; }

            private set
            {
                // ObservableCollection does not override Equals, so this check compares
                // references. A new collection holding the same typefaces still counts as a change
                // and notifies.
                if (Equals(FontStyles, value))
                    return;

                _fontStyles = value;

                OnPropertyChanged("FontStyles");
            }
        }
        private ObservableCollection<FamilyTypeface> _fontStyles;

        /// <summary>
        /// The property shares its name with its type. C# lets such a name reach the type's static
        /// members, so CDWindowState.Instance reads the type's static Instance rather than a member
        /// of the property's value.
        /// </summary>
        public CDWindowState CDWindowState
        {
            // This always returns the shared singleton, and nothing here raises a change for this
            // property.
            get { return CDWindowState.Instance; }
        }

        public VMRefinement Refinement
        {
            get
            {
                return _refinement;
            }
            private set
            {
                // Replacing the refinement view model notifies on Refinement, so bindings whose
                // path starts with Refinement re-resolve against the new object.
                if (Equals(Refinement, value))
                    return;

                _refinement = value;
                OnPropertyChanged("Refinement");
            }
        }
        private VMRefinement _refinement;

        public VMMeasure Measure
        {
            get
            {
                return _measure;
            }
            private set
            {
                // Only a different object raises Measure. Until the first assignment the property
                // is null, so bindings that go through it find nothing to show.
                if (Equals(Measure, value))
                    return;

                _measure = value;
                OnPropertyChanged("Measure");
            }
        }
        private VMMeasure _measure;

        public CMToolbar Toolbar
        {
            get
            {
                return _toolbar;
            }
            private set
            {
                if (Equals(Toolbar, value))
                    return;

                _toolbar = value;

                OnPropertyChanged("Toolbar");
            }
        }
        private CMToolbar _toolbar;

        public string Search
        {
            get
            {
                return _search;
            }
            set
            {
                // The text is stored before OnSearchChanged runs, so the hook sees the new value
                // through Search. Null is stored as given, and the field stays null until the
                // first assignment.
                _search = value;

                // There is no equality guard here, so assigning the same text again still reruns
                // OnSearchChanged and raises the notification. OnSearchChanged runs first, so its
                // effects are in place before bindings hear of the new text.
                OnSearchChanged();
                OnPropertyChanged("Search");
            }
        }
        private string _search;

        public ObservableCollection<string> History
        {
            get
            {
                return _History;
            }
            set
            {
                // Only replacing the collection raises this notification. Adding or removing
                // entries is announced by the collection's own events.
                if (Equals(History, value))
                    return;

                _History = value;
                OnPropertyChanged("History");
            }
        }
        private ObservableCollection<string> _History;

        public IEnumerable<CDPattern> SelectionPatterns
        {
            get
            {
                return _SelectionPatterns;
            }
            private set
            {
                // The static Equals treats two nulls as equal. Unless the sequence type overrides
                // Equals, a new sequence holding the same patterns still counts as a change and
                // raises the notification.
                if (Equals(SelectionPatterns, value))
                    return;

                _SelectionPatterns = value;

                OnPropertyChanged("SelectionPatterns");
            }
        }
        private IEnumerable<CDPattern> _SelectionPatterns;

        public IList<String> RecentFiles
        {
            get
            {
                // This forwards to the manager's list and raises no notification of its own.
                // Reading it before RecentFilesManager is assigned throws a
                // NullReferenceException.
                return RecentFilesManager.Files;
            }
        }

        public bool Saved
        {
            get
            {
                return _Saved;
            }
            set
            {
                // Only an actual change between true and false raises the notification. Setting
                // the current state again is ignored.
                if (_Saved == value)
                    return;

                _Saved = value;

                OnPropertyChanged("Saved");
            }
        }
        private bool _Saved;
        private CMToolbarDiffractionCursorsItem ToolbarDiffractionCursorsItem;
        private CMToolbarDiffractionCursorsPopupItem ToolbarDiffractionCursorsPopupItem;
        private CMToolbarOverlaysItem ToolbarOverlaysItem;

        public string DocumentName
        {
            get { return _DocumentName; }
            set
            {
                // The comparison is ordinal, so a case-only change such as "Sample" to "sample"
                // counts as a new name and raises the notification.
                if (String.Equals(_DocumentName, value, StringComparison.Ordinal))
                    return;

                _DocumentName = value;
                OnPropertyChanged("DocumentName");
            }
        }

        /// <summary>
        /// Elapsed on this timer is raised on a thread-pool thread, so its handler cannot touch
        /// bound properties or UI objects except through the dispatcher. FastModeTimer below ticks
        /// on the UI thread instead.
        /// </summary>
        System.Timers.Timer StructurePreviewsTimer;
        /// <summary>
        /// A DispatcherTimer raises Tick only between Start and Stop. Each tick waits its turn in
        /// the dispatcher queue, so a busy UI thread delays it beyond its interval.
        /// </summary>
        DispatcherTimer FastModeTimer;
        /// <summary>
        /// A plain field with no notification, so setting it changes nothing that bindings see.
        /// </summary>
        private bool Updating;
        private RecentFilesManager RecentFilesManager;

        private string _DocumentName;
        /// <summary>
        /// Unlike DocumentName, the path has no property or notification. Changing it alone leaves
        /// the shown name as it was.
        /// </summary>
        private string DocumentPath;

        private IPatternFactory PatternFactory;
        private INavigationService NavigationService;
        private IDisplayMessage DisplayMessage;
        /// <summary>
        /// Prism's event aggregator is a publish/subscribe hub, letting this view model exchange
        /// events with others without holding references to them.
        /// </summary>
        private Prism.Events.IEventAggregator EventAggregator;

        public ImageSource PrintingImage
        {
            get { return _printingImage; }
            private set
            {
                // ImageSource derives from DependencyObject, which seals Equals to reference
                // equality. This check therefore skips only the very same image object, and a
                // newly rendered image with identical content always notifies.
                if (Equals(PrintingImage, value))
                    return;

                _printingImage = value;

                OnPropertyChanged("PrintingImage");
            }
        }
        private ImageSource _printingImage;

        #endregion
        #region Commands

        /// <summary>
        /// Every command below follows one rule. The setter is private, and assigning the instance
        /// already held is a no-op, so the view is notified only when a different command object is
        /// installed.
        /// </summary>
        public ICommand AddBackgroundCommand
        {
            get { return _AddBackgroundCommand; }
            private set
            {
                // Unless the command type overrides Equals, this compares references. A fresh
                // command object wrapping the same handlers therefore still counts as new and
                // notifies.
                if (Equals(AddBackgroundCommand, value))
                    return;

                _AddBackgroundCommand = value;

                OnPropertyChanged("AddBackgroundCommand");
            }
        }

        /// <summary>
        /// Holds null until a command is assigned through the private setter, so a control bound to
        /// it has no command to run until then.
        /// </summary>
        private ICommand _AddBackgroundCommand;

        public ICommand DeleteBackgroundCommand
        {
            get { return _deleteBackgroundCommand; }
            private set
            {
                if (Equals(DeleteBackgroundCommand, value))
                    return;

                _deleteBackgroundCommand = value;

                OnPropertyChanged("DeleteBackgroundCommand");
            }
        }

        public ICommand AddPointCommand
        {
            get { return _AddPointCommand; }
            private set
            {
                if (Equals(AddPointCommand, value))
                    return;

                _AddPointCommand = value;

                OnPropertyChanged("AddPointCommand");
            }
        }

        /// <summary>
        /// A field declared without an access modifier is private in a C# class, so these fields
        /// have the same access as those marked private above.
        /// </summary>
        ICommand _AddPointCommand;

        public ICommand DeletePointCommand
        {
            get { return _deletePointCommand; }
            private set
            {
                if (Equals(DeletePointCommand, value))
                    return;

                _deletePointCommand = value;

                OnPropertyChanged("DeletePointCommand");
            }
        }

        ICommand _deletePointCommand;

        public ICommand ResetLabelFormatCommand
        {
            get { return _resetLabelFormatCommand; }
            private set
            {
                if (Equals(ResetLabelFormatCommand, value))
                    return;

                _resetLabelFormatCommand = value;

                OnPropertyChanged("ResetLabelFormatCommand");
            }
        }

        ICommand _resetLabelFormatCommand;

        public ICommand ResetBackgroundCommand
        {
            get { return _resetBackgroundCommand; }
            private set
            {
                if (Equals(ResetBackgroundCommand, value))
                    return;

                _resetBackgroundCommand = value;

                OnPropertyChanged("ResetBackgroundCommand");
            }
        }

        ICommand _resetBackgroundCommand;

        public ICommand AutoCalculateBackgroundCommand
        {
            get { return _autoCalculateBackgroundCommand; }
            private set
            {
                if (Equals(AutoCalculateBackgroundCommand, value))
                    return;

                _autoCalculateBackgroundCommand = value;

                OnPropertyChanged("AutoCalculateBackgroundCommand");
            }
        }

        ICommand _autoCalculateBackgroundCommand;

        public ICommand RemoveBackgroundCommand
        {
            get { return _RemoveBackgroundCommand; }
            private set
            {
                if (Equals(RemoveBackgroundCommand, value))
                    return;

                _RemoveBackgroundCommand = value;

                OnPropertyChanged("RemoveBackgroundCommand");
            }
        }

        ICommand _RemoveBackgroundCommand;

        public ICommand LibraryDialogCommand
        {
            get { return _LibraryDialogCommand; }
            private set
            {
                if (Equals(LibraryDialogCommand, value))
                    return;

                _LibraryDialogCommand = value;

                OnPropertyChanged("LibraryDialogCommand");
            }
        }

        ICommand _LibraryDialogCommand;

        public ICommand LoadPatternCommand
        {
            get { return _LoadPatternCommand; }
            private set
            {
                if (Equals(LoadPatternCommand, value))
                    return;

                _LoadPatternCommand = value;

                OnPropertyChanged("LoadPatternCommand");
            }
        }

        ICommand _LoadPatternCommand;

        public ICommand NewMixtureWithSelectionCommand
        {
            get { return _NewMixtureWithSelectionCommand; }
            private set
            {
                if (Equals(NewMixtureWithSelectionCommand, value))
                    return;

                _NewMixtureWithSelectionCommand = value;

                OnPropertyChanged("NewMixtureWithSelectionCommand");
            }
        }

        ICommand _NewMixtureWithSelectionCommand;

        public ICommand EditObservedPatternCommand
        {
            get { return _EditObservedPatternCommand; }
            private set
            {
                if (Equals(EditObservedPatternCommand, value))
                    return;

                _EditObservedPatternCommand = value;

                OnPropertyChanged("EditObservedPatternCommand");
            }
        }

        ICommand _EditObservedPatternCommand;

        public ICommand EditCrystalPatternCommand
        {
            get { return _EditCrystalPatternCommand; }
            private set
            {
                if (Equals(EditCrystalPatternCommand, value))
                    return;

                _EditCrystalPatternCommand = value;

                OnPropertyChanged("EditCrystalPatternCommand");
            }
        }

        ICommand _EditCrystalPatternCommand;

        public ICommand EditPatternCommand
        {
            get { return _editPatternCommand; }
            private set
            {
                if (Equals(EditPatternCommand, value))
                    return;

                _editPatternCommand = value;

                OnPropertyChanged("EditPatternCommand");
            }
        }

        ICommand _editPatternCommand;

        public ICommand NewMixturePatternCommand
        {
            get { return _newMixturePatternCommand; }
            private set
            {
                if (Equals(NewMixturePatternCommand, value))
                    return;

                _newMixturePatternCommand = value;

                OnPropertyChanged("NewMixturePatternCommand");
            }
        }

        ICommand _newMixturePatternCommand;

        public ICommand DuplicatePatternCommand
        {
            get { return _duplicatePatternCommand; }
            private set
            {
                if (Equals(DuplicatePatternCommand, value))
                    return;

                _duplicatePatternCommand = value;

                OnPropertyChanged("DuplicatePatternCommand");
            }
        }

        ICommand _duplicatePatternCommand;

        public ICommand AddPatternCommand
        {
            get { return _addPatternCommand; }
            private set
            {
                if (Equals(AddPatternCommand, value))
                    return;

                _addPatternCommand = value;

                OnPropertyChanged("AddPatternCommand");
            }
        }

        ICommand _addPatternCommand;

        public ICommand DeletePatternCommand
        {
            get { return _DeletePatternCommand; }
            private set
            {
                if (Equals(DeletePatternCommand, value))
                    return;

                _DeletePatternCommand = value;

                OnPropertyChanged("DeletePatternCommand");
            }
        }

        ICommand _DeletePatternCommand;

        /// <summary>
        /// ShowCommand and HideCommand are separate properties, each with its own field and
        /// notification, so replacing one leaves bindings on the other untouched.
        /// </summary>
        public ICommand ShowCommand
        {
            get { return _ShowCommand; }
            private set
            {
                if (Equals(ShowCommand, value))
                    return;

                _ShowCommand = value;

                OnPropertyChanged("ShowCommand");
            }
        }

        ICommand _ShowCommand;

        public ICommand HideCommand
        {
            get { return _HideCommand; }
            private set
            {
                if (Equals(HideCommand, value))
                    return;

                _HideCommand = value;

                OnPropertyChanged("HideCommand");
            }
        }

        ICommand _HideCommand;

        public ICommand ResetColoursCommand
        {
            get { return _resetColoursCommand; }
            private set
            {
                if (Equals(ResetColoursCommand, value))
                    return;

                _resetColoursCommand = value;

                OnPropertyChanged("ResetColoursCommand");
            }
        }

        ICommand _resetColoursCommand;

        public ICommand ApplySpectrumColoursCommand
        {
            get { return _ApplySpectrumColoursCommand; }
            private set
            {
                if (Equals(ApplySpectrumColoursCommand, value))
                    return;

                _ApplySpectrumColoursCommand = value;

                OnPropertyChanged("ApplySpectrumColoursCommand");
            }
        }

        ICommand _ApplySpectrumColoursCommand;

        public ICommand SortByTitleCommand
        {
            get { return _sortByTitleCommand; }
            private set
            {
                if (Equals(SortByTitleCommand, value))
                    return;

                _sortByTitleCommand = value;

                // As in every setter above, the name passed to OnPropertyChanged is a string
                // literal. Renaming the property without changing the string leaves bindings on
                // the new name unrefreshed.
                OnPropertyChanged("SortByTitleCommand");
            }
        }

        ICommand _sortByTitleCommand;

        #endregion
    }
}
