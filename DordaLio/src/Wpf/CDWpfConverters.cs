using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;


using CMControlLibrary;
using CMControlLibrary.Converters;
using CMGraphView;
using CymeTec;
using System.Windows.Markup;
using DordaLio.Model;

namespace DordaLio.Wpf
{
	#region AxisType converter only

	/// <summary>
	/// Gives the axis label for an AxisType. A null or non-AxisType value yields an empty string,
	/// and any value not listed, None included, throws.
	/// </summary>
	public class AxisTypeUnitsConverter : MarkupExtension, IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var axisType = value as AxisType?;
			if (axisType.HasValue)
				switch (axisType.Value)
				{
					case AxisType.D:
						return "d-Spacing";
					case AxisType.EDX:
						return "Energy";
					case AxisType.Q:
						return "2π/d";
					case AxisType.DStar:
						return "1/d";
					case AxisType.TOF:
						return "Time-of-Flight";
					case AxisType.TTH:
						return "2θ";
					default:
						throw new Exception("Axis type cannot be None");
				}
			return string.Empty;
		}
		static AxisTypeUnitsConverter _converter;

		/// <summary>
		/// ProvideValue is an implementation of MarkupExtension.ProvideValue that is used to provide an object to XAML as the result of a XAML markup extension. 
		/// In this case in particular, it is used to provide a shared instance of this converter, which is created on first use and then cached.
		///
		/// To put this to use in a XAML file, we need to declare a "cdconv" XamlNamespace that refers to the name space that this type is declared in,
		/// which is "DordaLio.Wpf", with an assembly name of "WinCD" or "iPadCD", respectively for each application, namely
		///				xmlns:cdconv="clr-namespace:DordaLio.Wpf; assembly=WinCD"
		/// We then use it to access our MarkupExtension object as follows: 		
		///				{Binding Source={cdconv:AxisTypeUnitsConverter}, ...}
		///	
		/// To properly use this extension as a MarkupExtension, we need to:		
		///	1. Derive from System.Windows.Markup.MarkupExtension.  
		///	2. Implement a ProvideValue method. 
		///	3. Make sure the MarkupExtension derived class contains a default constructor (one that takes no arguments).  If properties are not set inline, they will be set using their default values.
		///	4. Make sure the returned converter is cached so that it is reused by successive converter usages 
		///		(the static _converter member is used for this purpose, and along with the ProvideValue method)
		///	
		/// </summary>
		/// <param name="serviceProvider"></param>
		/// <returns></returns>
		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			if (_converter == null)
			{
				_converter = new AxisTypeUnitsConverter();
			}
			return _converter;
		}
		
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value;
		}
	}

	public class AxisTypeToBoolConverter : EnumToBoolConverter<AxisType>
	{
	}

	public class SimulationTypeConverter : EnumToBoolConverter<SimulationType>
	{
	}

	public class ProfileTypeConverter : EnumToBoolConverter<ProfileType>
	{
	}

	#endregion

	#region EnumToBool converter

	public class FilmTypeConverter : EnumToBoolConverter<FilmType>
	{
	}

	/// <summary>
	/// Converter used to find out whether the two given enum values are the same.
	/// </summary>
	public class EnumToBoolMultiConverter<T> : IMultiValueConverter
	{
		/// <summary>
		/// Expects exactly two values of type T. While either binding is still unset, or the count
		/// differs, it reports false rather than casting.
		/// </summary>
		public object Convert(object[] value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value.Length != 2
				|| value[0] == DependencyProperty.UnsetValue
				|| value[1] == DependencyProperty.UnsetValue)
			{
				return false;
			}

			// A value of any other type throws InvalidCastException here.
			T v1 = (T)value[0];
			T v2 = (T)value[1];

			if (v1.Equals(v2))
				return true;

			return false;
		}

		public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

	public class LineStyleToBooleanConverter : EnumToBoolMultiConverter<LineStyle>
	{
	}

	public class MarkerStyleToBooleanConverter : EnumToBoolMultiConverter<MarkerStyle>
	{
	}

	#endregion

	#region Editable Label Converter
	/// <summary>
	/// Converter used to work out to command's label width on the Input section
	/// </summary>
	public class EditableLabelWidthConverter : MarkupExtension, IMultiValueConverter
	{
		/// <summary>
		/// value[0] is the editable flag and value[1] the border width; at least two values must be
		/// supplied.
		/// </summary>
		public object Convert(object[] value, Type targetType, object parameter, CultureInfo culture)
		{
			var isEditable = value[0] as bool?;
			var borderWidth = value[1] as double?;

			if (isEditable != null && borderWidth != null)
			{
				// A non-editable label gets PositiveInfinity, leaving its width unbounded.
				if (isEditable == true)
				{
					const double btnWidth = 20;						// text box button
					const double borderSpacing = 13;				// border spacing
					const double radioButtonWidth = 16;				// radioButton width
					const double radioSpacing = 5 * 2;				// radio spacing

					// Subtracts the fixed 59 units of button, radio button and spacing, so a
					// border of 200 leaves 141. If nothing would remain, the full border width is
					// used instead.
					var controlWidth = borderWidth.Value - btnWidth - radioButtonWidth - borderSpacing - radioSpacing;
					return controlWidth > 0 ? controlWidth : borderWidth.Value;
				}
				else
					return Double.PositiveInfinity;
			}

			// If either value has the wrong type, the border width passes through unchanged.
			return value[1];
		}

		/// <summary>
		/// One instance serves every XAML use, so the converter must keep no per-use state.
		/// </summary>
		static EditableLabelWidthConverter _converter;

		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			if (_converter == null)
			{
				_converter = new EditableLabelWidthConverter();
			}
			return _converter;
		}

		public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
		{
			return null;
		}
	}
	#endregion

	#region Site Occupancy Converters
	public class CDSiteOccupancyEditConverter : SiteOccupancyEditConverter
	{
		static CDSiteOccupancyEditConverter _converter;
		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			if (_converter == null)
			{
				_converter = new CDSiteOccupancyEditConverter();
			}
			return _converter;
		}

		/// <summary>
		/// Turns edited text back into a list of CDSiteOccupant. A non-string value, or text for
		/// which StringToOccupants returns null, goes back unchanged.
		/// </summary>
		public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is string)
			{
				var occupants = StringToOccupants(value as string);
				if (occupants != null)
				{
					return occupants.Select(o => new CDSiteOccupant(o.Symbol, o.Occupancy)).ToList();
				}
			}

			return value;
		}
	}
	#endregion

	#region generic DataGrid that will automatically monitor Validation Errors and keep track of selections
	// See http://www.codeproject.com/Articles/103080/Implementing-Selected-Items-with-the-MVVM-Pattern
	public class DataGridEx : DataGrid
	{
		/// <summary>
		/// Validation errors added minus errors removed among the grid's descendants. IsValid is
		/// false only while this is above zero.
		/// </summary>
		private int ErrorCount = 0;

		public static readonly DependencyProperty SelectedItemsListProperty =
		DependencyProperty.Register("SelectedItemsList", typeof(IList), typeof(DataGridEx),
			new PropertyMetadata(null, OnSelectedItemsListChanged));

		public IList SelectedItemsList
		{
			get { return (IList)GetValue(SelectedItemsListProperty); }
			set { SetValue(SelectedItemsListProperty, value); }
		}

		/// <summary>
		/// Assigning SelectedItemsList from a binding does not change the grid's selection; the
		/// property is only pushed outward from SelectionChanged.
		/// </summary>
		private static void OnSelectedItemsListChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
		{
			return;
		}

		public DataGridEx()
			: base()
		{
			this.SelectionChanged += new SelectionChangedEventHandler(DataGridEx_SelectionChanged);
			// Validation.Error is raised only by bindings with NotifyOnValidationError set, so
			// errors from other bindings are not counted.
			this.AddHandler(Validation.ErrorEvent, new RoutedEventHandler(OnValidationError));
		}

		private void OnValidationError(object o, RoutedEventArgs args)
		{
			var e = args as ValidationErrorEventArgs;
			if (e.Action == ValidationErrorEventAction.Added)
				ErrorCount++;
			else
				ErrorCount--;
			if (ErrorCount > 0)
				IsValid = false;
			else
				IsValid = true;
		}

		void DataGridEx_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// SelectedItems is the same collection instance each time, so assigning it again would
			// not register as a change. Clearing it first makes bindings see a new value.
			this.SelectedItemsList = null;
			this.SelectedItemsList = SelectedItems; //on Selectionchanged event update SelectedItemsList property and all the corresponding Properties.
		}

		public static readonly DependencyProperty EditModeProperty =
				DependencyProperty.Register("EditMode", typeof(bool), typeof(DataGridEx), new PropertyMetadata(false, OnEditModeChanged));

		public bool EditMode
		{
			get { return (bool)GetValue(EditModeProperty); }
			set { SetValue(EditModeProperty, value); }
		}

		/// <summary>
		/// Acts only on a change to true with at least one selected item. It needs one editable
		/// column; otherwise First throws.
		/// </summary>
		private static void OnEditModeChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
		{
			var dgx = depObj as DataGridEx;
			if (dgx == null)
				return;

			if (!(e.NewValue is bool))
				return;

			// new value is initial true
			if ((bool)e.NewValue && dgx.SelectedItemsList?.Count > 0)
			{
				// Forces the rows to be generated so the selected item can be scrolled to and its
				// cell made current.
				dgx.UpdateLayout();

				// Scroll the selection into view
				dgx.ScrollIntoView(dgx.SelectedItemsList.Cast<object>().First(), null);

				// Set keyboard focus.
				dgx.Focus();
				// BeginEdit works on the current cell, so the cell is set after focusing and
				// before editing starts.
				dgx.CurrentCell = new DataGridCellInfo(dgx.SelectedItemsList.Cast<object>().First(),
									dgx.Columns.First(c => c.IsReadOnly == false));

				// Put it in edit mode
				dgx.BeginEdit();
			}
		}

		/// <summary>
		/// Binds two-way by default so a bound view model receives the grid's validity. The
		/// validate callback accepts every value.
		/// </summary>
		public static readonly DependencyProperty IsValidProperty =
		   DependencyProperty.Register("IsValid", typeof(bool), typeof(DataGridEx), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault), o => true);

		public bool IsValid
		{
			get { return (bool)GetValue(IsValidProperty); }
			set { SetValue(IsValidProperty, value); }
		}
	}
	#endregion

	#region Pattern type and format converters that used a template selector
	/// <summary>
	/// The parameter must be "observed" or "crystal"; anything else throws. A null value gives
	/// false.
	/// </summary>
	public class PatternToBoolConverter : MarkupExtension, IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var which = parameter as string;
			if (which == "observed")
				return value is CDObservedPattern;
			else if (which == "crystal")
				return value is CDCrystalPattern;
			else
				throw new Exception("PatterToBoolConverter parameter unknown");
		}
		static PatternToBoolConverter _converter;

		/// <summary>
		/// ProvideValue is an implementation of MarkupExtension.ProvideValue that is used to provide an object to XAML as the result of a XAML markup extension. 
		/// In this case in particular, it is used to provide a shared instance of this converter, which is created on first use and then cached.
		///
		/// To put this to use in a XAML file, we need to declare a "cdconv" XamlNamespace that refers to the name space that this type is declared in,
		/// which is "DordaLio.Wpf", with an assembly name of "WinCD" or "iPadCD", respectively for each application, namely
		///				xmlns:cdconv="clr-namespace:DordaLio.Wpf; assembly=WinCD"
		/// We then use it to access our MarkupExtension object as follows: 		
		///				{Binding Source={cdconv:PatternToBoolConverter}, ...}
		///	
		/// To properly use this extension as a MarkupExtension, we need to:		
		///	1. Derive from System.Windows.Markup.MarkupExtension.  
		///	2. Implement a ProvideValue method. 
		///	3. Make sure the MarkupExtension derived class contains a default constructor (one that takes no arguments).  If properties are not set inline, they will be set using their default values.
		///	4. Make sure the returned converter is cached so that it is reused by successive converter usages 
		///		(the static _converter member is used for this purpose, and along with the ProvideValue method)
		///	
		/// </summary>
		/// <param name="serviceProvider"></param>
		/// <returns></returns>
		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			if (_converter == null)
			{
				_converter = new PatternToBoolConverter();
			}
			return _converter;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value;
		}
	}

	/// <summary>
	/// Selects the line style template unless the line style is None. 
	/// </summary>
	public class LineStyleDataTemplateSelector : DataTemplateSelector
	{
		/// <summary>
		/// Returns no template for LineStyle.None or for a non-LineStyle item, so nothing is shown.
		/// </summary>
		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			FrameworkElement element = container as FrameworkElement;
			if (element != null && item != null && item is LineStyle)
			{
				LineStyle lineStyle = (LineStyle)item;
				if (lineStyle == LineStyle.None) return null;
				DataTemplate selectedTemplate = element.FindResource("LineStyleTemplate") as DataTemplate;
				return selectedTemplate;
			}
			return null;
		}
	}

	/// <summary>
	/// Selects the template to use based on the Model Type. 
	/// </summary>
	public class PatternParametersDataTemplateSelector : DataTemplateSelector
	{
		/// <summary>
		/// Any other pattern type, or an item that is not a pattern, gets the no-selection
		/// template. FindResource throws if a key is not found, and the container must be a
		/// FrameworkElement.
		/// </summary>
		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			CDPattern pattern = item as CDPattern;
			if (pattern != null)
			{
				if (pattern is CDCrystalPattern)
					return (container as FrameworkElement).FindResource("CrystalPatternParametersTemplate") as DataTemplate;
				else if (pattern is CDMixturePattern)
					return (container as FrameworkElement).FindResource("MixturePatternParametersTemplate") as DataTemplate;
				else if (pattern is CDObservedPattern)
					return (container as FrameworkElement).FindResource("ObservedPatternParametersTemplate") as DataTemplate;
			}
			return (container as FrameworkElement).FindResource("NoSelectionParameters") as DataTemplate;
		}
	}
	#endregion

	#region Conversions
	/// <summary>
	/// Shows an angle θ held in radians as 2θ in degrees, so 0.5 rad gives about 57.30°. Null maps
	/// to NaN in both directions.
	/// </summary>
	public class ThetaRadiansToTwoThetaConverter : MarkupExtension, IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null)
				return double.NaN;
			var thetaRadians = System.Convert.ToDouble(value, culture);
			var twoTheta = 2.0 * MathExtension.RadToDeg * thetaRadians;
			return twoTheta;
		}
		static ThetaRadiansToTwoThetaConverter _converter;

		/// <summary>
		/// ProvideValue is an implementation of MarkupExtension.ProvideValue that is used to provide an object to XAML as the result of a XAML markup extension. 
		/// In this case in particular, it is used to provide a shared instance of this converter, which is created on first use and then cached.
		///
		/// To put this to use in a XAML file, we need to declare a "cdconv" XamlNamespace that refers to the name space that this type is declared in,
		/// which is "DordaLio.Wpf", with an assembly name of "WinCD" or "iPadCD", respectively for each application, namely
		///				xmlns:cdconv="clr-namespace:DordaLio.Wpf; assembly=WinCD"
		/// We then use it to access our MarkupExtension object as follows: 		
		///				{Binding Source={cdconv:ThetaRadiansToTwoThetaConverter}, ...}
		///	
		/// To properly use this extension as a MarkupExtension, we need to:		
		///	1. Derive from System.Windows.Markup.MarkupExtension.  
		///	2. Implement a ProvideValue method. 
		///	3. Make sure the MarkupExtension derived class contains a default constructor (one that takes no arguments).  If properties are not set inline, they will be set using their default values.
		///	4. Make sure the returned converter is cached so that it is reused by successive converter usages 
		///		(the static _converter member is used for this purpose, and along with the ProvideValue method)
		///	
		/// </summary>
		/// <param name="serviceProvider"></param>
		/// <returns></returns>
		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			if (_converter == null)
			{
				_converter = new ThetaRadiansToTwoThetaConverter();
			}
			return _converter;
		}


		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null)
				return double.NaN;
			var twoTheta = System.Convert.ToDouble(value, culture);
			// Inverse of Convert: 60° of 2θ halves to 30°, about 0.5236 rad.
			var thetaRadians = 0.5 * MathExtension.DegreesToRadians(twoTheta);
			return thetaRadians;
		}
	}

	/// <summary>
	/// Maps a resolution, clamped to 0.00001–0.01, onto 0–1 through a square root, which gives
	/// small resolutions more slider travel.
	/// </summary>
	public class ResolutionTOFConverter : MarkupExtension, IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null)
				return double.NaN;
			var resolution = System.Convert.ToDouble(value, culture);
			if (resolution < MinRealValue)
				resolution = MinRealValue;
			else if (resolution > MaxRealValue)
				resolution = MaxRealValue;
			// For example 0.0025 becomes (0.0025 − 0.00001) / 0.00999 ≈ 0.2492, and its root is ≈
			// 0.4992.
			var converted = Math.Pow((resolution - MinRealValue) / (MaxRealValue - MinRealValue), 1.0/Power);
			return converted;
		}
		static ResolutionTOFConverter _converter;

		/// <summary>
		/// ProvideValue is an implementation of MarkupExtension.ProvideValue that is used to provide an object to XAML as the result of a XAML markup extension. 
		/// In this case in particular, it is used to provide a shared instance of this converter, which is created on first use and then cached.
		///
		/// To put this to use in a XAML file, we need to declare a "cdconv" XamlNamespace that refers to the name space that this type is declared in,
		/// which is "DordaLio.Wpf", with an assembly name of "WinCD" or "iPadCD", respectively for each application, namely
		///				xmlns:cdconv="clr-namespace:DordaLio.Wpf; assembly=WinCD"
		/// We then use it to access our MarkupExtension object as follows: 		
		///				{Binding Source={cdconv:ResolutionTOFConverter}, ...}
		///	
		/// To properly use this extension as a MarkupExtension, we need to:		
		///	1. Derive from System.Windows.Markup.MarkupExtension.  
		///	2. Implement a ProvideValue method. 
		///	3. Make sure the MarkupExtension derived class contains a default constructor (one that takes no arguments).  If properties are not set inline, they will be set using their default values.
		///	4. Make sure the returned converter is cached so that it is reused by successive converter usages 
		///		(the static _converter member is used for this purpose, and along with the ProvideValue method)
		///	
		/// </summary>
		/// <param name="serviceProvider"></param>
		/// <returns></returns>
		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			if (_converter == null)
			{
				_converter = new ResolutionTOFConverter();
			}
			return _converter;
		}


		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null)
				return double.NaN;
			var converted = System.Convert.ToDouble(value, culture);
			if (converted < 0)
				converted = 0;
			else if (converted > 1)
				converted = 1;
			// Inverse of Convert after clamping to 0–1: 0.5 squares to 0.25, giving 0.00001 +
			// 0.00999 × 0.25 ≈ 0.0025075.
			var resolution = Math.Pow(converted, Power);
			var sliderResolution = MinRealValue + (MaxRealValue - MinRealValue) * resolution;
			return sliderResolution;
		}

		/// <summary>
		/// Both directions must use the same bounds and power for a round trip to return the
		/// starting value.
		/// </summary>
		private const double MinRealValue = 0.00001;
		private const double MaxRealValue = 0.01;
		private const double Power = 2.0;
	}


	/// <summary>
	/// Converts between an electron wavelength in Angstroms and an accelerating voltage in kilovolts.
	/// </summary>
	public class WavelengthToVoltageConverter : MarkupExtension, IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null)
				return double.NaN;
			var wavelengthAngstrom = System.Convert.ToDouble(value, culture);
			var wavelengthMeter = wavelengthAngstrom * 1.0E-10;
			// Relativistic kinetic energy E = √(m²c⁴ + h²c²/λ²) − mc², divided by e × 1000 to give
			// kilovolts. A wavelength of 0.02508 Å gives about 200 kV.
			var kiloVolts = (Math.Sqrt(Math.Pow(ElectronRestMass, 2) * Math.Pow(SpeedOfLight, 4) + Math.Pow(Planck, 2) * Math.Pow(SpeedOfLight, 2) / Math.Pow(wavelengthMeter, 2)) - ElectronRestMass * Math.Pow(SpeedOfLight, 2)) / (ElectronCharge * 1000.0);
			return kiloVolts;
		}
		static WavelengthToVoltageConverter _converter;

		/// <summary>
		/// ProvideValue is an implementation of MarkupExtension.ProvideValue that is used to provide an object to XAML as the result of a XAML markup extension. 
		/// In this case in particular, it is used to provide a shared instance of this converter, which is created on first use and then cached.
		///
		/// To put this to use in a XAML file, we need to declare a "cdconv" XamlNamespace that refers to the name space that this type is declared in,
		/// which is "DordaLio.Wpf", with an assembly name of "WinCD" or "iPadCD", respectively for each application, namely
		///				xmlns:cdconv="clr-namespace:DordaLio.Wpf; assembly=WinCD"
		/// We then use it to access our MarkupExtension object as follows: 		
		///				{Binding Source={cdconv:WavelengthToVoltageConverter}, ...}
		///	
		/// To properly use this extension as a MarkupExtension, we need to:		
		///	1. Derive from System.Windows.Markup.MarkupExtension.  
		///	2. Implement a ProvideValue method. 
		///	3. Make sure the MarkupExtension derived class contains a default constructor (one that takes no arguments).  If properties are not set inline, they will be set using their default values.
		///	4. Make sure the returned converter is cached so that it is reused by successive converter usages 
		///		(the static _converter member is used for this purpose, and along with the ProvideValue method)
		///	
		/// </summary>
		/// <param name="serviceProvider"></param>
		/// <returns></returns>
		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			if (_converter == null)
			{
				_converter = new WavelengthToVoltageConverter();
			}
			return _converter;
		}

		/// <summary>
		/// Converts an accelerating voltage in kilovolts to the relativistic electron wavelength in Angstroms
		/// </summary>
		/// <param name="value"></param>
		/// <param name="targetType"></param>
		/// <param name="parameter"></param>
		/// <param name="culture"></param>
		/// <returns></returns>
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null)
				return double.NaN;
			var eVolts = System.Convert.ToDouble(value, culture) * 1000.0 * ElectronCharge;
			// Inverse: λ = h / √(2mE(1 + E/2mc²)). An input of 200 kV gives about 0.02508 Å.
			var denominator = 2.0 * ElectronRestMass * eVolts * (1.0 + (eVolts / (2.0 * ElectronRestMass * SpeedOfLight * SpeedOfLight)));
			var wavelengthMeter = Planck / Math.Sqrt(denominator);
			var wavelengthAngstrom = wavelengthMeter * 1E10;
			return wavelengthAngstrom;
		}

		/// <summary>
		/// SI units (J·s, m/s, kg, C). Both directions share these values so that conversions
		/// round-trip.
		/// </summary>
		private const double Planck = 6.62606896e-34;
		private const double SpeedOfLight = 2.99792458e+08;
		private const double ElectronRestMass = 9.10938215e-31;
		private const double ElectronCharge = 1.602176487e-19;
	}

	/// <summary>
	/// 1 µm is 10,000 Å. Convert returns a culture-formatted string, so 25000 gives "2.5", and NaN
	/// for a value that is not a double.
	/// </summary>
	public class AngstromsToMicrosConverter : MarkupExtension, IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var angstroms = value as Double?;
			if (angstroms != null)
				return System.Convert.ToString((0.0001 * angstroms.Value), culture);
			return double.NaN;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			try
			{
				// An optional " µm" suffix is stripped. A non-string value or unparsable text
				// lands in the catch and is returned unchanged.
				var micros = System.Convert.ToDouble((value as string).Replace(" µm", ""), culture);
				return micros * 10000.0;
			}
			catch
			{
				return value;
			}
		}

		static AngstromsToMicrosConverter _converter;

		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			if (_converter == null)
			{
				_converter = new AngstromsToMicrosConverter();
			}
			return _converter;
		}
	}
	#endregion

	#region Pattern Row Index attached property

	public static class DataGridIndexExtended
	{
		#region Index Attached property
		/// <summary>
		/// A read-only attached row index. Only code holding the key can set it, through
		/// SetCMIndex; -1 means not set.
		/// </summary>
		static readonly DependencyPropertyKey CMIndexPropertyKey =
			DependencyProperty.RegisterAttachedReadOnly("CMIndex",
			typeof(int),
			typeof(DataGridIndexExtended),
			new PropertyMetadata(-1));

		public static readonly DependencyProperty CMIndexProperty = CMIndexPropertyKey.DependencyProperty;

		public static void SetCMIndex(this DataGridRow element, int value)
		{
			element.SetValue(CMIndexPropertyKey, value);
		}

		public static int GetCMIndex(this DataGridRow element)
		{
			return (int)element.GetValue(CMIndexProperty);
		}
		#endregion
	}
	#endregion

	#region Instrument Parameters style selector
	/// <summary>
	/// The item only has to be a SimulationType. The template follows
	/// CDPlotSpecs.Instance.SimulationType, not the item's own value, and XRD and Neutrons share
	/// TTHInstrumentTemplate. A null item gives no template; anything else throws.
	/// </summary>
	public class InstrumentsDataTemplateSelector : DataTemplateSelector
	{
		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			if (item == null)
				return null;
			if ((item as SimulationType?).HasValue)
				switch (CDPlotSpecs.Instance.SimulationType)
				{
					case SimulationType.XRD:
					case SimulationType.Neutrons:
						return (container as FrameworkElement).FindResource("TTHInstrumentTemplate") as DataTemplate;
					case SimulationType.EDX:
						return (container as FrameworkElement).FindResource("EDXInstrumentTemplate") as DataTemplate;
					case SimulationType.TOF:
						return (container as FrameworkElement).FindResource("TOFInstrumentTemplate") as DataTemplate;
					case SimulationType.TEM:
						return (container as FrameworkElement).FindResource("TEMInstrumentTemplate") as DataTemplate;
					case SimulationType.None:
						throw new Exception("Item not valid for InstrumentsDataTemplateSelector");
					default:
						throw new Exception("Item not valid for InstrumentsDataTemplateSelector");
				}
			else
				throw new Exception("Item not valid for InstrumentsDataTemplateSelector");
		}
	}
	#endregion

	#region Inspector selected tab binding to index converter

	[ValueConversion(typeof(int), typeof(bool))]
	public class InspectorTabChoiceConverter : MarkupExtension, IValueConverter
	{
		static InspectorTabChoiceConverter _converter;

		/// <summary>
		/// ProvideValue is an implementation of MarkupExtension.ProvideValue that is used to provide an object to XAML as the result of a XAML markup extension. 
		/// In this case in particular, it is used to provide a shared instance of this converter, which is created on first use and then cached.
		///
		/// To put this to use in a XAML file, we need to declare a "cdconv" XamlNamespace that refers to the name space that this type is declared in,
		/// which is "DordaLio.Wpf", with an assembly name of "WinCD" or "iPadCD", respectively for each application, namely
		///				xmlns:cdconv="clr-namespace:DordaLio.Wpf; assembly=WinCD"
		/// We then use it to access our MarkupExtension object as follows: 		
		///				{Binding Source={cdconv:InspectorTabChoiceConverter}, ...}
		///	
		/// To properly use this extension as a MarkupExtension, we need to:		
		///	1. Derive from System.Windows.Markup.MarkupExtension.  
		///	2. Implement a ProvideValue method. 
		///	3. Make sure the MarkupExtension derived class contains a default constructor (one that takes no arguments).  If properties are not set inline, they will be set using their default values.
		///	4. Make sure the returned converter is cached so that it is reused by successive converter usages 
		///		(the static _converter member is used for this purpose, and along with the ProvideValue method)
		///	
		/// </summary>
		/// <param name="serviceProvider"></param>
		/// <returns></returns>
		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			if (_converter == null)
			{
				_converter = new InspectorTabChoiceConverter();
			}
			return _converter;
		}

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// The value must be a boxed int. The parameter, often a XAML string, is converted to
			// an int.
			var viewIndex = (int)value;
			var parameterValue = System.Convert.ToInt32(parameter);
			return (parameterValue == viewIndex);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var checkedStatus = (bool)value;
			var viewIndex = System.Convert.ToInt32(parameter);
			// Unchecking gives index 1 when the parameter is 0 and index 0 otherwise, so
			// unchecking with parameter 2 gives 0.
			if (checkedStatus) return viewIndex;
			return viewIndex == 0 ? 1 : 0;

		}
	}
	#endregion

	#region Pattern Format Selector
	/// <summary>
	/// Selects the template to use based on the Model Type. 
	/// </summary>
	public class PatternFormatDataTemplateSelector : DataTemplateSelector
	{
		/// <summary>
		/// Other pattern types and items that are not patterns get the no-selection format
		/// template. The container must be a FrameworkElement.
		/// </summary>
		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			CDPattern pattern = item as CDPattern;
			if (pattern != null)
			{
				if (pattern is CDCrystalPattern)
					return (container as FrameworkElement).FindResource("CrystalPatternFormatTemplate") as DataTemplate;
				else if (pattern is CDMixturePattern)
					return (container as FrameworkElement).FindResource("MixturePatternFormatTemplate") as DataTemplate;
				else if (pattern is CDObservedPattern)
					return (container as FrameworkElement).FindResource("ObservedPatternFormatTemplate") as DataTemplate;
			}
			return (container as FrameworkElement).FindResource("NoSelectionFormat") as DataTemplate;
		}
	}
	#endregion
}
