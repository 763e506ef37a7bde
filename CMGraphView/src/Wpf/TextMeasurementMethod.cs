/*
 * Names two ways of measuring text, after the WPF TextBlock and GlyphTypeface classes.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CMGraphView.Wpf.Loupe;

namespace CMGraphView.Wpf {
    public enum TextMeasurementMethod { TextBlock, GlyphTypeface }
}
