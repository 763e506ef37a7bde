/*
 * Turns a LineStyle into a comma-separated list of dash lengths for a WPF binding, and can be used
 * straight from XAML as a markup extension. ProvideValue hands out one static instance, Convert
 * asks LineStyleHelper for the dash array, and ConvertBack returns its input unchanged.
 */
namespace DordaLio.Wpf {
  using System;
  using System.Globalization;
  using System.Linq;
  using System.Windows.Data;
  using System.Windows.Markup;

  using CMGraphView;

  public class LineStyleConverter : MarkupExtension, IValueConverter {
     //============================================================================
     public override object ProvideValue(IServiceProvider serviceProvider) {
        // The shared instance is built on first use and returned for every later use.
        if (_converter == null) {
           _converter = new LineStyleConverter();
        }

        return _converter;
     }

     private static LineStyleConverter _converter = null;

     //============================================================================
     public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
        // value is a LineStyle
        LineStyle? ls = value as LineStyle?;

        // The as-cast leaves no value for null or any non-LineStyle input, which then falls to the
        // null return below.
        if (ls.HasValue) {
           double[] dashes = LineStyleHelper.GetDashArray(ls.Value);

           // A null dash array means this style has no dash pattern, so the binding gets null
           // instead of a string.
           if (dashes == null) {
              return null;
           }

           // return a list of numbers representing line segment lengths
           // see: http://www.adobe.com/livedocs/acrobat_sdk/2007/WCAG_SDK/API/2.5/html/statics/symbols/P.html  'line dash pattern'
           return string.Join(",", dashes.Select(p => p.ToString()).ToArray());
        }
        return null;
     }

     //----------------------------------------------------------------------------
     public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
        // nothing to do
        return value;
     }
  }
}
