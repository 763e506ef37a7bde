namespace CMGraphView
{
    /// <summary>
    /// Dash patterns of the line styles, in multiples of the line thickness.
    /// </summary>
    public static class LineStyleHelper
    {
        /// <summary>
        /// Null for the styles drawn as a continuous stroke (None, Solid, Spike).
        /// </summary>
        public static double[] GetDashArray(LineStyle style)
        {
            switch (style)
            {
                case LineStyle.Dash:
                    return new double[] { 4, 2 };
                case LineStyle.Dot:
                    return new double[] { 1, 2 };
                case LineStyle.DashDot:
                    return new double[] { 4, 2, 1, 2 };
                default:
                    return null;
            }
        }
    }
}
