/*
 * Public surface of a graph model. It adds, selects and deletes series, attaches labels, overlays
 * and background nodes to them, and holds the display settings for film mode, legend, title,
 * fonts, colours, grid lines and labels. It also carries the two axis formats, commands for
 * scaling, zooming, scrolling and stacking, the cursor, ruler and loupe screen tools, and export,
 * clipboard, print and preview. A few members are write-only, such as ActiveSerie, SelectedSeries,
 * ClickAtPeak and PeakAt, so callers can set them but cannot read them back through this
 * interface.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CymeTec;
using log4net;
using CMGraphView.Wpf;

namespace CMGraphView.Model {
    public interface CMIGraphModel {
        // methods
        CMIObservedSerie AddObservedSerie(string name, IList<DataPoint> points);
        /// <summary>
        /// Simulated and mixture series come back as plain CMISerie, while AddObservedSerie returns
        /// a CMIObservedSerie with its smoothing, background and peak members.
        /// </summary>
        CMISerie AddSimulatedSerie(string name, IList<DataPoint> points);
        CMISerie AddMixtureSerie(string name, IList<DataPoint> points);

        CMISerie ActiveSerie { set; }
        IEnumerable<CMISerie> SelectedSeries { set; }

        void DeleteSerie(CMISerie serie);
        /// <summary>
        /// The series drawn, as a list of its own.
        /// </summary>
        IList<CMISerie> Series { get; }
        void AddLabelsForSerie(CMISerie serie, IList<CDLabel> labels);
        void AddOverlayForSerie(CMISerie serie, IList<IList<DataPoint>> overlay);
        /// <summary>
        /// Background nodes attach only to an observed series, the one kind that declares
        /// BackgroundNodes.
        /// </summary>
        void AddBackgroundNodes(CMIObservedSerie serie, IList<CMBackgroundNode> nodes);

        void ClearSeriesData();

        bool RescaleObservedPatterns { get; set; }
        bool AutoColorizePatterns { get; set; }
        Color PatternFixedColor { get; set; }

        void ResetColours();
        void ApplySpectrumColours();

        void AddBackground();
        void DeleteBackground();
        void AddPoint();
        void DeletePoint();

        void ResetLabelFormat();

        bool PointSelected { get; }

        // attached properties
        FilmType FilmType { get; set; }
        double FilmGamma { get; set; }
        bool FilmMode { get; set; }
        /// <summary>
        /// These IEnumerable properties, like MarkerTypes and LineStyles below, only expose enum
        /// values to read; none of them can be set.
        /// </summary>
        IEnumerable<FilmType> FilmTypes { get; }

        bool ShowLegend { get; set; }
        bool ShowTitle { get; set; }
        string Title { get; set; }
        void EditTitle();

        bool UseShadows { get; set; }
        bool ShowLabels { get; set; }
        bool ShowGridLines { get; set; }

        bool UseSolidFill { get; set; }

        Color SolidFillColor { get; set; }
        Color GridLinesColor { get; set; }
        Color RulerColor { get; set; }

        string FontFamily { get; set; }
        /// <summary>
        /// A WPF FontWeight here, while the render context's DrawText and DrawLabels take weights
        /// as plain numbers and only LabelSize takes this type.
        /// </summary>
        FontWeight FontWeight { get; set; }
        FontStyle FontStyle { get; set; }
        FamilyTypeface FontTypeface { get; set; }
        double FontSize { get; set; }
        Color FontColor { get; set; }

        IEnumerable<MarkerStyle> MarkerTypes { get; }
        IEnumerable<LineStyle> LineStyles { get; }
        IEnumerable<LineStyle> PeakOverlayLineStyles { get; }
        IEnumerable<LabelAlignment> LabelAlignments { get; }

        bool HideOverlappingLabels { get; set; }

        bool ShowPeakTips { get; set; }

        // attached variables
        double NumChannels { get; }
        Size GraphicsSize { get; }
        double XScale { get; }

        CMIAxisFormat XAxisFormat { get; }
        CMIAxisFormat YAxisFormat { get; }

        bool UseLogScale { get; set; }

        void AutoScaleX();
        void AutoScaleY();

        void Stack();

        void ZoomOut();
        void ZoomIn();

        void ZoomYOut();
        void ZoomYIn();

        void ScrollLeft();
        void ScrollRight();

        // CDScreenTool Cursor, Ruler, Loupe controls

        CDScreenTool ScreenTool { get; set; }

        //  Cursor properties
        bool ShowCursor { get; set; }
        double CursorPosition { get; set; }
        /// <summary>
        /// Nullable, so the cursor can have no axis value, whereas CursorPosition, a plain double,
        /// always holds one.
        /// </summary>
        double? CursorAxisValue { get; set; }

        // Ruler properties
        bool ShowRuler { get; set; }
        Point MinRulerPos { get; set; }
        Point MaxRulerPos { get; set; }
        // A readonly property for computing X coordinate related distances
        double MinRulerPositionX { get; }
        // A readonly property for computing X coordinate related distances
        double MaxRulerPositionX { get; }

        // Loupe properties
        bool ShowLoupe { get; set; }
        Point? LoupePosition { get; set; }
        double LoupeMagnification { get; set; }
        Size LoupeSize { get; set; }

        bool ShowScroller { get; set; }

        void InitBatchUpdate();
        void EndBatchUpdate(bool update = true);

        bool HighResolutionMode { get; set; }
        bool RestoringState { get; set; }
        /// <summary>
        /// Setter-only hooks: the model is handed these delegates but cannot hand them back.
        /// </summary>
        Action<double, CMISerie> ClickAtPeak { set; }
        Func<double, double, double, CMISerie, CDPeak> PeakAt { set; }
        bool SoundPeakTips { get; set; }

        bool ActiveControls { get; set; }

        string DemoImagePath { get; set; }
        bool DemoMode { get; set; }

        /// <summary>
        /// Takes the same parameters and defaults as CMIRenderContext.Export, so magnification 1
        /// and 96 dpi when omitted.
        /// </summary>
        void ExportGraphics(string file, ExportFormat format, double magnification = 1.0d, double dpi = 96, bool transparentBackground = false);
        void CopyGraphicsToClipboard();
        void PrintMode(bool print = false);
        RenderTargetBitmap Preview();

        void RequestSimulationUpdate();
    }
}
