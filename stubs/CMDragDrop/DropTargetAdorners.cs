// Stand-in for CMDragDrop (the maker's drag-and-drop library, not in the tree): the drop
// target adorners (an insertion line and a highlight rectangle) and their type table.
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace CMDragDrop.Wpf
{
    /// <summary>The adorner types a drop handler can assign to IDropInfo.DropTargetAdorner.</summary>
    public static class DropTargetAdorners
    {
        public static Type Insert { get; } = typeof(DropTargetInsertionAdorner);

        public static Type Highlight { get; } = typeof(DropTargetHighlightAdorner);
    }

    /// <summary>Base of the drop adorners, drawn on the drop target around the target item.</summary>
    public abstract class DropTargetAdornerBase : Adorner
    {
        protected DropTargetAdornerBase(UIElement adornedElement)
            : base(adornedElement)
        {
            IsHitTestVisible = false;
        }

        /// <summary>Target item bounds in the adorned element's coordinates, or Rect.Empty.</summary>
        protected Rect TargetBounds { get; private set; } = Rect.Empty;

        /// <summary>True when the insertion goes below TargetBounds.</summary>
        protected bool LineBelow { get; private set; }

        protected Pen Pen { get; } = new Pen(SystemColors.HighlightBrush, 2);

        internal void Update(Rect targetBounds, bool lineBelow)
        {
            TargetBounds = targetBounds;
            LineBelow = lineBelow;
            InvalidateVisual();
        }
    }

    public class DropTargetInsertionAdorner : DropTargetAdornerBase
    {
        public DropTargetInsertionAdorner(UIElement adornedElement)
            : base(adornedElement)
        {
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // An empty list has no item bounds: the line then goes at the top.
            Rect r = TargetBounds.IsEmpty ? new Rect(0, 1, AdornedElement.RenderSize.Width, 0) : TargetBounds;
            double y = LineBelow ? r.Bottom : r.Top;
            drawingContext.DrawLine(Pen, new Point(r.Left, y), new Point(r.Right, y));
        }
    }

    public class DropTargetHighlightAdorner : DropTargetAdornerBase
    {
        public DropTargetHighlightAdorner(UIElement adornedElement)
            : base(adornedElement)
        {
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (!TargetBounds.IsEmpty)
            {
                drawingContext.DrawRoundedRectangle(null, Pen, TargetBounds, 2, 2);
            }
        }
    }
}
