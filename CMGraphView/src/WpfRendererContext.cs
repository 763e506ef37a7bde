/*
 * Turns each drawing call into retained WPF elements on one Canvas. Elements from the draw calls
 * go through Add, which positions them, applies the clip SetClip last set and records them, so a
 * clip change affects only later elements and CleanUp removes exactly what was recorded; the peak
 * tip popup is added apart from Add. Labels take two steps: LabelSize measures one, stores its
 * Bounds and remembers the frame, and DrawLabels draws from those Bounds. Export renders the
 * laid-out canvas through a VisualBrush into a bitmap, or writes it to XPS, optionally hiding the
 * canvas background meanwhile.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Xps.Packaging;
using System.Printing;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using CymeTec;

namespace CMGraphView.Wpf
{
    /// <summary>
    /// Render context that draws into a WPF Canvas: every drawing call adds one or more elements
    /// (shapes, text blocks, images) to the canvas. CleanUp removes everything this context added.
    /// </summary>
    internal class CanvasRenderContext : CMIRenderContext
    {
        private const double LabelGap = 4;        // between a floating label and its point
        private const double LabelMargin = 2;     // between a Top or Bottom label and the frame edge
        private const double LargeLabelGap = 10;  // a floating label further away gets a leader line
        /// <summary>
        /// An arrow head is a triangle whose tip sits on the labelled point and whose base lies 6
        /// units back along the leader line, reaching 3 units to each side.
        /// </summary>
        private const double ArrowHeadLength = 6;
        private const double ArrowHeadHalfWidth = 3;
        /// <summary>
        /// Stroke width of the halo drawn under outlined text, with round joins; half of it lies
        /// outside the glyph edge.
        /// </summary>
        private const double HaloThickness = 3;

        /// <summary>
        /// One frozen effect set on every shadowed element; freezing lets the single instance be
        /// shared by many elements.
        /// </summary>
        private static readonly DropShadowEffect Shadow = CreateShadow();
        /// <summary>
        /// Shared by all instances and only touched under the lock in GetBrush; an entry is added
        /// for each distinct colour and none is removed.
        /// </summary>
        private static readonly Dictionary<Color, SolidColorBrush> BrushCache = new Dictionary<Color, SolidColorBrush>();
        /// <summary>
        /// Keyed by the exact font name, compared case-sensitively, under a lock; blank names never
        /// reach it.
        /// </summary>
        private static readonly Dictionary<string, FontFamily> FontCache = new Dictionary<string, FontFamily>();

        private readonly Canvas canvas;
        /// <summary>
        /// Every element Add put on the canvas, so CleanUp can tell them from elements other code
        /// placed there; a HashSet keeps each lookup cheap.
        /// </summary>
        private readonly HashSet<UIElement> addedElements = new HashSet<UIElement>();

        /// <summary>
        /// Set by SetClip and cleared by ResetClip and CleanUp. ApplyClip reads them only when an
        /// element is added, so elements already on the canvas keep the clip they got.
        /// </summary>
        private Rect? clipRect;
        private RectangleGeometry clipGeometry;
        /// <summary>
        /// Created by the first DrawPeakTip and dropped by HidePeakTip, so at most one popup from
        /// this context is on the canvas.
        /// </summary>
        private Popup peakTip;
        private ContentControl peakTipContent;
        /// <summary>
        /// The frame given to the latest LabelSize call, used by DrawLabels for labels without
        /// Bounds; CleanUp leaves it as it is.
        /// </summary>
        private CMRect? lastLabelFrame;

        public CanvasRenderContext(Canvas canvas)
        {
            this.canvas = canvas ?? throw new ArgumentNullException(nameof(canvas));
        }

        /// <summary>
        /// Set by Add. A call that returns early keeps the previous value, and a call adding
        /// several elements, such as outlined text, leaves the last of them.
        /// </summary>
        public UIElement LastAddedElement { get; private set; }

        public void DrawLine(IList<CMScreenPoint> points, CMColor stroke, double thickness = 1.0, double[] dashArray = null,
            LineJoin lineJoin = LineJoin.Miter, bool aliased = false, bool shadow = false)
        {
            // Fewer than two points make no line, so nothing is added.
            if (points == null || points.Count < 2)
                return;

            // The points are copied into a frozen collection, so later changes to the caller's
            // list do not move the drawn line.
            var polyline = new Polyline { Points = ToPointCollection(points) };
            SetStroke(polyline, stroke, thickness, dashArray, lineJoin, aliased);
            if (shadow)
                polyline.Effect = Shadow;

            Add(polyline);
        }

        public void DrawLineSegments(IList<CMScreenPoint> points, CMColor stroke, double thickness = 1.0, double[] dashArray = null,
            LineJoin lineJoin = LineJoin.Miter, bool aliased = false)
        {
            if (points == null || points.Count < 2)
                return;

            var geometry = BuildGeometry(ctx =>
            {
                // Points are taken in pairs, each its own open figure, so no joins form between
                // segments. With five points i takes 0 and 2 only, and point 4 is dropped.
                for (int i = 0; i + 1 < points.Count; i += 2)
                {
                    ctx.BeginFigure(ToPoint(points[i]), false, false);
                    ctx.LineTo(ToPoint(points[i + 1]), true, false);
                }
            });
            // No fill: the segments are stroke only.
            AddPath(geometry, CMColors.Undefined, stroke, thickness, dashArray, lineJoin, aliased);
        }

        public void DrawPolygon(IList<CMScreenPoint> points, CMColor fill, CMColor stroke, double thickness = 1.0, double[] dashArray = null,
            LineJoin lineJoin = LineJoin.Miter, bool aliased = false)
        {
            if (points == null || points.Count < 2)
                return;

            // An undefined fill gives a null brush, leaving only the outline.
            var polygon = new Polygon { Points = ToPointCollection(points), Fill = GetBrush(fill) };
            SetStroke(polygon, stroke, thickness, dashArray, lineJoin, aliased);
            Add(polygon);
        }

        public void DrawPolygons(IList<IList<CMScreenPoint>> polygons, CMColor fill, CMColor stroke, double thickness = 1.0, double[] dashArray = null,
            LineJoin lineJoin = LineJoin.Miter, bool aliased = false)
        {
            if (polygons == null || polygons.Count == 0)
                return;

            var geometry = BuildGeometry(ctx =>
            {
                // Null and one-point polygons are skipped; the rest go into one geometry and one
                // Path, sharing a single stroke style. Under the Nonzero fill rule that
                // BuildGeometry sets, a polygon drawn inside another with the same winding fills
                // instead of cutting a hole.
                foreach (var polygon in polygons.Where(p => p != null && p.Count >= 2))
                    AddPolygonFigure(ctx, polygon, 0, 0, !fill.IsUndefined);
            });
            AddPath(geometry, fill, stroke, thickness, dashArray, lineJoin, aliased);
        }

        public void DrawRectangle(CMRect rectangle, CMColor fill, CMColor stroke, double thickness = 1.0, double[] dashArray = null,
            LineJoin lineJoin = LineJoin.Miter, bool aliased = false)
        {
            AddPath(Freeze(new RectangleGeometry(ToRect(rectangle))), fill, stroke, thickness, dashArray, lineJoin, aliased);
        }

        public void DrawRectangles(IList<CMRect> rectangles, CMColor fill, CMColor stroke, double thickness = 1.0)
        {
            // Routed to the marker method with highResolution true, so the rectangles are not
            // aliased.
            DrawRectangleMarkers(rectangles, fill, stroke, thickness, true);
        }

        public void DrawRoundedRectangle(CMRect rect, CMColor fill, CMColor stroke, double thickness, double radiusX, double radiusY)
        {
            // Only fill, stroke and thickness are passed on, so the stroke has no dashes and a
            // miter join.
            AddPath(Freeze(new RectangleGeometry(ToRect(rect), radiusX, radiusY)), fill, stroke, thickness);
        }

        public void DrawEllipse(CMRect extents, CMColor fill, CMColor stroke, double thickness = 1.0)
        {
            AddPath(Freeze(new EllipseGeometry(ToRect(extents))), fill, stroke, thickness);
        }

        public void DrawEllipses(IList<CMRect> extents, CMColor fill, CMColor stroke, double thickness = 1.0)
        {
            // Same route as DrawRectangles: one path for all ellipses, not aliased.
            DrawEllipseMarkers(extents, fill, stroke, thickness, true);
        }

        public void DrawEllipseMarkers(IList<CMRect> rectangles, CMColor fill, CMColor stroke, double thickness, bool highResolution = false)
        {
            if (rectangles == null || rectangles.Count == 0)
                return;

            bool filled = !fill.IsUndefined;
            var geometry = BuildGeometry(ctx =>
            {
                foreach (var r in rectangles)
                {
                    // Each ellipse is two half arcs between the ends of its horizontal middle
                    // line, because one arc whose start and end coincide draws nothing. For a
                    // rectangle at left 10, top 20, 8 wide and 4 high, the radii are 4 and 2 and
                    // the figure runs from (10,22) to (18,22) and back.
                    var size = new Size(r.Width / 2, r.Height / 2);
                    double y = r.Top + size.Height;
                    ctx.BeginFigure(new Point(r.Left, y), filled, true);
                    ctx.ArcTo(new Point(r.Right, y), size, 0, false, SweepDirection.Clockwise, true, true);
                    ctx.ArcTo(new Point(r.Left, y), size, 0, false, SweepDirection.Clockwise, true, true);
                }
            });
            // Outside high-resolution mode the markers are drawn aliased, with edges snapped to
            // pixels.
            AddPath(geometry, fill, stroke, thickness, aliased: !highResolution);
        }

        public void DrawRectangleMarkers(IList<CMRect> rectangles, CMColor fill, CMColor stroke, double thickness = 1.0, bool highResolution = false)
        {
            if (rectangles == null || rectangles.Count == 0)
                return;

            bool filled = !fill.IsUndefined;
            var geometry = BuildGeometry(ctx =>
            {
                foreach (var r in rectangles)
                {
                    // Each rectangle is a closed figure through its four corners; closing supplies
                    // the edge back to the top-left.
                    ctx.BeginFigure(new Point(r.Left, r.Top), filled, true);
                    ctx.PolyLineTo(new[] { new Point(r.Right, r.Top), new Point(r.Right, r.Bottom), new Point(r.Left, r.Bottom) }, true, false);
                }
            });
            AddPath(geometry, fill, stroke, thickness, aliased: !highResolution);
        }

        /// <summary>
        /// markerLines holds the marker shape as pairs of points (segments) around (0,0); the shape
        /// is drawn once at every point.
        /// </summary>
        public void DrawLineMarkers(IList<CMScreenPoint> markerLines, IList<CMScreenPoint> points, CMColor stroke, double thickness = 1.0, bool highResolution = false)
        {
            // Fewer than two shape points give no segment. Each pair is moved by every point: the
            // shape (-3,0),(3,0),(0,-3),(0,3) at point (50,40) becomes the strokes (47,40)-(53,40)
            // and (50,37)-(50,43).
            if (markerLines == null || markerLines.Count < 2 || points == null || points.Count == 0)
                return;

            var geometry = BuildGeometry(ctx =>
            {
                foreach (var p in points)
                {
                    for (int i = 0; i + 1 < markerLines.Count; i += 2)
                    {
                        ctx.BeginFigure(new Point(p.X + markerLines[i].X, p.Y + markerLines[i].Y), false, false);
                        ctx.LineTo(new Point(p.X + markerLines[i + 1].X, p.Y + markerLines[i + 1].Y), true, false);
                    }
                }
            });
            // Stroke only, as in DrawLineSegments.
            AddPath(geometry, CMColors.Undefined, stroke, thickness, aliased: !highResolution);
        }

        /// <summary>
        /// polygon is the marker shape around (0,0); it is drawn once at every point of polygons.
        /// </summary>
        public void DrawPolygonMarkers(IList<CMScreenPoint> polygon, IList<CMScreenPoint> polygons, CMColor fill, CMColor stroke, double thickness = 1.0, bool highResolution = false)
        {
            // The shape needs at least two points, which AddPolygonFigure relies on when it reads
            // polygon[0].
            if (polygon == null || polygon.Count < 2 || polygons == null || polygons.Count == 0)
                return;

            bool filled = !fill.IsUndefined;
            var geometry = BuildGeometry(ctx =>
            {
                // The points in polygons are where the shape is copied to, each copy offset by
                // that point; all copies share one Path.
                foreach (var p in polygons)
                    AddPolygonFigure(ctx, polygon, p.X, p.Y, filled);
            });
            AddPath(geometry, fill, stroke, thickness, aliased: !highResolution);
        }

        public void DrawText(CMScreenPoint p, string text, CMColor fill, string fontFamily = null, double fontSize = 10.0, double fontWeight = CMFontWeights.Normal, double fontStyle = CMFontStyles.Normal,
            double rotation = 0.0, HorizontalAlignment horizontalAlignment = HorizontalAlignment.Left, VerticalAlignment verticalAlignment = VerticalAlignment.Top,
            CMSize? maxSize = null)
        {
            // Null or empty text adds nothing.
            if (string.IsNullOrEmpty(text))
                return;

            var textBlock = new TextBlock
            {
                Text = text,
                Foreground = GetBrush(fill),
                FontFamily = GetFontFamily(fontFamily),
                FontSize = ValidFontSize(fontSize),
                FontWeight = ToFontWeight(fontWeight),
                FontStyle = ToFontStyle(fontStyle)
            };

            var available = new Size(double.PositiveInfinity, double.PositiveInfinity);
            if (maxSize.HasValue)
            {
                // Negative limits become 0, and the block is measured within them, so the size
                // used for alignment is capped by maxSize.
                textBlock.MaxWidth = Math.Max(0, maxSize.Value.Width);
                textBlock.MaxHeight = Math.Max(0, maxSize.Value.Height);
                available = new Size(textBlock.MaxWidth, textBlock.MaxHeight);
            }

            textBlock.Measure(available);
            var size = textBlock.DesiredSize;

            // The alignment enums are -1, 0, 1: Left/Top keeps the anchor, Center/Middle moves by
            // half the size, Right/Bottom by the whole size.
            double dx = -size.Width * ((int)horizontalAlignment + 1) / 2.0;
            // For a 40 by 12 block with Center and Bottom, dx = -40 * 1 / 2 = -20 and dy = -12 * 2
            // / 2 = -12, so the block's bottom centre lands on p.
            double dy = -size.Height * ((int)verticalAlignment + 1) / 2.0;
            if (rotation != 0)
            {
                // Rotates around the anchor, which is at (-dx, -dy) in the text block's own space.
                textBlock.RenderTransform = Freeze(new RotateTransform(rotation, -dx, -dy));
            }

            // The render transform is set before Add because ApplyClip maps the clip through it.
            Add(textBlock, p.X + dx, p.Y + dy);
        }

        public CMSize MeasureText(string text, string fontFamily = null, double fontSize = 10.0, double fontWeight = 500.0)
        {
            if (string.IsNullOrEmpty(text))
                return new CMSize(0, 0);

            // Measured with FormattedText in Normal style, whose Width leaves out trailing
            // whitespace; an invalid font size becomes 10 in CreateFormattedText.
            var formatted = CreateFormattedText(text, CreateTypeface(fontFamily, fontWeight, CMFontStyles.Normal), fontSize, null);
            return new CMSize(formatted.Width, formatted.Height);
        }

        /// <summary>
        /// Draws the text as a filled geometry with its top-left corner at p, turned by rotate
        /// degrees around p. outline puts a halo of a contrasting colour behind the glyphs.
        /// </summary>
        public void DrawFormattedText(CMScreenPoint p, string text, CMColor fill, string fontFamily, double fontSize, double fontWeight = CMFontWeights.Normal, double fontStyle = CMFontStyles.Normal, double rotate = 0, bool outline = false, bool shadow = false)
        {
            if (string.IsNullOrEmpty(text))
                return;

            var transform = Matrix.Identity;
            // Rotation comes first and translation second, so the text turns about its own
            // top-left corner and then moves to p; with rotate 90 it runs downward from p.
            transform.Rotate(rotate);
            transform.Translate(p.X, p.Y);
            var geometry = TextGeometry(text, CreateTypeface(fontFamily, fontWeight, fontStyle), fontSize, transform);
            // The outline is black or white, whichever contrasts with fill; DrawLabel instead
            // always uses white.
            DrawTextGeometry(geometry, fill, outline ? ContrastColor(fill) : (CMColor?)null, shadow);
        }

        public CMRect? LabelSize(CMScreenLabel label, CMRect frameRect, string fontFamily, double fontSize, FontWeight fontWeight)
        {
            if (label == null)
                return null;

            // The frame is remembered even when the text is empty, for DrawLabels to use later.
            lastLabelFrame = frameRect;
            if (string.IsNullOrEmpty(label.Text))
            {
                // Empty text clears Bounds as well as returning null.
                label.Bounds = null;
                return null;
            }

            var typeface = new Typeface(GetFontFamily(fontFamily), FontStyles.Normal, fontWeight, FontStretches.Normal);
            var formatted = CreateFormattedText(label.Text, typeface, fontSize, null);

            // Upward text swaps width and height on screen.
            double width = label.Rotate ? formatted.Height : formatted.Width;
            double height = label.Rotate ? formatted.Width : formatted.Height;
            double top;
            // A label 30 wide and 12 high at point (100,200): Top in a frame whose top is 10 gives
            // top 12, Bottom with frame bottom 300 gives 286, and Float gives 200 - 4 - 12 = 184.
            // Any value other than Top or Bottom, 0 included, takes the floating branch.
            switch (label.Alignment)
            {
                case LabelAlignment.Top:
                    top = frameRect.Top + LabelMargin;
                    break;
                case LabelAlignment.Bottom:
                    top = frameRect.Bottom - LabelMargin - height;
                    break;
                default:
                    top = label.Point.Y - LabelGap - height;
                    break;
            }

            // Centred horizontally on the point, so the example box starts at x 85; the box is
            // also written back to the label.
            var bounds = new CMRect(label.Point.X - (width / 2), top, width, height);
            label.Bounds = bounds;
            return bounds;
        }

        public void DrawLabels(IList<CMScreenLabel> labels, string fontFamily, double fontSize, int fontWeight, double fontStyle)
        {
            if (labels == null)
                return;

            var typeface = CreateTypeface(fontFamily, fontWeight, fontStyle);
            foreach (var label in labels)
            {
                if (label == null || !label.Visible || string.IsNullOrEmpty(label.Text))
                    continue;

                // Stored Bounds win, so a label measured earlier stays put. Otherwise it is
                // measured against the last frame or, if LabelSize has never run, the whole
                // canvas, which then becomes the remembered frame.
                var bounds = label.Bounds ?? LabelSize(label, lastLabelFrame ?? CanvasRect(), fontFamily, fontSize, typeface.Weight);
                if (bounds.HasValue)
                    DrawLabel(label, bounds.Value, typeface, fontSize);
            }
        }

        private void DrawLabel(CMScreenLabel label, CMRect box, Typeface typeface, double fontSize)
        {
            var point = label.Point;
            double centerX = box.Left + (box.Width / 2);

            // The leader line leaves the text box from the edge facing the point.
            CMScreenPoint? start = point.Y > box.Bottom ? new CMScreenPoint(centerX, box.Bottom)
                : point.Y < box.Top ? new CMScreenPoint(centerX, box.Top) : (CMScreenPoint?)null;

            // A point whose Y lies between the box's top and bottom gives no start, so neither a
            // line nor an arrow head is drawn.
            if (start.HasValue)
            {
                double gap = start.Value.DistanceTo(point);
                // Top and Bottom labels always get a leader line, a floating one only when more
                // than 10 units from its point. A floating box where LabelSize puts it is 4 units
                // above its point, so it gets none.
                if (label.Alignment == LabelAlignment.Top || label.Alignment == LabelAlignment.Bottom || gap > LargeLabelGap)
                    DrawLine(new[] { start.Value, point }, label.Color, 1.0);

                // Independent of the line: with ShowArrowHead the head is drawn even when no line
                // was.
                if (label.ShowArrowHead)
                    DrawArrowHead(start.Value, point, label.Color);
            }

            // The frame sits 2 units outside the text box on every side.
            if (label.ShowFrame)
                DrawRectangle(new CMRect(box.Left - 2, box.Top - 2, box.Width + 4, box.Height + 4), CMColors.Undefined, label.Color, 1.0);

            // Upward text: turned by -90 degrees, so the start of the text sits at the bottom-left.
            var transform = Matrix.Identity;
            if (label.Rotate)
            {
                // Rotating by -90 maps a glyph point (x, y) to (y, -x), so text w wide and h high
                // covers x from 0 to h and y from -w to 0. Moving that to the box's bottom-left
                // fills the box, which LabelSize made h wide and w high, with the tops of the
                // glyphs facing left.
                transform.Rotate(-90);
                transform.Translate(box.Left, box.Bottom);
            }
            else
            {
                transform.Translate(box.Left, box.Top);
            }

            var geometry = TextGeometry(label.Text, typeface, fontSize, transform);
            DrawTextGeometry(geometry, label.Color, label.ShowOutline ? CMColors.White : (CMColor?)null, label.ShowShadow);
        }

        private void DrawArrowHead(CMScreenPoint from, CMScreenPoint tip, CMColor color)
        {
            double dx = tip.X - from.X, dy = tip.Y - from.Y;
            double length = Math.Sqrt((dx * dx) + (dy * dy));
            // A zero-length leader has no direction, so no head is drawn.
            if (length < 1e-9)
                return;

            double ux = dx / length, uy = dy / length;
            // From (0,0) to tip (0,10): the unit vector is (0,1), the base centre (0,4), and the
            // corners, along the perpendicular (-uy, ux), are (-3,4) and (3,4).
            double baseX = tip.X - (ux * ArrowHeadLength), baseY = tip.Y - (uy * ArrowHeadLength);
            var head = new[]
            {
                tip,
                new CMScreenPoint(baseX - (uy * ArrowHeadHalfWidth), baseY + (ux * ArrowHeadHalfWidth)),
                new CMScreenPoint(baseX + (uy * ArrowHeadHalfWidth), baseY - (ux * ArrowHeadHalfWidth))
            };
            DrawPolygon(head, color, CMColors.Undefined, 0);
        }

        public void DrawImage(BitmapSource source, double srcX, double srcY, double srcWidth, double srcHeight,
            double destX, double destY, double destWidth, double destHeight, double opacity, bool interpolate)
        {
            if (source == null || destWidth <= 0 || destHeight <= 0)
                return;

            // Source rectangle limited to the bitmap's pixels.
            int x = Math.Max(0, (int)Math.Floor(srcX));
            int y = Math.Max(0, (int)Math.Floor(srcY));
            // The start is floored and the size ceiled to whole pixels, then cut to the bitmap.
            // For a 100 by 50 bitmap, srcX -2.5 floors to -3 and clamps to 0, and srcWidth 120.2
            // ceils to 121 and is cut to 100.
            int width = Math.Min(source.PixelWidth - x, (int)Math.Ceiling(srcWidth));
            int height = Math.Min(source.PixelHeight - y, (int)Math.Ceiling(srcHeight));
            // A start at or beyond the bitmap's edge leaves no pixels, and nothing is drawn.
            if (width <= 0 || height <= 0)
                return;

            BitmapSource cropped = source;
            // The bitmap is cropped only when the rectangle is smaller than the whole, and the
            // crop is frozen where possible.
            if (x != 0 || y != 0 || width != source.PixelWidth || height != source.PixelHeight)
            {
                cropped = new CroppedBitmap(source, new Int32Rect(x, y, width, height));
                if (cropped.CanFreeze)
                    cropped.Freeze();
            }

            // Stretch.Fill scales the crop to the destination in both directions, so the aspect
            // ratio follows destWidth and destHeight.
            var image = new Image
            {
                Source = cropped,
                Width = destWidth,
                Height = destHeight,
                Stretch = Stretch.Fill,
                Opacity = opacity
            };
            // Without interpolation, nearest-neighbour scaling shows each source pixel as a
            // hard-edged block.
            RenderOptions.SetBitmapScalingMode(image, interpolate ? BitmapScalingMode.HighQuality : BitmapScalingMode.NearestNeighbor);
            Add(image, destX, destY);
        }

        public void DrawUIElement(UIElement element, CMScreenPoint point)
        {
            if (element == null)
                return;

            // An element can only have one parent, so it is taken off its old panel first.
            if (VisualTreeHelper.GetParent(element) is Panel oldParent)
                oldParent.Children.Remove(element);

            // The element is then tracked like any other, so CleanUp takes it off the canvas too.
            Add(element, point.X, point.Y);
        }

        public bool SetClip(CMRect clippingRectangle)
        {
            // The new rectangle replaces any earlier one; it is not intersected with it.
            clipRect = ToRect(clippingRectangle);
            clipGeometry = Freeze(new RectangleGeometry(clipRect.Value));
            return true;
        }

        public void ResetClip()
        {
            // Elements added earlier keep their clip.
            clipRect = null;
            clipGeometry = null;
        }

        public void SetToolTip(string text)
        {
            canvas.ToolTip = string.IsNullOrEmpty(text) ? null : text;
        }

        /// <summary>
        /// Removes every element this context added (the peak tip included) and resets the clip.
        /// Elements other code put on the canvas stay.
        /// </summary>
        public void CleanUp()
        {
            var children = canvas.Children;
            // Walks backwards so RemoveAt does not shift children still to be checked, and stops
            // once every tracked element has been found.
            for (int i = children.Count - 1; i >= 0 && addedElements.Count > 0; i--)
            {
                if (addedElements.Remove(children[i]))
                    children.RemoveAt(i);
            }

            // Anything still tracked was no longer on the canvas and is forgotten as well.
            addedElements.Clear();
            LastAddedElement = null;
            ResetClip();
            // The peak tip is not tracked by Add, so it is removed here separately.
            HidePeakTip();
        }

        /// <summary>
        /// Shows adornerContent in a small popup next to point. The popup sits in the canvas's
        /// logical tree, so DataTemplates in the surrounding resources apply to the content.
        /// </summary>
        public void DrawPeakTip(CMScreenPoint point, object adornerContent, bool soundPeakTip = false)
        {
            if (peakTip == null)
            {
                // Built once and reused while shown; the popup and its border ignore hit testing
                // and focus, so the tip takes no mouse or keyboard input.
                peakTipContent = new ContentControl { Focusable = false };
                peakTip = new Popup
                {
                    AllowsTransparency = true,
                    StaysOpen = true,
                    Focusable = false,
                    IsHitTestVisible = false,
                    Placement = PlacementMode.Relative,
                    PlacementTarget = canvas,
                    Child = new Border
                    {
                        Background = GetBrush(new CMColor(1, 1, 0.94, 0.95)),
                        BorderBrush = Brushes.Gray,
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(3),
                        Padding = new Thickness(4, 2, 4, 2),
                        IsHitTestVisible = false,
                        Child = peakTipContent
                    }
                };
                // Added straight to the canvas, outside Add, so it is neither clipped nor in
                // addedElements.
                canvas.Children.Add(peakTip);
            }

            peakTipContent.Content = adornerContent;
            // With PlacementMode.Relative the offsets count from the canvas's top-left, so the tip
            // opens 10 units right of and below the point.
            peakTip.HorizontalOffset = point.X + 10;
            peakTip.VerticalOffset = point.Y + 10;
            peakTip.IsOpen = true;

            if (soundPeakTip)
                System.Media.SystemSounds.Asterisk.Play();
        }

        public void HidePeakTip()
        {
            if (peakTip == null)
                return;

            peakTip.IsOpen = false;
            peakTipContent.Content = null;
            // The popup is taken off the canvas and discarded; the next DrawPeakTip builds a new
            // one.
            canvas.Children.Remove(peakTip);
            peakTip = null;
            peakTipContent = null;
        }

        public void Export(string file, ExportFormat format, double magnification = 1.0d, double dpi = 96, bool transparentBackground = false)
        {
            if (string.IsNullOrEmpty(file))
                throw new ArgumentException("No file name given.", nameof(file));

            if (format == ExportFormat.XPS)
            {
                // magnification and dpi play no part in XPS output.
                WithBackground(!transparentBackground, () =>
                {
                    EnsureLayout();
                    // Deleting an existing file first makes the document go into a new, empty
                    // package.
                    if (System.IO.File.Exists(file))
                        System.IO.File.Delete(file);

                    using (var document = new XpsDocument(file, System.IO.FileAccess.ReadWrite))
                    {
                        XpsDocument.CreateXpsDocumentWriter(document).Write(canvas);
                    }
                });
                return;
            }

            // JPEG and BMP have no alpha channel, so they always get the background.
            bool transparent = transparentBackground && format != ExportFormat.JPEG && format != ExportFormat.BMP;
            RenderTargetBitmap bitmap = null;
            // WithBackground runs the lambda at once, so bitmap is set before the encoder reads
            // it. A PNG asked for transparency gets neither the canvas background nor a white
            // base, leaving empty areas with alpha 0; a JPEG asked for transparency still gets
            // both.
            WithBackground(!transparent, () => bitmap = RenderCanvas(magnification, dpi, transparent ? null : Brushes.White));

            // XPS returned above, so the PNG default here only serves PNG.
            BitmapEncoder encoder = CreateEncoder(format);
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = System.IO.File.Create(file))
            {
                encoder.Save(stream);
            }
        }

        public void CopyToClipboard()
        {
            // Copies at magnification 1 and 96 dpi, over white and with the canvas background.
            Clipboard.SetImage(CanvasToImageWithBackground());
        }

        /// <summary>
        /// The canvas, its own background included, drawn over white.
        /// </summary>
        public RenderTargetBitmap CanvasToImageWithBackground(double magnification = 1.0d, double dpi = 96)
        {
            return RenderCanvas(magnification, dpi, Brushes.White);
        }

        private static BitmapEncoder CreateEncoder(ExportFormat format)
        {
            switch (format)
            {
                case ExportFormat.TIFF: return new TiffBitmapEncoder();
                case ExportFormat.JPEG: return new JpegBitmapEncoder { QualityLevel = 95 };
                case ExportFormat.BMP: return new BmpBitmapEncoder();
                case ExportFormat.GIF: return new GifBitmapEncoder();
                default: return new PngBitmapEncoder();
            }
        }

        /// <summary>
        /// Renders the canvas through a VisualBrush, so its position in the parent does not shift
        /// the picture. The bitmap is magnification * dpi / 96 pixels per canvas unit and carries
        /// dpi as its resolution.
        /// </summary>
        private RenderTargetBitmap RenderCanvas(double magnification, double dpi, Brush background)
        {
            // Zero, negative or NaN magnification becomes 1, and the same for dpi becomes 96.
            if (magnification <= 0 || double.IsNaN(magnification))
                magnification = 1;

            if (dpi <= 0 || double.IsNaN(dpi))
                dpi = 96;

            var size = EnsureLayout();
            // target is in device-independent units: a 400 by 300 canvas at magnification 2 gives
            // 800 by 600.
            var target = new Rect(0, 0, size.Width * magnification, size.Height * magnification);
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                if (background != null)
                    dc.DrawRectangle(background, null, target);

                // The viewbox is the canvas's own area from (0,0), so where the canvas sits in its
                // parent does not move the picture.
                var brush = new VisualBrush(canvas)
                {
                    ViewboxUnits = BrushMappingMode.Absolute,
                    Viewbox = new Rect(size),
                    Stretch = Stretch.Fill
                };
                dc.DrawRectangle(brush, null, target);
            }

            // Continuing at 192 dpi: 800 * 192 / 96 = 1600 by 1200 pixels, tagged 192 dpi so it
            // still shows as 800 by 600 units. Each side is at least one pixel.
            int pixelWidth = Math.Max(1, (int)Math.Ceiling(target.Width * dpi / 96));
            int pixelHeight = Math.Max(1, (int)Math.Ceiling(target.Height * dpi / 96));
            var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, dpi, dpi, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            // Frozen so it can be passed to other threads.
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Runs action with the canvas background shown or, when show is false, taken away for
        /// the time of the action.
        /// </summary>
        private void WithBackground(bool show, Action action)
        {
            var background = canvas.Background;
            // Nothing to hide when the background is wanted or there is none.
            if (show || background == null)
            {
                action();
                return;
            }

            canvas.Background = null;
            try
            {
                // Layout is refreshed without the background before the action, and the background
                // is restored in finally even if the action throws.
                canvas.UpdateLayout();
                action();
            }
            finally
            {
                canvas.Background = background;
                canvas.UpdateLayout();
            }
        }

        /// <summary>
        /// Lays out a canvas that is not shown anywhere (so it has no size yet) and returns the
        /// size to export.
        /// </summary>
        private Size EnsureLayout()
        {
            var size = CanvasSize();
            // A canvas without a parent gets no layout from one, so it is measured and arranged to
            // CanvasSize here.
            if (VisualTreeHelper.GetParent(canvas) == null)
            {
                canvas.Measure(size);
                canvas.Arrange(new Rect(size));
            }

            canvas.UpdateLayout();
            return size;
        }

        private Size CanvasSize()
        {
            // The laid-out size wins; Width is NaN when it was never set.
            double width = canvas.ActualWidth > 0 ? canvas.ActualWidth : canvas.Width;
            double height = canvas.ActualHeight > 0 ? canvas.ActualHeight : canvas.Height;
            if (IsValidLength(width) && IsValidLength(height))
                return new Size(width, height);

            // No size anywhere: take the extent of the children.
            double right = 1, bottom = 1;
            // Each child is measured without limits and its right and bottom edges taken, with an
            // unset position counted as 0 and 1 as the floor. A child at left 10, 50 wide, and one
            // with no left, 30 wide, give right = max(1, 60, 30) = 60.
            foreach (UIElement child in canvas.Children)
            {
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                right = Math.Max(right, ZeroIfNaN(Canvas.GetLeft(child)) + child.DesiredSize.Width);
                bottom = Math.Max(bottom, ZeroIfNaN(Canvas.GetTop(child)) + child.DesiredSize.Height);
            }

            // Each side falls back on its own, so a valid width is kept even when the height comes
            // from the children.
            return new Size(IsValidLength(width) ? width : right, IsValidLength(height) ? height : bottom);
        }

        private CMRect CanvasRect()
        {
            var size = CanvasSize();
            return new CMRect(0, 0, size.Width, size.Height);
        }

        /// <summary>
        /// Positions the element, clips it, puts it on the canvas and remembers it.
        /// </summary>
        private T Add<T>(T element, double left = double.NaN, double top = double.NaN) where T : UIElement
        {
            // NaN leaves the position unset, which Canvas lays out at 0. The position is set
            // before ApplyClip, which reads it.
            if (!double.IsNaN(left))
                Canvas.SetLeft(element, left);

            if (!double.IsNaN(top))
                Canvas.SetTop(element, top);

            ApplyClip(element);
            canvas.Children.Add(element);
            addedElements.Add(element);
            LastAddedElement = element;
            return element;
        }

        /// <summary>
        /// The element's Clip is in its own coordinates, so the canvas clip rectangle is taken
        /// back through the element's offset and render transform.
        /// </summary>
        private void ApplyClip(UIElement element)
        {
            if (!clipRect.HasValue)
                return;

            // toCanvas maps the element's own coordinates onto the canvas: its render transform
            // first, then its offset; a null RenderTransform counts as identity.
            var toCanvas = element.RenderTransform?.Value ?? Matrix.Identity;
            toCanvas.Translate(ZeroIfNaN(Canvas.GetLeft(element)), ZeroIfNaN(Canvas.GetTop(element)));
            // Shapes drawn here have no offset and no transform, so they all share the one frozen
            // clip geometry.
            if (toCanvas.IsIdentity)
            {
                element.Clip = clipGeometry;
                return;
            }

            // A singular transform, such as a zero scale, cannot be inverted, and the element is
            // then left unclipped.
            if (!toCanvas.HasInverse)
                return;

            toCanvas.Invert();
            // An element at left 20, top 10 with no transform and the clip (0,0,100,50) gets the
            // clip (-20,-10,100,50) in its own space.
            element.Clip = Freeze(new RectangleGeometry(clipRect.Value) { Transform = new MatrixTransform(toCanvas) });
        }

        private Path AddPath(Geometry geometry, CMColor fill, CMColor stroke, double thickness, double[] dashArray = null,
            LineJoin lineJoin = LineJoin.Miter, bool aliased = false)
        {
            var path = new Path { Data = geometry, Fill = GetBrush(fill) };
            SetStroke(path, stroke, thickness, dashArray, lineJoin, aliased);
            return Add(path);
        }

        /// <summary>
        /// Draws a text geometry filled with fill, optionally over a halo of haloColor, with the
        /// shadow on the lowest layer.
        /// </summary>
        private void DrawTextGeometry(Geometry geometry, CMColor fill, CMColor? haloColor, bool shadow)
        {
            Path lowest = null;
            if (haloColor.HasValue)
                lowest = AddPath(geometry, CMColors.Undefined, haloColor.Value, HaloThickness, lineJoin: LineJoin.Round);

            var text = AddPath(geometry, fill, CMColors.Undefined, 0);
            if (shadow)
                (lowest ?? text).Effect = Shadow;
        }

        private static void SetStroke(Shape shape, CMColor stroke, double thickness, double[] dashArray, LineJoin lineJoin, bool aliased)
        {
            // An undefined stroke or a thickness of 0 or less leaves the shape without a stroke,
            // and the dashes and join are then ignored.
            if (!stroke.IsUndefined && thickness > 0)
            {
                shape.Stroke = GetBrush(stroke);
                shape.StrokeThickness = thickness;
                shape.StrokeLineJoin = ToPenLineJoin(lineJoin);
                // WPF reads dash lengths in multiples of the stroke thickness.
                if (dashArray != null && dashArray.Length > 0)
                    shape.StrokeDashArray = new DoubleCollection(dashArray);
            }

            // Aliasing covers the whole shape, fill edges included, even without a stroke.
            if (aliased)
                RenderOptions.SetEdgeMode(shape, EdgeMode.Aliased);
        }

        private static SolidColorBrush GetBrush(CMColor color)
        {
            // An undefined colour gives null, which WPF paints as nothing.
            if (color.IsUndefined)
                return null;

            var wpfColor = color.ToColor();
            lock (BrushCache)
            {
                // Brushes are frozen so one cached instance can serve every element and thread.
                if (!BrushCache.TryGetValue(wpfColor, out var brush))
                    BrushCache[wpfColor] = brush = Freeze(new SolidColorBrush(wpfColor));
                return brush;
            }
        }

        private static CMColor ContrastColor(CMColor color)
        {
            if (color.IsUndefined)
                return CMColors.White;

            // With channels from 0 to 1, yellow (1,1,0) weighs 0.886 and gets black, while blue
            // (0,0,1) weighs 0.114 and gets white.
            double luminance = (0.299 * color.R) + (0.587 * color.G) + (0.114 * color.B);
            return luminance > 0.5 ? CMColors.Black : CMColors.White;
        }

        /// <summary>
        /// Any value other than Round or Bevel, an out-of-range cast included, becomes Miter.
        /// </summary>
        private static PenLineJoin ToPenLineJoin(LineJoin lineJoin) =>
            lineJoin == LineJoin.Round ? PenLineJoin.Round : lineJoin == LineJoin.Bevel ? PenLineJoin.Bevel : PenLineJoin.Miter;

        private static FontFamily GetFontFamily(string name)
        {
            // Null, empty or blank names use the system message font and bypass the cache.
            if (string.IsNullOrWhiteSpace(name))
                return SystemFonts.MessageFontFamily;

            lock (FontCache)
            {
                if (!FontCache.TryGetValue(name, out var family))
                    FontCache[name] = family = new FontFamily(name);
                return family;
            }
        }

        private static FontWeight ToFontWeight(double weight)
        {
            if (double.IsNaN(weight))
                return FontWeights.Normal;

            // NaN gives Normal; any other weight is clamped to 1..999 and truncated, so 1200 gives
            // 999, 0 gives 1 and 650.7 gives 650.
            return FontWeight.FromOpenTypeWeight((int)Math.Max(1, Math.Min(999, weight)));
        }

        private static FontStyle ToFontStyle(double style)
        {
            // Exact matches only; every other value, NaN included, is Normal.
            if (style == CMFontStyles.Italic)
                return FontStyles.Italic;

            return style == CMFontStyles.Oblique ? FontStyles.Oblique : FontStyles.Normal;
        }

        private static double ValidFontSize(double fontSize)
        {
            // Zero, negative, NaN and infinite sizes all become 10, since NaN > 0 is false.
            return fontSize > 0 && !double.IsInfinity(fontSize) ? fontSize : 10.0;
        }

        private static Typeface CreateTypeface(string fontFamily, double fontWeight, double fontStyle)
        {
            return new Typeface(GetFontFamily(fontFamily), ToFontStyle(fontStyle), ToFontWeight(fontWeight), FontStretches.Normal);
        }

        private static FormattedText CreateFormattedText(string text, Typeface typeface, double fontSize, Brush brush)
        {
            // Uses the current UI culture and one pixel per device-independent unit. Every caller
            // here passes a null brush, so black is used, and only the result's size or geometry
            // is read.
            return new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface,
                ValidFontSize(fontSize), brush ?? Brushes.Black, 1.0);
        }

        /// <summary>
        /// The glyph outlines of text laid out from (0,0), then moved by transform.
        /// </summary>
        private static Geometry TextGeometry(string text, Typeface typeface, double fontSize, Matrix transform)
        {
            // The glyphs are wrapped in a group so the transform can be attached without altering
            // the built geometry; (0,0) is the top-left of the text's line box.
            var group = new GeometryGroup { FillRule = FillRule.Nonzero };
            group.Children.Add(CreateFormattedText(text, typeface, fontSize, null).BuildGeometry(new Point(0, 0)));
            group.Transform = new MatrixTransform(transform);
            return Freeze(group);
        }

        private static StreamGeometry BuildGeometry(Action<StreamGeometryContext> draw)
        {
            var geometry = new StreamGeometry { FillRule = FillRule.Nonzero };
            // The context must be closed before freezing, because the geometry only receives its
            // figures when the context closes.
            using (var ctx = geometry.Open())
            {
                draw(ctx);
            }

            return Freeze(geometry);
        }

        private static void AddPolygonFigure(StreamGeometryContext ctx, IList<CMScreenPoint> polygon, double dx, double dy, bool filled)
        {
            // Callers pass at least two points; the figure is closed, joining the last point back
            // to the first.
            ctx.BeginFigure(new Point(polygon[0].X + dx, polygon[0].Y + dy), filled, true);
            var rest = new Point[polygon.Count - 1];
            for (int i = 1; i < polygon.Count; i++)
                rest[i - 1] = new Point(polygon[i].X + dx, polygon[i].Y + dy);

            ctx.PolyLineTo(rest, true, false);
        }

        private static PointCollection ToPointCollection(IList<CMScreenPoint> points)
        {
            var collection = new PointCollection(points.Count);
            foreach (var p in points)
                collection.Add(ToPoint(p));

            return Freeze(collection);
        }

        private static DropShadowEffect CreateShadow()
        {
            // Black, 2 units deep, blur 4 and half opacity; direction 315 casts it down and to the
            // right.
            return Freeze(new DropShadowEffect { Color = Colors.Black, ShadowDepth = 2, BlurRadius = 4, Opacity = 0.5, Direction = 315 });
        }

        private static T Freeze<T>(T freezable) where T : Freezable
        {
            if (freezable.CanFreeze)
                freezable.Freeze();

            return freezable;
        }

        private static Point ToPoint(CMScreenPoint p) => new Point(p.X, p.Y);

        private static Rect ToRect(CMRect r) => new Rect(r.Left, r.Top, r.Width, r.Height);

        private static double ZeroIfNaN(double value) => double.IsNaN(value) ? 0 : value;

        private static bool IsValidLength(double value) => !double.IsNaN(value) && !double.IsInfinity(value) && value > 0;
    }
}
