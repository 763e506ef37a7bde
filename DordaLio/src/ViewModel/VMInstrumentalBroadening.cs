/*
 * Holds the settings for an instrumental broadening dialog: an editable peak width, plus the units
 * text and the maximum and minimum widths fixed by the constructor. The bounds are only exposed
 * for binding, and PeakWidth's setter stores any value without checking them.
 */
using WinCD;

namespace DordaLio.ViewModel
{
    public class VMInstrumentalBroadening : VMMenuBase
    {
        public string Units
        {
            get => units;
            private set
            {
                if (string.Equals(units, value)) return;
                units = value;
                OnPropertyChanged(Prop.Units);
            }
        }

        public double PeakWidth
        {
            get => peakWidth;
            set
            {
                if (peakWidth == value) return;
                peakWidth = value;
                OnPropertyChanged(Prop.PeakWidth);
            }
        }

        public double MaxPeakWidth
        {
            get => maxPeakWidth;
            private set
            {
                if (maxPeakWidth == value) return;
                maxPeakWidth = value;
                OnPropertyChanged(Prop.MaxPeakWidth);
            }
        }
        public double MinPeakWidth
        {
            get => minPeakWidth;
            private set
            {
                if (minPeakWidth == value) return;
                minPeakWidth = value;
                OnPropertyChanged(Prop.MinPeakWidth);
            }
        }

        /// <summary>
        /// Arguments come as max then min. PeakWidth is not set here and starts at 0.
        /// </summary>
        public VMInstrumentalBroadening(string units, double max, double min) : base("Instrumental Broadening")
        {
            Units = units;
            MaxPeakWidth = max;
            MinPeakWidth = min;
        }
        
        private string units;
        private double peakWidth;
        private double maxPeakWidth;
        private double minPeakWidth;
    }
}
