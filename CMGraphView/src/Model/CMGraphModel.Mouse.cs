using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using CymeTec;

namespace CMGraphView.Model
{
    /// <summary>
    /// Scaling, zooming and scrolling, and what the mouse does on the graph. The view passes the
    /// mouse events on in its own coordinates; all the arithmetic is here.
    /// </summary>
    internal partial class CMGraphModel
    {
        /// <summary>
        /// How near, in pixels, the mouse must be to grab a line or a point.
        /// </summary>
        private const double Grab = 5;

        private enum DragMode { None, Cursor, RulerStart, RulerEnd, Node, Pan, ZoomBox, ScrollerThumb, ScrollerLeft, ScrollerRight }

        private DragMode dragMode;
        private CMScreenPoint dragStart, dragPoint;
        private double dragXMin, dragXMax, dragYMin, dragYMax;
        private CMScreenBackgroundNodePoint dragNode;
        private CDPeak shownPeak;
        private CMISerie shownPeakSerie;
        private CMScreenPoint shownPeakPoint;

        public bool UseLogScale { get; set; }

        private void OnUseLogScaleChanged()
        {
            yAxis.IsLogarithmic = UseLogScale;
            AutoScaleY();
        }

        #region Scaling

        /// <summary>
        /// The lowest and highest y on screen of the series (after offsets and scaling), and the
        /// lowest above zero; only over the visible x range with visibleX; null without points.
        /// </summary>
        private (double Low, double High, double LowPositive)? YRange(IEnumerable<CMLinearSerie> chosen, bool visibleX)
        {
            double low = double.MaxValue, high = double.MinValue, lowPositive = double.MaxValue;
            foreach (var s in chosen)
            {
                foreach (var p in s.PointsToPlot() ?? new List<DataPoint>())
                {
                    double x = p.X + s.XOffset, y = (p.Y * YScaleOf(s)) + s.YOffset;
                    if (!visibleX || (x >= xAxis.Min && x <= xAxis.Max))
                    {
                        low = Math.Min(low, y);
                        high = Math.Max(high, y);
                        lowPositive = y > 0 ? Math.Min(lowPositive, y) : lowPositive;
                    }
                }
            }

            return low <= high ? (low, high, lowPositive) : ((double, double, double)?)null;
        }

        /// <summary>
        /// The highest point of a serie as drawn, without its y offset.
        /// </summary>
        private static double SerieHeight(CMLinearSerie s)
        {
            return (s.PointsToPlot() ?? new List<DataPoint>()).Select(p => p.Y * YScaleOf(s)).DefaultIfEmpty(0).Max();
        }

        public void AutoScaleX()
        {
            xAxis.SetVisibleRange(xAxis.AbsoluteMin, xAxis.AbsoluteMax, false);
            RequestSimulationUpdate();
        }

        /// <summary>
        /// Fits the y axis to the shown series (all series when none is shown) over the visible x
        /// range: from zero, or the lowest point when below zero, to 5% above the highest point;
        /// on a log scale from half the lowest point above zero to twice the highest.
        /// </summary>
        public void AutoScaleY()
        {
            var shown = series.Where(s => s.Visible).ToList();
            var range = YRange(shown.Count > 0 ? shown : series, true);
            if (!range.HasValue)
            {
                return;
            }

            double low = Math.Min(0, range.Value.Low), high = range.Value.High;
            if (yAxis.IsLogarithmic)
            {
                low = Math.Max(CMAxis.LogFloor, range.Value.LowPositive == double.MaxValue ? 1 : range.Value.LowPositive) / 2;
                high = Math.Max(high, low * 10) * 2;
            }
            else
            {
                high = high > low ? high + (0.05 * (high - low)) : low + 1;
            }

            yAxis.AbsoluteMin = low;
            yAxis.AbsoluteMax = high;
            yAxis.SetVisibleRange(low, high, false);
        }

        /// <summary>
        /// Puts the shown series one above the other in their order, each raised by the height of
        /// the tallest, and fits the y axis to them.
        /// </summary>
        public void Stack()
        {
            var shown = SeriesInOrder.Where(s => s.Visible).ToList();
            double step = shown.Select(SerieHeight).DefaultIfEmpty(0).Max();
            InitBatchUpdate();
            for (int i = 0; i < shown.Count; i++)
            {
                shown[i].YOffset = i * step;
            }

            AutoScaleY();
            EndBatchUpdate();
        }

        public void ZoomIn()
        {
            ZoomX(2);
        }

        public void ZoomOut()
        {
            ZoomX(0.5);
        }

