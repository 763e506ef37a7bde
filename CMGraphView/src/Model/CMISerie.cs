/*
 * The settings every series shares: drawing order, name, visibility, and line, marker, fill and
 * opacity style; X and Y offsets with scaling controls and a mixture fraction; the data itself;
 * and the styles for its labels and its overlay. DataPoints holds the stored points, while
 * PointsToPlot is a separate method for the points to draw.
 */
using System.Collections.Generic;
using System.Windows.Media;
using CymeTec;

namespace CMGraphView.Model {
    public interface CMISerie {
        int Order { get; set; }

        string Name { get; set; }
        bool Visible { get; set; }
        Color Color { get; set; }
        LineStyle LineStyle { get; set; }
        double LineWidth { get; set; }
        MarkerStyle MarkerStyle { get; set; }
        double MarkerSize { get; set; }
        bool Shadow { get; set; }
        bool SolidFill { get; set; }
        double Opacity { get; set; }

        double XOffset { get; set; }
        double YOffset { get; set; }
        bool AutoSetYScale { get; set; }
        double RelativeScale { get; set; }
        double MixtureFraction { get; set; }

        /// <summary>
        /// Settable, so the whole list can be replaced at once.
        /// </summary>
        IList<DataPoint> DataPoints { get; set; }

        IList<DataPoint> PointsToPlot();

        bool CanAutoScale { get; }


        bool ShowLabelArrowHead { get; set; }
        bool ShowLabelOutline { get; set; }
        bool ShowLabelFrame { get; set; }
        bool ShowLabelShadow { get; set; }
        bool RotateLabels { get; set; }
        LabelAlignment LabelAlignment { get; set; }
        Color LabelColor { get; set; }

        bool ShowOverlay { get; set; }
        double OverlayWidth { get; set; }
        Color OverlayColor { get; set; }
        LineStyle OverlayStyle { get; set; }
    }
}
