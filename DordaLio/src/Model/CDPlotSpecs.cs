using System;
using System.ComponentModel;

namespace DordaLio.Model
{
    /// <summary>
    /// The experiment and plot settings shared by every pattern: the simulation type (which sets
    /// the radiation), the x axis and its ranges, the wavelengths and instrument geometry, the
    /// peak shape and widths, and the conversions between the axis x and the d-spacing.
    /// <para>
    /// Every settable property raises <see cref="PropertyChanged"/> when its value changes (the
    /// notification is woven by PropertyChanged.Fody), and so do the derived ones
    /// (<see cref="RadiationType"/>, <see cref="DeltaX"/>, <see cref="XUnits"/>) when what they
    /// are made of changes; the main window recalculates every pattern on it.
    /// </para>
    /// <para>
    /// Units of x by axis type: <see cref="AxisType.TTH"/> 2θ in degrees, <see cref="AxisType.D"/>
    /// d in Å, <see cref="AxisType.DStar"/> d* = 1/d in Å⁻¹, <see cref="AxisType.Q"/> Q = 2π/d in
    /// Å⁻¹, <see cref="AxisType.TOF"/> time of flight in ms, <see cref="AxisType.EDX"/> photon
    /// energy in keV.
    /// </para>
    /// </summary>
    public class CDPlotSpecs : INotifyPropertyChanged
    {
        /// <summary>
        /// hc/2 in keV·Å: a reflexion at d seen at a fixed Bragg angle θ has E = HcOverTwo/(d·sinθ).
        /// </summary>
        private const double HcOverTwo = 6.19921;

        /// <summary>
        /// 2·m_n/h in ms per m·Å: a neutron diffracted at d and Bragg angle θ after a flight path
        /// L arrives at t = TOFConstant·L·sinθ·d.
        /// </summary>
        private const double TOFConstant = 0.505556;

        /// <summary>Degrees in one radian.</summary>
        private const double DegreesPerRadian = 180.0 / Math.PI;

        /// <summary>
        /// Raised for the property that changed. <see cref="PlotSpecsPropertyChangedName"/> stands
        /// for all of them at once.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The property name that stands for every plot setting at once: a listener handed it
        /// applies all of them.
        /// </summary>
        public static string PlotSpecsPropertyChangedName { get; } = "PlotSpecs";

        /// <summary>Gets the settings shared by the whole application.</summary>
        public static CDPlotSpecs Instance { get; } = new CDPlotSpecs();

        /// <summary>
        /// Initializes the settings to Cu Kα X-ray diffraction on a 2θ axis from 5° to 90°, with
        /// pseudo-Voigt peaks.
        /// </summary>
        private CDPlotSpecs()
        {
            SimulationType = SimulationType.XRD;
            ProfileType = ProfileType.PseudoVoigt;
            AxisType = AxisType.TTH;
            XMin = 5.0;
            XMax = 90.0;
            XMinLimit = 5.0;
            XMaxLimit = 90.0;
            NumProfilePoints = 8501;
            PeakWidthTTH = 0.1;
            PeakWidthEDX = 0.2;
            PeakWidthTEM = 0.01;
            Eta = 0.5;
            Monochromatic = true;
            Lambda = 1.5406;
            Lambda2 = 1.5444;
            LambdaRatio = 0.5;
            LambdaTEM = 0.02508;
            DMin = 0.5;
            RestrictNumReflexions = false;
            MaxNumReflexions = 1000;
            ThetaEDX = 5.0 * Math.PI / 180.0;
            ThetaTOF = Math.PI / 4.0;
            DistanceTOF = 10.0;
            ResolutionTOF = 0.0025;
        }

        #region Experiment

        /// <summary>
        /// Gets or sets the kind of experiment simulated. A change keeps the d-spacings of the
        /// calculated range, and moves an axis that the new type excludes (2θ for EDX and TOF,
        /// energy and time of flight for the other types, as SimulationTypeToBoolConverter
        /// decides) to the type's own: energy for EDX, time of flight for TOF, 2θ for the others.
        /// </summary>
        public SimulationType SimulationType { get; set; }

        private void OnSimulationTypeChanged(SimulationType before, SimulationType after)
        {
            KeepRange(AxisType, before);
            AxisType own = after == SimulationType.EDX ? AxisType.EDX : after == SimulationType.TOF ? AxisType.TOF : AxisType.TTH;
            if (AxisType != own && (AxisType == AxisType.TTH || AxisType == AxisType.EDX || AxisType == AxisType.TOF))
            {
                AxisType = own;
            }
        }

