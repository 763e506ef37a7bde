/*
 * Keeps the main window's size, position and panel layout in one shared instance, so the window
 * can come back the same way after the program restarts. Each property raises a change notice only
 * when its value really changes. The private constructor builds the inspector panel view models,
 * then sets defaults, and centres the window at half the screen size when a main window exists.
 * Save copies the current state into a CDSavedWindowState, and Restore writes such a state back
 * after fitting its frame to a working area.
 */
using DordaLio.ViewModel;
using Prism.Mvvm;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using WinCD;

namespace DordaLio.Model;




/// <summary>
/// A class to facilitate state restoring after program restart
/// </summary>
public sealed class CDWindowState : BindableBase
{
    /// <summary>
    /// The only instance is made in this static field initializer, so its constructor runs while
    /// the type initializes. That is also when the static panel properties below get filled. The
    /// private constructor stops any other instance from being made.
    /// </summary>
    private static readonly CDWindowState instance = new CDWindowState();
    public static CDWindowState Instance => instance;

    #region Properties
    private GridLength patternsListWidth;
    /// <summary>
    /// Every setter in this region returns early when the new value equals the stored one.
    /// Assigning the same value again therefore raises no PropertyChanged and does not wake any
    /// bindings.
    /// </summary>
    public GridLength PatternsListWidth {
        get => patternsListWidth;
        set {
            if (patternsListWidth == value)
                return;
            patternsListWidth = value;
            OnPropertyChanged(nameof(PatternsListWidth));
        }
    }

    private bool showSidebar;
    public bool ShowSidebar {
        get => showSidebar;
        set {
            if (showSidebar == value)
                return;
            showSidebar = value;
            OnPropertyChanged(nameof(ShowSidebar));
        }
    }

    private bool showInspector;
    public bool ShowInspector {
        get => showInspector;
        set {
            if (showInspector == value)
                return;
            showInspector = value;
            OnPropertyChanged(nameof(ShowInspector));
        }
    }

    private int inspectorTabChoice;
    public int InspectorTabChoice {
        get => inspectorTabChoice;
        set {
            if (inspectorTabChoice == value)
                return;
            inspectorTabChoice = value;
            OnPropertyChanged(nameof(InspectorTabChoice));
        }
    }

    private double left;
    public double Left {
        get => left;
        set {
            if (left == value)
                return;
            left = value;
            OnPropertyChanged(nameof(Left));
        }
    }

    private double top;
    public double Top {
        get => top;
        set {
            if (top == value)
                return;
            top = value;
            OnPropertyChanged(nameof(Top));
        }
    }

    private double width;
    public double Width {
        get => width;
        set {
            if (width == value)
                return;
            width = value;
            OnPropertyChanged(nameof(Width));
        }
    }

    private double height;
    public double Height {
        get => height;
        set {
            if (height == value)
                return;
            height = value;
            OnPropertyChanged(nameof(Height));
        }
    }


    private double minWidth;
    public double MinWidth {
        get => minWidth;
        // The setter is private, so only the constructor sets this limit (900). The default window
        // width is clamped against it.
        private set {
            if (minWidth == value)
                return;
            minWidth = value;
            OnPropertyChanged(nameof(MinWidth));
        }
    }

    private double minHeight;
    public double MinHeight {
        get => minHeight;
        private set {
            if (minHeight == value)
                return;
            minHeight = value;
            OnPropertyChanged(nameof(MinHeight));
        }
    }


    private Rect windowFrame;
    public Rect WindowFrame {
        get => windowFrame;
        set {
            // The static Rect.Equals compares the four values, so an equal frame built anew raises
            // no change notice.
            if (Rect.Equals(windowFrame, value))
                return;
            windowFrame = value;
            OnPropertyChanged(nameof(WindowFrame));
        }
    }

    private bool useVerticalReflexionsList;
    public bool UseVerticalReflexionsList {
        get => useVerticalReflexionsList;
        set {
            if (useVerticalReflexionsList == value)
                return;
            useVerticalReflexionsList = value;
            OnPropertyChanged(nameof(UseVerticalReflexionsList));
        }
    }

