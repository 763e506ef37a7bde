using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CMGraphView.Wpf;
using CMGraphView.Wpf.Loupe;
using CymeTec;

namespace CMGraphView.Model
{
    /// <summary>
    /// The model behind the graph view: the series, how they are drawn, the axes, the screen tools
    /// and export. Fody raises PropertyChanged from every setter through OnPropertyChanged, which
    /// also asks the view to draw again (only the overlays for the screen tools' properties).
    /// This file holds the state, the series and export; CMGraphModel.Render.cs the drawing and
    /// CMGraphModel.Mouse.cs scaling and the mouse.
    /// </summary>
    internal partial class CMGraphModel : CMIGraphModel, IGraphModel, INotifyPropertyChanged
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(CMGraphModel));

        /// <summary>
        /// Colours given to new series in turn when AutoColorizePatterns is on.
        /// </summary>
        private static readonly Color[] Palette =
        {
            Colors.Black, Color.FromRgb(200, 0, 0), Color.FromRgb(0, 0, 200), Color.FromRgb(0, 140, 0), Color.FromRgb(160, 0, 160),
            Color.FromRgb(0, 140, 140), Color.FromRgb(210, 110, 0), Color.FromRgb(100, 100, 100), Color.FromRgb(120, 60, 20), Color.FromRgb(0, 90, 160)
        };

        /// <summary>
        /// Properties that only RenderOverlays draws.
        /// </summary>
        private static readonly HashSet<string> OverlayProperties = new HashSet<string>
        {
            nameof(ShowCursor), nameof(CursorPosition), nameof(CursorAxisValue), nameof(ShowRuler), nameof(MinRulerPos), nameof(MaxRulerPos),
            nameof(MinRulerPositionX), nameof(MaxRulerPositionX), nameof(RulerColor), nameof(ShowLoupe), nameof(LoupePosition),
            nameof(LoupeMagnification), nameof(LoupeSize), nameof(LoupeType)
        };

        /// <summary>
        /// Properties whose change draws nothing new (some are raised while drawing).
        /// </summary>
        private static readonly HashSet<string> QuietProperties = new HashSet<string>
        {
            nameof(PointSelected), nameof(RestoringState), nameof(ActiveControls), nameof(ScreenTool), nameof(ShowPeakTips), nameof(SoundPeakTips),
            nameof(ClickAtPeak), nameof(PeakAt), nameof(GraphicsSize), nameof(NumChannels), nameof(XScale), SimulationUpdate
        };

        /// <summary>
        /// Serie properties that Render sets.
        /// </summary>
        private static readonly HashSet<string> DrawnSerieProperties = new HashSet<string>
        {
            nameof(CMSerie.ScreenPoints), nameof(CMSerie.CursorText), nameof(CMLinearSerie.MarkerPoints), nameof(CMLinearSerie.Labels), nameof(CMLinearSerie.ScreenPeaksOverlay)
        };

        /// <summary>
        /// The name RequestSimulationUpdate raises PropertyChanged with.
        /// </summary>
        public const string SimulationUpdate = "SimulationUpdate";

        private readonly List<CMLinearSerie> series = new List<CMLinearSerie>();
        private readonly Dictionary<CMISerie, List<CDLabel>> labels = new Dictionary<CMISerie, List<CDLabel>>();
        private readonly CMAxis xAxis = new CMAxis();
        private readonly CMAxis yAxis = new CMAxis();
        private CMIGraphView view;
        private int batchDepth;
        private bool printing;
        private Size graphicsSize;

        public CMGraphModel()
        {
            ((INotifyPropertyChanged)xAxis).PropertyChanged += Axis_PropertyChanged;
            ((INotifyPropertyChanged)yAxis).PropertyChanged += Axis_PropertyChanged;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised when only the overlays need drawing again; the view listens.
        /// </summary>
        internal event Action OverlaysChanged;

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            if (OverlayProperties.Contains(propertyName))
            {
                OverlaysChanged?.Invoke();
            }
            else if (!QuietProperties.Contains(propertyName))
            {
                Invalidate(false);
            }
        }

        #region Series

        private IEnumerable<CMLinearSerie> SeriesInOrder => series.OrderBy(s => s.Order);

        public IList<CMISerie> Series => series.Cast<CMISerie>().ToList();

        public CMIObservedSerie AddObservedSerie(string name, IList<DataPoint> points) => AddSerie(new CMObservedSerie(), name, points);
        public CMISerie AddSimulatedSerie(string name, IList<DataPoint> points) => AddSerie(new CMLinearSerie(), name, points);
        public CMISerie AddMixtureSerie(string name, IList<DataPoint> points) => AddSerie(new CMMixtureSerie(), name, points);

        /// <summary>
        /// Adds the serie last, coloured from the palette or with PatternFixedColor. The first
        /// serie of an empty graph scales the axes to itself, unless a state is being restored.
        /// </summary>
        private T AddSerie<T>(T serie, string name, IList<DataPoint> points) where T : CMLinearSerie
        {
            serie.Name = name;
            serie.DataPoints = points ?? new List<DataPoint>();
            serie.Order = series.Count;
            serie.Color = serie.LabelColor = AutoColorizePatterns ? Palette[series.Count % Palette.Length] : PatternFixedColor;
            bool first = series.Count == 0;
            series.Add(serie);
            ((INotifyPropertyChanged)serie).PropertyChanged += Serie_PropertyChanged;
            UpdateModel();
            if (first && !RestoringState)
            {
                AutoScaleX();
                AutoScaleY();
            }

            Invalidate(true);
            return serie;
        }

        /// <summary>
        /// A serie's change draws again, except for the properties that drawing itself sets.
        /// </summary>
        private void Serie_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!DrawnSerieProperties.Contains(e.PropertyName))
            {
                Invalidate(true);
            }
        }

        /// <summary>
        /// Set-only in CMIGraphModel; the background commands and the mouse edit its background.
        /// </summary>
        public CMISerie ActiveSerie { get; set; }
        public IEnumerable<CMISerie> SelectedSeries { get; set; } = new List<CMISerie>();

        public void DeleteSerie(CMISerie serie)
        {
            var s = serie as CMLinearSerie;
            if (s == null || !series.Remove(s))
            {
                return;
            }

            ((INotifyPropertyChanged)s).PropertyChanged -= Serie_PropertyChanged;
            labels.Remove(s);
            SelectedSeries = SelectedSeries?.Where(x => x != serie).ToList();
            if (ActiveSerie == serie)
            {
                ActiveSerie = null;
            }

            Invalidate(true);
        }

        public void ClearSeriesData()
        {
            foreach (var s in series)
            {
                ((INotifyPropertyChanged)s).PropertyChanged -= Serie_PropertyChanged;
            }

            series.Clear();
            labels.Clear();
            SelectedSeries = new List<CMISerie>();
            ActiveSerie = null;
            Invalidate(true);
        }

        public void AddLabelsForSerie(CMISerie serie, IList<CDLabel> labels)
        {
            if (labels == null)
            {
                this.labels.Remove(serie);
            }
            else
            {
                this.labels[serie] = labels.ToList();
            }

            Invalidate(false);
        }

        public void AddOverlayForSerie(CMISerie serie, IList<IList<DataPoint>> overlay)
        {
            if (serie is CMLinearSerie s)
            {
                s.PeaksOverlay = overlay?.Where(o => o != null).Select(o => o.ToList()).ToList();
            }
        }

        /// <summary>
        /// Set, the observed series with AutoSetYScale are scaled so that their highest point is as
        /// high as the highest simulated or mixture pattern shown. It is set from the start, so a
        /// serie's AutoSetYScale (Format > Auto Set Y Scale) decides.
        /// </summary>
        public bool RescaleObservedPatterns { get; set; } = true;
        public bool AutoColorizePatterns { get; set; } = true;
        public Color PatternFixedColor { get; set; } = Colors.Black;

        public void ResetColours()
        {
            var ordered = SeriesInOrder.ToList();
            for (int i = 0; i < ordered.Count; i++)
            {
                ordered[i].Color = ordered[i].LabelColor = AutoColorizePatterns ? Palette[i % Palette.Length] : PatternFixedColor;
            }
        }

        /// <summary>
        /// Colours the series along the spectrum in their order, from blue to red.
        /// </summary>
        public void ApplySpectrumColours()
        {
            var ordered = SeriesInOrder.ToList();
            for (int i = 0; i < ordered.Count; i++)
            {
                double hue = ordered.Count > 1 ? 240.0 * (1 - (i / (double)(ordered.Count - 1))) : 240;
                ordered[i].Color = ordered[i].LabelColor = HueColor(hue);
            }
        }

        /// <summary>
        /// The fully saturated colour of a hue in degrees (0 red, 120 green, 240 blue).
        /// </summary>
        private static Color HueColor(double hue)
        {
            double h = hue / 60, f = h - Math.Floor(h);
            byte up = (byte)Math.Round(255 * f), down = (byte)Math.Round(255 * (1 - f));
            switch ((int)Math.Floor(h) % 6)
            {
                case 0: return Color.FromRgb(255, up, 0);
                case 1: return Color.FromRgb(down, 255, 0);
                case 2: return Color.FromRgb(0, 255, up);
                case 3: return Color.FromRgb(0, down, 255);
                case 4: return Color.FromRgb(up, 0, 255);
                default: return Color.FromRgb(255, 0, down);
            }
        }

        /// <summary>
        /// Puts the label style of the selected series (all series when none is selected) back to
        /// the defaults a new serie has.
        /// </summary>
        public void ResetLabelFormat()
        {
            var chosen = SelectedSeries?.Any() == true ? SelectedSeries.ToList() : series.Cast<CMISerie>().ToList();
            InitBatchUpdate();
            foreach (var s in chosen)
            {
                s.ShowLabelArrowHead = true;
                s.ShowLabelOutline = true;
                s.ShowLabelFrame = false;
                s.ShowLabelShadow = false;
                s.RotateLabels = true;
                s.LabelAlignment = LabelAlignment.Float;
                s.LabelColor = s.Color;
            }

            EndBatchUpdate();
        }

        #endregion

        #region Background editing

        /// <summary>
        /// The observed serie whose background the commands work on: the active serie, or else the
        /// first selected observed serie.
        /// </summary>
        private CMObservedSerie EditedSerie => (ActiveSerie as CMObservedSerie) ?? SelectedSeries?.OfType<CMObservedSerie>().FirstOrDefault();

        /// <summary>
        /// The edited serie when its background is shown, so that its nodes can be edited.
        /// </summary>
        private CMObservedSerie EditableBackground
        {
            get
            {
                var o = EditedSerie;
                return o != null && o.Visible && o.HasBackground && !o.StripBackground ? o : null;
            }
        }

        public bool PointSelected => EditableBackground?.Background.PointSelected == true;

        public void AddBackgroundNodes(CMIObservedSerie serie, IList<CMBackgroundNode> nodes)
        {
            (serie as CMObservedSerie)?.SetBackgroundNodes(nodes);
        }

        /// <summary>
        /// Gives the edited serie a background through the lowest point of each tenth of its data.
        /// </summary>
        public void AddBackground()
        {
            var points = EditedSerie?.DataPoints?.Where(p => p != null).OrderBy(p => p.X).ToList();
            if (points == null || points.Count == 0)
            {
                return;
            }

            int parts = Math.Min(10, points.Count);
            var lowest = new List<DataPoint>();
            for (int k = 0; k < parts; k++)
            {
                int first = k * points.Count / parts, next = (k + 1) * points.Count / parts;
                lowest.Add(points.Skip(first).Take(next - first).OrderBy(p => p.Y).First());
            }

            EditedSerie.AddBackground(lowest);
        }

        public void DeleteBackground()
        {
            EditedSerie?.ClearBackground();
            OnPropertyChanged(nameof(PointSelected));
        }

        /// <summary>
        /// Adds a background node on the curve, at the cursor when it is shown, otherwise in the
        /// middle of the widest stretch of the visible x range without a node.
        /// </summary>
        public void AddPoint()
        {
            var o = EditableBackground;
            if (o == null || Frame.Width < 1)
            {
                return;
            }

            var xs = o.Background.Nodes.Select(n => n.Anchor.DataPoint.X + o.XOffset).Where(x => x > xAxis.Min && x < xAxis.Max)
                .Concat(new[] { xAxis.Min, xAxis.Max }).OrderBy(x => x).ToList();
            int widest = 0;
            for (int i = 1; i + 1 < xs.Count; i++)
            {
                if (xs[i + 1] - xs[i] > xs[widest + 1] - xs[widest])
                {
                    widest = i;
                }
            }

            double dataX = (ShowCursor ? CursorPosition : (xs[widest] + xs[widest + 1]) / 2) - o.XOffset;
            var onCurve = CMBackgroundCurve.Calculate(o.Background.BackgroundNodes, new[] { dataX })[0];
            o.Background.AddNode(ToScreen(o, onCurve), p => ToData(o, p));
            o.UpdateBackgroundFromNodes();
            OnPropertyChanged(nameof(PointSelected));
        }

        public void DeletePoint()
        {
            var o = EditableBackground;
            if (o == null)
            {
                return;
            }

            o.Background.DeleteSelected();
            o.UpdateBackgroundFromNodes();
            OnPropertyChanged(nameof(PointSelected));
        }

        #endregion

        #region Drawing settings

        public FilmType FilmType { get; set; } = FilmType.Negative;
        public double FilmGamma { get; set; } = 1.0;
        public bool FilmMode { get; set; }
        public IEnumerable<FilmType> FilmTypes => new[] { FilmType.Negative, FilmType.Positive, FilmType.Fire, FilmType.Ice, FilmType.Rainbow };

        public bool ShowLegend { get; set; }
        public bool ShowTitle { get; set; }
        public string Title { get; set; } = string.Empty;
        /// <summary>
        /// With UseShadows off no serie casts a shadow, whatever its own Shadow setting.
        /// </summary>
        public bool UseShadows { get; set; } = true;
        public bool ShowLabels { get; set; } = true;
        public bool ShowGridLines { get; set; }
        public bool UseSolidFill { get; set; }
        public Color SolidFillColor { get; set; } = Color.FromRgb(250, 250, 240);
        public Color GridLinesColor { get; set; } = Color.FromRgb(220, 220, 220);
        public Color RulerColor { get; set; } = Color.FromRgb(200, 0, 0);

        public string FontFamily { get; set; } = "Arial";
        public FontWeight FontWeight { get; set; } = FontWeights.Normal;
        public FontStyle FontStyle { get; set; } = FontStyles.Normal;
        public double FontSize { get; set; } = 12;
        public Color FontColor { get; set; } = Colors.Black;

        /// <summary>
        /// The weight and style of the graph's font together.
        /// </summary>
        public FamilyTypeface FontTypeface
        {
            get { return new FamilyTypeface { Weight = FontWeight, Style = FontStyle }; }
            set
            {
                if (value != null)
                {
                    FontWeight = value.Weight;
                    FontStyle = value.Style;
                }
            }
        }

        public IEnumerable<MarkerStyle> MarkerTypes => (MarkerStyle[])Enum.GetValues(typeof(MarkerStyle));
        public IEnumerable<LineStyle> LineStyles => new[] { LineStyle.None, LineStyle.Solid, LineStyle.Dash, LineStyle.Dot, LineStyle.DashDot, LineStyle.Spike };
        public IEnumerable<LineStyle> PeakOverlayLineStyles => new[] { LineStyle.Solid, LineStyle.Dash, LineStyle.Dot, LineStyle.DashDot };
        public IEnumerable<LabelAlignment> LabelAlignments => (LabelAlignment[])Enum.GetValues(typeof(LabelAlignment));

        public bool HideOverlappingLabels { get; set; }
        public bool HighResolutionMode { get; set; }
        public bool DemoMode { get; set; }
        public string DemoImagePath { get; set; }

        /// <summary>
        /// Opens a small window to edit the title; OK shows the new title.
        /// </summary>
        public void EditTitle()
        {
            var box = new TextBox { Text = Title ?? string.Empty, MinWidth = 320, Margin = new Thickness(10) };
            var ok = new Button { Content = "OK", IsDefault = true, Width = 80, Margin = new Thickness(10, 0, 10, 10) };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            buttons.Children.Add(new Button { Content = "Cancel", IsCancel = true, Width = 80, Margin = new Thickness(0, 0, 0, 10) });
            buttons.Children.Add(ok);
            var content = new StackPanel();
            content.Children.Add(box);
            content.Children.Add(buttons);
            var window = new Window
            {
                Title = "Plot Title",
                Content = content,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Application.Current?.MainWindow
            };
            ok.Click += (s, e) => window.DialogResult = true;
            box.Loaded += (s, e) => { box.Focus(); box.SelectAll(); };
            if (window.ShowDialog() == true)
            {
                Title = box.Text;
                ShowTitle = true;
            }
        }

        #endregion

        #region Screen tools

        public CDScreenTool ScreenTool { get; set; } = CDScreenTool.kScreenToolArrow;
        public bool ShowCursor { get; set; }
        /// <summary>
        /// The cursor's x value.
        /// </summary>
        public double CursorPosition { get; set; }
        /// <summary>
        /// Set by the application (a d-spacing) and written beside the cursor's position.
        /// </summary>
        public double? CursorAxisValue { get; set; }

        public bool ShowRuler { get; set; }
        /// <summary>
        /// The ruler's two ends, in data units.
        /// </summary>
        public Point MinRulerPos { get; set; }
        public Point MaxRulerPos { get; set; }
        public double MinRulerPositionX => Math.Min(MinRulerPos.X, MaxRulerPos.X);
        public double MaxRulerPositionX => Math.Max(MinRulerPos.X, MaxRulerPos.X);

        public bool ShowLoupe { get; set; }
        /// <summary>
        /// The loupe's centre in data units; it follows the mouse.
        /// </summary>
        public Point? LoupePosition { get; set; }
        public double LoupeMagnification { get; set; } = 2.0;
        public Size LoupeSize { get; set; } = new Size(160, 160);
        public LoupeType LoupeType { get; set; }

        public bool ShowScroller { get; set; }
        public bool ShowPeakTips { get; set; }
        public bool SoundPeakTips { get; set; }
        /// <summary>
        /// Called with the peak's x and its serie when a peak with a tip is clicked.
        /// </summary>
        public Action<double, CMISerie> ClickAtPeak { get; set; }
        /// <summary>
        /// Asked for the peak under the mouse with the x and y at the mouse, the x tolerance of a
        /// few pixels and a serie (the active one first); null for no peak.
        /// </summary>
        public Func<double, double, double, CMISerie, CDPeak> PeakAt { get; set; }

        /// <summary>
        /// Off, the mouse does nothing on the graph.
        /// </summary>
        public bool ActiveControls { get; set; } = true;
        public bool RestoringState { get; set; }

        /// <summary>
        /// A ruler shown for the first time starts across the middle third of the view.
        /// </summary>
        private void OnShowRulerChanged()
        {
            if (ShowRuler && MinRulerPos == MaxRulerPos)
            {
                double y = yAxis.Min + (0.6 * (yAxis.Max - yAxis.Min));
                MinRulerPos = new Point(xAxis.Min + ((xAxis.Max - xAxis.Min) / 3), y);
                MaxRulerPos = new Point(xAxis.Max - ((xAxis.Max - xAxis.Min) / 3), y);
            }
        }

        private void OnShowPeakTipsChanged()
        {
            if (!ShowPeakTips)
            {
                HidePeakTip();
            }
        }

        private void OnRestoringStateChanged()
        {
            if (!RestoringState)
            {
                Invalidate(true);
            }
        }

        private void OnDemoImagePathChanged()
        {
            demoImage = null;
            demoImageFailed = false;
        }

        #endregion

        #region View, batch updates and export

        public void SetView(CMIGraphView view)
        {
            this.view = view;
        }

        /// <summary>
        /// Brings what is worked out from the series up to date: the x axis' absolute range (all
        /// series' data with their offsets) and, with RescaleObservedPatterns, the observed
        /// series' scale.
        /// </summary>
        public void UpdateModel()
        {
            var xs = series.SelectMany(s => (s.PointsToPlot() ?? new List<DataPoint>()).Select(p => p.X + s.XOffset)).ToList();
            double low = xs.DefaultIfEmpty(0).Min(), high = xs.DefaultIfEmpty(0).Max();
            if (high > low)
            {
                xAxis.AbsoluteMin = low;
                xAxis.AbsoluteMax = high;
            }

            if (RescaleObservedPatterns)
            {
                double reference = series.Where(s => s.Visible && !(s is CMObservedSerie)).Select(s => SerieHeight(s)).DefaultIfEmpty(0).Max();
                foreach (var o in series.OfType<CMObservedSerie>().Where(o => o.AutoSetYScale && o.RelativeScale > 0 && reference > 0))
                {
                    double height = SerieHeight(o) / o.RelativeScale;
                    if (height > 0)
                    {
                        o.RelativeScale = reference / height;
                    }
                }
            }

            scrollerRedraw = true;
        }

        private void Axis_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CMAxis.AbsoluteMin) || e.PropertyName == nameof(CMAxis.AbsoluteMax))
            {
                scrollerRedraw = true;
            }

            Invalidate(false);
        }

        /// <summary>
        /// Asks the view to draw again, or, inside a batch update, leaves that to its end.
        /// </summary>
        private void Invalidate(bool updateData)
        {
            scrollerRedraw |= updateData;
            if (batchDepth == 0)
            {
                view?.InvalidatePlot(updateData);
            }
        }

        public void InitBatchUpdate()
        {
            batchDepth++;
        }

        /// <summary>
        /// Closes a batch; the outermost one, with update, draws everything again. An end without
        /// a start is taken as a whole batch.
        /// </summary>
        public void EndBatchUpdate(bool update = true)
        {
            if (batchDepth > 0)
            {
                batchDepth--;
            }

            if (batchDepth == 0 && update)
            {
                Invalidate(true);
            }
        }

        /// <summary>
        /// Print mode draws for paper: without the scroller, the loupe and the zoom box. Called
        /// without argument it goes back to the screen.
        /// </summary>
        public void PrintMode(bool print = false)
        {
            printing = print;
            Invalidate(false);
        }

        public void ExportGraphics(string file, ExportFormat format, double magnification = 1.0d, double dpi = 96, bool transparentBackground = false)
        {
            RenderOffScreen().Export(file, format, magnification, dpi, transparentBackground);
        }

        public void CopyGraphicsToClipboard()
        {
            RenderOffScreen().CopyToClipboard();
        }

        public RenderTargetBitmap Preview()
        {
            return RenderOffScreen().CanvasToImageWithBackground();
        }

        /// <summary>
        /// Draws the graph as on paper (with cursor and ruler), as large as on screen, onto a
        /// canvas shown nowhere, and returns that canvas' render context. The screen's frame is
        /// kept.
        /// </summary>
        private CanvasRenderContext RenderOffScreen()
        {
            var size = graphicsSize.Width >= 20 && graphicsSize.Height >= 20 ? graphicsSize : new Size(800, 600);
            var canvas = new Canvas { Width = size.Width, Height = size.Height, Background = Brushes.White };
            var rc = new CanvasRenderContext(canvas);
            CMRect frame = Frame, scrollerFrame = ScrollerFrame;
            bool wasPrinting = printing;
            printing = true;
            try
            {
                Render(rc, size.Width, size.Height);
                RenderOverlays(rc);
            }
            finally
            {
                printing = wasPrinting;
                Frame = frame;
                ScrollerFrame = scrollerFrame;
            }

            canvas.Measure(size);
            canvas.Arrange(new Rect(size));
            canvas.UpdateLayout();
            return rc;
        }

        public void RequestSimulationUpdate()
        {
            OnPropertyChanged(SimulationUpdate);
        }

        #endregion
    }
}