        /// <summary>
        /// Zooms x around the cursor when it is shown inside the view, otherwise around the middle.
        /// </summary>
        private void ZoomX(double factor)
        {
            bool atCursor = ShowCursor && CursorPosition >= xAxis.Min && CursorPosition <= xAxis.Max;
            xAxis.Zoom(factor, atCursor ? CursorPosition : (xAxis.Min + xAxis.Max) / 2, true);
            RequestSimulationUpdate();
        }

        /// <summary>
        /// The y zoom keeps the bottom of the axis where it is.
        /// </summary>
        public void ZoomYIn()
        {
            yAxis.Zoom(2, yAxis.Min, false);
        }

        public void ZoomYOut()
        {
            yAxis.Zoom(0.5, yAxis.Min, false);
        }

        /// <summary>
        /// Moves the view by a quarter of its width.
        /// </summary>
        public void ScrollLeft()
        {
            xAxis.Pan(-0.25 * (xAxis.Max - xAxis.Min), true);
            RequestSimulationUpdate();
        }

        public void ScrollRight()
        {
            xAxis.Pan(0.25 * (xAxis.Max - xAxis.Min), true);
            RequestSimulationUpdate();
        }

        /// <summary>
        /// Centres the view on x, keeping its width (the scroller's drag).
        /// </summary>
        private void ScrollTo(double x)
        {
            double half = (xAxis.Max - xAxis.Min) / 2;
            xAxis.SetVisibleRange(x - half, x + half, true);
        }

        /// <summary>
        /// The x value under a screen x in the scroller, which shows the whole absolute range.
        /// </summary>
        private double ScrollerX(double screenX)
        {
            return xAxis.AbsoluteMin + ((screenX - ScrollerFrame.Left) * (xAxis.AbsoluteMax - xAxis.AbsoluteMin) / ScrollerFrame.Width);
        }

        #endregion

        #region Mouse

        private CMScreenPoint Inside(CMScreenPoint p) => new CMScreenPoint(Clamp(p.X, Frame.Left, Frame.Right), Clamp(p.Y, Frame.Top, Frame.Bottom));

        private bool OverScroller(CMScreenPoint p) => ShowScroller && scroller != null && ScrollerFrame.Contains(p);

        /// <summary>
        /// A press of the left button (zoomOut for the right button or with Shift). In this order:
        /// the scroller; a background node (a double click beside the nodes adds one); an end of
        /// the ruler; the cursor; a peak with its tip shown (ClickAtPeak); else the screen tool:
        /// Move drags the view, Magnify drags a zoom box (or zooms out), Arrow starts a new ruler
        /// when the ruler is shown, or else puts the cursor there.
        /// </summary>
        internal void MouseDown(CMScreenPoint p, int clickCount, bool zoomOut)
        {
            dragMode = DragMode.None;
            if (!ActiveControls)
            {
                return;
            }

            dragStart = dragPoint = p;
            dragXMin = xAxis.Min;
            dragXMax = xAxis.Max;
            dragYMin = yAxis.Min;
            dragYMax = yAxis.Max;
            if (OverScroller(p))
            {
                dragMode = ScrollerDown(p);
                return;
            }

            if (!Frame.Contains(p))
            {
                return;
            }

            var o = EditableBackground;
            if (o != null)
            {
                dragNode = o.Background.Select(p);
                if (dragNode == null && clickCount == 2)
                {
                    o.Background.AddNode(p, q => ToData(o, q));
                    o.UpdateBackgroundFromNodes();
                }

                OnPropertyChanged(nameof(PointSelected));
                Invalidate(false);
                if (dragNode != null)
                {
                    dragMode = DragMode.Node;
                    return;
                }
            }

            if (ShowRuler && ToScreen(MinRulerPos).DistanceTo(p) <= Grab)
            {
                dragMode = DragMode.RulerStart;
            }
            else if (ShowRuler && ToScreen(MaxRulerPos).DistanceTo(p) <= Grab)
            {
                dragMode = DragMode.RulerEnd;
            }
            else if (ShowCursor && Math.Abs(TransformX(CursorPosition) - p.X) <= Grab)
            {
                dragMode = DragMode.Cursor;
            }
            else if (ShowPeakTips && shownPeak != null && ClickAtPeak != null)
            {
                ClickAtPeak(shownPeak.X, shownPeakSerie);
            }
            else if (ScreenTool == CDScreenTool.kScreenToolMove)
            {
                dragMode = DragMode.Pan;
            }
            else if (ScreenTool == CDScreenTool.kScreenToolMagnify)
            {
                if (zoomOut)
                {
                    xAxis.Zoom(0.5, InverseX(p.X), true);
                    RequestSimulationUpdate();
                }
                else
                {
                    dragMode = DragMode.ZoomBox;
                }
            }
            else if (ScreenTool == CDScreenTool.kScreenToolArrow && ShowRuler)
            {
                MinRulerPos = MaxRulerPos = DataAt(p);
                dragMode = DragMode.RulerEnd;
            }
            else if (ScreenTool == CDScreenTool.kScreenToolArrow && ShowCursor)
            {
                CursorPosition = InverseX(p.X);
                dragMode = DragMode.Cursor;
            }
        }

