/*
 * Abstract base for a plotted data series that holds its points and its line, marker, label and
 * overlay settings, with defaults set in the constructor. The three colors are stored through
 * SerializableColor fields, and a color that was never set reads as Transparent. The
 * PropertyChanged weaver adds change notification to the auto-properties and calls OnNameChanged
 * by its naming convention. PointsToPlot hands out DataPoints unless a subclass overrides it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using CymeTec;
using CMGraphView.Wpf;
using PropertyChanged;

namespace CMGraphView.Model
{
	[Serializable]
	[AddINotifyPropertyChangedInterface]
	abstract class CMSerie : CMISerie
	{
		/// <summary>
		/// Backing stores for Color, LabelColor and OverlayColor; each setter wraps the new value
		/// in a fresh SerializableColor.
		/// </summary>
		private SerializableColor SColor;
		private SerializableColor SLabelColor;
		private SerializableColor SOverlayColor;

		public List<CMScreenPoint> ScreenPoints { get; set; }
		public string              CursorText   { get; set; }

		/// <summary>
		/// LabelColor takes Color's current value here, so it starts black, but later changes to
		/// Color do not carry over to it.
		/// </summary>
		public CMSerie()
		{
         Visible                   = false;
         Name                      = "New pattern";
         Color                     = CMColors.Black.ToColor();
         MarkerStyle               = MarkerStyle.None;
         MarkerSize                = 2;
         LineStyle                 = LineStyle.Solid;
         LineWidth                 = 1;
         SolidFill                 = false;
         Shadow                    = false;
         Opacity                   = 0.2;
         XOffset                   = YOffset    = 0;
         AutoSetYScale             = true;
         RelativeScale             = 1.0;
         MixtureFraction           = 1.0;
         CursorText                = string.Empty;
         LabelAlignment            = LabelAlignment.Float;
         LabelColor                = Color;
         RotateLabels              = true;
         ShowLabelArrowHead        = true;
         ShowLabelOutline          = true;
         ShowLabelFrame            = false;
         ShowLabelShadow           = false;
         ShowOverlay               = false;
         OverlayWidth              = 0.5;
         OverlayStyle              = LineStyle.Dash;
			OverlayColor              = CMColors.Black.ToColor();

		}

		/// <summary>
		/// Returns the DataPoints list itself, which is null until a caller assigns one, since the
		/// constructor leaves it unset.
		/// </summary>
		public virtual IList<DataPoint> PointsToPlot()
		{
			return DataPoints;
		}

		#region CMISerie interface

		public int    Order         { get; set; }
		public bool   Visible       { get; set; }
		public string Name          { get; set; }
		public LineStyle LineStyle  { get; set; }
		public double LineWidth     { get; set; }
		public MarkerStyle MarkerStyle { get; set; }
		public double MarkerSize    { get; set; }
		public bool   Shadow        { get; set; }
		public bool   SolidFill     { get; set; }
		public double Opacity       { get; set; }
		public double XOffset       { get; set; }
		public double YOffset       { get; set; }
		public bool   AutoSetYScale { get; set; }
		public double RelativeScale { get; set; }
		public double MixtureFraction { get; set; }

		public IList<DataPoint> DataPoints { get; set; }

		#region Sample Pattern Labels

		public bool ShowLabelArrowHead { get; set; }
		public bool ShowLabelOutline   { get; set; }
		public bool ShowLabelFrame     { get; set; }
		public bool ShowLabelShadow    { get; set; }
		public bool RotateLabels       { get; set; }
		public LabelAlignment LabelAlignment { get; set; }

		#endregion

		#region Comparison Pattern Overlay
		public bool ShowOverlay { get; set; }
		public double OverlayWidth { get; set; }
		public LineStyle OverlayStyle {get; set; }
		#endregion

		#region Read-Only Properties

		/// <summary>
		/// Always false here, and not virtual, so subclasses cannot override it.
		/// </summary>
		public bool CanAutoScale
		{
			get { return false; }
		}

		#endregion
		#endregion // CMISerie interface

		#region Color Properties

		public Color Color
		{
			// A null backing field reads as Transparent instead of failing.
			get { return SColor == null ? Colors.Transparent : SColor.GetColor();  }
			set { SColor = new SerializableColor(value); }
		}

		public Color LabelColor
		{
			get { return SLabelColor == null ? Colors.Transparent : SLabelColor.GetColor(); }
			set { SLabelColor = new SerializableColor(value); }
		}

		public Color OverlayColor
		{
			get { return SOverlayColor == null ? Colors.Transparent : SOverlayColor.GetColor(); }
			set { SOverlayColor = new SerializableColor(value); }
		}

		#endregion // Color Properties

		/// <summary>
		/// Empty, null or whitespace-only names such as "  " become "Untitled". IsNullOrEmpty
		/// catches null before Trim runs. Setting Name again calls this once more, but "Untitled"
		/// is not blank, so it stops there.
		/// </summary>
		private void OnNameChanged()
		{
		   // If there is no name given
		   if (string.IsNullOrEmpty(Name) || string.IsNullOrWhiteSpace(Name.Trim()))
		      Name = "Untitled";
		}
	}
}
