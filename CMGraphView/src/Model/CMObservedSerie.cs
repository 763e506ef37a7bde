using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using CymeTec;

namespace CMGraphView.Model
{
    /// <summary>
    /// A measured pattern: the serie AddObservedSerie returns. Beside the line it has smoothing,
    /// an editable background that can be subtracted, and the settings of the peak finder and of
    /// phase identification. Smoothing is a moving average (see CMSmoothing). The background
    /// editor holds screen elements, so it is not serialized; the background's points are.
    /// </summary>
    [Serializable]
    internal class CMObservedSerie : CMLinearSerie, CMIObservedSerie
    {
        private SerializableColor SSmoothColor;
        private SerializableColor SBackgroundColor;
        private SerializableColor SBackgroundSubtractionColor;

        [NonSerialized]
        private CMBackgroundSerie _Background;
        [NonSerialized]
        private List<DataPoint> SmoothedPoints;
        [NonSerialized]
        private IList<DataPoint> SmoothedFrom;
        [NonSerialized]
        private int SmoothedRadius;

        public CMObservedSerie() : base()
        {
            SmoothRadius = 2;
            SmoothColor = Color.FromRgb(0, 128, 0);
            SmoothLineStyle = LineStyle.Solid;
            SmoothLineWidth = 1;
            SmoothMarkerStyle = MarkerStyle.None;
            SmoothMarkerSize = 2;
            BackgroundColor = Color.FromRgb(128, 128, 128);
            BackgroundLineStyle = LineStyle.Dash;
            BackgroundLineWidth = 1;
            BackgroundSubtractionColor = Color.FromRgb(0, 0, 192);
            BackgroundSubtractionLineStyle = LineStyle.Solid;
            BackgroundSubtractionLineWidth = 1;
            BackgroundSubtractionMarkerStyle = MarkerStyle.None;
            BackgroundSubtractionMarkerSize = 2;
            BackgroundPoints = new List<DataPoint>();
            NumPeakPositionsRequested = 20;
            PeakPositionsThreshold = 0.02;
            PhaseIDTolerance = 0.02;
        }

        #region Smoothing

        public bool SmoothData { get; set; }
        public bool PreviewSmoothing { get; set; }
        public int SmoothRadius { get; set; }
        public LineStyle SmoothLineStyle { get; set; }
        public double SmoothLineWidth { get; set; }
        public MarkerStyle SmoothMarkerStyle { get; set; }
        public double SmoothMarkerSize { get; set; }

        public Color SmoothColor
        {
            get { return SSmoothColor == null ? Colors.Transparent : SSmoothColor.GetColor(); }
            set { SSmoothColor = new SerializableColor(value); }
        }

        public void CalculateSmoothing()
        {
            SmoothedPoints = CMSmoothing.MovingAverage(DataPoints, SmoothRadius);
            SmoothedFrom = DataPoints;
            SmoothedRadius = SmoothRadius;
        }

        /// <summary>
        /// The smoothed data, worked out again when the data or the radius changed since.
        /// </summary>
        public IList<DataPoint> Smoothed()
        {
            if (SmoothedPoints == null || SmoothedFrom != DataPoints || SmoothedRadius != SmoothRadius)
            {
                CalculateSmoothing();
            }

            return SmoothedPoints;
        }

        #endregion

        #region Background

        public bool StripBackground { get; set; }
        public bool PreviewBackgroundSubtraction { get; set; }
        public LineStyle BackgroundLineStyle { get; set; }
        public double BackgroundLineWidth { get; set; }
        public bool BackgroundShadow { get; set; }
        public LineStyle BackgroundSubtractionLineStyle { get; set; }
        public double BackgroundSubtractionLineWidth { get; set; }
        public MarkerStyle BackgroundSubtractionMarkerStyle { get; set; }
        public double BackgroundSubtractionMarkerSize { get; set; }

        /// <summary>
        /// The background sampled at the data's x values (made from the nodes).
        /// </summary>
        public List<DataPoint> BackgroundPoints { get; set; }

        public Color BackgroundColor
        {
            get { return SBackgroundColor == null ? Colors.Transparent : SBackgroundColor.GetColor(); }
            set { SBackgroundColor = new SerializableColor(value); }
        }