    private double reflexionsListRelativeHeight;
    /// <summary>
    /// Relative to arbitrary chart height of 100. For instance, value 0.5 = 50% of chart height.
    /// </summary>
    public double ReflexionsListRelativeHeight {
        get => reflexionsListRelativeHeight;
        set {
            if (reflexionsListRelativeHeight == value)
                return;
            reflexionsListRelativeHeight = value;
            OnPropertyChanged(nameof(ReflexionsListRelativeHeight));
        }
    }

    private bool showReflexions;
    public bool ShowReflexions {
        get => showReflexions;
        set {
            if (showReflexions == value)
                return;
            showReflexions = value;
            OnPropertyChanged(nameof(ShowReflexions));
        }
    }

    private WindowState windowState;
    /// <summary>
    /// The property has the same name as its enum type. Inside this class, an expression such as
    /// WindowState.Normal still reaches the enum member.
    /// </summary>
    public WindowState WindowState {
        get => windowState;
        set {
            if (windowState == value)
                return;
            windowState = value;
            OnPropertyChanged(nameof(WindowState));
        }
    }

    private bool showNotes;
    public bool ShowNotes {
        get => showNotes;
        set {
            if (showNotes == value)
                return;
            showNotes = value;
            OnPropertyChanged(nameof(ShowNotes));
        }
    }
    #endregion

    #region Static fields

    /// <summary>
    /// Holds all seventeen panels. DisplayInspectorPanels holds nine of them and
    /// SimulateInspectorPanels the other eight. Every panel sits in exactly one subset, and both
    /// subsets share the same objects as this list.
    /// </summary>
    public static ObservableCollection<VMCrystalDiffractInspector> InspectorPanels { get; private set; }
    public static ObservableCollection<VMCrystalDiffractInspector> SimulateInspectorPanels { get; private set; }
    public static ObservableCollection<VMCrystalDiffractInspector> DisplayInspectorPanels { get; private set; }

    public static VMCrystalDiffractInspector Text { get; private set; }
    public static VMCrystalDiffractInspector Plot { get; private set; }
    public static VMCrystalDiffractInspector Film { get; private set; }
    public static VMCrystalDiffractInspector PositionScale { get; private set; }
    public static VMCrystalDiffractInspector GraphOptions { get; private set; }
    public static VMCrystalDiffractInspector Labels { get; private set; }
    public static VMCrystalDiffractInspector SmoothingOverlay { get; private set; }
    public static VMCrystalDiffractInspector BackgroundOverlay { get; private set; }
    public static VMCrystalDiffractInspector PeakOverlay { get; private set; }

    public static VMCrystalDiffractInspector Smoothing { get; private set; }
    public static VMCrystalDiffractInspector Background { get; private set; }
    public static VMCrystalDiffractInspector Instrument { get; private set; }
    public static VMCrystalDiffractInspector UnitCell { get; private set; }
    public static VMCrystalDiffractInspector ParticleSizeStrain { get; private set; }
    public static VMCrystalDiffractInspector PreferredOrientation { get; private set; }
    public static VMCrystalDiffractInspector SiteOccupancy { get; private set; }
    public static VMCrystalDiffractInspector Mixture { get; private set; }

    #endregion

    #region Initialization

