// Stand-in for CMControlLibrary.Converters (the maker's control library, not in the tree): the
// converter between a crystal site's occupant list and its editable text, e.g. "Fe0.5 Mg0.5".
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace CMControlLibrary.Converters
{
    /// <summary>
    /// One parsed occupant of a site: an element symbol and its occupancy.
    /// </summary>
    public class SiteOccupant
    {
        public SiteOccupant(string symbol, double occupancy)
        {
            Symbol = symbol;
            Occupancy = occupancy;
        }

        public string Symbol { get; }

        public double Occupancy { get; }
    }

    public class SiteOccupancyEditConverter : MarkupExtension, IValueConverter
    {
        private static readonly char[] Separators = { ' ', '\t', '\r', '\n', ',' };

        // A symbol (letters only) followed by an optional unsigned decimal occupancy.
        private static readonly Regex OccupantPattern =
            new Regex(@"^(?<symbol>[A-Za-z]+)(?<occupancy>\d+(\.\d*)?|\.\d+)?$", RegexOptions.CultureInvariant);

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }

        /// <summary>
        /// Writes the occupants separated by spaces, each as its symbol followed by its occupancy
        /// with up to 4 decimals. An occupancy that shows as 1 is left out ("Si"). The items are
        /// read through their public Symbol and Occupancy properties.
        /// </summary>
        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return string.Empty;
            }
            if (value is string text)
            {
                return text;
            }
            if (!(value is IEnumerable occupants))
            {
                return value.ToString();
            }

            var parts = new List<string>();
            foreach (var occupant in occupants)
            {
                if (occupant == null)
                {
                    continue;
                }
                parts.Add(OccupantToString(occupant));
            }
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Parses the edited text back into a list of SiteOccupant. Text that cannot be parsed
        /// gives DependencyProperty.UnsetValue, so the binding reports a conversion error.
        /// </summary>
        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var occupants = StringToOccupants(value as string);
            if (occupants == null)
            {
                return DependencyProperty.UnsetValue;
            }
            return occupants;
        }

        /// <summary>
        /// Splits the text on white space and commas. Each piece must be a symbol made of letters,
        /// optionally followed by a number; a bare symbol has occupancy 1. Returns null for empty
        /// text or when any piece does not have that form.
        /// </summary>
        public static List<SiteOccupant> StringToOccupants(string text)
        {
            if (text == null)
            {
                return null;
            }

            var tokens = text.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0)
            {
                return null;
            }

            var occupants = new List<SiteOccupant>();
            foreach (var token in tokens)
            {
                var match = OccupantPattern.Match(token);
                if (!match.Success)
                {
                    return null;
                }

                double occupancy = 1.0;
                var number = match.Groups["occupancy"];
                if (number.Success
                    && !double.TryParse(number.Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out occupancy))
                {
                    return null;
                }
                occupants.Add(new SiteOccupant(match.Groups["symbol"].Value, occupancy));
            }
            return occupants;
        }

        private static string OccupantToString(object occupant)
        {
            var type = occupant.GetType();
            var symbolProperty = type.GetProperty("Symbol");
            var occupancyProperty = type.GetProperty("Occupancy");

            var symbol = symbolProperty != null
                ? System.Convert.ToString(symbolProperty.GetValue(occupant), CultureInfo.InvariantCulture)
                : occupant.ToString();
            var occupancy = occupancyProperty != null
                ? System.Convert.ToDouble(occupancyProperty.GetValue(occupant), CultureInfo.InvariantCulture)
                : 1.0;

            var number = occupancy.ToString("0.####", CultureInfo.InvariantCulture);
            return number == "1" ? symbol : symbol + number;
        }
    }
}
