using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CMGraphView.Model;
using CMGraphView.Wpf;
using CMGraphView.Wpf.Loupe;

namespace CMGraphView.View
{
    /// <summary>
    /// The graph on screen: two canvases, the plot below and the overlays (cursor, ruler, loupe,
    /// scroller) above, which the Model draws into. Drawing waits for the dispatcher, so many
    /// invalidations in a row draw once. Mouse and keyboard events are handed to the model, which
    /// does the arithmetic.
    /// </summary>
    public class CMGraphViewControl : Grid, CMIGraphView
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
            nameof(Model), typeof(CMIGraphModel), typeof(CMGraphViewControl), new PropertyMetadata(null, OnModelChanged));

        public static readonly DependencyProperty LoupeTypeProperty = DependencyProperty.Register(
            nameof(LoupeType), typeof(LoupeType), typeof(CMGraphViewControl), new PropertyMetadata(LoupeType.Circle, OnLoupeTypeChanged));

        private readonly Canvas plotCanvas = new Canvas { Background = Brushes.White };
        private readonly Canvas overlayCanvas = new Canvas { Background = Brushes.Transparent };
        private readonly CanvasRenderContext plotContext;
        private readonly CanvasRenderContext overlayContext;
        private bool renderPending, overlaysPending, updatePending;

        public CMGraphViewControl()
        {
            Background = Brushes.White;
            ClipToBounds = true;
            Focusable = true;
            Children.Add(plotCanvas);
            Children.Add(overlayCanvas);
            plotContext = new CanvasRenderContext(plotCanvas);
            overlayContext = new CanvasRenderContext(overlayCanvas);
            SizeChanged += (s, e) => InvalidatePlot(false);
        }

        public CMIGraphModel Model
        {
            get { return (CMIGraphModel)GetValue(ModelProperty); }
            set { SetValue(ModelProperty, value); }
        }

        /// <summary>
        /// The shape of the loupe.
        /// </summary>
        public LoupeType LoupeType
        {
            get { return (LoupeType)GetValue(LoupeTypeProperty); }
            set { SetValue(LoupeTypeProperty, value); }
        }

        /// <summary>
        /// Milliseconds the last drawing of the plot took.
        /// </summary>
        public double RenderTime { get; private set; }

        /// <summary>
        /// Takes the plot canvas out of the window while it is drawn, which is faster for many
        /// shapes.
        /// </summary>
        public bool DisconnectCanvasWhileUpdating { get; set; }

        private CMGraphModel GraphModel => Model as CMGraphModel;

        private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (CMGraphViewControl)d;
            if (e.OldValue is CMGraphModel oldModel)
            {
                oldModel.SetView(null);
                oldModel.OverlaysChanged -= control.InvalidateOverlays;
                oldModel.LoupeSource = null;
            }

            if (e.NewValue is CMGraphModel newModel)
            {
                newModel.SetView(control);
                newModel.OverlaysChanged += control.InvalidateOverlays;
                newModel.LoupeSource = control.plotCanvas;
                newModel.LoupeType = control.LoupeType;
            }

            control.InvalidatePlot(true);
        }

        private static void OnLoupeTypeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var model = ((CMGraphViewControl)d).GraphModel;
            if (model != null)
            {
                model.LoupeType = (LoupeType)e.NewValue;
            }
        }

        public void InvalidatePlot(bool updateData = true)
        {
            updatePending |= updateData;
            if (!renderPending)
            {
                renderPending = true;
                Dispatcher.BeginInvoke(new Action(Render), DispatcherPriority.Render);
            }
        }

        private void InvalidateOverlays()
        {
            if (!overlaysPending)
            {
                overlaysPending = true;
                Dispatcher.BeginInvoke(new Action(RenderOverlays), DispatcherPriority.Render);
            }
        }

        /// <summary>
        /// Brings the model up to date when asked, then draws the plot and the overlays. The
        /// changes UpdateModel makes are drawn now; one made while drawing (the application may
        /// answer the model's notices) asks for one more drawing.
        /// </summary>
        private void Render()
        {
            var model = Model as IGraphModel;
            if (model != null && updatePending && ActualWidth > 0 && ActualHeight > 0)
            {
                model.UpdateModel();
            }

            renderPending = updatePending = false;
            if (model == null || ActualWidth <= 0 || ActualHeight <= 0)
            {
                return;
            }

            var watch = Stopwatch.StartNew();

            if (DisconnectCanvasWhileUpdating)
            {
                Children.Remove(plotCanvas);
            }

            plotContext.CleanUp();
            model.Render(plotContext, ActualWidth, ActualHeight);
            if (DisconnectCanvasWhileUpdating)
            {
                Children.Insert(0, plotCanvas);
            }

            RenderTime = watch.Elapsed.TotalMilliseconds;
            RenderOverlays();
        }

        private void RenderOverlays()
        {
            overlaysPending = false;
            overlayContext.CleanUp();
            (Model as IGraphModel)?.RenderOverlays(overlayContext);
        }

        private CMScreenPoint Position(MouseEventArgs e)
        {
            var p = e.GetPosition(this);
            return new CMScreenPoint(p.X, p.Y);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            PressMouse(e, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
        }

        /// <summary>
        /// The right button zooms out with the magnify tool.
        /// </summary>
        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonDown(e);
            if (GraphModel?.ScreenTool == CDScreenTool.kScreenToolMagnify)
            {
                PressMouse(e, true);
            }
        }

        private void PressMouse(MouseButtonEventArgs e, bool zoomOut)
        {
            if (GraphModel == null)
            {
                return;
            }

            Focus();
            GraphModel.MouseDown(Position(e), e.ClickCount, zoomOut);
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (GraphModel != null)
            {
                var p = Position(e);
                GraphModel.MouseMove(p, e.LeftButton == MouseButtonState.Pressed);
                Cursor = GraphModel.CursorAt(p);
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            GraphModel?.MouseUp(Position(e));
            ReleaseMouseCapture();
        }

        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonUp(e);
            ReleaseMouseCapture();
        }

        /// <summary>
        /// The wheel zooms x, or y with Ctrl held.
        /// </summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            GraphModel?.MouseWheel(Position(e), e.Delta, Keyboard.Modifiers.HasFlag(ModifierKeys.Control));
            e.Handled = GraphModel != null;
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            GraphModel?.MouseLeave();
        }

        /// <summary>
        /// Delete removes the selected background nodes.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if ((e.Key == Key.Delete || e.Key == Key.Back) && Model?.PointSelected == true)
            {
                Model.DeletePoint();
                e.Handled = true;
            }
        }
    }
}