        /// <summary>
        /// On the scroller: a thumb edge drags that end of the view, the thumb drags the view,
        /// elsewhere the view is centred there.
        /// </summary>
        private DragMode ScrollerDown(CMScreenPoint p)
        {
            if (scroller.LeftThumbHandler?.Contains(p) == true)
            {
                return DragMode.ScrollerLeft;
            }

            if (scroller.RightThumbHandler?.Contains(p) == true)
            {
                return DragMode.ScrollerRight;
            }

            if (scroller.ThumbArea?.Contains(p) == true)
            {
                // The scroller wants the mouse's distance from its inner thumb frame, which lies
                // 2 pixels inside ThumbExternalFrame.
                scroller.StartDragging(p.X - ScrollerFrame.Left - (scroller.ThumbExternalFrame.Left + 2));
                return DragMode.ScrollerThumb;
            }

            ScrollTo(ScrollerX(p.X));
            RequestSimulationUpdate();
            return DragMode.None;
        }

        /// <summary>
        /// A move: with the button down it carries on the drag begun by MouseDown; without, the
        /// loupe follows the mouse and the peak tip shows the peak under it.
        /// </summary>
        internal void MouseMove(CMScreenPoint p, bool buttonDown)
        {
            if (!ActiveControls)
            {
                return;
            }

            dragPoint = p;
            if (!buttonDown || dragMode == DragMode.None)
            {
                if (ShowLoupe && Frame.Contains(p))
                {
                    LoupePosition = DataAt(p);
                }

                UpdatePeakTip(p);
                return;
            }

            double minWidth = (xAxis.AbsoluteMax - xAxis.AbsoluteMin) / 1000;
            var o = EditableBackground;
            switch (dragMode)
            {
                case DragMode.Cursor:
                    CursorPosition = Clamp(InverseX(p.X), xAxis.Min, xAxis.Max);
                    break;
                case DragMode.RulerStart:
                    MinRulerPos = DataAt(Inside(p));
                    break;
                case DragMode.RulerEnd:
                    MaxRulerPos = DataAt(Inside(p));
                    break;
                case DragMode.Node when o != null:
                    o.Background.Move(dragNode, Inside(p), q => ToData(o, q));
                    o.UpdateBackgroundFromNodes();
                    break;
                case DragMode.Pan:
                    double dx = (dragStart.X - p.X) * (dragXMax - dragXMin) / Frame.Width;
                    xAxis.SetVisibleRange(dragXMin + dx, dragXMax + dx, true);
                    if (!yAxis.IsLogarithmic)
                    {
                        double dy = (p.Y - dragStart.Y) * (dragYMax - dragYMin) / Frame.Height;
                        yAxis.SetVisibleRange(dragYMin + dy, dragYMax + dy, false);
                    }

                    break;
                case DragMode.ZoomBox:
                    OverlaysChanged?.Invoke();
                    break;
                case DragMode.ScrollerThumb:
                    scroller.SetThumbPosition(p.X - ScrollerFrame.Left);
                    break;
                case DragMode.ScrollerLeft:
                    xAxis.SetVisibleRange(Clamp(ScrollerX(p.X), xAxis.AbsoluteMin, xAxis.Max - minWidth), xAxis.Max, false);
                    break;
                case DragMode.ScrollerRight:
                    xAxis.SetVisibleRange(xAxis.Min, Clamp(ScrollerX(p.X), xAxis.Min + minWidth, xAxis.AbsoluteMax), false);
                    break;
            }
        }