        /// <summary>
        /// Gets the radiation of the simulation type: X-rays for XRD and EDX, neutrons for
        /// constant-wavelength neutrons and TOF, electrons for TEM, undefined for none.
        /// </summary>
        public RadiationType RadiationType
        {
            get
            {
                switch (SimulationType)
                {
                    case SimulationType.XRD:
                    case SimulationType.EDX:
                        return RadiationType.XRays;
                    case SimulationType.Neutrons:
                    case SimulationType.TOF:
                        return RadiationType.Neutrons;
                    case SimulationType.TEM:
                        return RadiationType.Electrons;
                    default:
                        return RadiationType.Undefined;
                }
            }
        }

        /// <summary>Gets or sets the peak shape of the calculated profiles.</summary>
        public ProfileType ProfileType { get; set; }

        /// <summary>
        /// Gets or sets the pseudo-Voigt mixing, from 0 (all Gaussian) to 1 (all Lorentzian).
        /// </summary>
        public double Eta { get; set; }

        /// <summary>
        /// Gets or sets whether only <see cref="Lambda"/> is used; when false a second line at
        /// <see cref="Lambda2"/> is added (X-rays).
        /// </summary>
        public bool Monochromatic { get; set; }

        /// <summary>Gets or sets the (first) wavelength of X-rays and neutrons, in Å.</summary>
        public double Lambda { get; set; }

        /// <summary>Gets or sets the second wavelength, in Å, used when not <see cref="Monochromatic"/>.</summary>
        public double Lambda2 { get; set; }

        /// <summary>
        /// Gets or sets the intensity of the <see cref="Lambda2"/> line relative to the
        /// <see cref="Lambda"/> line (0.5 for Kα2/Kα1).
        /// </summary>
        public double LambdaRatio { get; set; }

        /// <summary>
        /// Gets or sets the electron wavelength of TEM, in Å (0.02508 Å for 200 kV; the dialog
        /// shows it as a voltage through WavelengthToVoltageConverter).
        /// </summary>
        public double LambdaTEM { get; set; }

        /// <summary>Gets or sets the fixed Bragg angle θ of energy-dispersive diffraction, in radians.</summary>
        public double ThetaEDX { get; set; }

        /// <summary>
        /// Gets or sets the Bragg angle θ of the time-of-flight detector, in radians (half its 2θ).
        /// </summary>
        public double ThetaTOF { get; set; }

        /// <summary>Gets or sets the total flight path of time-of-flight neutrons, in m.</summary>
        public double DistanceTOF { get; set; }

        /// <summary>
        /// Gets or sets the time-of-flight resolution Δt/t (dimensionless, the FWHM relative to
        /// the flight time; the dialog offers 1e-5 to 1e-2).
        /// </summary>
        public double ResolutionTOF { get; set; }

        #endregion

        #region Reflexions

        /// <summary>Gets or sets the smallest d-spacing of the reflexions generated, in Å.</summary>
        public double DMin { get; set; }

        /// <summary>Gets or sets whether the reflexion list is capped at <see cref="MaxNumReflexions"/>.</summary>
        public bool RestrictNumReflexions { get; set; }

        /// <summary>Gets or sets the most reflexions kept when <see cref="RestrictNumReflexions"/> is set.</summary>
        public uint MaxNumReflexions { get; set; }

        #endregion

        #region Axis, ranges and sampling

        /// <summary>
        /// Gets or sets the quantity plotted along x. A change keeps the d-spacings of the
        /// calculated range.
        /// </summary>
        public AxisType AxisType { get; set; }

        private void OnAxisTypeChanged(AxisType before, AxisType after)
        {
            KeepRange(before, SimulationType);
        }

        /// <summary>
        /// Gives <see cref="XMinLimit"/> and <see cref="XMaxLimit"/>, read on the axis and for the
        /// simulation type given, the positions of the same d-spacings on the current ones; a
        /// limit with no such position is kept.
        /// </summary>
        private void KeepRange(AxisType axis, SimulationType type)
        {
            double min = XForDSpacing(DSpacingForX(XMinLimit, axis, type), AxisType, SimulationType);
            double max = XForDSpacing(DSpacingForX(XMaxLimit, axis, type), AxisType, SimulationType);
            if (!double.IsNaN(min) && !double.IsInfinity(min) && !double.IsNaN(max) && !double.IsInfinity(max))
            {
                XMinLimit = Math.Min(min, max);
                XMaxLimit = Math.Max(min, max);
            }
        }

        /// <summary>Gets or sets the low end of the plotted x range, in the units of <see cref="AxisType"/>.</summary>
        public double XMin { get; set; }

        /// <summary>Gets or sets the high end of the plotted x range, in the units of <see cref="AxisType"/>.</summary>
        public double XMax { get; set; }

        /// <summary>
        /// Gets or sets the low end of the calculated x range, in the units of
        /// <see cref="AxisType"/>: the first profile point.
        /// </summary>
        public double XMinLimit { get; set; }

