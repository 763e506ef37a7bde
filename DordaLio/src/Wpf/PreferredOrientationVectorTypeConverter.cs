/*
 * Gives the letter shown for one component of a preferred-orientation vector. The VectorType value
 * picks the letter set and the binding parameter picks the position. ProvideValue returns one
 * shared instance for XAML use, and ConvertBack passes its input straight back.
 */
namespace DordaLio.Wpf {
  using System;
  using System.Globalization;
  using System.Windows.Data;
  using System.Windows.Markup;

  using DordaLio.Model;

  [ValueConversion(typeof(VectorType), typeof(string))]
  public class PreferredOrientationVectorTypeConverter : MarkupExtension, IValueConverter {
     //============================================================================
     public override object ProvideValue(IServiceProvider serviceProvider) {
        if (_converter == null) {
           _converter = new PreferredOrientationVectorTypeConverter();
        }
        return _converter;
     }

     private static PreferredOrientationVectorTypeConverter _converter = null;

     //============================================================================
     public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
        VectorType? vt = value as VectorType?;
        // Convert.ToInt32 accepts a number or a numeric string such as "1" from XAML; a null
        // parameter gives 0, and a non-numeric string throws.
        int i = System.Convert.ToInt32(parameter);
        // For a plane normal, 0 gives h, 1 gives k, and any other number, not only 2, gives l.
        if (vt == VectorType.PlaneNormal) {
           if (i == 1) {
              return "k";
           }
           if (i == 0) {
              return "h";
           }
           else {
              return "l";
           }
        }
        else if (vt == VectorType.LatticeVector) {
           if (i == 1) {
              return "V";
           }
           if (i == 0) {
              return "U";
           }
           else {
              return "W";
           }
        }
        else {
           // Null or any other value gives an empty string.
           return "";
        }
     }

     //----------------------------------------------------------------------------
     public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
        return value;
     }
  }
}
