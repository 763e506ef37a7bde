using System.Globalization;
using PropertyChanged;

namespace CMGraphView.Model
{
    /// <summary>
    /// A peak found in an observed pattern: its position, d-spacing and intensity relative to the
    /// tallest peak (0 to 1), and whether it takes part in exports and phase identification.
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    public class CDPeakPosition
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double DSpacing { get; set; }
        public double RelativeIntensity { get; set; }
        public bool Include { get; set; } = true;

        public string LabelWithDSpacing => string.Format(CultureInfo.InvariantCulture, "d = {0:F4} Å", DSpacing);

        /// <summary>
        /// The caller replaces the placeholder &lt;XAxisUnits&gt; with the units of the x axis.
        /// </summary>
        public string LabelWithTwoTheta => string.Format(CultureInfo.InvariantCulture, "{0:F3} <XAxisUnits>", X);

        public string LabelWithRelativeIntensity => string.Format(CultureInfo.InvariantCulture, "I = {0:F1}%", 100.0 * RelativeIntensity);
    }
}
