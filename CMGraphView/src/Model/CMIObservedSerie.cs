/*
 * Extends a series with what only observed data has: smoothing with its own preview switch, radius
 * and drawing style; a background held both as nodes and as a point list, with its own line style;
 * a separate style for the background-subtracted data; and peak positions with a requested count
 * and a threshold. Besides settings and stored results it declares four methods: ClearBackground,
 * AddBackground, PointsForMixture and CalculateSmoothing.
 */
using System.Collections.Generic;
using CymeTec;

namespace CMGraphView.Model {
    public interface CMIObservedSerie : CMISerie {
        bool SmoothData { get; set; }
        bool PreviewSmoothing { get; set; }
        int SmoothRadius { get; set; }
        System.Windows.Media.Color SmoothColor { get; set; }
        LineStyle SmoothLineStyle { get; set; }
        double SmoothLineWidth { get; set; }
        MarkerStyle SmoothMarkerStyle { get; set; }
        double SmoothMarkerSize { get; set; }

        bool StripBackground { get; set; }
        bool PreviewBackgroundSubtraction { get; set; }

        bool HasBackground { get; }
        IEnumerable<CMBackgroundNode> BackgroundNodes { get; }

        System.Windows.Media.Color BackgroundColor { get; set; }
        LineStyle BackgroundLineStyle { get; set; }
        double BackgroundLineWidth { get; set; }
        bool BackgroundShadow { get; set; }

        // used when displaying data with background subtraction
        System.Windows.Media.Color BackgroundSubtractionColor { get; set; }
        LineStyle BackgroundSubtractionLineStyle { get; set; }
        double BackgroundSubtractionLineWidth { get; set; }
        MarkerStyle BackgroundSubtractionMarkerStyle { get; set; }
        double BackgroundSubtractionMarkerSize { get; set; }

        /// <summary>
        /// A settable List, unlike BackgroundNodes, which is exposed only as a sequence to read.
        /// </summary>
        List<DataPoint> BackgroundPoints { get; set; }
        void ClearBackground();
        void AddBackground(IList<DataPoint> points);


        int NumPeakPositionsRequested { get; set; }
        double PeakPositionsThreshold { get; set; }
        List<CDPeakPosition> PeakPositions { get; set; }

        double PhaseIDTolerance { get; set; }

        IEnumerable<DataPoint> PointsForMixture();

        void CalculateSmoothing();
    }
}