    private CDWindowState()
    {
        // Initialize observable collections
        InspectorPanels = new();
        // Each line both sets a named static property and adds that same object. A later change
        // through, say, Text can then be seen through every collection that holds it.
        InspectorPanels.Add(Text = new("Text") { ImagePath = "FormatText" });
        InspectorPanels.Add(Plot = new("Plot") { ImagePath = "FormatPlot" });
        InspectorPanels.Add(Film = new("Film") { ImagePath = "Film" });
        InspectorPanels.Add(PositionScale = new("Position & Scale") { ImagePath = "PositionAndScale" });
        InspectorPanels.Add(GraphOptions = new("Graph Options") { ImagePath = "FormatGraph" });
        InspectorPanels.Add(Labels = new("Peak Labels") { ImagePath = "PeakLabels" });
        // This overlay panel and the Smoothing panel are separate objects that happen to share one
        // image path. The same holds for the two background panels.
        InspectorPanels.Add(SmoothingOverlay = new("Smoothing Overlay") { ImagePath = "FormatSmoothing" });
        InspectorPanels.Add(BackgroundOverlay = new("Background Overlay") { ImagePath = "FormatBackground" });
        InspectorPanels.Add(PeakOverlay = new("Peak Overlay") { ImagePath = "FormatPeakOverlay" });
        // ParticleSizeStrain is added before Instrument here. SimulateInspectorPanels keeps that
        // same order.
        InspectorPanels.Add(Smoothing = new("Smoothing") { ImagePath = "FormatSmoothing" });
        InspectorPanels.Add(Background = new("Background") { ImagePath = "FormatBackground" });
        InspectorPanels.Add(ParticleSizeStrain = new("Particle Size & Strain") { ImagePath = "SimulateSample" });
        InspectorPanels.Add(Instrument = new("Instrument") { ImagePath = "SimulateInstrument" });
        InspectorPanels.Add(UnitCell = new("Unit Cell") { ImagePath = "SimulateUnitCell" });
        InspectorPanels.Add(PreferredOrientation = new("Preferred Orientation") { ImagePath = "FormatPreferredOrientation" });
        InspectorPanels.Add(SiteOccupancy = new("Site Occupancy") { ImagePath = "SimulateSiteOccupancy" });
        InspectorPanels.Add(Mixture = new("Mixture") { ImagePath = "FormatMixture" });

        DisplayInspectorPanels = new();
        DisplayInspectorPanels.Add(Text);
        DisplayInspectorPanels.Add(Plot);
        DisplayInspectorPanels.Add(Film);
        DisplayInspectorPanels.Add(PositionScale);
        DisplayInspectorPanels.Add(GraphOptions);
        DisplayInspectorPanels.Add(Labels);
        DisplayInspectorPanels.Add(SmoothingOverlay);
        DisplayInspectorPanels.Add(BackgroundOverlay);
        DisplayInspectorPanels.Add(PeakOverlay);

        SimulateInspectorPanels = new();
        SimulateInspectorPanels.Add(Smoothing);
        SimulateInspectorPanels.Add(Background);
        SimulateInspectorPanels.Add(ParticleSizeStrain);
        SimulateInspectorPanels.Add(Instrument);
        SimulateInspectorPanels.Add(UnitCell);
        SimulateInspectorPanels.Add(PreferredOrientation);
        SimulateInspectorPanels.Add(SiteOccupancy);
        SimulateInspectorPanels.Add(Mixture);




        // Default fields
        PatternsListWidth = new GridLength(258);
        // The sidebar starts hidden, except in the designer, where the check below turns it on.
        ShowSidebar = false;

        // MainWindow is tested for null first, because this constructor may run before any main
        // window exists.
        if(Application.Current.MainWindow != null && DesignerProperties.GetIsInDesignMode(Application.Current.MainWindow)) {
            ShowSidebar = true;
        }

        ShowInspector = true;
        InspectorTabChoice = 1;
        ShowReflexions = false;
        WindowState = WindowState.Normal;
        ShowNotes = false;
        ReflexionsListRelativeHeight = 0.3;
        UseVerticalReflexionsList = false;

        // Both minimums must be set before the sizing block below, because it clamps the default
        // size against them.
        MinWidth = 900;
        MinHeight = 480;

        // Without a main window, the position and size stay at zero and WindowFrame stays empty.
        if(Application.Current.MainWindow != null) {
            // Default app window size is 50% of maximum screen resolution
            var Size = CMWpfUtils.WindowsUtil.GetMaximumResolutionIndependentSize(Application.Current.MainWindow);
            // Example: on a 1920×1080 screen, the height is 540 and the width 960, and neither
            // needs clamping.
            var AppHeight = Size.Height * 0.5;
            if(AppHeight < MinHeight)
                AppHeight = MinHeight;
            var AppWidth = Size.Width * 0.5;
            // Example: on a 1700×800 screen, the height 400 is raised to 480. The width 850 is
            // below 900, so it becomes 480 × 1700 / 800 = 1020, keeping the screen's shape. On
            // 1600×900, the same step gives about 853, and that is then raised to 900.
            if(AppWidth < MinWidth) {
                AppWidth = AppHeight * Size.Width / Size.Height;
                if(AppWidth < MinWidth)
                    AppWidth = MinWidth;
            }

            // Default app position is centered on the screen
            Left = Size.Width * 0.5 - AppWidth * 0.5;
            Top = Size.Height * 0.5 - AppHeight * 0.5;
            Height = AppHeight;
            Width = AppWidth;
            // AppHeight is used here, which is the same value just stored in Height.
            WindowFrame = new Rect(Left, Top, Width, AppHeight);
        }
    }
    #endregion

