/*
 * Holds the main window's layout as one shared, bindable object: pane sizes and visibility, the
 * selected inspector tab, the window's position, size and state, and the set of inspector panels.
 * The single instance is built by a static initializer. Its private constructor creates the
 * panels, storing each one both in InspectorPanels and in its own static property. It then sets
 * the layout defaults and, if a main window exists, sizes the window from the screen size and
 * centres it. Each instance setter returns early on an unchanged value and otherwise raises
 * PropertyChanged, so bound views update only on real changes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Collections.ObjectModel;
using Prism.Mvvm;
using CMControlLibrary;
using CMWpfUtils;
using System.Linq;

namespace DordaLio.Model
{
	/// <summary>
	/// The private constructor makes Instance the only object. The panels are static and the layout
	/// values belong to the instance, but because there is one instance, both act as global state.
	/// </summary>
	public sealed class CDWindowState : BindableBase
	{
		// Singleton

		private static readonly CDWindowState instance = new CDWindowState();
		public static CDWindowState Instance
		{
			get { return instance; }
		}

		// Constructor

		private CDWindowState()
		{
			// Panels are created only here, and the collection holds them in this order. Each
			// static property refers to the same object that was added to the collection, so a
			// change made through either one shows in the other.
			InspectorPanels = new ObservableCollection<CMInspectorPanel>();
			InspectorPanels.Add(Text = new CMInspectorPanel("TEXT"));
			InspectorPanels.Add(Plot = new CMInspectorPanel("PLOT"));
			InspectorPanels.Add(Film = new CMInspectorPanel("FILM"));
			InspectorPanels.Add(PositionScale = new CMInspectorPanel("POSITION & SCALE"));
			InspectorPanels.Add(GraphOptions = new CMInspectorPanel("GRAPH OPTIONS"));
			InspectorPanels.Add(Labels = new CMInspectorPanel("PEAK LABELS"));
			InspectorPanels.Add(SmoothingOverlay = new CMInspectorPanel("SMOOTHING OVERLAY"));
			InspectorPanels.Add(BackgroundOverlay = new CMInspectorPanel("BACKGROUND OVERLAY"));
			InspectorPanels.Add(PeakOverlay = new CMInspectorPanel("PEAK OVERLAY"));
			InspectorPanels.Add(Smoothing = new CMInspectorPanel("SMOOTHING"));
			InspectorPanels.Add(Background = new CMInspectorPanel("BACKGROUND"));
			InspectorPanels.Add(ParticleSizeStrain = new CMInspectorPanel("PARTICLE SIZE & STRAIN"));
			InspectorPanels.Add(Instrument = new CMInspectorPanel("INSTRUMENT"));
			InspectorPanels.Add(UnitCell = new CMInspectorPanel("UNIT CELL"));
			InspectorPanels.Add(PreferredOrientation = new CMInspectorPanel("PREFERRED ORIENTATION"));
			InspectorPanels.Add(SiteOccupancy = new CMInspectorPanel("SITE OCCUPANCY"));
			InspectorPanels.Add(Mixture = new CMInspectorPanel("MIXTURE"));

			// Defaults: the patterns pane is 258 wide and hidden, the inspector is shown on tab 0,
			// and the reflexion table is 100 high and hidden.
			PatternsWidth = new GridLength(258);
			ShowPatterns = false;
			ShowInspector = true;
			InspectorTabChoice = 0;

			ReflexionsHeight = new GridLength(100);
			ShowReflexions = false;
			// The left side is this class's WindowState property; the right side is the
			// System.Windows enum of the same name.
			WindowState = WindowState.Normal;
			// MinWidth and MinHeight are set before the centring code because it reads them as
			// lower bounds.
			MinWidth = 900;
			MinHeight = 480;


			// Center the window.

			if (Application.Current.MainWindow != null)
			{
				// Compute maximum available screen size in device-independent coordinates
				Size maximumResolutionIndependentSize = WindowsUtil.GetMaximumResolutionIndependentSize(Application.Current.MainWindow);

				// Compute the window size in resolution-independent coordinates (96 dpi is the baseline resolution)
				double height = maximumResolutionIndependentSize.Height * 0.5;
				// Height is half the screen height, raised to MinHeight when smaller. For example,
				// a 720-high screen gives 360, which is raised to 480.
				if (height < MinHeight)
					height = MinHeight;

				double width = maximumResolutionIndependentSize.Width * 0.5;
				if (width < MinWidth)
				{
					width = this.Height * maximumResolutionIndependentSize.Width / maximumResolutionIndependentSize.Height;
					if (width < MinWidth)
						width = MinWidth;
				}

				// Calculate positions for horizontal and vertical centering
				Left = (maximumResolutionIndependentSize.Width * 0.5) - (width * 0.5);
				// Example on a 1920 by 1080 screen: height is 540 and width is 960, both above the
				// minimums, so Left is 960 - 480 = 480 and Top is 540 - 270 = 270.
				Top = (maximumResolutionIndependentSize.Height * 0.5) - (height * 0.5);

				// Set the computed height and width
				Height = height;
				// When there is no main window, this block is skipped and Left, Top, Width and
				// Height keep their default of 0.
				Width = width;
			}
		}

		public static void HideAllPanels()
		{
			// All stops at the first false, so the lambda returns true to make it visit every
			// panel. The Boolean result is discarded.
			InspectorPanels.All((p) => { p.Visible = false; return true; });
		}

		public static void ShowAllPanels()
		{
			// Same pattern as HideAllPanels, but it makes every panel visible.
			InspectorPanels.All((p) => { p.Visible = true; return true; });
		}

		#region Properties

		// Pattern Viewing Area Layout =================================================

		#region PatternsWidth - Width of the collection of viewable, loaded patterns ...

		private GridLength patternsWidth;
		public GridLength PatternsWidth
		{
			get { return patternsWidth; }
			set
			{
				// GridLength is compared through EqualityComparer, so assigning an equal length
				// raises no notification.
				if (EqualityComparer<GridLength>.Default.Equals(patternsWidth, value)) return;
				patternsWidth = value;
				RaisePropertyChanged("PatternsWidth");
			}
		}

		#endregion

		#region ShowPatterns - Whether or not to display the collection of viewable, loaded patterns ...

		private bool showPatterns;
		public bool ShowPatterns
		{
			get { return showPatterns; }
			set
			{
				if (showPatterns == value) return;
				showPatterns = value;
				RaisePropertyChanged("ShowPatterns");
			}
		}

		#endregion

		#region ShowInspector - Whether or not to display the inspector ...

		private bool showInspector;
		public bool ShowInspector
		{
			get { return showInspector; }
			set
			{
				if (showInspector == value) return;
				showInspector = value;
				RaisePropertyChanged("ShowInspector");
			}
		}

		#endregion

		#region InspectorTabChoice - The currently selected tab in the inspector ...

		private int inspectorTabChoice;
		/// <summary>
		/// Index of the selected inspector tab. It starts at 0 and is not checked against any tab
		/// count here.
		/// </summary>
		public int InspectorTabChoice
		{
			get { return inspectorTabChoice; }
			set
			{
				if (inspectorTabChoice == value) return;
				inspectorTabChoice = value;
				RaisePropertyChanged("InspectorTabChoice");
			}
		}

		#endregion

		// Main Window Position ========================================================

		#region Left - Left position of main window ...

		private double left;
		/// <summary>
		/// This value is in device-independent units, because the constructor computes it from
		/// GetMaximumResolutionIndependentSize.
		/// </summary>
		public double Left
		{
			get { return left; }
			set
			{
				if (left == value) return;
				left = value;
				RaisePropertyChanged("Left");
			}
		}

		#endregion

		#region Top - Top position of main window ...

		private double top;
		public double Top
		{
			get { return top; }
			set
			{
				if (top == value) return;
				top = value;
				RaisePropertyChanged("Top");
			}
		}

		#endregion

		#region Width - Width of main window ...

		private double width;
		/// <summary>
		/// The constructor sets Width after Left and Top, and each assignment raises its own
		/// PropertyChanged.
		/// </summary>
		public double Width
		{
			get { return width; }
			set
			{
				if (width == value) return;
				width = value;
				RaisePropertyChanged("Width");
			}
		}

		#endregion

		#region Height - Height of main window ...

		private double height;
		public double Height
		{
			get { return height; }
			set
			{
				if (height == value) return;
				height = value;
				RaisePropertyChanged("Height");
			}
		}

		#endregion

		#region MinWidth - Minimum width of the main window ...

		private double minWidth;
		/// <summary>
		/// Only the constructor sets this value (900), so outside code can read it but not change
		/// it.
		/// </summary>
		public double MinWidth
		{
			get { return minWidth; }
			private set
			{
				if (minWidth == value) return;
				minWidth = value;
				RaisePropertyChanged("MinWidth");
			}
		}

		#endregion

		#region MinHeight - Minimum height of the main window ...

		private double minHeight;
		/// <summary>
		/// Only the constructor sets this value (480); it is the lower bound used for the initial
		/// height.
		/// </summary>
		public double MinHeight
		{
			get { return minHeight; }
			private set
			{
				if (minHeight == value) return;
				minHeight = value;
				RaisePropertyChanged("MinHeight");
			}
		}

		#endregion

		// Reflexion Table Layout ======================================================

		#region ReflexionsHeight - Height of the reflexion table ...

		private GridLength reflexionsHeight;
		/// <summary>
		/// Starts at 100 and raises PropertyChanged only when the new length differs from the
		/// current one.
		/// </summary>
		public GridLength ReflexionsHeight
		{
			get { return reflexionsHeight; }
			set
			{
				if (EqualityComparer<GridLength>.Default.Equals(reflexionsHeight, value)) return;
				reflexionsHeight = value;
				RaisePropertyChanged("ReflexionsHeight");
			}
		}

		#endregion

		#region ShowReflexions - Whether or not to display the reflexion table ...

		private bool showReflexions;
		public bool ShowReflexions
		{
			get { return showReflexions; }
			set
			{
				if (showReflexions == value) return;
				showReflexions = value;
				RaisePropertyChanged("ShowReflexions");
			}
		}

		#endregion

		// Inspector Panels ============================================================

		#region InspectorPanels - Collection of inspector panels ...

		public static ObservableCollection<CMInspectorPanel> InspectorPanels
		{
			// Only the constructor assigns the collection, so the reference stays fixed. Its
			// contents can still change, and ObservableCollection raises CollectionChanged when
			// they do.
			get;
			private set;
		}

		#endregion

		#region Text - Text panel ...

		/// <summary>
		/// This panel property and each one below are assigned once in the constructor and are
		/// read-only from outside the class.
		/// </summary>
		public static CMInspectorPanel Text
		{
			get;
			private set;
		}

		#endregion

		#region Plot - Plot panel ...

		public static CMInspectorPanel Plot
		{
			get;
			private set;
		}

		#endregion

		#region Film - Film panel ...

		public static CMInspectorPanel Film
		{
			get;
			private set;
		}

		#endregion

		#region PositionScale - Position & Scale panel ...

		public static CMInspectorPanel PositionScale
		{
			get;
			private set;
		}

		#endregion

		#region GraphOptions - Graph Options panel ...

		public static CMInspectorPanel GraphOptions
		{
			get;
			private set;
		}

		#endregion

		#region Labels - Labels panel ...

		public static CMInspectorPanel Labels
		{
			get;
			private set;
		}

		#endregion

		#region SmoothingOverlay - Smoothing Overlay panel ...

		public static CMInspectorPanel SmoothingOverlay
		{
			get;
			private set;
		}

		#endregion

		#region BackgroundOverlay - Background Overlay panel ...

		public static CMInspectorPanel BackgroundOverlay
		{
			get;
			private set;
		}

		#endregion

		#region PeakOverlay - Peak Overlay panel ...

		public static CMInspectorPanel PeakOverlay
		{
			get;
			private set;
		}

		#endregion

		#region Smoothing - Smoothing panel ...

		public static CMInspectorPanel Smoothing
		{
			get;
			private set;
		}

		#endregion

		#region Background - Background panel ...

		public static CMInspectorPanel Background
		{
			get;
			private set;
		}

		#endregion

		#region Instrument - Instrument panel ...

		public static CMInspectorPanel Instrument
		{
			get;
			private set;
		}

		#endregion

		#region UnitCell - Unit Cell panel ...

		public static CMInspectorPanel UnitCell
		{
			get;
			private set;
		}

		#endregion

		#region ParticleSizeStrain - ParticleSizeStrain panel ...

		public static CMInspectorPanel ParticleSizeStrain
		{
			get;
			private set;
		}

		#endregion

		#region PreferredOrientation - PreferredOrientation panel ...

		public static CMInspectorPanel PreferredOrientation
		{
			get;
			private set;
		}

		#endregion

		#region SiteOccupancy - SiteOccupancy panel ...

		public static CMInspectorPanel SiteOccupancy
		{
			get;
			private set;
		}

		#endregion

		#region Mixture - Mixture panel ...

		/// <summary>
		/// This is the last panel added, so it comes last in InspectorPanels.
		/// </summary>
		public static CMInspectorPanel Mixture 
		{ 
			get; 
			private set; 
		}

		#endregion

		#region WindowState - WindowState of main window ...

		private WindowState windowState;
		/// <summary>
		/// Starts as Normal; like the other setters, it raises PropertyChanged only when the value
		/// changes.
		/// </summary>
		public WindowState WindowState
		{
			get { return windowState; }
			set
			{
				if (windowState == value) return;
				windowState = value;
				RaisePropertyChanged("WindowState");
			}
		}

		#endregion

		// The End =====================================================================

		#endregion
	}
}
