// Stand-in for CMWpfUtils (the maker's WPF utility library, not in the tree): turns a text into
// styled inlines for a TextBlock, such as the header lines of a peak tooltip.
using System.Collections.Generic;
using System.Windows.Documents;
using System.Windows.Media;

namespace CMWpfUtils
{
    public static class StringFormatting
    {
        /// <summary>
        /// One Run per line in the typeface, size and colour given, with a LineBreak wherever
        /// the text has a line break ("\r\n", "\n" or "\r"). A null or empty text gives no inlines.
        /// </summary>
        public static IEnumerable<Inline> FormatString(string text, Typeface typeface, double fontSize, Color color)
        {
            var inlines = new List<Inline>();
            if (string.IsNullOrEmpty(text))
            {
                return inlines;
            }

            var brush = new SolidColorBrush(color);
            brush.Freeze();

            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0)
                {
                    inlines.Add(new LineBreak());
                }
                if (lines[i].Length == 0)
                {
                    continue;
                }
                inlines.Add(new Run(lines[i])
                {
                    FontFamily = typeface.FontFamily,
                    FontStyle = typeface.Style,
                    FontWeight = typeface.Weight,
                    FontStretch = typeface.Stretch,
                    FontSize = fontSize,
                    Foreground = brush
                });
            }
            return inlines;
        }
    }
}
