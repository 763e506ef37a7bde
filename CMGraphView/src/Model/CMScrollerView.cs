using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CMGraphView.Wpf;
using CymeTec;

namespace CMGraphView.Model
{
    /// <summary>
    /// Draws a small overview of the graph into a cached bitmap and overlays a draggable thumb that
    /// marks the visible X range, shading the parts outside it.
    /// </summary>
    internal class CMScrollerView
    {
        private log4net.ILog _Log = null;

        //The background of the graphic
        private Grid ScrollerViewer;

        //Scale factors for the X and Y axes
        private double XScale, YScale;

        //The useful X axis to display
        private CMAxis XAxis;

        //The Y axis of the graph
        private double YAxisMin;
        private double YAxisMax;

        //The frame of the thumb
        private CMRect ThumbFrame;
        private const double ThumbExternalFrameOffset = 5;
        private const double ThumbInternalFrameOffset = 3;
        //Define the external bounding box of the thumb
        public CMRect ThumbExternalFrame { get; private set; }

        //The frame of the scroller
        public CMRect Frame { get; private set; }

        //The render context of the thumb
        private CanvasRenderContext ThumbRenderContext;

        private log4net.ILog Logger
        {
            get
            {
                if (_Log == null)
                {
                    // The logger is created on first use and is named after CMGraphModel, not this
                    // class.
                    _Log = log4net.LogManager.GetLogger(typeof(CMGraphModel));
                }
                return _Log;
            }
        }

        public CMScrollerView()
        {
            BackgroundColor = System.Windows.Media.Color.FromRgb(239, 240, 255);
            FrameColor = System.Windows.Media.Color.FromScRgb(0.625f, 0.375f, 0.375f, 0.75f);
            YAxisMin = YAxisMax = 0;
        }

        //The cursor on the left of the thumb
        public CMCursor LeftThumbHandler { get; set; }
        //The cursor on the right of the thumb
        public CMCursor RightThumbHandler { get; set; }
        //The cursor for the whole thumb
        public CMCursor ThumbArea { get; set; }
        //The view of the whole thumb part. This is the draging region
        public UIElement ThumbScrollerView { get; private set; }

        public UIElement View { get { return ScrollerViewer; } }
        public bool Visible { get; private set; }

        public bool ForceRedraw { get; set; }

        //Delegate for dragging events
        public delegate void OnDragHandler(double position);
        //Drag event callback
        public event OnDragHandler OnDrag;

        //The drag offset for the mouse
        double DragOffset;
        double ThumbDragOffset;

        //The different elements of the thumb
        UIElement ExternalThumb;
        UIElement LeftFader;
        UIElement RightFader;

        //The canvas for the scroller that is used to draw the thumb
        Canvas ScrollerCanvas;

        Color BackgroundColor, FrameColor;

        //Set to true in order to redraw the complete scroller
        bool Redraw;

