// Stand-in for CMDragDrop (the maker's drag-and-drop library, not in the tree): the default
// drop handler, which reorders a list and moves items between collections.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace CMDragDrop.Wpf
{
    public class DefaultDropHandler : IDropTarget
    {
        public virtual void DragOver(IDropInfo dropInfo)
        {
            if (CanAcceptData(dropInfo))
            {
                dropInfo.Effects = DragDropEffects.Move;
                dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
            }
            else
            {
                dropInfo.Effects = DragDropEffects.None;
            }
        }

        public virtual void Drop(IDropInfo dropInfo)
        {
            if (!(dropInfo?.TargetCollection is IList target) || dropInfo.Data == null)
            {
                return;
            }
            List<object> items = ExtractData(dropInfo.Data).Cast<object>().ToList();
            int insertIndex = dropInfo.InsertIndex;

            if (dropInfo.DragInfo?.SourceCollection is IList source && !source.IsReadOnly && !source.IsFixedSize)
            {
                foreach (object item in items)
                {
                    int index = source.IndexOf(item);
                    if (index < 0)
                    {
                        continue;
                    }
                    if (ReferenceEquals(source, target) && index < insertIndex)
                    {
                        insertIndex--;
                    }
                    source.RemoveAt(index);
                }
            }

            insertIndex = Math.Max(0, Math.Min(insertIndex, target.Count));
            foreach (object item in items)
            {
                target.Insert(insertIndex++, item);
            }
        }

        protected virtual bool CanAcceptData(IDropInfo dropInfo)
        {
            if (dropInfo?.Data == null || !(dropInfo.TargetCollection is IList target) || target.IsReadOnly || target.IsFixedSize)
            {
                return false;
            }
            List<object> items = ExtractData(dropInfo.Data).Cast<object>().ToList();

            // Dropping an item onto itself within its own list does nothing.
            if (dropInfo.DragInfo != null
                && ReferenceEquals(dropInfo.DragInfo.SourceCollection, target)
                && dropInfo.TargetItem != null
                && items.Contains(dropInfo.TargetItem))
            {
                return false;
            }

            Type elementType = GetElementType(target);
            return items.Count > 0 && (elementType == null || items.All(item => elementType.IsInstanceOfType(item)));
        }

        public static IEnumerable ExtractData(object data)
        {
            if (data is IEnumerable enumerable && !(data is string))
            {
                return enumerable;
            }
            return new[] { data };
        }

        /// <summary>The T of the first IEnumerable&lt;T&gt; the collection implements, or null.</summary>
        internal static Type GetElementType(IEnumerable collection)
        {
            if (collection == null)
            {
                return null;
            }
            Type enumerableType = collection.GetType().GetInterfaces()
                .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            return enumerableType?.GetGenericArguments()[0];
        }
    }
}
