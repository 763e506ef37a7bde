/*
 * Draws the graph model on a render context in two passes: Render draws the plot itself, and
 * RenderOverlays draws the screen tools over it. Render first calls PlotFrame, which sets Frame,
 * ScrollerFrame and yLabelsWidth. Every later step reads that shared state, including the
 * Transform and Inverse mappings, DrawAxes, the overlays and the scroller, so RenderOverlays
 * relies on a Render pass having run first. Film mode draws the series as film strips and leaves
 * out the y ticks, the labels and the legend. The printing flag leaves out the GraphicsSize
 * updates, background node editing, the loupe and the scroller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CMGraphView.Wpf;
using CMGraphView.Wpf.Loupe;
using CymeTec;
using PropertyChanged;

namespace CMGraphView.Model
{
    /// <summary>
    /// Drawing: the plot with its axes, series, labels, title and legend (Render), and the screen
    /// tools over it (RenderOverlays).
    /// </summary>
    internal partial class CMGraphModel
    {
        /// <summary>
        /// Ticks run inward from the frame edge by this many pixels: up from the bottom edge and
        /// right from the left edge.
        /// </summary>
        private const double TickLength = 5;
        /// <summary>
        /// PlotFrame moves the frame's top down by this height plus a 12 pixel gap whenever the
        /// scroller is shown.
        /// </summary>
        private const double ScrollerHeight = 44;
        /// <summary>
        /// Half the side of a background node's box, so each node is drawn 7 pixels across.
        /// </summary>
        private const double NodeSize = 3.5;
        /// <summary>
        /// Exposure is quantised to this many levels. Level 0 is the band's own background colour,
        /// so each band is drawn with at most 63 line shapes.
        /// </summary>
        private const int FilmLevels = 64;

        /// <summary>
        /// Colour maps of the film types, from unexposed to fully exposed film.
        /// </summary>
        private static readonly Dictionary<FilmType, CMColor[]> FilmColours = new Dictionary<FilmType, CMColor[]>
        {
            { FilmType.Negative, new[] { CMColors.White, CMColors.Black } },
            { FilmType.Positive, new[] { CMColors.Black, CMColors.White } },
            { FilmType.Fire, new[] { CMColors.Black, new CMColor(0.8, 0, 0, 1), new CMColor(1, 0.6, 0, 1), new CMColor(1, 1, 0.4, 1), CMColors.White } },
            { FilmType.Ice, new[] { CMColors.Black, new CMColor(0, 0, 0.7, 1), new CMColor(0, 0.6, 1, 1), new CMColor(0.6, 1, 1, 1), CMColors.White } },
            { FilmType.Rainbow, new[] { CMColors.Black, new CMColor(0.5, 0, 1, 1), CMColors.Blue, new CMColor(0, 0.8, 0, 1), new CMColor(1, 1, 0, 1), new CMColor(1, 0, 0, 1) } }
        };

        /// <summary>
        /// Created on the first DrawScroller call and then reused; its OnDrag handler is attached
        /// only at that creation.
        /// </summary>
        private CMScrollerView scroller;
        /// <summary>
        /// Passed to the scroller's Update on the first draw and then cleared; nothing in this code
        /// sets it back to true.
        /// </summary>
        private bool scrollerRedraw = true;
        /// <summary>
        /// Cached after the first successful load, so the image file is read once.
        /// </summary>
        private BitmapSource demoImage;
        /// <summary>
        /// Set when loading throws, so DrawDemoImage stops trying again on every render.
        /// </summary>
        private bool demoImageFailed;
        /// <summary>
        /// The widest y tick label as measured by PlotFrame, or 0 in film mode. DrawAxes uses it to
        /// place the rotated y axis title left of the labels.
        /// </summary>
        private double yLabelsWidth;

        /// <summary>
        /// The plot's frame as last drawn on screen; the axes map into it.
        /// </summary>
        [DoNotNotify]
        internal CMRect Frame { get; private set; }

        /// <summary>
        /// Where the scroller sits, above the frame; empty without scroller.
        /// </summary>
        [DoNotNotify]
        internal CMRect ScrollerFrame { get; private set; }

        /// <summary>
        /// The render context of the overlays on screen, where peak tips are shown.
        /// </summary>
        [DoNotNotify]
        internal CMIRenderContext OverlayContext { get; set; }

        /// <summary>
        /// The plot's visual, which the loupe shows magnified.
        /// </summary>
        [DoNotNotify]
        internal Visual LoupeSource { get; set; }

        public CMIAxisFormat XAxisFormat => xAxis;
        public CMIAxisFormat YAxisFormat => yAxis;
        /// <summary>
        /// Only updated by on-screen renders; a print pass leaves it at the screen's size.
        /// </summary>
        public Size GraphicsSize => graphicsSize;
        /// <summary>
        /// Pixels across the frame: the number of channels worth calculating a profile for.
        /// </summary>
        public double NumChannels => Math.Floor(Frame.Width);
        /// <summary>
        /// Pixels per x unit.
        /// </summary>
        public double XScale => xAxis.Max > xAxis.Min ? Frame.Width / (xAxis.Max - xAxis.Min) : 1;

        internal double TransformX(double x) => xAxis.Transform(x, Frame.Left, Frame.Right);
        /// <summary>
        /// The y mapping passes Bottom as the low end, so larger values sit higher on screen.
        /// </summary>
        internal double TransformY(double y) => yAxis.Transform(y, Frame.Bottom, Frame.Top);
        internal double InverseX(double x) => xAxis.InverseTransform(x, Frame.Left, Frame.Right);
        internal double InverseY(double y) => yAxis.InverseTransform(y, Frame.Bottom, Frame.Top);

        /// <summary>
        /// These mappings apply no serie offset or scale. The ruler and loupe positions use them.
        /// </summary>
        private CMScreenPoint ToScreen(Point p) => new CMScreenPoint(TransformX(p.X), TransformY(p.Y));
        private Point DataAt(CMScreenPoint p) => new Point(InverseX(p.X), InverseY(p.Y));
        /// <summary>
        /// Zero if either factor is zero, which is why ToData guards the division.
        /// </summary>
        private static double YScaleOf(CMISerie s) => s.RelativeScale * s.MixtureFraction;

        /// <summary>
        /// A serie's point on screen, after its offsets and scaling.
        /// </summary>
        private CMScreenPoint ToScreen(CMLinearSerie s, DataPoint p) => new CMScreenPoint(TransformX(p.X + s.XOffset), TransformY((p.Y * YScaleOf(s)) + s.YOffset));

        /// <summary>
        /// Inverse of the serie's ToScreen: removes the x offset, then removes the y offset and
        /// divides by the y scale. Example: with scale 2 and YOffset 10, a screen y that maps back
        /// to 30 gives (30 - 10) / 2 = 10. A zero scale is treated as 1 to avoid dividing by zero.
        /// </summary>
        private DataPoint ToData(CMLinearSerie s, CMScreenPoint p)
        {
            double scale = YScaleOf(s) != 0 ? YScaleOf(s) : 1;
            return new DataPoint(InverseX(p.X) - s.XOffset, (InverseY(p.Y) - s.YOffset) / scale);
        }

        /// <summary>
        /// The points on screen; only those in the visible x range and the one next to it on
        /// each side are mapped.
        /// </summary>
        private List<CMScreenPoint> ToScreen(CMLinearSerie s, IList<DataPoint> points)
        {
            // The neighbours just outside the range are kept so that the clipper can draw the line
            // up to the frame edge. Example: range 10..20 and points at 8, 9, 12, 21, 25. Point 8
            // is dropped because its successor 9 is below 10. Point 9 is kept because its
            // successor 12 is in range. Point 12 is kept. Point 21 is kept because its predecessor
            // 12 is at most 20. Point 25 is dropped. The neighbour test goes by index, so it
            // follows x order only when the points ascend in x. A null list gives an empty result.
            var result = new List<CMScreenPoint>();
            for (int i = 0; points != null && i < points.Count; i++)
            {
                double x = points[i].X + s.XOffset;
                if ((x >= xAxis.Min && x <= xAxis.Max) ||
                    (x < xAxis.Min && i + 1 < points.Count && points[i + 1].X + s.XOffset >= xAxis.Min) ||
                    (x > xAxis.Max && i > 0 && points[i - 1].X + s.XOffset <= xAxis.Max))
                {
                    result.Add(ToScreen(s, points[i]));
                }
            }

            return result;
        }

        /// <summary>
        /// The screen y of a serie's zero line, kept inside the frame.
        /// </summary>
        private double Baseline(CMISerie s) => Clamp(TransformY(s.YOffset), Frame.Top, Frame.Bottom);

        /// <summary>
        /// If low exceeds high, the result is low.
        /// </summary>
        private static double Clamp(double value, double low, double high) => Math.Max(low, Math.Min(high, value));

        private double FontWeightValue => FontWeight.ToOpenTypeWeight();
        /// <summary>
        /// Any style other than italic or oblique is drawn as normal.
        /// </summary>
        private double FontStyleValue => FontStyle == FontStyles.Italic ? CMFontStyles.Italic : FontStyle == FontStyles.Oblique ? CMFontStyles.Oblique : CMFontStyles.Normal;

        private void Text(CMIRenderContext rc, CMScreenPoint p, string text, CMColor color, double size, HorizontalAlignment h, VerticalAlignment v, double rotation = 0)
        {
            rc.DrawText(p, text, color, FontFamily, size, FontWeightValue, FontStyleValue, rotation, h, v);
        }

        /// <summary>
        /// Clips a polyline in screen points to the frame (see CMPolylineClipper).
        /// </summary>
        internal static List<CMScreenPoint> CalculatePlotPointsForSerie(List<CMScreenPoint> points, CMRect frame)
        {
            return CMPolylineClipper.Clip(points, frame);
        }

        #region Render

        /// <summary>
        /// Sizes under 20 pixels return before Frame is recomputed, so Frame keeps the last drawn
        /// value. Later steps paint over earlier ones: fill, demo image, grid, series, labels,
        /// axes, title and legend.
        /// </summary>
        public void Render(CMIRenderContext rc, double width, double height)
        {
            if (width < 20 || height < 20)
            {
                return;
            }

            // The old frame is kept so that a change of size can be detected. Only on screen does
            // a resize raise the size, channel and scale notifications and request a new
            // simulation, since NumChannels follows the frame width.
            var previous = Frame;
            Frame = PlotFrame(rc, width, height);
            if (!printing)
            {
                graphicsSize = new Size(width, height);
                if (previous.Width != Frame.Width || previous.Height != Frame.Height)
                {
                    OnPropertyChanged(nameof(GraphicsSize));
                    OnPropertyChanged(nameof(NumChannels));
                    OnPropertyChanged(nameof(XScale));
                    RequestSimulationUpdate();
                }
            }

            if (UseSolidFill)
            {
                rc.DrawRectangle(Frame, SolidFillColor.ToCMColor(), CMColors.Undefined, 0);
            }

            if (DemoMode)
            {
                DrawDemoImage(rc);
            }

            // Asks MajorTicks for one x tick per about 90 pixels and one y tick per about 45
            // pixels, with a minimum of 2. Example: a 720 pixel wide frame passes 8. Film mode has
            // no y scale to mark, so it gets no y ticks.
            var xTicks = xAxis.MajorTicks(Math.Max(2, (int)(Frame.Width / 90)));
            var yTicks = FilmMode ? new List<double>() : yAxis.MajorTicks(Math.Max(2, (int)(Frame.Height / 45)));
            if (ShowGridLines)
            {
                var lines = new List<CMScreenPoint>();
                foreach (double x in xTicks)
                {
                    lines.Add(new CMScreenPoint(TransformX(x), Frame.Top));
                    lines.Add(new CMScreenPoint(TransformX(x), Frame.Bottom));
                }

                foreach (double y in yTicks)
                {
                    lines.Add(new CMScreenPoint(Frame.Left, TransformY(y)));
                    lines.Add(new CMScreenPoint(Frame.Right, TransformY(y)));
                }

                // Each consecutive pair of points is one grid segment: vertical lines for x ticks
                // and horizontal lines for y ticks.
                rc.DrawLineSegments(lines, GridLinesColor.ToCMColor(), 1, null, LineJoin.Miter, true);
            }

            // The film, the labels and the legend all use this one list. Series later in
            // SeriesInOrder are drawn over earlier ones.
            var shown = SeriesInOrder.Where(s => s.Visible && s.DataPoints != null).ToList();
            // Series drawing is clipped to the frame. The clip is reset before the labels, axes,
            // title and legend, which are drawn at or beyond the frame's edges.
            rc.SetClip(Frame);
            if (FilmMode)
            {
                // Exposure is measured against yAxis.Max, so a line at the top of the y axis shows
                // as fully exposed.
                DrawFilm(rc, Frame, xAxis.Max, xAxis.Min, XScale, yAxis.Max, TransformX, true, FilmGamma, shown, FilmType);
            }
            else
            {
                foreach (var s in shown)
                {
                    RenderSerie(rc, s);
                }
            }

            rc.ResetClip();
            if (ShowLabels && !FilmMode)
            {
                RenderLabels(rc, shown);
            }

            DrawAxes(rc, xTicks, yTicks);
            if (ShowTitle && !string.IsNullOrEmpty(Title))
            {
                // Drawn at y 8, inside the title space that PlotFrame reserved above the frame.
                Text(rc, new CMScreenPoint(Frame.Left + (Frame.Width / 2), 8), Title, FontColor.ToCMColor(), FontSize * 1.3, HorizontalAlignment.Center, VerticalAlignment.Top);
            }

            if (ShowLegend && !FilmMode)
            {
                DrawLegend(rc, shown);
            }
        }

        /// <summary>
        /// The frame inside the margins: the title and the scroller above it, the x tick labels and
        /// axis title below, the y tick labels and axis title on the left. Also places the
        /// scroller.
        /// </summary>
        private CMRect PlotFrame(CMIRenderContext rc, double width, double height)
        {
            // Worked example with FontSize 12: a line is 16.8 pixels, and the title adds 12 × 1.3
            // × 1.4 + 6 = 27.84, so top is 37.84. Bottom leaves two lines plus 12 pixels for the x
            // tick labels and the x axis title.
            double line = FontSize * 1.4;
            double top = 10 + (ShowTitle && !string.IsNullOrEmpty(Title) ? (FontSize * 1.3 * 1.4) + 6 : 0);
            double bottom = height - (2 * line) - 12;
            yLabelsWidth = 0;
            if (!FilmMode)
            {
                // Measures the labels of the ticks this height would get, formatting them with the
                // tick step as DrawAxes does. The widest one sets the left margin.
                var ticks = yAxis.MajorTicks(Math.Max(2, (int)((bottom - top) / 45)));
                double step = ticks.Count > 1 ? ticks[1] - ticks[0] : 0;
                yLabelsWidth = ticks.Select(t => rc.MeasureText(yAxis.FormatTick(t, step), FontFamily, FontSize, FontWeightValue).Width).DefaultIfEmpty(0).Max();
            }

            // The margin holds 12 pixels, the y labels, and one line plus 6 pixels for the rotated
            // y title. Example: labels 30 wide at FontSize 12 give 12 + 30 + 16.8 + 6 = 64.8. Film
            // mode drops the title space.
            double left = 12 + yLabelsWidth + (FilmMode ? 0 : line + 6);
            double right = width - 15;
            // Without a scroller the ScrollerFrame has zero size, and DrawScroller then returns at
            // its width check.
            ScrollerFrame = new CMRect(left, top, 0, 0);
            if (ShowScroller && !printing)
            {
                ScrollerFrame = new CMRect(left, top, right - left, ScrollerHeight);
                top += ScrollerHeight + 12;
            }

            // The Max calls keep the frame from taking a negative size when the margins exceed a
            // small window.
            return new CMRect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
        }

        private void DrawAxes(CMIRenderContext rc, List<double> xTicks, List<double> yTicks)
        {
            var color = FontColor.ToCMColor();
            var ticks = new List<CMScreenPoint>();
            // The gap between the first two ticks is passed to FormatTick, presumably to choose
            // the label's precision. It is 0 when there are fewer than two ticks.
            double xStep = xTicks.Count > 1 ? xTicks[1] - xTicks[0] : 0, yStep = yTicks.Count > 1 ? yTicks[1] - yTicks[0] : 0;
            foreach (double x in xTicks)
            {
                double sx = TransformX(x);
                ticks.Add(new CMScreenPoint(sx, Frame.Bottom));
                ticks.Add(new CMScreenPoint(sx, Frame.Bottom - TickLength));
                Text(rc, new CMScreenPoint(sx, Frame.Bottom + 3), xAxis.FormatTick(x, xStep), color, FontSize, HorizontalAlignment.Center, VerticalAlignment.Top);
            }

            foreach (double y in yTicks)
            {
                double sy = TransformY(y);
                ticks.Add(new CMScreenPoint(Frame.Left, sy));
                ticks.Add(new CMScreenPoint(Frame.Left + TickLength, sy));
                // Right aligned 4 pixels left of the frame, so each label ends next to its tick.
                Text(rc, new CMScreenPoint(Frame.Left - 4, sy), yAxis.FormatTick(y, yStep), color, FontSize, HorizontalAlignment.Right, VerticalAlignment.Middle);
            }

            rc.DrawLineSegments(ticks, color, 1);
            rc.DrawRectangle(Frame, CMColors.Undefined, color, 1);
            // Placed one line below the tick labels, filling the second line that PlotFrame
            // reserved under the frame.
            Text(rc, new CMScreenPoint(Frame.Left + (Frame.Width / 2), Frame.Bottom + (FontSize * 1.4) + 6), xAxis.Title, color, FontSize, HorizontalAlignment.Center, VerticalAlignment.Top);
            if (!FilmMode)
            {
                // Turned upwards, the text's bottom edge faces the tick labels.
                Text(rc, new CMScreenPoint(Frame.Left - yLabelsWidth - 8, Frame.Top + (Frame.Height / 2)), yAxis.Title, color, FontSize, HorizontalAlignment.Center, VerticalAlignment.Bottom, -90);
            }
        }

        private void DrawLegend(CMIRenderContext rc, List<CMLinearSerie> shown)
        {
            if (shown.Count == 0)
            {
                return;
            }

            // The legend uses a 24 pixel sample line and 6 pixel padding. Its width is the widest
            // name plus the sample plus three pads: left, between, right. It sits 10 pixels inside
            // the frame's top right corner. Example: 3 series at FontSize 12 give a height of 3 ×
            // 16.8 + 12 = 62.4.
            double line = FontSize * 1.4, sample = 24, pad = 6;
            double width = shown.Max(s => rc.MeasureText(s.Name, FontFamily, FontSize, FontWeightValue).Width) + sample + (3 * pad);
            var box = new CMRect(Frame.Right - width - 10, Frame.Top + 10, width, (shown.Count * line) + (2 * pad));
            rc.DrawRectangle(box, new CMColor(1, 1, 1, 0.85), FontColor.ToCMColor(), 0.5);
            for (int i = 0; i < shown.Count; i++)
            {
                var pen = shown[i].Pen;
                // The vertical centre of row i, where both the sample line and the name are drawn.
                double y = box.Top + pad + ((i + 0.5) * line);
                rc.DrawLine(new[] { new CMScreenPoint(box.Left + pad, y), new CMScreenPoint(box.Left + pad + sample, y) }, pen.Color, pen.Thickness, pen.DashArray);
                Text(rc, new CMScreenPoint(box.Left + (2 * pad) + sample, y), shown[i].Name, FontColor.ToCMColor(), FontSize, HorizontalAlignment.Left, VerticalAlignment.Middle);
            }
        }

        /// <summary>
        /// The image at DemoImagePath, as large as fits the frame, centred and half transparent.
        /// </summary>
        private void DrawDemoImage(CMIRenderContext rc)
        {
            // The image is loaded on the first render that needs it. After a failure the warning
            // is logged once, and demoImageFailed blocks further attempts.
            if (demoImage == null && !demoImageFailed && !string.IsNullOrEmpty(DemoImagePath))
            {
                try
                {
                    demoImage = new BitmapImage(new Uri(DemoImagePath, UriKind.RelativeOrAbsolute));
                }
                catch (Exception e)
                {
                    demoImageFailed = true;
                    Log.Warn("The demo image " + DemoImagePath + " could not be read", e);
                }
            }

            // A zero-pixel image would make the scale below divide by zero.
            if (demoImage == null || demoImage.PixelWidth == 0 || demoImage.PixelHeight == 0)
            {
                return;
            }

            // The smaller of the two ratios makes the whole image fit. Example: a frame of 800×400
            // and an image of 1600×400 give min(0.5, 1) = 0.5, so the image is drawn at 800×200
            // with 100 pixels above and below.
            double scale = Math.Min(Frame.Width / demoImage.PixelWidth, Frame.Height / demoImage.PixelHeight);
            double w = demoImage.PixelWidth * scale, h = demoImage.PixelHeight * scale;
            rc.DrawImage(demoImage, 0, 0, demoImage.PixelWidth, demoImage.PixelHeight,
                Frame.Left + ((Frame.Width - w) / 2), Frame.Top + ((Frame.Height - h) / 2), w, h, 0.5, true);
        }

        /// <summary>
        /// One serie: its line (thinned unless HighResolutionMode) or its sticks for the Spike
        /// style, its fill, markers and overlay; for an observed serie also the smoothing and
        /// subtraction previews and the background with its nodes.
        /// </summary>
        private void RenderSerie(CMIRenderContext rc, CMLinearSerie s)
        {
            var raw = ToScreen(s, s.PointsToPlot());
            var pen = s.Pen;
            if (s.LineStyle == LineStyle.Spike)
            {
                double baseline = Baseline(s);
                // Spikes drop points outside the frame horizontally instead of clipping a
                // polyline. Each stick runs from the baseline to the point's y, clamped to the
                // frame.
                s.ScreenPoints = raw.Where(p => p.X >= Frame.Left && p.X <= Frame.Right).ToList();
                s.MarkerPoints = s.ScreenPoints;
                var sticks = new List<CMScreenPoint>();
                foreach (var p in s.ScreenPoints)
                {
                    sticks.Add(new CMScreenPoint(p.X, baseline));
                    sticks.Add(new CMScreenPoint(p.X, Clamp(p.Y, Frame.Top, Frame.Bottom)));
                }

                rc.DrawLineSegments(sticks, pen.Color, pen.Thickness);
            }
            else
            {
                // ScreenPoints holds the clipped polyline at full resolution. In high resolution
                // mode the line and the markers use it directly; otherwise the line is drawn from
                // the serie's DrawingPoints.
                s.ScreenPoints = CalculatePlotPointsForSerie(raw, Frame);
                List<CMScreenPoint> line = s.ScreenPoints;
                if (HighResolutionMode)
                {
                    s.MarkerPoints = s.ScreenPoints;
                }
                else
                {
                    line = s.DrawingPoints();
                }

                if (s.SolidFill && line.Count > 1)
                {
                    double baseline = Baseline(s);
                    // The fill closes the line down to the baseline at the last x and back along
                    // it to the first x. The serie's Opacity becomes the fill colour's alpha.
                    var area = new List<CMScreenPoint>(line) { new CMScreenPoint(line[line.Count - 1].X, baseline), new CMScreenPoint(line[0].X, baseline) };
                    rc.DrawPolygon(area, new CMColor(pen.Color.R, pen.Color.G, pen.Color.B, s.Opacity), CMColors.Undefined, 0);
                }

                if (s.LineStyle != LineStyle.None)
                {
                    // A shadow is drawn only when both the model and the serie ask for one.
                    rc.DrawLine(line, pen.Color, pen.Thickness, pen.DashArray, pen.LineJoin, false, UseShadows && s.Shadow);
                }
            }

            // Markers are drawn after the line and the fill so they stay visible on top.
            DrawMarkers(rc, s.MarkerPoints, s.MarkerStyle, s.MarkerSize, pen.Color);
            if (s.ShowOverlay && s.PeaksOverlay != null)
            {
                foreach (var overlay in s.PeaksOverlay)
                {
                    DrawCurve(rc, s, overlay, s.OverlayColor, s.OverlayStyle, s.OverlayWidth, false, MarkerStyle.None, 0);
                }
            }

            // Observed series add their extras over the main line in this order: smoothing
            // preview, subtraction preview, background curve, and last the editing nodes, which
            // therefore sit on top.
            if (s is CMObservedSerie o)
            {
                if (o.SmoothData && o.PreviewSmoothing)
                {
                    DrawCurve(rc, o, o.Smoothed(), o.SmoothColor, o.SmoothLineStyle, o.SmoothLineWidth, false, o.SmoothMarkerStyle, o.SmoothMarkerSize);
                }

                if (o.HasBackground && !o.StripBackground)
                {
                    if (o.PreviewBackgroundSubtraction)
                    {
                        DrawCurve(rc, o, o.SubtractBackground(o.PointsToPlot()), o.BackgroundSubtractionColor, o.BackgroundSubtractionLineStyle,
                            o.BackgroundSubtractionLineWidth, false, o.BackgroundSubtractionMarkerStyle, o.BackgroundSubtractionMarkerSize);
                    }

                    DrawCurve(rc, o, o.BackgroundPoints, o.BackgroundColor, o.BackgroundLineStyle, o.BackgroundLineWidth, UseShadows && o.BackgroundShadow, MarkerStyle.None, 0);
                    // Nodes are only shown for the serie whose background is being edited, and
                    // never on paper.
                    if (o == EditableBackground && !printing)
                    {
                        DrawBackgroundNodes(rc, o);
                    }
                }
            }
        }

        /// <summary>
        /// A curve that belongs to a serie (overlay, preview, background), in its own style.
        /// </summary>
        private void DrawCurve(CMIRenderContext rc, CMLinearSerie s, IList<DataPoint> points, Color color, LineStyle style, double width, bool shadow, MarkerStyle marker, double markerSize)
        {
            // The curve gets the same offsets and scaling as its serie. Douglas-Peucker with
            // tolerance 0.5 thins the line unless high resolution mode is on. Markers still use
            // the unthinned clipped points, so every point keeps its marker.
            var clipped = CalculatePlotPointsForSerie(ToScreen(s, points), Frame);
            if (style != LineStyle.None)
            {
                var line = HighResolutionMode ? clipped : RamerDouglasPeuckerAlgorithm.DouglasPeuckerReduction(clipped, 0.5);
                rc.DrawLine(line, color.ToCMColor(), width, LineStyleHelper.GetDashArray(style), LineJoin.Bevel, false, shadow);
            }

            DrawMarkers(rc, clipped, marker, markerSize, color.ToCMColor());
        }

        /// <summary>
        /// The nodes of the background being edited: a square per anchor, a circle per handle,
        /// lines from the anchor to its handles; selected points filled.
        /// </summary>
        private void DrawBackgroundNodes(CMIRenderContext rc, CMObservedSerie o)
        {
            var color = o.BackgroundColor.ToCMColor();
            // Node screen positions are refreshed with the serie's own mapping, so nodes follow
            // its offsets. The loop below reads them as screen points.
            o.Background.UpdateScreenPoints(p => ToScreen(o, p));
            foreach (var node in o.Background.Nodes)
            {
                // One polyline per node, from the left handle through the anchor to the right
                // handle, drawn before the boxes so the boxes cover its ends.
                rc.DrawLine(new[] { node.LeftHandle.Point, node.Anchor.Point, node.RightHandle.Point }, color, 1);
                foreach (var point in CMBackgroundSerie.NodePoints(node))
                {
                    var box = new CMRect(point.Point.X - NodeSize, point.Point.Y - NodeSize, 2 * NodeSize, 2 * NodeSize);
                    var fill = point.Selected ? color : CMColors.White;
                    if (point == node.Anchor)
                    {
                        rc.DrawRectangle(box, fill, color, 1);
                    }
                    else
                    {
                        rc.DrawEllipse(box, fill, color, 1);
                    }

                    // Each node point keeps the shape just drawn for it, taken from
                    // LastAddedElement right after the rectangle or ellipse.
                    point.VisualElement = rc.LastAddedElement;
                }
            }
        }

        private void DrawMarkers(CMIRenderContext rc, IList<CMScreenPoint> points, MarkerStyle style, double size, CMColor color)
        {
            if (style == MarkerStyle.None || points == null || points.Count == 0)
            {
                return;
            }

            // The radius is at least 1 pixel. Styles whose enum value is at or after DeltaSolid
            // get a solid fill; the rest are drawn as outlines only.
            double r = Math.Max(1, size);
            CMColor fill = style >= MarkerStyle.DeltaSolid ? color : CMColors.Undefined;
            switch (style)
            {
                case MarkerStyle.Plus:
                    // Line marker shapes are pairs of points, each pair one stroke: here a
                    // horizontal stroke and then a vertical one, both 2r long.
                    rc.DrawLineMarkers(Shape(-r, 0, r, 0, 0, -r, 0, r), points, color, 1, HighResolutionMode);
                    return;
                case MarkerStyle.Cross:
                    rc.DrawLineMarkers(Shape(-r, -r, r, r, -r, r, r, -r), points, color, 1, HighResolutionMode);
                    return;
                case MarkerStyle.Circle:
                case MarkerStyle.CircleSolid:
                    rc.DrawEllipseMarkers(points.Select(p => new CMRect(p.X - r, p.Y - r, 2 * r, 2 * r)).ToList(), fill, color, 1, HighResolutionMode);
                    return;
                case MarkerStyle.Square:
                case MarkerStyle.SquareSolid:
                    rc.DrawRectangleMarkers(points.Select(p => new CMRect(p.X - r, p.Y - r, 2 * r, 2 * r)).ToList(), fill, color, 1, HighResolutionMode);
                    return;
                case MarkerStyle.Delta:
                case MarkerStyle.DeltaSolid:
                    // Screen y grows downward, so the apex at -r makes the delta point up. The
                    // nabla below mirrors it to point down.
                    rc.DrawPolygonMarkers(Shape(0, -r, r, r, -r, r), points, fill, color, 1, HighResolutionMode);
                    return;
                case MarkerStyle.Nabla:
                case MarkerStyle.NablaSolid:
                    rc.DrawPolygonMarkers(Shape(0, r, r, -r, -r, -r), points, fill, color, 1, HighResolutionMode);
                    return;
                default:
                    // Any other style is drawn as a diamond with its corners r from the centre.
                    rc.DrawPolygonMarkers(Shape(0, -r, r, 0, 0, r, -r, 0), points, fill, color, 1, HighResolutionMode);
                    return;
            }
        }

        /// <summary>
        /// Points around (0, 0) from x, y pairs.
        /// </summary>
        private static List<CMScreenPoint> Shape(params double[] xy)
        {
            // Consecutive values become x and y. An odd trailing value is dropped by the integer
            // division.
            return Enumerable.Range(0, xy.Length / 2).Select(i => new CMScreenPoint(xy[2 * i], xy[(2 * i) + 1])).ToList();
        }

        /// <summary>
        /// The labels of the shown series, in each serie's label style. With HideOverlappingLabels
        /// a label whose box overlaps that of a label of a stronger peak is hidden.
        /// </summary>
        private void RenderLabels(CMIRenderContext rc, List<CMLinearSerie> shown)
        {
            // Collects every placed label with its peak intensity so that overlaps can be ranked
            // across all series.
            var all = new List<Tuple<CMScreenLabel, double>>();
            foreach (var s in shown)
            {
                // Labels are rebuilt on every render, so a serie with no entry in labels ends up
                // with an empty list.
                s.Labels = new List<CMScreenLabel>();
                if (!labels.TryGetValue(s, out var list))
                {
                    continue;
                }

                foreach (var label in list.Where(l => l?.Point != null))
                {
                    var p = ToScreen(s, label.Point);
                    // Labels off the frame horizontally are skipped. Their y is clamped below so
                    // that labels of peaks above or below the view sit on the frame edge.
                    if (p.X < Frame.Left || p.X > Frame.Right)
                    {
                        continue;
                    }

                    var screenLabel = new CMScreenLabel
                    {
                        Point = new CMScreenPoint(p.X, Clamp(p.Y, Frame.Top, Frame.Bottom)),
                        Text = label.Text,
                        Color = s.LabelColor.ToCMColor(),
                        Alignment = s.LabelAlignment,
                        Rotate = s.RotateLabels,
                        ShowArrowHead = s.ShowLabelArrowHead,
                        ShowOutline = s.ShowLabelOutline,
                        ShowFrame = s.ShowLabelFrame,
                        ShowShadow = s.ShowLabelShadow
                    };
                    // Computes the label's size and sets the Bounds that the overlap test below
                    // reads.
                    rc.LabelSize(screenLabel, Frame, FontFamily, FontSize, FontWeight);
                    s.Labels.Add(screenLabel);
                    all.Add(Tuple.Create(screenLabel, label.Intensity));
                }
            }

            if (HideOverlappingLabels)
            {
                var kept = new List<CMRect>();
                // A greedy pass from the strongest peak down keeps each label whose box meets none
                // already kept. Labels with no Bounds are hidden. Example: A at 100, B at 50
                // overlapping A, and C at 20 overlapping only B. A is kept, B is hidden, and C is
                // kept because B never entered the kept list.
                foreach (var item in all.OrderByDescending(t => t.Item2))
                {
                    var bounds = item.Item1.Bounds;
                    item.Item1.Visible = bounds.HasValue && !kept.Any(k => k.IntersectsWith(bounds.Value));
                    if (item.Item1.Visible)
                    {
                        kept.Add(bounds.Value);
                    }
                }
            }

            // Without HideOverlappingLabels this code leaves each label's Visible untouched.
            foreach (var s in shown)
            {
                rc.DrawLabels(s.Labels, FontFamily, FontSize, FontWeight.ToOpenTypeWeight(), FontStyleValue);
            }
        }

        #endregion

        #region Film

        /// <summary>
        /// The colour of film exposed to level (0 none, 1 full) on the film type's colour map.
        /// </summary>
        internal static CMColor FilmColor(FilmType type, double level)
        {
            // An unknown film type falls back to the negative colour map.
            if (!FilmColours.TryGetValue(type, out var stops))
            {
                stops = FilmColours[FilmType.Negative];
            }

            // Example: Fire has 5 stops, so level 0.6 gives position 2.4 and blends stops 2 and 3
            // at 0.4. Level 1 gives position 4; the Min keeps i at 3 so that i + 1 stays in range,
            // and the blend at 1 returns the last stop.
            double position = Clamp(level, 0, 1) * (stops.Length - 1);
            int i = Math.Min(stops.Length - 2, (int)position);
            return CMColor.Interpolate(stops[i], stops[i + 1], position - i);
        }

        /// <summary>
        /// Draws the shown series as film strips, one band each from the top of the frame down.
        /// Every point between xAbsMin and xAbsMax (x after its offset, put on screen by
        /// transformX) is a vertical line across its band, covering its share of the x axis
        /// (xScale pixels per x unit); its exposure is its intensity over yMax raised to
        /// 1 / filmGamma, so a gamma above 1 brings out weak lines. showSerieNames writes each
        /// serie's name in its band. filmType chooses the colour map (the scroller, which has no
        /// film type to pass, shows negative film).
        /// </summary>
        internal static void DrawFilm(CMIRenderContext rc, CMRect frame, double xAbsMax, double xAbsMin, double xScale, double yMax, Func<double, double> transformX,
            bool showSerieNames, double filmGamma, IList<CMLinearSerie> series, FilmType filmType = FilmType.Negative)
        {
            // Visibility is filtered here because callers pass their series unfiltered;
            // DrawScroller passes all of them.
            var shown = series.Where(s => s.Visible && s.DataPoints != null).ToList();
            int columns = (int)Math.Ceiling(frame.Width);
            // Written as !(yMax > 0), the test also rejects a NaN yMax.
            if (shown.Count == 0 || columns < 1 || !(yMax > 0))
            {
                return;
            }

            // Each serie gets an equal share of the frame's height. A gamma of zero or less is
            // treated as 1.
            double band = frame.Height / shown.Count, gamma = filmGamma > 0 ? filmGamma : 1;
            for (int k = 0; k < shown.Count; k++)
            {
                double top = frame.Top + (k * band);
                // The band is first filled with the unexposed colour, which is why level 0 columns
                // need no line.
                rc.DrawRectangle(new CMRect(frame.Left, top, frame.Width, band), FilmColor(filmType, 0), CMColors.Undefined, 0);

                // Lines of one exposure level are drawn as one shape.
                var exposure = FilmExposure(shown[k], frame, xAbsMin, xAbsMax, xScale, yMax, transformX, columns);
                var levels = new List<CMScreenPoint>[FilmLevels];
                for (int c = 0; c < columns; c++)
                {
                    // Example: an exposure of 0.25 with gamma 2 gives sqrt 0.25 = 0.5, and 0.5 ×
                    // 63 = 31.5. Math.Round rounds halves to even, so this becomes level 32.
                    int level = (int)Math.Round(Math.Pow(exposure[c], 1 / gamma) * (FilmLevels - 1));
                    if (level > 0)
                    {
                        levels[level] = levels[level] ?? new List<CMScreenPoint>();
                        // Each column becomes a vertical segment at the pixel's centre, spanning
                        // the full band.
                        levels[level].Add(new CMScreenPoint(frame.Left + c + 0.5, top));
                        levels[level].Add(new CMScreenPoint(frame.Left + c + 0.5, top + band));
                    }
                }

                // Levels go from weakest to strongest, one DrawLineSegments call per level that
                // has any columns.
                for (int level = 1; level < FilmLevels; level++)
                {
                    if (levels[level] != null)
                    {
                        rc.DrawLineSegments(levels[level], FilmColor(filmType, level / (double)(FilmLevels - 1)), 1, null, LineJoin.Miter, true);
                    }
                }

                if (showSerieNames)
                {
                    // The name is written in the fully exposed colour at size 10, passing a null
                    // font family.
                    rc.DrawText(new CMScreenPoint(frame.Left + 4, top + 2), shown[k].Name, FilmColor(filmType, 1), null, 10);
                }
            }
        }

        /// <summary>
        /// For each pixel column of the frame, the strongest exposure (0 to 1) among the serie's
        /// points that cover it; a point covers half the mean step to its neighbours on each side,
        /// so sparse data leaves no gaps.
        /// </summary>
        private static double[] FilmExposure(CMLinearSerie s, CMRect frame, double xAbsMin, double xAbsMax, double xScale, double yMax, Func<double, double> transformX, int columns)
        {
            var exposure = new double[columns];
            var points = s.PointsToPlot();
            // Half the mean spacing between points, in pixels. Example: 101 points from 10 to 20
            // have a step of 0.1 units; at an xScale of 40 that is 4 pixels, so halfStep is 2. A
            // single point gets 0 and covers only its own column.
            double halfStep = points.Count > 1 ? Math.Abs(points[points.Count - 1].X - points[0].X) / (points.Count - 1) * xScale / 2 : 0;
            foreach (var p in points)
            {
                double x = p.X + s.XOffset;
                if (x < xAbsMin || x > xAbsMax)
                {
                    continue;
                }

                // The intensity after serie scaling, relative to yMax and clamped to 0..1, so
                // negative values leave the film unexposed. Example: sx 100.3 with halfStep 2
                // covers columns 98 to 102.
                double sx = transformX(x) - frame.Left, value = Clamp(p.Y * YScaleOf(s) / yMax, 0, 1);
                int first = Math.Max(0, (int)Math.Floor(sx - halfStep)), last = Math.Min(columns - 1, (int)Math.Floor(sx + halfStep));
                for (int c = first; c <= last; c++)
                {
                    // Where coverages overlap, the strongest point wins.
                    exposure[c] = Math.Max(exposure[c], value);
                }
            }

            return exposure;
        }

        #endregion

        #region Overlays

        /// <summary>
        /// The screen tools over the plot: the zoom box while it is dragged, the cursor, the ruler,
        /// the loupe and the scroller (the last two not on paper).
        /// </summary>
        public void RenderOverlays(CMIRenderContext rc)
        {
            // On screen the context is kept for drawing peak tips later, and the tip of the peak
            // currently shown is drawn again. This happens before the frame size check.
            if (!printing)
            {
                OverlayContext = rc;
                if (shownPeak != null)
                {
                    DrawPeakTip(shownPeakPoint, shownPeak, false);
                }
            }

            // A frame under one pixel leaves no room for the tools.
            if (Frame.Width < 1 || Frame.Height < 1)
            {
                return;
            }

            if (dragMode == DragMode.ZoomBox)
            {
                // The zoom box spans the drag start to the current drag point, each passed through
                // Inside. It is drawn translucent blue with a dashed outline.
                rc.DrawRectangle(new CMRect(Inside(dragStart), Inside(dragPoint)), new CMColor(0, 0, 1, 0.1), CMColors.Blue, 1, new double[] { 2, 2 });
            }

            if (ShowCursor)
            {
                DrawCursor(rc);
            }

            if (ShowRuler)
            {
                DrawRuler(rc);
            }

            // Print passes stop here, so the loupe and the scroller stay off paper.
            if (printing)
            {
                return;
            }

            if (ShowLoupe && LoupePosition.HasValue)
            {
                DrawLoupe(rc);
            }

            if (ShowScroller)
            {
                DrawScroller(rc);
            }
        }

        private void DrawCursor(CMIRenderContext rc)
        {
            // The cursor is drawn only when its x falls inside the frame.
            double x = TransformX(CursorPosition);
            if (x < Frame.Left || x > Frame.Right)
            {
                return;
            }

            var color = new CMColor(0, 0, 0.8, 1);
            rc.DrawLine(new[] { new CMScreenPoint(x, Frame.Top), new CMScreenPoint(x, Frame.Bottom) }, color, 1, null, LineJoin.Miter, true);
            // The text shows the position with three decimals and the x units. When
            // CursorAxisValue is set, it adds the d value with four decimals in ångström.
            string text = string.Format(CultureInfo.InvariantCulture, "{0:F3}{1}", CursorPosition, xAxis.Units);
            if (CursorAxisValue.HasValue)
            {
                text += string.Format(CultureInfo.InvariantCulture, "   d = {0:F4} Å", CursorAxisValue.Value);
            }

            Text(rc, new CMScreenPoint(x + 4, Frame.Top + 2), text, color, FontSize * 0.9, HorizontalAlignment.Left, VerticalAlignment.Top);
        }

        private void DrawRuler(CMIRenderContext rc)
        {
            // Both ends are mapped without serie offsets and marked by 6 pixel squares. The deltas
            // are Max minus Min, so they can be negative.
            CMScreenPoint a = ToScreen(MinRulerPos), b = ToScreen(MaxRulerPos);
            var color = RulerColor.ToCMColor();
            rc.DrawLine(new[] { a, b }, color, 1.5);
            rc.DrawRectangles(new[] { new CMRect(a.X - 3, a.Y - 3, 6, 6), new CMRect(b.X - 3, b.Y - 3, 6, 6) }, color, color, 1);
            string text = string.Format(CultureInfo.InvariantCulture, "Δx = {0:F3}{2}   Δy = {1:F1}", MaxRulerPos.X - MinRulerPos.X, MaxRulerPos.Y - MinRulerPos.Y, xAxis.Units);
            // Centred above the higher of the two ends; the smaller screen y is the higher one.
            Text(rc, new CMScreenPoint((a.X + b.X) / 2, Math.Min(a.Y, b.Y) - 4), text, color, FontSize * 0.9, HorizontalAlignment.Center, VerticalAlignment.Bottom);
        }

        /// <summary>
        /// The loupe: a circle or square of LoupeSize around LoupePosition, filled with the plot
        /// around that place magnified LoupeMagnification times.
        /// </summary>
        private void DrawLoupe(CMIRenderContext rc)
        {
            // A loupe needs its centre inside the frame and a LoupeSource to magnify.
            var centre = ToScreen(LoupePosition.Value);
            if (!Frame.Contains(centre) || LoupeSource == null)
            {
                return;
            }

            // The magnification is at least 1, so the loupe never shrinks the view.
            double w = LoupeSize.Width, h = LoupeSize.Height, m = Math.Max(1, LoupeMagnification);
            var box = new CMRect(centre.X - (w / 2), centre.Y - (h / 2), w, h);
            if (LoupeType == LoupeType.Circle)
            {
                rc.DrawEllipse(box, CMColors.White, CMColors.Black, 1.5);
            }
            else
            {
                rc.DrawRectangle(box, CMColors.White, CMColors.Black, 1.5);
            }

            // The shape's fill is replaced by a brush showing a w/m by h/m area of LoupeSource
            // around the centre, stretched over the w by h box. Example: a 200×200 loupe at m = 4
            // shows a 50×50 area.
            if (rc.LastAddedElement is System.Windows.Shapes.Shape shape)
            {
                shape.Fill = new VisualBrush(LoupeSource)
                {
                    ViewboxUnits = BrushMappingMode.Absolute,
                    Viewbox = new Rect(centre.X - (w / (2 * m)), centre.Y - (h / (2 * m)), w / m, h / m),
                    Stretch = Stretch.Fill
                };
            }
        }

        /// <summary>
        /// The scroller above the frame: an overview of all the data with the thumb on the visible
        /// range, and the thumb's handles for the mouse.
        /// </summary>
        private void DrawScroller(CMIRenderContext rc)
        {
            // The scroller needs at least 10 pixels of width and a non-empty absolute x range.
            if (ScrollerFrame.Width < 10 || xAxis.AbsoluteMax <= xAxis.AbsoluteMin)
            {
                return;
            }

            if (scroller == null)
            {
                scroller = new CMScrollerView();
                scroller.OnDrag += ScrollTo;
            }

            // The y range comes from the visible series. yMin is never above 0, so zero is always
            // inside. yMax falls back to yMin + 1 when there is no range or its high end is not
            // above yMin. Examples: -5..100 gives -5..100, 3..3 gives 0..3, and no data gives
            // 0..1.
            var range = YRange(series.Where(s => s.Visible), false);
            double yMin = range.HasValue ? Math.Min(0, range.Value.Low) : 0, yMax = range.HasValue && range.Value.High > yMin ? range.Value.High : yMin + 1;
            // The scroller lays itself out from (0, 0) in its own coordinates, and the view is
            // then placed at the ScrollerFrame's corner.
            scroller.Update(xAxis, new CMRect(0, 0, ScrollerFrame.Width, ScrollerFrame.Height), yMin, yMax, scrollerRedraw);
            scrollerRedraw = false;
            scroller.Show(SeriesInOrder.ToList(), FilmMode, FilmGamma);
            rc.DrawUIElement(scroller.View, new CMScreenPoint(ScrollerFrame.Left, ScrollerFrame.Top));

            // The thumb frame is relative to the scroller, so ScrollerFrame.Left is added to get
            // screen x. Each handle is 8 pixels wide and straddles a thumb edge: the left one from
            // 3 pixels outside to 5 inside, the right one from 5 inside to 3 outside.
            var thumb = scroller.ThumbExternalFrame;
            double left = ScrollerFrame.Left + thumb.Left, right = ScrollerFrame.Left + thumb.Right, top = ScrollerFrame.Top, height = ScrollerFrame.Height;
            scroller.LeftThumbHandler = new CMCursor(new CMRect(left - 3, top, 8, height), Cursors.SizeWE);
            scroller.RightThumbHandler = new CMCursor(new CMRect(right - 5, top, 8, height), Cursors.SizeWE);
            scroller.ThumbArea = new CMCursor(new CMRect(left, top, right - left, height), Cursors.Hand);
        }

        #endregion
    }
}
