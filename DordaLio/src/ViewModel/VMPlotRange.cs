using System;
using CMGraphView.Model;

namespace DordaLio.ViewModel
{
    /// <summary>
    /// The plot range dialog, shown in MenuWindow: the x and y ranges shown, starting from those
    /// of the graph's axes.
    /// </summary>
    public class VMPlotRange : VMMenuBase
    {
        public VMPlotRange(CMIAxisFormat x, CMIAxisFormat y)
            : base("Plot Range")
        {
            XMin = x.Min;
            XMax = x.Max;
            YMin = y.Min;
            YMax = y.Max;
        }

        public double XMin { get; set; }
        public double XMax { get; set; }
        public double YMin { get; set; }
        public double YMax { get; set; }

        /// <summary>
        /// Shows the chosen ranges, each taken in ascending order. The x range is kept within the
        /// data's limits (the axis' absolute range); a range left empty keeps the axis as it was.
        /// </summary>
        public void Apply(CMIAxisFormat x, CMIAxisFormat y)
        {
            double low = Math.Max(Math.Min(XMin, XMax), x.AbsoluteMin), high = Math.Min(Math.Max(XMin, XMax), x.AbsoluteMax);
            if (high > low)
            {
                x.Min = low;
                x.Max = high;
            }
            if (YMax != YMin)
            {
                y.Min = Math.Min(YMin, YMax);
                y.Max = Math.Max(YMin, YMax);
            }
        }
    }
}
