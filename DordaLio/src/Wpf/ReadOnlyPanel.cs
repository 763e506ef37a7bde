namespace DordaLio.Wpf {
  using System.Windows;
  using System.Windows.Controls;

  /// <summary>
  /// Attached property that, when set on a container, is inherited by its descendants and toggles
  /// their enabled state.
  /// </summary>
  public class ReadOnlyPanel {
     /// <summary>
     /// Default is false and the value inherits, so every control under a container set read-only
     /// is disabled.
     /// </summary>
     public static readonly DependencyProperty IsReadOnlyProperty =
        DependencyProperty.RegisterAttached("IsReadOnly", typeof(bool), typeof(ReadOnlyPanel),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits, ReadOnlyPropertyChanged));

     public static bool GetIsReadOnly(DependencyObject o) {
        return (bool) o.GetValue(IsReadOnlyProperty);
     }

     public static void SetIsReadOnly(DependencyObject o, bool value) {
        o.SetValue(IsReadOnlyProperty, value);
     }

     static void ReadOnlyPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
        // disabling checkboxes on read-only property change doesn't make much sense, so
        // let's just skip them all together
        if (!(o is CheckBox) && o is Control) {
           ((Control) o).IsEnabled = !(bool) e.NewValue;
        }
     }
  }
}
