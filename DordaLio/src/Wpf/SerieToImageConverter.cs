/*
 * Maps a pattern object to the relative path of its icon, chosen by the object's runtime type, so
 * observed, crystal and mixture patterns each get their own PNG. ProvideValue hands XAML one
 * shared instance that is created lazily, and ConvertBack returns its input unchanged.
 */
namespace DordaLio.Wpf {
  using System;
  using System.Globalization;
  using System.Windows.Data;
  using System.Windows.Markup;

  using DordaLio.Model;

  /// <summary>   Converter to convert Data serie to a image.
  ///             For instance image is an item of a TreeView (equivalent to serie).</summary>
  public class SerieToImageConverter : MarkupExtension, IValueConverter {
     //============================================================================
     public override object ProvideValue(IServiceProvider serviceProvider) {
        if (_converter == null) {
           _converter = new SerieToImageConverter();
        }
        return _converter;
     }

     private static SerieToImageConverter _converter = null;

     //============================================================================
     public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
        // Null and non-CDPattern values fail the as-cast and give null.
        CDPattern p = value as CDPattern;
        if (p != null) {
           // Because the is-test also matches derived types, a subclass gets the icon of the first
           // listed type it derives from.
           if (p is CDObservedPattern) {
              return "../Resources/CDDatasetLoaded.png";
           }
           if (p is CDCrystalPattern) {
              return "../Resources/CDCrystalLoaded.png";
           }
           if (p is CDMixturePattern) {
              return "../Resources/CDMixtureLoaded.png";
           }
           // A CDPattern of any other kind has no icon.
           return null;
        }
        return null;
     }

     //----------------------------------------------------------------------------
     public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
        return value;
     }
  }
}
