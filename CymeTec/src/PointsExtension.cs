namespace CymeTec
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// works on a list of datapoints to do GetYValue
    /// </summary>
    public static class PointsExtension
    {
        /// <summary>
        /// gets the y value for an x value on a "plot" with a collection of datapoints
        /// </summary>
        /// <param name="points">collection of datapoints which make a 'plot'</param>
        /// <param name="x">x value to get y for.</param>
        /// <returns>returns the "plot"'s y value at x</returns>
        public static double GetYValue(IList<DataPoint> points, double x)
        {
            DataPoint point1 = points.First();
            DataPoint point2 = points.Last();
            int count = points.Count;
            // Guesses the segment index assuming ascending, evenly spaced x values, then clamps it
            // to the list. An empty list throws at First().
            int currentPos = (int)System.Math.Floor((x - point1.X) / ((point2.X - point1.X) / (count - 1)));

            if (currentPos < 0)
            {
                currentPos = 0;
            }

            if (currentPos >= count)
            {
                currentPos = count - 1;
            }

            DataPoint _point1 = points[currentPos];
            currentPos++;
            double yValue = 0;

            // The last point has no right neighbour, so its Y is returned without extrapolation.
            if (currentPos < count)
            {
                DataPoint _point2 = points[currentPos];

                // Linear interpolation: t is 0 at _point1 and 1 at _point2.
                double t = (x - _point1.X) / (_point2.X - _point1.X);
                yValue = _point1.Y + t * (_point2.Y - _point1.Y);
            }
            else
            {
                yValue = _point1.Y;
            }

            return yValue;
        }
    }
}
