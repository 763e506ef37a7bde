namespace CymeTec
{
    /// <summary>
    /// A closed interval between a minimum and a maximum value, e.g. a d-spacing or x-axis range.
    /// </summary>
    public class CMRange
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CMRange" /> class.
        /// </summary>
        /// <param name="min">Lower end of the range.</param>
        /// <param name="max">Upper end of the range.</param>
        public CMRange(double min, double max)
        {
            // The ends are stored as given: a range with min above max is not swapped, callers
            // that need an ordered range swap the ends themselves.
            this.Min = min;
            this.Max = max;
        }

        /// <summary>
        /// Gets or sets the lower end of the range.
        /// </summary>
        public double Min { get; set; }

        /// <summary>
        /// Gets or sets the upper end of the range.
        /// </summary>
        public double Max { get; set; }
    }
}
