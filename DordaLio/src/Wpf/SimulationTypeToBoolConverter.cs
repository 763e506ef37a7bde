/*
 * Decides from the current SimulationType whether an option applies. The binding parameter names
 * the option: either an AxisType or one of the strings "Wavelength" and "Instrumental".
 * ConvertBack turns a true value back into the parameter's simulation type, so the converter can
 * back radio-style selections.
 */
namespace DordaLio.Wpf {
  using System;
  using System.Globalization;
  using System.Windows.Data;

  using DordaLio.Model;

  public class SimulationTypeToBoolConverter : IValueConverter {
     //============================================================================
     public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
        // This unboxing cast throws if the value is null or not a SimulationType.
        SimulationType st = (SimulationType) value;
        if (parameter is AxisType) {
           AxisType axis = (AxisType) parameter;
           switch (st) {
               case SimulationType.None:
                  break;
               case SimulationType.XRD:
               case SimulationType.Neutrons:
               case SimulationType.TEM:
                  // XRD, Neutrons and TEM allow every axis except TOF and EDX; for example, XRD
                  // with TTH gives true.
                  return (axis != AxisType.TOF && axis != AxisType.EDX);
               case SimulationType.EDX:
                  // EDX rules out the TOF and TTH axes, so the D axis gives true and TTH gives
                  // false.
                  return (axis != AxisType.TOF && axis != AxisType.TTH);
               case SimulationType.TOF:
                  return (axis != AxisType.EDX && axis != AxisType.TTH);
           }
           // None, and any value not listed in the switch, gives false.
           return false;
        }
        if ((parameter as string) == "Wavelength") {
           // Wavelength applies to every simulation type except TOF and EDX.
           return (st != SimulationType.TOF && st != SimulationType.EDX);
        }
        if ((parameter as string) == "Instrumental") {
           return (st != SimulationType.TOF);
        }
        return false;
     }

     //----------------------------------------------------------------------------
     public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
        // A false value means the option was cleared, so Binding.DoNothing leaves the source
        // unchanged.
        if (value is bool && !(bool) value) {
           return Binding.DoNothing;
        }
        // Otherwise the parameter must be a SimulationType, or this cast throws.
        return (SimulationType) parameter;
     }
  }
}