        /// <summary>
        /// Gets or sets the high end of the calculated x range, in the units of
        /// <see cref="AxisType"/>: the last profile point.
        /// </summary>
        public double XMaxLimit { get; set; }

        /// <summary>Gets or sets the number of points of a calculated profile.</summary>
        public uint NumProfilePoints { get; set; }

        /// <summary>
        /// Gets the step between profile points, which run from <see cref="XMinLimit"/> to
        /// <see cref="XMaxLimit"/> inclusive: (XMaxLimit − XMinLimit)/(NumProfilePoints − 1), or 0
        /// for fewer than two points.
        /// </summary>
        public double DeltaX
        {
            get
            {
                if (NumProfilePoints < 2)
                {
                    return 0.0;
                }
                return (XMaxLimit - XMinLimit) / (NumProfilePoints - 1);
            }
        }

        /// <summary>
        /// Gets the units of x for <see cref="AxisType"/>: "°", "Å", "Å⁻¹" (d* and Q), "ms" or
        /// "keV"; empty for none.
        /// </summary>
        public string XUnits
        {
            get
            {
                switch (AxisType)
                {
                    case AxisType.TTH:
                        return "°";
                    case AxisType.D:
                        return "Å";
                    case AxisType.DStar:
                    case AxisType.Q:
                        return "Å⁻¹";
                    case AxisType.TOF:
                        return "ms";
                    case AxisType.EDX:
                        return "keV";
                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// Tells the listeners to relabel the x axis from <see cref="AxisType"/> and
        /// <see cref="XUnits"/> (raises <see cref="PropertyChanged"/> for XUnits), without
        /// changing any setting.
        /// </summary>
        public void ResetAxisLabels()
        {
            OnPropertyChanged(nameof(XUnits));
        }

        #endregion

        #region Peak widths

        /// <summary>Gets or sets the instrumental FWHM of X-ray and neutron peaks, in degrees 2θ.</summary>
        public double PeakWidthTTH { get; set; }

        /// <summary>Gets or sets the instrumental FWHM of energy-dispersive peaks, in keV.</summary>
        public double PeakWidthEDX { get; set; }

        /// <summary>Gets or sets the instrumental FWHM of electron (TEM) peaks, in d* (Å⁻¹).</summary>
        public double PeakWidthTEM { get; set; }

        /// <summary>
        /// The instrumental FWHM of a peak at position <paramref name="twoTheta"/>, both in the
        /// simulation type's own coordinate (the one a reflexion's TwoTheta holds): 2θ in degrees
        /// for XRD and neutrons (<see cref="PeakWidthTTH"/>), keV for EDX
        /// (<see cref="PeakWidthEDX"/>), d* in Å⁻¹ for TEM (<see cref="PeakWidthTEM"/>), and ms
        /// for TOF (<see cref="ResolutionTOF"/> times the flight time).
        /// </summary>
        /// <param name="twoTheta">The peak position.</param>
        /// <returns>The FWHM, in the units of the position.</returns>
        public double InstrumentalBroadening(double twoTheta)
        {
            switch (SimulationType)
            {
                case SimulationType.EDX:
                    return PeakWidthEDX;
                case SimulationType.TEM:
                    return PeakWidthTEM;
                case SimulationType.TOF:
                    return ResolutionTOF * Math.Abs(twoTheta);
                default:
                    return PeakWidthTTH;
            }
        }

        /// <summary>
        /// Converts a peak width (FWHM) from the units of one axis to another, to first order, at
        /// the d-spacing of the centre of the plotted range ((<see cref="XMin"/> + <see cref="XMax"/>)/2
        /// on the current axis). 2θ uses the wavelength of the simulation type (<see cref="LambdaTEM"/>
        /// for TEM, <see cref="Lambda"/> otherwise). NaN if that centre has no d-spacing.
        /// </summary>
        /// <param name="width">The width, in the units of <paramref name="fromAxis"/>.</param>
        /// <param name="fromAxis">The axis the width is given on.</param>
        /// <param name="toAxis">The axis wanted.</param>
        /// <returns>The width in the units of <paramref name="toAxis"/>.</returns>
        public double ConvertPeakWidth(double width, AxisType fromAxis, AxisType toAxis)
        {
            if (fromAxis == toAxis)
            {
                return width;
            }
            double d = DSpacingForX(0.5 * (XMin + XMax));
            if (!(d > 0.0) || double.IsInfinity(d))
            {
                return double.NaN;
            }
            return width * Math.Abs(SlopeForDSpacing(toAxis, d) / SlopeForDSpacing(fromAxis, d));
        }

        #endregion

        #region Conversions

        /// <summary>
        /// The d-spacing, in Å, of position <paramref name="x"/> on the current
        /// <see cref="AxisType"/>: d = λ/(2 sin θ) on 2θ, 1/x on d*, 2π/x on Q, t/(0.505556·L·sin θ)
        /// on TOF, 6.19921/(E·sin θ) on energy. With no axis x is taken as d. Negative positions
        /// give negative spacings; a 2θ or d* of 0 gives infinity.
        /// </summary>
        /// <param name="x">The position, in <see cref="XUnits"/>.</param>
        /// <returns>The d-spacing, in Å.</returns>
        public double DSpacingForX(double x)
        {
            return DSpacingForX(x, AxisType, SimulationType);
        }

        private double DSpacingForX(double x, AxisType axis, SimulationType type)
        {
            switch (axis)
            {
                case AxisType.TTH:
                    return WavelengthForTwoTheta(type) / (2.0 * Math.Sin(0.5 * x / DegreesPerRadian));
                case AxisType.DStar:
                    return 1.0 / x;
                case AxisType.Q:
                    return 2.0 * Math.PI / x;
                case AxisType.TOF:
                    return x / TOFForDSpacing(1.0);
                case AxisType.EDX:
                    return HcOverTwo / (x * Math.Sin(ThetaEDX));
                default:
                    return x;
            }
        }

        /// <summary>
        /// The position on the current <see cref="AxisType"/> of d-spacing
        /// <paramref name="dSpacing"/>; the inverse of <see cref="DSpacingForX"/>. On 2θ it is NaN
        /// when d is below half the wavelength.
        /// </summary>
        /// <param name="dSpacing">The d-spacing, in Å.</param>
        /// <returns>The position, in <see cref="XUnits"/>.</returns>
        public double XForDSpacing(double dSpacing)
        {
            return XForDSpacing(dSpacing, AxisType, SimulationType);
        }

        private double XForDSpacing(double dSpacing, AxisType axis, SimulationType type)
        {
            switch (axis)
            {
                case AxisType.TTH:
                    return 2.0 * Math.Asin(WavelengthForTwoTheta(type) / (2.0 * dSpacing)) * DegreesPerRadian;
                case AxisType.DStar:
                    return 1.0 / dSpacing;
                case AxisType.Q:
                    return 2.0 * Math.PI / dSpacing;
                case AxisType.TOF:
                    return TOFForDSpacing(dSpacing);
                case AxisType.EDX:
                    return HcOverTwo / (dSpacing * Math.Sin(ThetaEDX));
                default:
                    return dSpacing;
            }
        }

        /// <summary>
        /// The neutron time of flight, in ms, of d-spacing <paramref name="dSpacing"/>:
        /// t = 0.505556·<see cref="DistanceTOF"/>·sin <see cref="ThetaTOF"/>·d. TOFForDSpacing(1)
        /// × 1000 is the GSAS DIFC in µs/Å.
        /// </summary>
        /// <param name="dSpacing">The d-spacing, in Å.</param>
        /// <returns>The flight time, in ms.</returns>
        public double TOFForDSpacing(double dSpacing)
        {
            return TOFConstant * DistanceTOF * Math.Sin(ThetaTOF) * dSpacing;
        }

        /// <summary>
        /// |dx/dd| on an axis at d-spacing <paramref name="d"/>, in the units of x per Å.
        /// </summary>
        private double SlopeForDSpacing(AxisType axis, double d)
        {
            switch (axis)
            {
                case AxisType.TTH:
                    {
                        // 2θ = 2 asin(λ/2d), so |d(2θ)/dd| = λ/(d² cos θ) radians per Å.
                        double sinTheta = WavelengthForTwoTheta(SimulationType) / (2.0 * d);
                        double cosTheta = Math.Sqrt(1.0 - sinTheta * sinTheta);
                        return WavelengthForTwoTheta(SimulationType) / (d * d * cosTheta) * DegreesPerRadian;
                    }
                case AxisType.DStar:
                    return 1.0 / (d * d);
                case AxisType.Q:
                    return 2.0 * Math.PI / (d * d);
                case AxisType.TOF:
                    return TOFForDSpacing(1.0);
                case AxisType.EDX:
                    return HcOverTwo / (d * d * Math.Sin(ThetaEDX));
                default:
                    return 1.0;
            }
        }

        /// <summary>The wavelength, in Å, that a 2θ axis uses: the electron one for TEM.</summary>
        private double WavelengthForTwoTheta(SimulationType type)
        {
            return type == SimulationType.TEM ? LambdaTEM : Lambda;
        }

        #endregion

        /// <summary>
        /// A copy of every setting, with no listeners: changing it leaves this instance and its
        /// listeners alone.
        /// </summary>
        /// <returns>The copy.</returns>
        public CDPlotSpecs Clone()
        {
            var clone = (CDPlotSpecs)MemberwiseClone();
            clone.PropertyChanged = null;
            return clone;
        }

        /// <summary>Raises <see cref="PropertyChanged"/>.</summary>
        /// <param name="propertyName">The name of the property that changed.</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
