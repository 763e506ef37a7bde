// Stand-in for CMControlLibrary.Converters (the maker's control library, not in the tree): the
// radio-button converter between an enum value and "is this the button's value".
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace CMControlLibrary.Converters
{
    public class EnumToBoolConverter<T> : MarkupExtension, IValueConverter where T : struct
    {
        public EnumToBoolConverter()
        {
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }

        /// <summary>
        /// True when the bound value equals the parameter. A string parameter (as written in
        /// XAML) is first parsed as a T member name.
        /// </summary>
        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return false;
            }
            return value.Equals(ParameterValue(parameter));
        }

        /// <summary>
        /// A checked button gives back its parameter; an unchecked one leaves the source alone.
        /// </summary>
        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool isChecked && isChecked)
            {
                return ParameterValue(parameter);
            }
            return Binding.DoNothing;
        }

        private static object ParameterValue(object parameter)
        {
            if (parameter is string name)
            {
                return Enum.Parse(typeof(T), name.Trim());
            }
            return parameter;
        }
    }
}