    #region Window methods

    /// <summary>
    /// The lambda always returns true, so All never stops early and visits every panel. Only this
    /// side effect matters; the result is thrown away.
    /// </summary>
    public static void HideAllPanels() => InspectorPanels.All(p => {
        p.Visible = false;
        return true;
    });

    /// <summary>
    /// This works the same way as HideAllPanels, but sets every panel visible.
    /// </summary>
    public static void ShowAllPanels() => InspectorPanels.All(p => {
        p.Visible = true;
        return true;
    });

    /// <summary>The state to keep for the next run; a minimised window is kept as not maximised.</summary>
    public CDSavedWindowState Save() => new CDSavedWindowState {
        Left = Left, Top = Top, Width = Width, Height = Height, Maximized = WindowState == WindowState.Maximized,
        ShowSidebar = ShowSidebar, ShowInspector = ShowInspector, ShowReflexions = ShowReflexions,
        UseVerticalReflexionsList = UseVerticalReflexionsList, PatternsListWidth = PatternsListWidth.Value,
        ReflexionsListRelativeHeight = ReflexionsListRelativeHeight, InspectorTabChoice = InspectorTabChoice,
        ExpandedPanels = InspectorPanels.Where(p => p.IsExpanded).Select(p => p.Title).ToList()
    };

    /// <summary>Takes back the state of the last run, its frame fitted to the screen's working area.</summary>
    public void Restore(CDSavedWindowState saved, Rect workingArea) {
        // The saved frame is first fitted to the working area by FrameOn.
        WindowFrame = saved.FrameOn(workingArea);
        // Left, Top, Width and Height are taken from the fitted frame rather than from the saved
        // numbers. This keeps them in step with WindowFrame.
        Left = WindowFrame.Left;
        Top = WindowFrame.Top;
        Width = WindowFrame.Width;
        Height = WindowFrame.Height;
        // Only a saved maximised flag brings back Maximized; every other case gives Normal. Since
        // Save records a minimised window as not maximised, a window is never restored minimised.
        WindowState = saved.Maximized ? WindowState.Maximized : WindowState.Normal;
        ShowSidebar = saved.ShowSidebar;
        ShowInspector = saved.ShowInspector;
        ShowReflexions = saved.ShowReflexions;
        UseVerticalReflexionsList = saved.UseVerticalReflexionsList;
        // The GridLength(double) constructor makes a pixel length, so the width comes back as a
        // plain pixel count.
        PatternsListWidth = new GridLength(saved.PatternsListWidth);
        ReflexionsListRelativeHeight = saved.ReflexionsListRelativeHeight;
        InspectorTabChoice = saved.InspectorTabChoice;
        // Panels are matched by exact title. A panel whose title is in the saved list is expanded,
        // and every other panel is collapsed. Saved titles that match no current panel are simply
        // ignored.
        foreach(var panel in InspectorPanels)
            panel.IsExpanded = saved.ExpandedPanels.Contains(panel.Title);
    }
    #endregion
}
