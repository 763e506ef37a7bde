namespace CymeTec.Internal
{
    /// <summary>
    /// Names the rows of a 3×3 matrix by axis; the value cast to int is the row index.
    /// </summary>
    public enum MatrixAxis
    {
        /// <summary>
        /// First row (x).
        /// </summary>
        XAxis = 0,

        /// <summary>
        /// Second row (y).
        /// </summary>
        YAxis = 1,

        /// <summary>
        /// Third row (z).
        /// </summary>
        ZAxis = 2
    }
}