        public Color BackgroundSubtractionColor
        {
            get { return SBackgroundSubtractionColor == null ? Colors.Transparent : SBackgroundSubtractionColor.GetColor(); }
            set { SBackgroundSubtractionColor = new SerializableColor(value); }
        }

        public bool HasBackground => BackgroundPoints != null && BackgroundPoints.Count > 0;

        public IEnumerable<CMBackgroundNode> BackgroundNodes => Background.BackgroundNodes;

        /// <summary>
        /// The node editor, made on first use.
        /// </summary>
        public CMBackgroundSerie Background => _Background ?? (_Background = new CMBackgroundSerie());

        public void ClearBackground()
        {
            Background.Nodes.Clear();
            BackgroundPoints = new List<DataPoint>();
        }

        /// <summary>
        /// Makes background nodes that follow the given curve (see CMBackgroundCurve.NodesThrough)
        /// and samples the curve through them.
        /// </summary>
        public void AddBackground(IList<DataPoint> points)
        {
            SetBackgroundNodes(points == null ? null : CMBackgroundCurve.NodesThrough(points));
        }

        public void SetBackgroundNodes(IEnumerable<CMBackgroundNode> nodes)
        {
            Background.SetNodes(nodes);
            UpdateBackgroundFromNodes();
        }

        /// <summary>
        /// Samples the curve through the nodes at the data's x values; no nodes, no background.
        /// </summary>
        public void UpdateBackgroundFromNodes()
        {
            BackgroundPoints = Background.Nodes.Count == 0 || DataPoints == null
                ? new List<DataPoint>()
                : CMBackgroundCurve.Calculate(Background.BackgroundNodes, DataPoints.Select(p => p.X));
        }

        /// <summary>
        /// The points less the background, or the points themselves without a background.
        /// </summary>
        public IList<DataPoint> SubtractBackground(IList<DataPoint> points)
        {
            return HasBackground && points != null ? CMBackgroundCurve.Subtract(points, BackgroundPoints) : points;
        }

        #endregion

        #region Peaks

        public int NumPeakPositionsRequested { get; set; }
        /// <summary>
        /// Relative intensity (0 to 1) a found peak must pass to be kept.
        /// </summary>
        public double PeakPositionsThreshold { get; set; }
        [field: NonSerialized]
        public List<CDPeakPosition> PeakPositions { get; set; }
        public double PhaseIDTolerance { get; set; }

        #endregion

        /// <summary>
        /// The data, smoothed when SmoothData is on and not only previewed, less the background
        /// when StripBackground is on.
        /// </summary>
        public override IList<DataPoint> PointsToPlot()
        {
            IList<DataPoint> points = SmoothData && !PreviewSmoothing ? Smoothed() : DataPoints;
            return StripBackground ? SubtractBackground(points) : points;
        }

        /// <summary>
        /// The points as this serie shows them, moved by XOffset and scaled by RelativeScale; the
        /// mixture applies MixtureFraction itself.
        /// </summary>
        public IEnumerable<DataPoint> PointsForMixture()
        {
            return (PointsToPlot() ?? new List<DataPoint>()).Select(p => new DataPoint(p.X + XOffset, p.Y * RelativeScale)).ToList();
        }
    }

    /// <summary>
    /// Smoothing arithmetic, free of WPF types.
    /// </summary>
    internal static class CMSmoothing
    {
        /// <summary>
        /// Moving average: each point becomes the mean of the 2·radius+1 points centred on it.
        /// Near the ends the window is cut to the points that exist (at the first point it holds
        /// the radius + 1 first points), so a constant stays constant up to the ends. The x
        /// values are kept.
        /// </summary>
        public static List<DataPoint> MovingAverage(IList<DataPoint> points, int radius)
        {
            if (points == null)
            {
                return new List<DataPoint>();
            }

            var sums = new double[points.Count + 1];
            for (int i = 0; i < points.Count; i++)
            {
                sums[i + 1] = sums[i] + points[i].Y;
            }

            radius = Math.Max(0, radius);
            var smoothed = new List<DataPoint>(points.Count);
            for (int i = 0; i < points.Count; i++)
            {
                int first = Math.Max(0, i - radius), last = Math.Min(points.Count - 1, i + radius);
                smoothed.Add(new DataPoint(points[i].X, (sums[last + 1] - sums[first]) / (last - first + 1)));
            }

            return smoothed;
        }
    }
}