        /// <summary>
        /// The end of a drag: a zoom box zooms to the box (a click without dragging zooms in two
        /// times there); a drag that moved the view asks for a new simulation.
        /// </summary>
        internal void MouseUp(CMScreenPoint p)
        {
            var mode = dragMode;
            dragMode = DragMode.None;
            if (mode == DragMode.ZoomBox)
            {
                CMScreenPoint a = Inside(dragStart), b = Inside(p);
                if (Math.Abs(b.X - a.X) > Grab)
                {
                    xAxis.SetVisibleRange(InverseX(a.X), InverseX(b.X), true);
                    if (Math.Abs(b.Y - a.Y) > Grab)
                    {
                        yAxis.SetVisibleRange(InverseY(a.Y), InverseY(b.Y), false);
                    }
                }
                else
                {
                    xAxis.Zoom(2, InverseX(p.X), true);
                }

                OverlaysChanged?.Invoke();
            }

            if (mode == DragMode.ZoomBox || mode == DragMode.Pan || mode == DragMode.ScrollerThumb || mode == DragMode.ScrollerLeft || mode == DragMode.ScrollerRight)
            {
                RequestSimulationUpdate();
            }
        }

        /// <summary>
        /// The wheel zooms x around the mouse, or y from the bottom of the axis (yAxisOnly).
        /// </summary>
        internal void MouseWheel(CMScreenPoint p, int delta, bool yAxisOnly)
        {
            if (!ActiveControls || !Frame.Contains(p))
            {
                return;
            }

            double factor = delta > 0 ? 1.25 : 0.8;
            if (yAxisOnly)
            {
                yAxis.Zoom(factor, yAxis.Min, false);
                return;
            }

            xAxis.Zoom(factor, InverseX(p.X), true);
            RequestSimulationUpdate();
        }

        internal void MouseLeave()
        {
            HidePeakTip();
        }

        /// <summary>
        /// The mouse cursor to show at p.
        /// </summary>
        internal Cursor CursorAt(CMScreenPoint p)
        {
            if (!ActiveControls)
            {
                return Cursors.Arrow;
            }

            if (OverScroller(p))
            {
                var over = new[] { scroller.LeftThumbHandler, scroller.RightThumbHandler, scroller.ThumbArea }.FirstOrDefault(c => c?.Contains(p) == true);
                return over?.Cursor ?? Cursors.Arrow;
            }

            if (!Frame.Contains(p))
            {
                return Cursors.Arrow;
            }

            var o = EditableBackground;
            if (dragMode == DragMode.Node || o?.Background.Nodes.SelectMany(CMBackgroundSerie.NodePoints).Any(n => n.Point.DistanceTo(p) <= CMBackgroundSerie.HitRadius) == true)
            {
                return Cursors.Hand;
            }

            if (dragMode == DragMode.Cursor || (ShowCursor && Math.Abs(TransformX(CursorPosition) - p.X) <= Grab))
            {
                return Cursors.SizeWE;
            }

            return ScreenTool == CDScreenTool.kScreenToolMove ? Cursors.SizeAll : ScreenTool == CDScreenTool.kScreenToolMagnify ? Cursors.Cross : Cursors.Arrow;
        }

        /// <summary>
        /// Asks PeakAt for the peak under the mouse in the shown series (the active one first) and
        /// shows its tip, or hides the tip when there is none.
        /// </summary>
        private void UpdatePeakTip(CMScreenPoint p)
        {
            CDPeak peak = null;
            CMISerie serie = null;
            if (ShowPeakTips && PeakAt != null && !FilmMode && Frame.Contains(p))
            {
                double x = InverseX(p.X), y = InverseY(p.Y), tolerance = Math.Abs(InverseX(p.X + Grab) - x);
                foreach (var s in SeriesInOrder.Where(s => s.Visible).OrderBy(s => s == ActiveSerie ? 0 : 1))
                {
                    peak = PeakAt(x, y, tolerance, s);
                    if (peak != null)
                    {
                        serie = s;
                        break;
                    }
                }
            }

            if (peak == null)
            {
                HidePeakTip();
                return;
            }

            bool newPeak = shownPeak == null || shownPeak.X != peak.X || shownPeakSerie != serie;
            shownPeak = peak;
            shownPeakSerie = serie;
            shownPeakPoint = p;
            DrawPeakTip(p, peak, newPeak);
        }

        /// <summary>
        /// Shows the peak's tip beside p; the sound (SoundPeakTips) only for a peak not shown just
        /// before.
        /// </summary>
        internal void DrawPeakTip(CMScreenPoint p, CDPeak peak, bool newPeak)
        {
            OverlayContext?.DrawPeakTip(p, peak.TipContent ?? peak, SoundPeakTips && newPeak);
        }

        private void HidePeakTip()
        {
            if (shownPeak != null)
            {
                OverlayContext?.HidePeakTip();
            }

            shownPeak = null;
            shownPeakSerie = null;
        }

        #endregion
    }
}
