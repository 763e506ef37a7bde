/*
 * Model-level enums and the pattern factory interface. Several enums fix explicit numbers, and
 * some leave zero without a named member. Those enums therefore default to a value that matches no
 * name.
 */
namespace DordaLio.Model
{
	public enum AxisType
	{
		None,
		TTH, 
		D,
		DStar,
		TOF,
		EDX,
		Q
	}

	/// <summary>
	/// NewCrystalPatternWithoutSerie and CreateSerieForCrystalPattern both return CDCrystalPattern.
	/// The second takes an already created pattern, so creation can be split across two calls.
	/// </summary>
	public interface IPatternFactory
	{
		CMCrystal NewCrystal();
		CDCrystalPattern NewCrystalPattern(CMCrystal crystal, string name, bool visible = true);
		CDObservedPattern NewObservedPattern(System.Collections.Generic.IList<CymeTec.DataPoint> points, string name, bool visible = true);
		CDMixturePattern NewMixturePattern(System.Collections.Generic.IList<CymeTec.DataPoint> points, string name, bool visible = true);
		CDCrystalPattern NewCrystalPatternWithoutSerie(CMCrystal crystal, string name, bool visible = true);
		CDCrystalPattern CreateSerieForCrystalPattern(CDCrystalPattern pattern, string name, bool visible = true);
	}

	//----------------------------------------------------------------------------------------
	// Other stuff
	//----------------------------------------------------------------------------------------

	public enum LabelType
	{
		None,
		TwoTheta,
		DSpacing,
		HKL,
		Blank,
		Phasename,
	}

	public enum PreferredOrientationType
	{
		/// <summary>
		/// There is no member at 0, so default(PreferredOrientationType) matches no name.
		/// </summary>
		Plates = 1,
		Needles = 2,
	}

	public enum ProfileType
	{
		/// <summary>
		/// There is also no zero member here; Delta starts at 1.
		/// </summary>
		Delta = 0x01,
		Lorentzian = 0x02,
		Gaussian = 0x03,
		PseudoVoigt = 0x04
	}

	public enum RadiationType
	{
		/// <summary>
		/// The order here is Electrons 1, XRays 2, Neutrons 3. SCScatteringFactorType uses XRays 1,
		/// Electrons 2, Neutrons 3, so the numbers of the two enums do not line up.
		/// </summary>
		Undefined = 0,
		Electrons,					// recorded with EDX, Electron Diffraction, or Aberation-corrected STEM
		XRays,						// recorded with X-rays
		Neutrons					// recorded with neutrons
	}

	public enum SCScatteringFactorAxisType
	{
		kScatteringFactorAxisTypeUndefined = 0,
		kScatteringFactorAxisTypeDStar,
		kScatteringFactorAxisTypeSinThetaOverLambda
	}
	
	public enum SCScatteringFactorType
	{
		kScatteringFactorTypeUndefined = 0,
		kScatteringFactorTypeXRays,
		kScatteringFactorTypeElectrons,
		kScatteringFactorTypeNeutrons
	}
	public enum SimulationType
	{
		None = 0,
		XRD,
		Neutrons,
		EDX,
		TOF,
		TEM
	}

	public enum VectorType
	{
		PlaneNormal = 1,
		LatticeVector = 2
	}
}
