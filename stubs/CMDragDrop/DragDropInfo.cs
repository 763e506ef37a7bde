// Stand-in for CMDragDrop (the maker's drag-and-drop library, not in the tree): the drop
// handler contract, the drag/drop descriptions passed to it (with their plain implementations
// filled in by the attached DragDrop behaviour) and the insert position flags.
using System;
using System.Collections;
using System.Windows;

namespace CMDragDrop.Wpf
{
    /// <summary>Where the mouse is relative to the item under it.</summary>
    [Flags]
    public enum RelativeInsertPosition
    {
        None = 0,
        BeforeTargetItem = 1,
        AfterTargetItem = 2,
        TargetItemCenter = 4
    }

    /// <summary>Receives the drag-over and drop notifications of a drop target.</summary>
    public interface IDropTarget
    {
        void DragOver(IDropInfo dropInfo);

        void Drop(IDropInfo dropInfo);
    }

    /// <summary>Describes a drag that started in this application.</summary>
    public interface IDragInfo
    {
        /// <summary>The dragged item, or a list of items when several were selected.</summary>
        object Data { get; }

        /// <summary>The collection the dragged items come from.</summary>
        IEnumerable SourceCollection { get; }

        /// <summary>The control the drag started from.</summary>
        UIElement VisualSource { get; }
    }

    /// <summary>Describes the current drop position and lets the handler choose the outcome.</summary>
    public interface IDropInfo
    {
        /// <summary>The dragged data; the raw IDataObject for drags from outside the application.</summary>
        object Data { get; }

        DragDropEffects Effects { get; set; }

        /// <summary>The adorner type to show (see DropTargetAdorners), or null for none.</summary>
        Type DropTargetAdorner { get; set; }

        int InsertIndex { get; }

        IEnumerable TargetCollection { get; }

        object TargetItem { get; }

        /// <summary>Null when the drag came from another window or application.</summary>
        IDragInfo DragInfo { get; }

        RelativeInsertPosition InsertPosition { get; }
    }

    internal sealed class DragInfo : IDragInfo
    {
        public object Data { get; set; }

        public IEnumerable SourceCollection { get; set; }

        public UIElement VisualSource { get; set; }
    }

    internal sealed class DropInfo : IDropInfo
    {
        public object Data { get; set; }

        public DragDropEffects Effects { get; set; }

        public Type DropTargetAdorner { get; set; }

        public int InsertIndex { get; set; }

        public IEnumerable TargetCollection { get; set; }

        public object TargetItem { get; set; }

        public IDragInfo DragInfo { get; set; }

        public RelativeInsertPosition InsertPosition { get; set; }

        /// <summary>Bounds of the target item (or of the last item) in the drop target's coordinates.</summary>
        public Rect TargetBounds { get; set; } = Rect.Empty;

        /// <summary>True when the insertion line goes below TargetBounds rather than above.</summary>
        public bool LineBelow { get; set; }
    }
}
