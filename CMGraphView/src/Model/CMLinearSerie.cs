using CMGraphView.Wpf;
using CymeTec;
using System.Collections.Generic;
using System.Linq;

namespace CMGraphView.Model
{
    /// <summary>
    /// This is a basic x y series of data, which when plotted produces as a series of lines
    /// </summary>
    [System.Serializable]
    internal class CMLinearSerie : CMSerie
    {
        public List<CMScreenPoint> MarkerPoints { get; set; }
        /// <summary>
        /// Labels are left out when the series is serialized.
        /// </summary>
        [System.NonSerialized]
        private List<CMScreenLabel> _Labels;
        public List<CMScreenLabel> Labels { get => _Labels; set => _Labels = value; }
        public List<List<DataPoint>> PeaksOverlay { get; set; }
        public List<List<CMScreenPoint>> ScreenPeaksOverlay { get; set; }
        #region constuctors
        public CMLinearSerie() : base()
        {
            DataPoints = new List<DataPoint>();
        }
        #endregion

        #region methods
        /// <summary>
        /// add a data point to the series
        /// </summary>
        /// <param name="point">the point to be added to the list</param>
        public void AddPoint(DataPoint point)
        {
            DataPoints.Add(point);
        }
        /// <summary>
        /// This function returns series of points that are needed for drawing the line series in the graph
        /// </summary>
        /// <returns>the points that are going to be used when drawing the series in the graph</returns>
        public List<CMScreenPoint> DrawingPoints()
        {
            // Keeps a full copy of the unthinned screen points so markers are drawn at every
            // point, not only the kept ones.
            MarkerPoints = ScreenPoints.ToList();
            // Thins the outline with a tolerance of 0.5 screen units, so points deviating less
            // than that from the simplified line are dropped.
            return RamerDouglasPeuckerAlgorithm.DouglasPeuckerReduction(ScreenPoints, 0.5);
        }
        #endregion

        /// <summary>
        /// Builds a new pen on each read from the current color, width and style, always with bevel
        /// joins.
        /// </summary>
        public CMPen Pen => CMPen.Create(Color.ToCMColor(), LineWidth, LineStyle, LineJoin.Bevel);
    }
}
