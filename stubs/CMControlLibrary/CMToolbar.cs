// Stand-in for CMControlLibrary (the maker's control library, not in the tree): the bindable
// toolbar model, its plain command items, its two-state (toggle) items and the items that group
// others (the diffraction cursors, as buttons or as a popup, and the overlays).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace CMControlLibrary
{
    public class CMToolbar : INotifyPropertyChanged
    {
        private readonly List<CMToolbarItem> _watchedItems = new List<CMToolbarItem>();

        public CMToolbar()
        {
            Items = new ObservableCollection<CMToolbarItem>();
            Items.CollectionChanged += Items_CollectionChanged;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// All items in toolbar order, hidden ones included.
        /// </summary>
        public ObservableCollection<CMToolbarItem> Items { get; }

        /// <summary>
        /// A snapshot of the items whose Visible is true, in toolbar order. PropertyChanged is
        /// raised for it whenever an item is added, removed or shown or hidden.
        /// </summary>
        public IEnumerable<CMToolbarItem> VisibleItems
        {
            get { return Items.Where(i => i.Visible).ToList(); }
        }

        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // A Reset carries no old items, so every watched item is released and the current
            // ones are watched again.
            foreach (var item in _watchedItems)
            {
                item.PropertyChanged -= Item_PropertyChanged;
            }
            _watchedItems.Clear();
            foreach (var item in Items.Where(i => i != null))
            {
                item.PropertyChanged += Item_PropertyChanged;
                _watchedItems.Add(item);
            }
            OnPropertyChanged(nameof(VisibleItems));
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CMToolbarItem.Visible))
            {
                OnPropertyChanged(nameof(VisibleItems));
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class CMToolbarItem : INotifyPropertyChanged
    {
        private string _title;
        private string _toolTip;
        private ICommand _executeCommand;
        private bool _visible = true;

        public CMToolbarItem()
        {
        }

        public CMToolbarItem(string title, ICommand executeCommand, string toolTip = null)
        {
            _title = title;
            _executeCommand = executeCommand;
            _toolTip = toolTip;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Title
        {
            get { return _title; }
            set { SetField(ref _title, value, nameof(Title)); }
        }

        /// <summary>
        /// The tooltip text; the title when none was given.
        /// </summary>
        public string ToolTip
        {
            get { return _toolTip ?? _title; }
            set { SetField(ref _toolTip, value, nameof(ToolTip)); }
        }

        public ICommand ExecuteCommand
        {
            get { return _executeCommand; }
            set { SetField(ref _executeCommand, value, nameof(ExecuteCommand)); }
        }

        public bool Visible
        {
            get { return _visible; }
            set { SetField(ref _visible, value, nameof(Visible)); }
        }

        protected void SetField<T>(ref T field, T value, string propertyName)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }
            field = value;
            OnPropertyChanged(propertyName);
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class CMToolbarTwoStatesItem : CMToolbarItem
    {
        private bool _isChecked;

        public CMToolbarTwoStatesItem()
        {
        }

        public CMToolbarTwoStatesItem(string title, ICommand executeCommand, bool isChecked = false, string toolTip = null)
            : base(title, executeCommand, toolTip)
        {
            _isChecked = isChecked;
        }

        public bool IsChecked
        {
            get { return _isChecked; }
            set { SetField(ref _isChecked, value, nameof(IsChecked)); }
        }
    }

    /// <summary>A toolbar item that holds other items, shown together as one group.</summary>
    public class CMToolbarGroupItem : CMToolbarItem
    {
        public CMToolbarGroupItem(string title, IEnumerable<CMToolbarItem> items, string toolTip = null)
            : base(title, null, toolTip)
        {
            Items = new ObservableCollection<CMToolbarItem>(items);
        }

        public ObservableCollection<CMToolbarItem> Items { get; }
    }

    /// <summary>The cursor, ruler and loupe items, side by side.</summary>
    public class CMToolbarDiffractionCursorsItem : CMToolbarGroupItem
    {
        public CMToolbarDiffractionCursorsItem(string title, IEnumerable<CMToolbarItem> items, string toolTip = null)
            : base(title, items, toolTip)
        {
        }
    }

    /// <summary>The cursor, ruler and loupe items, in a popup that opens from one button.</summary>
    public class CMToolbarDiffractionCursorsPopupItem : CMToolbarGroupItem
    {
        public CMToolbarDiffractionCursorsPopupItem(string title, IEnumerable<CMToolbarItem> items, string toolTip = null)
            : base(title, items, toolTip)
        {
        }
    }

    /// <summary>The overlay items (peak overlay, labels), side by side.</summary>
    public class CMToolbarOverlaysItem : CMToolbarGroupItem
    {
        public CMToolbarOverlaysItem(string title, IEnumerable<CMToolbarItem> items, string toolTip = null)
            : base(title, items, toolTip)
        {
        }
    }
}
