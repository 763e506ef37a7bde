using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace DordaLio.Model
{
    /// <summary>
    /// The order of the pattern list, which is the drawing order of the series: the first is
    /// drawn at the back, the last in front. Each change moves patterns in the list, so the list
    /// brings the series' order up to date.
    /// </summary>
    public static class CDPatternOrder
    {
        /// <summary>Sorts the list by the key, keeping the order of patterns with equal keys.</summary>
        public static void Sort<TKey>(ObservableCollection<CDPattern> patterns, Func<CDPattern, TKey> key, IComparer<TKey> comparer = null)
        {
            Arrange(patterns, patterns.OrderBy(key, comparer ?? Comparer<TKey>.Default).ToList());
        }

        /// <summary>By title, whatever the case.</summary>
        public static void SortByTitle(ObservableCollection<CDPattern> patterns)
        {
            Sort(patterns, p => p.Title ?? string.Empty, StringComparer.CurrentCultureIgnoreCase);
        }

        /// <summary>Crystal patterns first, then observed patterns, then mixtures.</summary>
        public static void SortByKind(ObservableCollection<CDPattern> patterns)
        {
            Sort(patterns, p => p is CDCrystalPattern ? 0 : p is CDObservedPattern ? 1 : 2);
        }

        /// <summary>The shown patterns first, then the hidden ones.</summary>
        public static void SortByVisibility(ObservableCollection<CDPattern> patterns)
        {
            Sort(patterns, p => p.InternalSerie?.Visible != true);
        }

        /// <summary>Moves each selected pattern one place to the front, past a pattern that is not selected.</summary>
        public static void BringForward(ObservableCollection<CDPattern> patterns, ICollection<CDPattern> selected)
        {
            for (int i = patterns.Count - 2; i >= 0; i--)
            {
                if (selected.Contains(patterns[i]) && !selected.Contains(patterns[i + 1]))
                {
                    patterns.Move(i, i + 1);
                }
            }
        }

        /// <summary>Moves each selected pattern one place to the back, past a pattern that is not selected.</summary>
        public static void SendBackward(ObservableCollection<CDPattern> patterns, ICollection<CDPattern> selected)
        {
            for (int i = 1; i < patterns.Count; i++)
            {
                if (selected.Contains(patterns[i]) && !selected.Contains(patterns[i - 1]))
                {
                    patterns.Move(i, i - 1);
                }
            }
        }

        /// <summary>Puts the selected patterns in front, in the order they had.</summary>
        public static void BringToFront(ObservableCollection<CDPattern> patterns, ICollection<CDPattern> selected)
        {
            Arrange(patterns, patterns.Where(p => !selected.Contains(p)).Concat(patterns.Where(selected.Contains)).ToList());
        }

        /// <summary>Puts the selected patterns at the back, in the order they had.</summary>
        public static void SendToBack(ObservableCollection<CDPattern> patterns, ICollection<CDPattern> selected)
        {
            Arrange(patterns, patterns.Where(selected.Contains).Concat(patterns.Where(p => !selected.Contains(p))).ToList());
        }

        /// <summary>Moves the patterns of the list into the order given.</summary>
        private static void Arrange(ObservableCollection<CDPattern> patterns, IList<CDPattern> order)
        {
            for (int i = 0; i < order.Count; i++)
            {
                int from = patterns.IndexOf(order[i]);
                if (from != i)
                {
                    patterns.Move(from, i);
                }
            }
        }
    }
}