        /// <summary>
        /// The bitmap is rebuilt only when Redraw is set, and Show assigns ScrollerViewer,
        /// ScrollerCanvas and ThumbRenderContext only on that path, so DrawThumb needs at least one
        /// such call before it can draw.
        /// </summary>
        public void Show(IList<CMLinearSerie> series, bool filmMode, double filmGamma)
        {
            if (Redraw)
            {
                //Create and draw the un-highlighted scroller bitmap
                {
                    Grid TempScroller = new Grid();
                    var canvas = new Canvas();
                    canvas.UpdateLayout();
                    var canvasRenderContext = new CanvasRenderContext(canvas);
                    TempScroller.Background = System.Windows.Media.Brushes.White;
                    TempScroller.Children.Add(canvas);

                    if (!filmMode)
                    {
                        //Draw entire graphic
                        foreach (CMLinearSerie serie in series.Where(s => s.Visible))
                        {
                            //Convert series to screen points
                            var linePoints = serie.PointsToPlot().ToList().ConvertAll((p) =>
                            {
                                // Applies the serie's offsets and scaling before mapping to
                                // pixels, so the overview matches how the serie is drawn with its
                                // offsets.
                                return new CMScreenPoint(TransformX(p.X + serie.XOffset),
                                                    TransformY(p.Y * serie.RelativeScale * serie.MixtureFraction + serie.YOffset));
                            });

                            // Limits the points to the scroller frame so lines outside it are not
                            // drawn onto the bitmap.
                            linePoints = CMGraphModel.CalculatePlotPointsForSerie(linePoints, Frame);

                            canvasRenderContext.DrawLine(linePoints, serie.Color.ToCMColor(), 1.5, LineStyleHelper.GetDashArray(serie.LineStyle), LineJoin.Bevel, false, false);
                        }
                    }
                    else
                    {
                        CMGraphModel.DrawFilm(canvasRenderContext, Frame, XAxis.AbsoluteMax, XAxis.AbsoluteMin, XScale, YAxisMax, TransformX, false, filmGamma, series);
                    }

                    // Measure and Arrange must run before Render, otherwise ActualWidth and
                    // ActualHeight are still zero and the bitmap would be empty.
                    var size = new System.Windows.Size(Frame.Width, Frame.Height);
                    TempScroller.Measure(size);
                    TempScroller.Arrange(new Rect(size));

                    //Layout the content with Render() at 96dpi
                    var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap((int)TempScroller.ActualWidth, (int)TempScroller.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    bmp.Render(TempScroller);

                    // A new Grid replaces the old one on every redraw, so callers must read View
                    // again after Show to get the current element.
                    ScrollerViewer = new Grid();
                    ScrollerViewer.UseLayoutRounding = true;
                    ScrollerViewer.Width = size.Width;
                    ScrollerViewer.Height = size.Height;

                    ScrollerViewer.Background = new ImageBrush(bmp);
                    ScrollerCanvas = new Canvas();
                    ScrollerCanvas.Background = System.Windows.Media.Brushes.Transparent;

                    ThumbRenderContext = new CanvasRenderContext(ScrollerCanvas);

                    ScrollerViewer.Children.Add(ScrollerCanvas);
                }
            }

            DrawThumb();

            Visible = true;
        }

        /// <summary>
        /// Sets what the drawing needs: the x axis, the scroller's frame (its own coordinates,
        /// from 0), the y range drawn, and whether the overview bitmap is to be drawn again (it
        /// always is the first time).
        /// </summary>
        public void Update(CMAxis xAxis, CMRect frame, double yMin, double yMax, bool redraw)
        {
            XAxis = xAxis;
            Frame = frame;
            YAxisMin = yMin;
            YAxisMax = yMax;
            XScale = xAxis.AbsoluteMax > xAxis.AbsoluteMin ? frame.Width / (xAxis.AbsoluteMax - xAxis.AbsoluteMin) : 1;
            YScale = yMax > yMin ? frame.Height / (yMax - yMin) : 1;
            Redraw = redraw || ForceRedraw || ScrollerViewer == null;
        }

        public void MoveThumb()
        {
            DrawThumb();
        }

       
        public void Hide()
        {
            Logger.Debug("ScrollerView Hide");
            Visible = false;
        }

        public void StartDragging(double x)
        {
            // Both offsets hold the click position minus half the thumb width, and
            // SetThumbPosition subtracts this from the mouse position while dragging.
            DragOffset = (x - ThumbFrame.Width * 0.5);            
            Logger.Debug(string.Format("StartDragging X: {1:F3} - Offset: {0:F3}", DragOffset, x));

            ThumbDragOffset = x - ThumbFrame.Width * 0.5;
        }
        public void SetThumbPosition(double x)
        {
            // The x argument is not used; the live mouse position relative to the scroller is read
            // instead.
            System.Windows.Point currentMouseLocation = Mouse.GetPosition(ScrollerViewer);

            // Clamps the mouse to the frame first so thumbLeft stays inside it when the mouse leaves
            // the control.
            currentMouseLocation.X = currentMouseLocation.X < Frame.Left ? Frame.Left : currentMouseLocation.X;
            currentMouseLocation.X = currentMouseLocation.X > Frame.Right ? Frame.Right : currentMouseLocation.X;

            double thumbLeft = (currentMouseLocation.X - ThumbFrame.Width * 0.5) - ThumbDragOffset;
            
            Logger.Debug(string.Format("TrySetThumbPosition {0:F3} : {1:F3} : {2:F3}", currentMouseLocation.X, ThumbDragOffset, thumbLeft));

            if (thumbLeft < Frame.Left)
            {
                thumbLeft = Frame.Left;
            }
            // When the right edge of the thumb would pass the frame, it is pinned so that it ends
            // exactly at Frame.Right, and this check runs after the left one.
            if ((currentMouseLocation.X + (ThumbFrame.Width * 0.5 - ThumbDragOffset)) > Frame.Right)
            {
                thumbLeft = Frame.Right - ThumbFrame.Width;
            }

            Logger.Debug(string.Format("SetThumbPosition {0:F3} : {1:F3} : {2:F3} ({3:F3})", currentMouseLocation.X, ThumbDragOffset, thumbLeft, thumbLeft + ThumbFrame.Width * 0.5));            

            if (OnDrag != null)
            {
                // Reports the thumb centre in data units, not its left edge.
                OnDrag(InverseTransformX(thumbLeft + ThumbFrame.Width * 0.5));
            }
        }

        private void DrawThumb()
        {
            //Remove previous thumb
            if (LeftFader != null && RightFader != null)
            {
                ScrollerCanvas.Children.Remove(LeftFader);
                ScrollerCanvas.Children.Remove(RightFader);
                ScrollerCanvas.Children.Remove(ExternalThumb);
                ScrollerCanvas.Children.Remove(ThumbScrollerView);
            }

            //Draw faders on both sides of the thumb
            var frame = new CMRect(TransformXY(XAxis.AbsoluteMin, YAxisMax), TransformXY(XAxis.Min, YAxisMin));
            // The left fader covers the range from the absolute minimum up to the visible minimum;
            // the right one from the visible maximum to the absolute maximum.
            ThumbRenderContext.DrawRectangle(frame, BackgroundColor.ToCMColor(), FrameColor.ToCMColor(), 1);
            LeftFader = ThumbRenderContext.LastAddedElement;

            frame = new CMRect(TransformXY(XAxis.Max, YAxisMax), TransformXY(XAxis.AbsoluteMax, YAxisMin));
            ThumbRenderContext.DrawRectangle(frame, BackgroundColor.ToCMColor(), FrameColor.ToCMColor(), 1);
            RightFader = ThumbRenderContext.LastAddedElement;

            //Draw outer frame around the region
            var topLeft = TransformXY(XAxis.Min, YAxisMax);
            var bottomRight = TransformXY(XAxis.Max, YAxisMin);

            // The outer frame grows by 5 pixels on every side and is stroked 5 pixels thick; a
            // visible range spanning pixels 100 to 200 gives an outer box from 95 to 205.
            ThumbExternalFrame = new CMRect(new CMScreenPoint(topLeft.X - ThumbExternalFrameOffset, topLeft.Y - ThumbExternalFrameOffset), new CMScreenPoint(bottomRight.X + ThumbExternalFrameOffset, bottomRight.Y + ThumbExternalFrameOffset));
            ThumbRenderContext.DrawRectangle(ThumbExternalFrame, CMColors.Undefined, FrameColor.ToCMColor(), ThumbExternalFrameOffset);
            ExternalThumb = ThumbRenderContext.LastAddedElement;

            //Draw inner frame around the region
            ThumbFrame = new CMRect(new CMScreenPoint(topLeft.X - ThumbInternalFrameOffset, topLeft.Y - ThumbInternalFrameOffset), new CMScreenPoint(bottomRight.X + ThumbInternalFrameOffset, bottomRight.Y + ThumbInternalFrameOffset));
            ThumbRenderContext.DrawRectangle(ThumbFrame, CMColor.Interpolate(CMColors.Blue, CMColors.Transparent, 0.9), CMColors.White, 1);
            ThumbScrollerView = ThumbRenderContext.LastAddedElement;
        }

        private CMScreenPoint TransformPoint(CymeTec.DataPoint p)
        {
            return new CMScreenPoint(TransformX(p.X), TransformY(p.Y));
        }

        /// <summary>
        /// Maps data X linearly so that AbsoluteMin lands at pixel 0; with AbsoluteMin 10 and
        /// XScale 2, x = 15 gives 10.
        /// </summary>
        private double TransformX(double x)
        {
            return (x - XAxis.AbsoluteMin) * XScale;
        }

        /// <summary>
        /// Screen Y grows downward, so YAxisMin maps to Frame.Bottom and larger values move up.
        /// </summary>
        private double TransformY(double y)
        {
            return Frame.Bottom - (y - YAxisMin) * YScale;
        }

        private CMScreenPoint TransformXY(double x, double y)
        {
            return TransformPoint(new DataPoint(x, y));
        }

        /// <summary>
        /// Inverse of TransformX; with AbsoluteMin 10 and XScale 2, pixel 10 gives back 15.
        /// </summary>
        private double InverseTransformX(double x)
        {
            return (x / XScale) + XAxis.AbsoluteMin;
        }
    }
}
