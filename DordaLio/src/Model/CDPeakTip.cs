/*
 * Holds display strings and a color for a peak tip, and builds a styled header from them:
 * FormatHeader formats Header in bold Arial at size 12 and Subheader in regular Arial at size 10,
 * both colored by mixing Color with black at ratio 0.5, and joins the two runs in that order.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using CMWpfUtils;

namespace DordaLio.Model
{
    public class CDPeakTip
    {
        public string Header { get; set; }
        public string Subheader { get; set; }
        public ObservableCollection<Inline> FormatHeader {
            // Rebuilt on every read, so later changes to Header, Subheader or Color appear the
            // next time this is read.
            get {
                var headerStyle = new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
                var boldStyle = new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
                var header = StringFormatting.FormatString(Header, boldStyle, 12.0, ColorExtension.MixColors(Color,Colors.Black,0.5));
                var subHeader = StringFormatting.FormatString(Subheader, headerStyle, 10.0, ColorExtension.MixColors(Color,Colors.Black,0.5));
                return new ObservableCollection<Inline>(header.Concat(subHeader));
            }
        }
        public string TwoTheta { get; set; }
        public string DSpacing { get; set; }
        public string Intensity { get; set; }
        public string Multiplicity { get; set; }
        public string FWHM { get; set; }
        public Color Color { get; set; }
        /// <summary>
        /// Static, so one expanded state is shared by every instance.
        /// </summary>
        public static bool IsExpanded { get; set; }
        public CDPeakTip()
        {
        }
    }
}
