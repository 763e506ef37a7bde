/*
 * Enumerations that take their values from declaration order, starting at zero. Every one except
 * CDLegacyAxisType has a None member at zero, so a default or zero value reads as None.
 */
namespace DordaLio.Files
{
	enum CDLegacyADPType
	{
		kLegacyADPTypeNone,
		kLegacyADPTypeUiso,
		kLegacyADPTypeUij,
		kLegacyADPTypeBeta_ij
	}

	enum CDLegacyAxisType
	{
		/// <summary>
		/// kLegacyAxisTypeTwoTheta is 0 here, but in the model's AxisType None is 0 and TTH is 1,
		/// so a plain numeric cast between the two shifts each axis by one.
		/// </summary>
		kLegacyAxisTypeTwoTheta,
		kLegacyAxisTypeDSpacing,
		kLegacyAxisTypeReciprocalD,
		kLegacyAxisTypeTOF,
		kLegacyAxisTypeEnergy
	}

	enum CDLegacyLineStyle
	{
		kLegacyLineStyleNone,
		kLegacyLineStyleDashed,
		kLegacyLineStyleSolid
	}

	enum CDLegacyOverlayPeakStyle
	{
		kLegacyOverlayPeakStyleNone,
		kLegacyOverlayPeakStyleMarkers,
		kLegacyOverlayPeakStyleDashed,
		kLegacyOverlayPeakStyleSolid,
		kLegacyOverlayPeakStyleFilled
	}

	enum CDLegacyPatternType
	{
		kLegacyPatternTypeNone,
		kLegacyPatternTypeCrystal,
		kLegacyPatternTypeDataset
	}

	enum CDLegacyPlotStyle
	{
		kLegacyPlotStyleNone,
		kLegacyPlotStyleCrosses,
		kLegacyPlotStyleDots,
		kLegacyPlotStyleSquares,
		kLegacyPlotStyleLines,
		kLegacyPlotStyleLinesAndCrosses,
		kLegacyPlotStyleLinesAndDots,
		kLegacyPlotStyleLinesAndSquares,
		kLegacyPlotStyleFilled,
		kLegacyPlotStyleTranslucent
	}

	enum CDLegacyProfileType
	{
		/// <summary>
		/// Delta through PseudoVoigt are 1 to 4, the same numbers as the model's ProfileType.
		/// </summary>
		kLegacyProfileTypeNone, 
		kLegacyProfileTypeDelta, 
		kLegacyProfileTypeLorentzian,
		kLegacyProfileTypeGaussian,
		kLegacyProfileTypePseudoVoigt
	}

	enum CDLegacyRadiationType
	{
		/// <summary>
		/// XRays is 1 and Neutrons is 2 here, while the model's RadiationType has XRays 2 and
		/// Neutrons 3.
		/// </summary>
		kLegacyRadiationTypeNone,
		kLegacyRadiationTypeXRays,
		kLegacyRadiationTypeNeutrons
	}
}
