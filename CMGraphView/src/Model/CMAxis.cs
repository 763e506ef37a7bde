using System;
using System.Collections.Generic;
using System.Globalization;
using PropertyChanged;

namespace CMGraphView.Model
{
    /// <summary>
    /// One axis of the graph: its label and units, the full range the data allows (AbsoluteMin,
    /// AbsoluteMax), the range shown (Min, Max), the mapping between data values and screen
    /// positions and the values of its major ticks. It holds no WPF type, so its arithmetic runs
    /// anywhere. Fody raises PropertyChanged from every setter.
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    public class CMAxis : CMIAxisFormat
    {
        /// <summary>
        /// On a logarithmic axis, values at or below this floor (zero and negative values included)
        /// are drawn at the floor.
        /// </summary>
        public const double LogFloor = 1e-3;

        public CMAxis()
        {
            Label = string.Empty;
            Units = string.Empty;
            AbsoluteMin = Min = 0;
            AbsoluteMax = Max = 100;
        }

        public string Label { get; set; }
        public string Units { get; set; }
        public double AbsoluteMin { get; set; }
        public double AbsoluteMax { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
        public bool IsLogarithmic { get; set; }

        /// <summary>
        /// The label followed by the units in brackets, e.g. "2θ (°)".
        /// </summary>
        public string Title => string.IsNullOrEmpty(Units) ? Label : string.Format("{0} ({1})", Label, Units);

        /// <summary>
        /// The value on the axis' own linear scale: the value itself, or its log10 on a
        /// logarithmic axis.
        /// </summary>
        private double Scaled(double value)
        {
            return IsLogarithmic ? Math.Log10(Math.Max(value, LogFloor)) : value;
        }

        /// <summary>
        /// Maps a data value to a screen position: Min goes to screenMin and Max to screenMax
        /// (for a y axis pass the frame's bottom as screenMin and its top as screenMax).
        /// </summary>
        public double Transform(double value, double screenMin, double screenMax)
        {
            double low = Scaled(Min), high = Scaled(Max);
            if (high == low)
            {
                return screenMin;
            }

            return screenMin + ((Scaled(value) - low) * (screenMax - screenMin) / (high - low));
        }

        /// <summary>
        /// The data value at a screen position; the inverse of Transform.
        /// </summary>
        public double InverseTransform(double screen, double screenMin, double screenMax)
        {
            if (screenMax == screenMin)
            {
                return Min;
            }

            double low = Scaled(Min), high = Scaled(Max);
            double value = low + ((screen - screenMin) * (high - low) / (screenMax - screenMin));
            return IsLogarithmic ? Math.Pow(10, value) : value;
        }

        /// <summary>
        /// The smallest step of 1, 2 or 5 times a power of ten that cuts range into at most
        /// maxCount intervals; 0 when there is nothing to cut.
        /// </summary>
        public static double NiceStep(double range, int maxCount)
        {
            if (!(range > 0) || maxCount < 1 || double.IsInfinity(range))
            {
                return 0;
            }

            double raw = range / maxCount;
            double power = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            foreach (double factor in new[] { 1.0, 2.0, 5.0 })
            {
                if (factor * power >= raw * (1 - 1e-9))
                {
                    return factor * power;
                }
            }

            return 10 * power;
        }

        /// <summary>
        /// The major tick values inside the visible range, at most about maxCount of them: multiples
        /// of NiceStep on a linear axis, powers of ten on a logarithmic one (every n-th decade when
        /// there are more decades than maxCount).
        /// </summary>
        public List<double> MajorTicks(int maxCount)
        {
            var ticks = new List<double>();
            double low = Math.Min(Min, Max), high = Math.Max(Min, Max);
            if (IsLogarithmic)
            {
                int first = (int)Math.Ceiling(Scaled(low) - 1e-9);
                int last = (int)Math.Floor(Scaled(high) + 1e-9);
                int every = Math.Max(1, (int)Math.Ceiling((last - first + 1) / (double)Math.Max(1, maxCount)));
                for (int exponent = first; exponent <= last; exponent += every)
                {
                    ticks.Add(Math.Pow(10, exponent));
                }

                return ticks;
            }

            double step = NiceStep(high - low, maxCount);
            if (step <= 0)
            {
                return ticks;
            }

            // Adding 0.0 turns -0 into 0, so no tick reads "-0".
            for (double k = Math.Ceiling((low / step) - 1e-9); k * step <= high + (step * 1e-9) && ticks.Count <= maxCount + 1; k++)
            {
                ticks.Add((k * step) + 0.0);
            }

            return ticks;
        }

        /// <summary>
        /// Tick text: as many decimals as the step needs on a linear axis; on a logarithmic axis
        /// plain numbers from 0.001 to 100000 and powers of ten outside that.
        /// </summary>
        public string FormatTick(double value, double step)
        {
            if (IsLogarithmic)
            {
                return value.ToString(value >= 1e-3 && value <= 1e5 ? "0.###" : "0E0", CultureInfo.InvariantCulture);
            }

            int decimals = step > 0 ? Math.Max(0, (int)Math.Ceiling(-Math.Log10(step) - 1e-9)) : 0;
            return value.ToString("F" + Math.Min(decimals, 10), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Shows low to high. With clamp the range is kept inside the absolute range: it is shifted
        /// back in when it sticks out on one side and cut to the absolute range when it is wider.
        /// </summary>
        public void SetVisibleRange(double low, double high, bool clamp)
        {
            if (high < low)
            {
                double swap = low;
                low = high;
                high = swap;
            }

            if (clamp && AbsoluteMax > AbsoluteMin)
            {
                double width = Math.Min(high - low, AbsoluteMax - AbsoluteMin);
                low = Math.Min(Math.Max(low, AbsoluteMin), AbsoluteMax - width);
                high = low + width;
            }

            if (high > low)
            {
                Min = low;
                Max = high;
            }
        }

        /// <summary>
        /// Divides the visible width by factor (above 1 zooms in) keeping centre at the same place.
        /// On a logarithmic axis the zoom works on the log10 scale.
        /// </summary>
        public void Zoom(double factor, double centre, bool clamp)
        {
            if (!(factor > 0))
            {
                return;
            }

            if (IsLogarithmic)
            {
                double c = Scaled(centre);
                SetVisibleRange(Math.Pow(10, c - ((c - Scaled(Min)) / factor)), Math.Pow(10, c + ((Scaled(Max) - c) / factor)), clamp);
                return;
            }

            SetVisibleRange(centre - ((centre - Min) / factor), centre + ((Max - centre) / factor), clamp);
        }

        /// <summary>
        /// Moves the visible range by delta data units, keeping its width.
        /// </summary>
        public void Pan(double delta, bool clamp)
        {
            SetVisibleRange(Min + delta, Max + delta, clamp);
        }
    }
}
