/*
 * Maps a ProfileType to a boolean that is true only for PseudoVoigt. As a markup extension it
 * hands XAML one shared instance, and ConvertBack passes the value back as it arrived.
 */
namespace DordaLio.Wpf {
  using System;
  using System.Globalization;
  using System.Windows.Data;
  using System.Windows.Markup;

  using DordaLio.Model;

  public class ProfileTypeBooleanConverter : MarkupExtension, IValueConverter {
     //============================================================================
     public override object ProvideValue(IServiceProvider serviceProvider) {
        if (_converter == null) {
           _converter = new ProfileTypeBooleanConverter();
        }
        return _converter;
     }

     private static ProfileTypeBooleanConverter _converter = null;

     //============================================================================
     public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
        // bool:
        // value == PseudoVoigt? true: false
        ProfileType? p = value as ProfileType?;
        // Null or a non-ProfileType value leaves the as-cast empty and gives false; Delta,
        // Lorentzian and Gaussian also give false.
        return (p.HasValue && p.Value == ProfileType.PseudoVoigt);
     }

     //----------------------------------------------------------------------------
     public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
        return value;
     }
  }
}
