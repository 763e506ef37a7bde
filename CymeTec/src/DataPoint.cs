namespace CymeTec
{
    using System;

    /// <summary>
    /// Implements a basic datapoint class. Also Useful for Engine individual points.
    /// </summary>
    [Serializable]
    public class DataPoint : ICloneable
    {
        /// <summary>
        /// Gets or sets the x-value of the datapoint.
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// Gets or sets the y-value of the datapoint.
        /// </summary>
        public double Y { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataPoint" /> class. Defaults both values to zero.
        /// </summary>    
        public DataPoint()
            : this(0.0, 0.0)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataPoint" /> class.
        /// </summary>
        /// <param name="x">double for X-value</param>
        /// <param name="y">double for Y-value</param>
        public DataPoint(double x, double y)
        {
            this.X = x;
            this.Y = y;
        }

        /// <summary>
        /// Converts the datapoint to a string.
        /// </summary>
        /// <returns> returns the string value of this.X + this.Y</returns>
        public override string ToString()
        {
            // Concatenation formats with the current culture, so 1.5 appears as "1,5" under a
            // comma-decimal culture.
            return this.X + " : " + this.Y;
        }

        /// <summary>
        /// Clones the Member.
        /// </summary>
        /// <returns>Returns Cloned A Shallow Copy of this point.</returns>
        public object Clone()
        {
            // X and Y are value types, so the copy is independent of the original. A derived class
            // with reference fields would share them.
            return this.MemberwiseClone();
        }
    }
}
