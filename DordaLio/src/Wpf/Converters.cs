/*
 * Supplies the WPF binding helpers for the views: converters between model values (axis types,
 * angles, TOF resolution, electron wavelength and others) and display or control values, template
 * selectors that pick a DataTemplate from a pattern's runtime type or the current simulation type,
 * a DataGrid subclass exposing selection, edit mode and validity as bindable properties, a row
 * numbering behavior and an inheritable read-only attached property. Each MarkupExtension
 * converter lazily creates one static instance in ProvideValue and returns it on every use, so all
 * XAML uses share it. Selectors look templates up by resource key from the container, so each key
 * must be reachable there.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows;
using System.Windows.Markup;
using CMGraphView;
using CymeTec;
using CMControlLibrary.Converters;
using DordaLio.Model;
using System.Xaml;
using CMWpfUtils;

namespace DordaLio.Wpf
{
    #region Value Converters

    /// <summary>
    /// Axis type conversion to displayed units string
    /// </summary>
    public class AxisTypeUnitsConverter : MarkupExtension, IValueConverter
    {
        /// <summary>
        /// The single shared instance handed out by ProvideValue; because every XAML use receives
        /// this same object, the converter must stay free of per-use state.
        /// </summary>
        static AxisTypeUnitsConverter _converter;
        public AxisTypeUnitsConverter() { }
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (_converter == null) { _converter = new AxisTypeUnitsConverter(); }
            return _converter;
        }

        /// <summary>
        /// Maps each AxisType to its axis caption. Any value that is not an AxisType, including
        /// null, gives an empty string, while AxisType.None or a value not listed throws, so a
        /// binding must not reach this converter while the axis type is unset.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is AxisType axisType)
            {
                switch (axisType)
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
                    case AxisType.None:
                    default:
                        throw new Exception("Axis type cannot be None");
                }
            }
            else { return string.Empty; }
        }

        /// <summary>
        /// Returns the caption unchanged; no caption is ever parsed back into an AxisType.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    public class EditableLabelWidthConverter : MarkupExtension, IMultiValueConverter
    {
        static EditableLabelWidthConverter _converter;
        public EditableLabelWidthConverter() { }
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (_converter == null) { _converter = new EditableLabelWidthConverter(); }
            return _converter;
        }

        /// <summary>
        /// value[0] is read as a nullable bool and value[1] as a nullable double; if either is not
        /// of that type its nullable stays null and the raw value[1] is returned as it came in. A
        /// false flag makes the width unbounded (PositiveInfinity).
        /// </summary>
        public object Convert(object[] value, Type targetType, object parameter, CultureInfo culture)
        {
            bool? isContained = value[0] as bool?;
            double? setWidth = value[1] as double?;
            if (isContained != null && setWidth != null)
            {
                if (isContained == true)
                {
                    // For example a set width of 100 gives 100 - 59 = 41, while 50 would give -9,
                    // so the full 50 is returned instead of a negative width.
                    double width = setWidth.Value - 20 - 16 - 13 - 10;  //arrow, stack -, parent border, label border
                    return width > 0 ? width : setWidth.Value;
                }
                else { return Double.PositiveInfinity; }
            }
            return value[1];
        }

        /// <summary>
        /// Returns null, so the width is never pushed back to the bound sources.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }

    //Convert to a list of CDSiteOccupant
    public class CDSiteOccupancyEditConverter : SiteOccupancyEditConverter
    {
        static CDSiteOccupancyEditConverter _converter;
        public CDSiteOccupancyEditConverter() { }
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (_converter == null) { _converter = new CDSiteOccupancyEditConverter(); }
            return _converter;
        }

        /// <summary>
        /// Turns edited text back into a list of CDSiteOccupant: the base class's StringToOccupants
        /// parses the string, and each parsed occupant's Symbol and Occupancy go into a new
        /// CDSiteOccupant. A non-string value, or text that parses to null, is returned unchanged.
        /// </summary>
        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string)
            {
                var cmList = SiteOccupancyEditConverter.StringToOccupants(value as string);
                if (cmList is not null)
                {
                    return cmList.Select(o => new CDSiteOccupant(o.Symbol, o.Occupancy)).ToList();
                }
            }
            return value;
        }
    }

    /// <summary>
    /// Select the View for the contents Pattern item;
    /// Used for the sub-pattern display
    /// </summary>
    public class PatternFormatDataTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Picks the format template by the pattern's runtime type, checked in the order crystal,
        /// mixture, observed; null, a non-pattern item or any other pattern type falls through to
        /// NoSelectionFormat. Each key is looked up from the container with FindResource, which
        /// throws when no resource with that key is in scope.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            CDPattern pattern = item as CDPattern;
            if (pattern != null)
            {
                if (pattern is CDCrystalPattern)
                {
                    return (container as FrameworkElement).FindResource("CrystalPatternFormatTemplate") as DataTemplate;
                }
                else if (pattern is CDMixturePattern)
                {
                    return (container as FrameworkElement).FindResource("MixturePatternFormatTemplate") as DataTemplate;
                }
                else if (pattern is CDObservedPattern)
                {
                    return (container as FrameworkElement).FindResource("ObservedPatternFormatTemplate") as DataTemplate;
                }
            }
            return (container as FrameworkElement).FindResource("NoSelectionFormat") as DataTemplate;
        }
    }

    /// <summary>
    /// Provide 2-way binding with the DataGrid through a SelectedItemsList property
    /// </summary>
    public class DataGridEx : DataGrid
    {
        /// <summary>
        /// Bindable mirror of the grid's selection: DataGrid.SelectedItems is a read-only property
        /// that cannot be bound, so the selection handler copies it here. It stays null until the
        /// first selection change.
        /// </summary>
        public static readonly DependencyProperty SelectedItemsListProperty = DependencyProperty.Register("SelectedItemsList", typeof(IList), typeof(DataGridEx), new PropertyMetadata(null, OnSelectedItemsListChanged));

        /// <summary>
        /// Running count of validation errors reported from the cells; IsValid is derived from it
        /// on every error event.
        /// </summary>
        private int ErrorCount;
        // Create public property and directly interact with DataGrid.SelectedItems
        public IList SelectedItemsList
        {
            get { return (IList)GetValue(SelectedItemsListProperty); }
            set { SetValue(SelectedItemsListProperty, value); }
        }

        // Method call in _Selected Item_List change
        static void OnSelectedItemsListChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Wiring both handlers in the constructor makes every instance track selection and
        /// validation without XAML setup. Validation.ErrorEvent bubbles only from bindings that set
        /// NotifyOnValidationError.
        /// </summary>
        public DataGridEx() : base()
        {
            this.SelectionChanged += new SelectionChangedEventHandler(DataGridEx_SelectionChanged);
            AddHandler(Validation.ErrorEvent, new RoutedEventHandler(OnValidationError));
        }

        /// <summary>
        /// Any action other than Added is treated as a removal. IsValid stays false while the count
        /// is above zero, so three errors added and two removed still leave the grid invalid, and
        /// removing the third sets it back to true.
        /// </summary>
        void OnValidationError(object o, RoutedEventArgs args)
        {
            ValidationErrorEventArgs validationArgs = args as ValidationErrorEventArgs;
            IEnumerable<System.Collections.ObjectModel.ReadOnlyObservableCollection<ValidationError>> errorTemplates =
                ItemsSource.Cast<object>() // "row" view models
                .Select(i => ItemContainerGenerator.ContainerFromItem(i))
                .Where(c => (c != null)) // exclude new item placeholder
                .Select(c => Validation.GetErrors(c));
            if (validationArgs.Action == ValidationErrorEventAction.Added)
            {
                ++ErrorCount;
            }
            else
            {
                --ErrorCount;
            }
            if (ErrorCount > 0)
            {
                IsValid = false;
            }
            else
            {
                IsValid = true;
            }
        }

        /// <summary>
        /// SelectedItems is the same collection object on every change, so assigning it again would
        /// not count as a property change; clearing to null first forces change notifications, so
        /// bound sources receive the current selection each time.
        /// </summary>
        void DataGridEx_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectedItemsList = null;
            SelectedItemsList = SelectedItems;
        }

        /// <summary>
        /// Setting EditMode to true brings the first selected row into view and starts editing it;
        /// setting it to false does nothing by itself.
        /// </summary>
        public bool EditMode
        {
            get { return (bool)GetValue(EditModeProperty); }
            set { SetValue(EditModeProperty, value); }
        }

        public static readonly DependencyProperty EditModeProperty =
                DependencyProperty.Register("EditMode",
                                            typeof(bool),
                                            typeof(DataGridEx),
                                            new PropertyMetadata(false, OnEditModeChanged));

        //This function is evoked every time EditModeProperty value is changed
        private static void OnEditModeChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
        {
            //Check the element type to which characteristics
            if (!(depObj is DataGridEx dataGridEx)) return;
            // Any value that is not a bool is ignored.
            if (!(e.NewValue is bool)) return;
            if ((bool)e.NewValue && dataGridEx.SelectedItemsList != null && dataGridEx.SelectedItemsList.Count > 0) //checking that the property is installed in true
            {
                // Layout is updated first so that row containers exist before scrolling and before
                // CurrentCell is set. The first selected item and the first column that is not
                // read-only are used. An empty selection is ignored; First throws if every column
                // is read-only.
                dataGridEx.UpdateLayout();
                //Scroll to the selected row and focus it
                dataGridEx.ScrollIntoView(dataGridEx.SelectedItemsList.Cast<object>().First(), null);
                dataGridEx.Focus();
                //Set the focus at the first editable field
                dataGridEx.CurrentCell = new DataGridCellInfo(dataGridEx.SelectedItemsList.Cast<object>().First(), dataGridEx.Columns.First(c => !c.IsReadOnly));
                //Turn edit mode
                dataGridEx.BeginEdit();
            }
        }

        /// <summary>
        /// Starts true and binds two-way by default, so a bound view-model property is updated
        /// whenever the error count crosses zero; the validate callback accepts every value.
        /// </summary>
        public bool IsValid
        {
            // Get or set value of the property
            get { return (bool)GetValue(IsValidProperty); }
            set { SetValue(IsValidProperty, value); }
        }


        // Register a new property, which can be bound to a data context
        public static readonly DependencyProperty IsValidProperty =
            DependencyProperty.Register(
            // Property name
            "IsValid",
            // Property type
            typeof(bool),
            // Owner (containing class)
            typeof(DataGridEx),
            // Metadata property
            // - Default value
            // - Properties of the mode of binding
            // We indicate that the property is used for one-or two-way binding
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault),
            // The method used for property validation
            // parameter value of object o, the value of the property
            o => true
            );

    }

    /// <summary>
    /// Set the visibility of the Crystal or Observed pattern data views
    /// Can be re-used
    /// </summary>
    public class PatternToBoolConverter : MarkupExtension, IValueConverter
    {
        static PatternToBoolConverter _converter;
        public PatternToBoolConverter() { }
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (_converter == null) { _converter = new PatternToBoolConverter(); }
            return _converter;
        }
        /// <summary>
        /// The parameter chooses which pattern type is tested: "observed" or "crystal" yield
        /// whether the value is of that type, so a null value yields false. Any other parameter,
        /// including null or a different letter case, throws on every call.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string strParam = parameter as string;
            if (strParam == "observed")
            {
                return value is CDObservedPattern;
            }
            else if (strParam == "crystal")
            {
                return value is CDCrystalPattern;
            }
            throw new Exception("PatterToBoolConverter parameter unknown");
        }

        /// <summary>
        /// Returns the bool unchanged; it is never turned back into a pattern.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// Select template for Observed Pattern Line style (None, Thin, Thick)
    /// </summary>
    public class LineStyleDataTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// A LineStyle item gets LineStyleTemplate unless it is LineStyle.None, which gets no
        /// template. A null item, an item of another type or a container that is not a
        /// FrameworkElement also gets null rather than an exception.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement elem = container as FrameworkElement;

            if (elem != null && item != null && item is LineStyle)
            {
                if ((LineStyle)(item as LineStyle?) == LineStyle.None) { return null; }
                return elem.FindResource("LineStyleTemplate") as DataTemplate;
            }

            return null;
        }
    }

    /// <summary>
    /// Select template for Parameter grid components
    /// </summary>
    public class PatternParametersDataTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Same type dispatch as the format selector but with the parameter templates; unmatched or
        /// null items get NoSelectionParameters.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            CDPattern pattern = item as CDPattern;
            if (pattern != null)
            {
                if (pattern is CDCrystalPattern)
                {
                    return (container as FrameworkElement).FindResource("CrystalPatternParametersTemplate") as DataTemplate;
                }
                else if (pattern is CDMixturePattern)
                {
                    return (container as FrameworkElement).FindResource("MixturePatternParametersTemplate") as DataTemplate;
                }
                else if (pattern is CDObservedPattern)
                {
                    return (container as FrameworkElement).FindResource("ObservedPatternParametersTemplate") as DataTemplate;
                }
            }
            return (container as FrameworkElement).FindResource("NoSelectionParameters") as DataTemplate;
        }
    }

    /// <summary>
    /// Convert between theta in radians and two theta in degrees
    /// </summary>
    public class ThetaRadiansToTwoThetaConverter : MarkupExtension, IValueConverter
    {
        static ThetaRadiansToTwoThetaConverter _converter;
        public ThetaRadiansToTwoThetaConverter() { }
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (_converter == null) { _converter = new ThetaRadiansToTwoThetaConverter(); }
            return _converter;
        }
        /// <summary>
        /// Null gives NaN. Otherwise the value is converted with the binding culture, so strings
        /// are parsed with that culture's decimal separator, then scaled by MathExtension.RadToDeg
        /// and doubled, turning theta into two-theta.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) { return Double.NaN; }
            double theta = System.Convert.ToDouble(value, culture);
            return 2 * MathExtension.RadToDeg * theta;
        }

        /// <summary>
        /// The reverse path: the two-theta value is converted with DegreesToRadians and halved;
        /// null again gives NaN.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) { return Double.NaN; }
            double twoTheta = System.Convert.ToDouble(value, culture);
            return 0.5 * twoTheta.DegreesToRadians();
        }
    }

    /// <summary>
    /// Convert the resolution value for diffraction TOF simulation
    /// </summary>
    public class ResolutionTOFConverter : MarkupExtension, IValueConverter
    {
        static ResolutionTOFConverter _converter;
        /// <summary>
        /// The real resolution range that is mapped onto 0..1 for the control; Power 2 makes the
        /// mapping a square root one way and a square the other.
        /// </summary>
        const double MinRealValue = 0.00001;
        const double MaxRealValue = 0.01;
        const double Power = 2;
        public ResolutionTOFConverter() { }
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (_converter == null) { _converter = new ResolutionTOFConverter(); }
            return _converter;
        }
        /// <summary>
        /// Clamps the input into MinRealValue..MaxRealValue, normalizes it to 0..1 and takes the
        /// square root, which spreads the small values over more of the range. For example 0.00001
        /// gives 0, 0.01 gives 1, and 0.0025075, a quarter of the way along, gives 0.5.
        /// Out-of-range input is clamped first, so 0.5 also gives 1.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) { return Double.NaN; }
            double input = System.Convert.ToDouble(value, culture);
            if (input < MinRealValue) { input = MinRealValue; }
            else if (input > MaxRealValue) { input = MaxRealValue; }
            double converted = System.Math.Pow((input - MinRealValue) / (MaxRealValue - MinRealValue), 1 / Power);
            return converted;
        }

        /// <summary>
        /// Inverse of Convert for inputs in 0..1: clamps, squares and rescales, so 0.5 becomes 0.25
        /// and then 0.00001 + 0.00999 × 0.25 = 0.0025075. Values outside 0..1 are clamped, so -1
        /// gives MinRealValue.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) { return Double.NaN; }
            double input = System.Convert.ToDouble(value, culture);
            if (input < 0) { input = 0; }
            else if (input > 1) { input = 1; }
            double converted = System.Math.Pow(input, Power);
            converted = MinRealValue + (MaxRealValue - MinRealValue) * converted;
            return converted;
        }
    }

    /// <summary>
    /// Convert wavelength in Angstroms to electron voltage
    /// </summary>
    public class WavelengthToVoltageConverter : MarkupExtension, IValueConverter
    {
        static WavelengthToVoltageConverter _converter;
        /// <summary>
        /// Physical constants in SI units: joule-seconds, metres per second, kilograms and
        /// coulombs.
        /// </summary>
        const double Planck = 6.62606896e-34;
        const double SpeedOfLight = 2.99792458e8;
        const double ElectronRestMass = 9.10938215e-31;
        const double ElectronCharge = 1.602176487e-19;
        public WavelengthToVoltageConverter() { }
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (_converter == null) { _converter = new WavelengthToVoltageConverter(); }
            return _converter;
        }
        /// <summary>
        /// The Angstrom input is scaled by 1e-10 to metres. The electron's momentum is Planck/λ, so
        /// its total energy is sqrt((m c²)² + (p c)²); subtracting the rest energy m c² leaves the
        /// kinetic energy, dividing by the electron charge gives volts and dividing by 1000 gives
        /// kilovolts. A wavelength of zero divides by zero and yields infinity rather than
        /// throwing.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) { return Double.NaN; }
            double input = System.Convert.ToDouble(value, culture) * 1e-10;
            double relativistic = System.Math.Pow(ElectronRestMass, 2) * System.Math.Pow(SpeedOfLight, 4) + System.Math.Pow(Planck, 2) * System.Math.Pow(SpeedOfLight, 2) / System.Math.Pow(input, 2);
            double volts = (Math.Sqrt(relativistic) - ElectronRestMass * System.Math.Pow(SpeedOfLight, 2)) / ElectronCharge;
            return volts / 1000;
        }

        /// <summary>
        /// Inverse path: kilovolts × 1000 × charge gives the kinetic energy E in joules, and the
        /// relativistically corrected de Broglie relation λ = h / sqrt(2 m E (1 + E / (2 m c²)))
        /// gives metres, returned in Angstroms. A voltage of zero divides by zero and yields
        /// infinity.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) { return Double.NaN; }
            double input = System.Convert.ToDouble(value, culture) * 1000 * ElectronCharge;
            double metres = Planck / Math.Sqrt(2 * ElectronRestMass * input * (1 + input / (2 * ElectronRestMass * System.Math.Pow(SpeedOfLight, 2))));
            return metres * 1e10;
        }
    }

    public class AngstromsToMicrosConverter : MarkupExtension, IValueConverter
    {
        static AngstromsToMicrosConverter _converter;
        public AngstromsToMicrosConverter() { }
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (_converter == null) { _converter = new AngstromsToMicrosConverter(); }
            return _converter;
        }

        /// <summary>
        /// Only a boxed double is scaled by 100e-6; anything else, including null, gives NaN.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double? input = value as double?;
            if (input is not null) { return 100e-6 * input; }
            return (double.NaN);
        }

        /// <summary>
        /// The value is read as a nullable decimal and converted to double before being multiplied
        /// by 10000; if the conversion throws, the original value is returned as it is.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                double micrometres = System.Convert.ToDouble(value as decimal?);
                return 10000 * micrometres;
            }
            catch { return value; }
        }
    }

    /// <summary>
    /// Provide the index for the datagrid index values
    /// </summary>
    public class SetCMIndexBehavior : Microsoft.Xaml.Behaviors.Behavior<DataGrid>
    {
        /// <summary>
        /// Subscribe to the AssociatedObject
        /// </summary>
        protected override void OnAttached()
        {
            base.OnAttached();
            // Row handling waits for the grid's Loaded event, and the LoadingRow handler is added
            // only then.
            AssociatedObject.Loaded += AssociatedObject_Loaded;
        }

        void AssociatedObject_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is DataGrid)
            {
                (sender as DataGrid).LoadingRow += Grid_LoadingRow;
            }

        }

        /// <summary>
        /// LoadingRow fires whenever a row container is prepared, including containers reused by
        /// virtualization, so the number is recomputed from the row's current index each time;
        /// GetIndex is zero-based, hence the +1, so the first row shows 1.
        /// </summary>
        void Grid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            DataGridIndexExtended.SetCMIndex(e.Row, e.Row.GetIndex() + 1);
        }

        /// <summary>
        /// Unsbuscribe from the AssociatedObject's events
        /// </summary>
        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.Loaded -= AssociatedObject_Loaded;
        }
    }

    /// <summary>
    /// Select template for simulation instrument
    /// </summary>
    public class InstrumentsDataTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// The item only has to be a SimulationType; the template itself is chosen from
        /// CDPlotSpecs.Instance.SimulationType, so the global setting, not the bound value,
        /// decides. XRD and Neutrons share TTHInstrumentTemplate. A null item gives no template,
        /// while an item of another type or a setting of None throws.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item == null) { return null; }
            if (item as SimulationType? != null)
            {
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
                    default:
                        throw new Exception("Item not valid for InstrumentsDataTemplateSelector");
                }
            }
            throw new Exception("Item not valid for InstrumentsDataTemplateSelector");
        }
    }

    /// <summary>
    /// Determines whether the Parameter panel Radio buttons show a setting or not, and sets the Inspector Tab
    /// </summary>
    [ValueConversion(typeof(int), typeof(bool))]
    public class InspectorTabChoiceConverter : MarkupExtension, IValueConverter
    {
        static InspectorTabChoiceConverter _converter;
        public InspectorTabChoiceConverter() { }
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (_converter == null) { _converter = new InspectorTabChoiceConverter(); }
            return _converter;
        }
        //value = FitInspectorVisibility
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a boxed int or the cast throws; the result is true when it equals
            // the parameter converted to an int, so with parameter "2" only the value 2 checks the
            // button.
            int intValue = (int)value;
            return System.Convert.ToInt32(parameter) == intValue;
        }

        //value = radiobutton.IsChecked
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A checked button writes its own parameter back. An unchecked one writes 1 when its
            // parameter is 0 and 0 otherwise; for example unchecking the button with parameter 0
            // gives 1, and unchecking the one with parameter 2 gives 0.
            bool isChecked = (bool)value;
            int intValue = System.Convert.ToInt32(parameter);
            if (isChecked) { return intValue; }
            return intValue == 0 ? 1 : 0;
        }
    }

    /// <summary>
    /// Choose a Template based on the class
    /// </summary>
    public class PatternDataListDataTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Same type dispatch as the other pattern selectors, except that mixture patterns get the
        /// same NoSelectionDataListTemplate as null or unmatched items.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            CDPattern pattern = item as CDPattern;
            if (pattern != null)
            {
                if (pattern is CDCrystalPattern)
                {
                    return (container as FrameworkElement).FindResource("CrystalPatternDataListTemplate") as DataTemplate;
                }
                else if (pattern is CDMixturePattern)
                {
                    return (container as FrameworkElement).FindResource("NoSelectionDataListTemplate") as DataTemplate;
                }
                else if (pattern is CDObservedPattern)
                {
                    return (container as FrameworkElement).FindResource("ObservedPatternDataListTemplate") as DataTemplate;
                }
            }
            return (container as FrameworkElement).FindResource("NoSelectionDataListTemplate") as DataTemplate;
        }
    }

    /// <summary>
    /// Look up IsReadOnly attached property, and add it to panel classes
    /// </summary>
    public class ReadOnlyPanel
    {
        /// <summary>
        /// Inherits lets one value set on a panel reach every descendant, and the default is false.
        /// The change callback runs on each element whose effective value changes, but only
        /// controls have IsEnabled updated: a read-only control is disabled.
        /// </summary>
        public static readonly DependencyProperty IsReadOnlyProperty =
        DependencyProperty.RegisterAttached("IsReadOnly",
                                            typeof(bool),
                                            typeof(ReadOnlyPanel),
                                            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits, ReadOnlyPropertyChanged));


        public static bool GetIsReadOnly(DependencyObject o)
        {
            return (bool)o.GetValue(IsReadOnlyProperty);
        }

        public static void SetIsReadOnly(DependencyObject o, bool value)
        {
            o.SetValue(IsReadOnlyProperty, value);
        }

        /// <summary>
        /// e.NewValue is the new effective value, inherited or local, so clearing the panel's value
        /// returns it to the default false and re-enables its controls.
        /// </summary>
        private static void ReadOnlyPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            if (!(o is CheckBox) && o is Control)   //Checkboxes can become readonly
            {
                (o as Control).IsEnabled = !(bool)e.NewValue;
            }
        }
    }

    /// <summary>
    /// Determine the state of a pseudo-voigt profile checkbox
    /// </summary>
    public class ProfileTypeBooleanConverter : MarkupExtension, IValueConverter
    {
        static ProfileTypeBooleanConverter _converter;
        public ProfileTypeBooleanConverter() { }
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (_converter == null) { _converter = new ProfileTypeBooleanConverter(); }
            return _converter;
        }
        /// <summary>
        /// True only for ProfileType.PseudoVoigt; any other profile, null or a value of another
        /// type gives false.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            ProfileType? profile = value as ProfileType?;
            if (profile != null && profile == ProfileType.PseudoVoigt) { return true; }
            return false;
        }

        /// <summary>
        /// Returns the checkbox state unchanged rather than a ProfileType.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    /// <summary>
    /// Display (U,V,W) for vector type or (h,k,l) for plane normal type
    /// </summary>
    [ValueConversion(typeof(VectorType), typeof(string))]
    public class PreferredOrientationVectorTypeConverter : MarkupExtension, IValueConverter
    {
        static PreferredOrientationVectorTypeConverter _converter;
        public PreferredOrientationVectorTypeConverter() { }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (_converter == null) { _converter = new PreferredOrientationVectorTypeConverter(); }
            return _converter;
        }

        /// <summary>
        /// The parameter picks the component: 0 and 1 give the first two letters and any other
        /// number the third. Convert.ToInt32 turns a null parameter into 0 and throws on one it
        /// cannot convert, even before the value is checked. A value that is neither
        /// VectorType.PlaneNormal nor LatticeVector, including null, gives an empty string.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            VectorType? type = value as VectorType?;
            int paramInt = System.Convert.ToInt32(parameter);
            if (type == VectorType.PlaneNormal)
            {
                switch (paramInt)
                {
                    case 0:
                        return "h";
                    case 1:
                        return "k";
                    default:    //2
                        return "l";
                }
            }
            else if (type == VectorType.LatticeVector)
            {
                switch (paramInt)
                {
                    case 0:
                        return "U";
                    case 1:
                        return "V";
                    default:    //2
                        return "W";
                }
            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// Returns the letter unchanged; the vector type is never set from the label.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }

    #endregion
}
