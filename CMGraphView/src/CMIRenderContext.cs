/*
 * Declares the drawing contract the graph is rendered through, plus the small enums its calls and
 * the series styles use. CMIRenderContext covers shapes, batched markers, text and labels,
 * bitmaps, clipping, a peak tip popup, and export to a file or the clipboard. The
 * CanvasRenderContext in this document implements it by adding WPF elements to a Canvas, and there
 * an undefined CMColor means that part is not painted. Several calls share the same optional
 * stroke settings: thickness, a dash array, a line join and an aliased flag.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;
using CymeTec;

namespace CMGraphView {
    /// <summary>
    /// XPS is written as a document and the other five as bitmap encodings; the canvas
    /// implementation encodes any value it does not map as PNG.
    /// </summary>
    public enum ExportFormat {
        XPS,
        TIFF,
        PNG,
        JPEG,
        BMP,
        GIF
    }

    public enum LineJoin {
        Miter,
        Round,
        Bevel
    };

    /// <summary>
    /// None is listed first, so it is the default value of a LineStyle field that is never set.
    /// Dashed is the legacy documents' name of Dash. Spike draws each point as a vertical stick
    /// from the baseline.
    /// </summary>
    public enum LineStyle { None, Solid, Dash, Dot, DashDot, Spike, Dashed = Dash };
    /// <summary>
    /// Numbering starts at 1, so default(FilmType), which is 0, matches no named member. Fire, Ice
    /// and Rainbow continue from 2 and take the values 3, 4 and 5. Debye, the dark lines on light
    /// film of a Debye-Scherrer camera, is the legacy documents' name of Negative.
    /// </summary>
    public enum FilmType { Negative = 1, Positive = 2, Fire, Ice, Rainbow, Debye = Negative }
    /// <summary>
    /// The values -1, 0 and 1 act as numbers in DrawText: the anchor moves by (value + 1) / 2 of
    /// the text's width or height. Code inside CMGraphView finds these enums before the WPF ones of
    /// the same name that the using directives bring in.
    /// </summary>
    public enum HorizontalAlignment { Left = -1, Center, Right }
    public enum VerticalAlignment { Top = -1, Middle, Bottom }
    public enum MarkerStyle { None, Plus, Cross, Delta, Nabla, Diamond, Square, Circle, DeltaSolid, NablaSolid, DiamondSolid, SquareSolid, CircleSolid }
    /// <summary>
    /// Starts at 1, so default(LabelAlignment) names no member. LabelSize places Top and Bottom
    /// labels against the frame and treats every other value, 0 included, as floating.
    /// </summary>
    public enum LabelAlignment { Top = 1, Bottom, Float }

    /// <summary>
    /// Declared without an access modifier, so it is internal to the assembly, while CMIGraphModel
    /// and the series interfaces are public.
    /// </summary>
    interface CMIRenderContext {
        void DrawEllipse(CMRect extents, CMColor fill, CMColor stroke, double thickness = 1.0);

        void DrawEllipses(IList<CMRect> extents, CMColor fill, CMColor stroke, double thickness = 1.0);

        void DrawLine(IList<CMScreenPoint> points, CMColor stroke, double thickness = 1.0, double[] dashArray = null,
            LineJoin lineJoin = LineJoin.Miter, bool aliased = false, bool shadow = false);

        void DrawLineSegments(IList<CMScreenPoint> points, CMColor stroke, double thickness = 1.0, double[] dashArray = null,
            LineJoin lineJoin = LineJoin.Miter, bool aliased = false);

        void DrawPolygon(IList<CMScreenPoint> points, CMColor fill, CMColor stroke, double thickness = 1.0, double[] dashArray = null,
            LineJoin lineJoin = LineJoin.Miter, bool aliased = false);

        void DrawPolygons(IList<IList<CMScreenPoint>> polygons, CMColor fill, CMColor stroke, double thickness = 1.0, double[] dashArray = null,
            LineJoin lineJoin = LineJoin.Miter, bool aliased = false);

        void DrawRectangle(CMRect rectangle, CMColor fill, CMColor stroke, double thickness = 1.0, double[] dashArray = null,
            LineJoin lineJoin = LineJoin.Miter, bool aliased = false);

        void DrawRectangles(IList<CMRect> rectangles, CMColor fill, CMColor stroke, double thickness = 1.0);

        void DrawText(CMScreenPoint p, string text, CMColor fill, string fontFamily = null, double fontSize = 10.0, double fontWeight = CMFontWeights.Normal, double fontStyle = CMFontStyles.Normal,
            double rotation = 0.0, HorizontalAlignment horizontalAlignment = HorizontalAlignment.Left, VerticalAlignment verticalAlignment = VerticalAlignment.Top,
            CMSize? maxSize = null);

        /// <summary>
        /// Defaults to the number 500, while DrawText defaults to CMFontWeights.Normal; the canvas
        /// implementation reads both as OpenType weights clamped to 1..999.
        /// </summary>
        CMSize MeasureText(string text, string fontFamily = null, double fontSize = 10.0, double fontWeight = 500.0);

        void SetToolTip(string text);

        void CleanUp();

        void DrawImage(BitmapSource source,
                        double srcX, double srcY, double srcWidth, double srcHeight,
                        double destX, double destY, double destWidth, double destHeight,
                        double opacity, bool interpolate);

        /// <summary>
        /// The canvas implementation always returns true and replaces any earlier clip rather than
        /// intersecting it; the clip only affects what is drawn afterwards.
        /// </summary>
        bool SetClip(CMRect clippingRectangle);
        void ResetClip();
        UIElement LastAddedElement {
            get;
        }
        void DrawUIElement(UIElement element, CMScreenPoint point);

        void DrawRoundedRectangle(CMRect rect, CMColor fill, CMColor stroke, double thickness, double radiusX, double radiusY);

        void DrawEllipseMarkers(IList<CMRect> rectangles, CMColor fill, CMColor stroke, double thickness, bool highResolution = false);

        void DrawLineMarkers(IList<CMScreenPoint> markerLines, IList<CMScreenPoint> points, CMColor stroke, double thickness = 1.0, bool highResolution = false);

        void DrawRectangleMarkers(IList<CMRect> rectangles, CMColor fill, CMColor stroke, double thickness = 1.0, bool highResolution = false);

        void DrawPolygonMarkers(IList<CMScreenPoint> polygon, IList<CMScreenPoint> polygons, CMColor fill, CMColor stroke, double thickness = 1.0, bool highResolution = false);

        void DrawPeakTip(CMScreenPoint point, object adornerContent, bool soundPeakTip = false);

        void HidePeakTip();

        CMRect? LabelSize(CMScreenLabel label, CMRect frameRect, string fontFamily, double fontSize, System.Windows.FontWeight fontWeight);

        /// <summary>
        /// fontWeight is an int here, unlike the double weights of the other text calls. Labels
        /// that already carry Bounds are drawn there without being measured again.
        /// </summary>
        void DrawLabels(IList<CMScreenLabel> labels, string fontFamily, double fontSize, int fontWeight, double fontStyle);

        /// <summary>
        /// magnification and dpi only shape bitmap output; the canvas implementation ignores them
        /// for XPS.
        /// </summary>
        void Export(string file, ExportFormat format, double magnification = 1.0d, double dpi = 96, bool transparentBackground = false);

        void CopyToClipboard();

        System.Windows.Media.Imaging.RenderTargetBitmap CanvasToImageWithBackground(double magnification = 1.0d, double dpi = 96);

        void DrawFormattedText(CMScreenPoint p, string text, CMColor fill, string fontFamily, double fontSize, double fontWeight = CMFontWeights.Normal, double fontStyle = CMFontStyles.Normal, double rotate = 0, bool outline = false, bool shadow = false);
    }
}
