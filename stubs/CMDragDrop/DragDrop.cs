// Stand-in for CMDragDrop (the maker's drag-and-drop library, not in the tree): the attached
// properties IsDragSource, IsDropTarget and DropHandler that wire an ItemsControl (ListBox,
// TreeView, ...) to WPF drag and drop and forward the drop side to an IDropTarget.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CMDragDrop.Wpf;

namespace CMDragDrop
{
    public static class DragDrop
    {
        public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached(
            "IsDragSource", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDragSourceChanged));

        public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached(
            "IsDropTarget", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDropTargetChanged));

        public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached(
            "DropHandler", typeof(IDropTarget), typeof(DragDrop), new PropertyMetadata(null));

        private static readonly IDropTarget DefaultHandler = new DefaultDropHandler();

        // Only one drag runs at a time, so the drag state is kept in static fields.
        private static DragInfo s_currentDrag;
        private static DependencyObject s_pressedContainer;
        private static Point s_pressPoint;
        private static DropTargetAdornerBase s_adorner;

        public static bool GetIsDragSource(UIElement element) => (bool)element.GetValue(IsDragSourceProperty);

        public static void SetIsDragSource(UIElement element, bool value) => element.SetValue(IsDragSourceProperty, value);

        public static bool GetIsDropTarget(UIElement element) => (bool)element.GetValue(IsDropTargetProperty);

        public static void SetIsDropTarget(UIElement element, bool value) => element.SetValue(IsDropTargetProperty, value);

        public static IDropTarget GetDropHandler(UIElement element) => (IDropTarget)element.GetValue(DropHandlerProperty);

        public static void SetDropHandler(UIElement element, IDropTarget value) => element.SetValue(DropHandlerProperty, value);

        private static void OnIsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is UIElement element)
            {
                element.PreviewMouseLeftButtonDown -= OnSourceMouseDown;
                element.PreviewMouseMove -= OnSourceMouseMove;
                if ((bool)e.NewValue)
                {
                    element.PreviewMouseLeftButtonDown += OnSourceMouseDown;
                    element.PreviewMouseMove += OnSourceMouseMove;
                }
            }
        }

        private static void OnIsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is UIElement element)
            {
                bool enable = (bool)e.NewValue;
                element.AllowDrop = enable;
                element.PreviewDragEnter -= OnTargetDragOver;
                element.PreviewDragOver -= OnTargetDragOver;
                element.PreviewDragLeave -= OnTargetDragLeave;
                element.PreviewDrop -= OnTargetDrop;
                if (enable)
                {
                    element.PreviewDragEnter += OnTargetDragOver;
                    element.PreviewDragOver += OnTargetDragOver;
                    element.PreviewDragLeave += OnTargetDragLeave;
                    element.PreviewDrop += OnTargetDrop;
                }
            }
        }

        private static void OnSourceMouseDown(object sender, MouseButtonEventArgs e)
        {
            var source = (UIElement)sender;
            s_pressedContainer = FindContainer(e.OriginalSource as DependencyObject, source);
            s_pressPoint = e.GetPosition(source);
        }

        private static void OnSourceMouseMove(object sender, MouseEventArgs e)
        {
            var source = (UIElement)sender;
            if (e.LeftButton != MouseButtonState.Pressed || s_pressedContainer == null || s_currentDrag != null)
            {
                return;
            }

            Vector moved = e.GetPosition(source) - s_pressPoint;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            DependencyObject container = s_pressedContainer;
            s_pressedContainer = null;
            ItemsControl owner = ItemsControl.ItemsControlFromItemContainer(container);
            IEnumerable collection = owner?.ItemsSource ?? owner?.Items;
            object data = owner == null ? null : GetDragData(owner, owner.ItemContainerGenerator.ItemFromContainer(container), collection);
            if (data == null)
            {
                return;
            }

            s_currentDrag = new DragInfo { Data = data, SourceCollection = collection, VisualSource = source };
            try
            {
                System.Windows.DragDrop.DoDragDrop(source, data, DragDropEffects.Copy | DragDropEffects.Move);
            }
            finally
            {
                s_currentDrag = null;
                RemoveAdorner();
            }
        }

        /// <summary>The item, or a typed list of the selected items (in list order) when several are selected.</summary>
        private static object GetDragData(ItemsControl owner, object item, IEnumerable collection)
        {
            IList selected = (owner as ListBox)?.SelectedItems ?? (owner as MultiSelector)?.SelectedItems;
            if (selected == null || selected.Count < 2 || !selected.Contains(item))
            {
                return item;
            }

            Type elementType = DefaultDropHandler.GetElementType(collection) ?? typeof(object);
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));
            foreach (object selectedItem in selected.Cast<object>().OrderBy(i => owner.Items.IndexOf(i)))
            {
                list.Add(selectedItem);
            }
            return list;
        }

        private static void OnTargetDragOver(object sender, DragEventArgs e)
        {
            var target = (UIElement)sender;
            DropInfo dropInfo = CreateDropInfo(target, e);
            (GetDropHandler(target) ?? DefaultHandler).DragOver(dropInfo);
            e.Effects = dropInfo.Effects;
            UpdateAdorner(target, dropInfo, e.Effects);
            e.Handled = true;
        }

        private static void OnTargetDragLeave(object sender, DragEventArgs e)
        {
            // Leave is also raised when moving between child elements: keep the adorner while inside.
            var target = (UIElement)sender;
            Point p = e.GetPosition(target);
            if (p.X < 0 || p.Y < 0 || p.X >= target.RenderSize.Width || p.Y >= target.RenderSize.Height)
            {
                RemoveAdorner();
            }
            e.Handled = true;
        }

        private static void OnTargetDrop(object sender, DragEventArgs e)
        {
            var target = (UIElement)sender;
            RemoveAdorner();
            DropInfo dropInfo = CreateDropInfo(target, e);
            IDropTarget handler = GetDropHandler(target) ?? DefaultHandler;
            handler.DragOver(dropInfo);
            if (dropInfo.Effects != DragDropEffects.None)
            {
                handler.Drop(dropInfo);
            }
            // Other applications are told it was a copy, so that they never delete what was dropped.
            bool external = s_currentDrag == null && dropInfo.Effects != DragDropEffects.None;
            e.Effects = external ? DragDropEffects.Copy : dropInfo.Effects;
            e.Handled = true;
        }

        private static DropInfo CreateDropInfo(UIElement target, DragEventArgs e)
        {
            var dropInfo = new DropInfo();
            DragInfo drag = s_currentDrag;
            if (drag != null)
            {
                // A drag from another window of the application carries its object but no DragInfo,
                // so the handler copies it instead of removing it from the other window's list.
                dropInfo.Data = drag.Data;
                dropInfo.DragInfo = Window.GetWindow(drag.VisualSource) == Window.GetWindow(target) ? drag : null;
            }
            else
            {
                dropInfo.Data = e.Data;
            }

            DependencyObject container = FindContainer(e.OriginalSource as DependencyObject, target);
            ItemsControl owner = container != null ? ItemsControl.ItemsControlFromItemContainer(container) : target as ItemsControl;
            if (owner == null)
            {
                return dropInfo;
            }
            dropInfo.TargetCollection = owner.ItemsSource ?? owner.Items;

            FrameworkElement area = container is TreeViewItem treeItem
                ? treeItem.Template?.FindName("PART_Header", treeItem) as FrameworkElement ?? treeItem
                : container as FrameworkElement;
            if (area == null)
            {
                // Nothing under the mouse: insert at the end, with the line below the last item.
                int count = owner.Items.Count;
                dropInfo.InsertIndex = count;
                if (count > 0 && owner.ItemContainerGenerator.ContainerFromIndex(count - 1) is FrameworkElement last)
                {
                    dropInfo.TargetBounds = GetBounds(last, target);
                    dropInfo.LineBelow = true;
                }
                return dropInfo;
            }

            int index = owner.ItemContainerGenerator.IndexFromContainer(container);
            double y = e.GetPosition(area).Y;
            double height = area.ActualHeight;
            bool after = y > height / 2;
            dropInfo.TargetItem = owner.ItemContainerGenerator.ItemFromContainer(container);
            dropInfo.InsertIndex = after ? index + 1 : index;
            dropInfo.InsertPosition = after ? RelativeInsertPosition.AfterTargetItem : RelativeInsertPosition.BeforeTargetItem;
            if (y > height / 4 && y < height * 3 / 4)
            {
                dropInfo.InsertPosition |= RelativeInsertPosition.TargetItemCenter;
            }
            dropInfo.TargetBounds = GetBounds(area, target);
            dropInfo.LineBelow = after;
            return dropInfo;
        }

        /// <summary>The nearest item container holding the element, below the given root.</summary>
        private static DependencyObject FindContainer(DependencyObject element, UIElement root)
        {
            for (DependencyObject d = element; d != null && d != root; d = GetParent(d))
            {
                ItemsControl owner = ItemsControl.ItemsControlFromItemContainer(d);
                if (owner != null && owner.ItemContainerGenerator.ItemFromContainer(d) != DependencyProperty.UnsetValue)
                {
                    return d;
                }
            }
            return null;
        }

        private static DependencyObject GetParent(DependencyObject d)
        {
            return d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        }

        private static Rect GetBounds(FrameworkElement element, UIElement target)
        {
            return element.IsDescendantOf(target)
                ? element.TransformToAncestor(target).TransformBounds(new Rect(element.RenderSize))
                : Rect.Empty;
        }

        private static void UpdateAdorner(UIElement target, DropInfo dropInfo, DragDropEffects effects)
        {
            Type type = dropInfo.DropTargetAdorner;
            if (type == null || effects == DragDropEffects.None || !typeof(DropTargetAdornerBase).IsAssignableFrom(type))
            {
                RemoveAdorner();
                return;
            }
            if (s_adorner == null || s_adorner.GetType() != type || s_adorner.AdornedElement != target)
            {
                RemoveAdorner();
                AdornerLayer layer = AdornerLayer.GetAdornerLayer(target);
                if (layer == null)
                {
                    return;
                }
                s_adorner = (DropTargetAdornerBase)Activator.CreateInstance(type, target);
                layer.Add(s_adorner);
            }
            s_adorner.Update(dropInfo.TargetBounds, dropInfo.LineBelow);
        }

        private static void RemoveAdorner()
        {
            if (s_adorner != null)
            {
                AdornerLayer.GetAdornerLayer(s_adorner.AdornedElement)?.Remove(s_adorner);
                s_adorner = null;
            }
        }
    }
}
