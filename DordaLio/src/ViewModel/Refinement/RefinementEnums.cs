/*
 * Enums and one interface for refinement. Some members are aliases that share a number, and some
 * values are bit patterns meant to be combined.
 */
namespace DordaLio.ViewModel.Refinement
{
	public enum CDDisplacementParameterType
	{
		kDisplacementTypeUiso = 0,
		kDisplacementTypeU1,
		/// <summary>
		/// Each alias shares its number with the Un member before it: U11 is 1, U22 2, U33 3, U23
		/// 4, U13 5, U12 6. A switch cannot list both names of a pair as separate cases, and
		/// ToString may return either name.
		/// </summary>
		kDisplacementTypeU11 = kDisplacementTypeU1,
		kDisplacementTypeU2,
		kDisplacementTypeU22 = kDisplacementTypeU2,
		kDisplacementTypeU3,
		kDisplacementTypeU33 = kDisplacementTypeU3,
		kDisplacementTypeU4,
		kDisplacementTypeU23 = kDisplacementTypeU4,
		kDisplacementTypeU5,
		kDisplacementTypeU13 = kDisplacementTypeU5,
		kDisplacementTypeU6,
		kDisplacementTypeU12 = kDisplacementTypeU6,
		/// <summary>
		/// Uij is fixed at 7, one past U6.
		/// </summary>
		kDisplacementTypeUij = 7
	}

	public enum CDParameterMode
	{
		kParameterModeLocked = 0x0000,  //	The parameter cannot be changed
		kParameterModeTrackMasterValue = 0x0001,// The parameter tracks the master
		kParameterModeTrackMasterShift = 0x0002,  // The parameter tracks the master, but can be shifted
		/// <summary>
		/// Free (3) equals TrackMasterValue | TrackMasterShift bit for bit, and Locked is 0.
		/// </summary>
		kParameterModeFree = 0x0003	//The parameter can be changed
	}

	public enum CDParameterType
	{
		kParameterTypeNone = 0x00,
		kParameterTypeScale = 0x01,
		kParameterTypeBackground = 0x02,
		kParameterTypeInstrument = 0x03,
		kParameterTypeUnitCell = 0x04,
		kParameterTypeSiteXYZ = 0x05,
		kParameterTypeSiteThermalEllipsoid = 0x06,
		kParameterTypeSiteOccupancy = 0x07,
		kParameterTypeLength = 0x08,
		kParameterTypeAngle = 0x09,
		kParameterTypeCrystalOffset = 0x0A,
		kParameterTypeCrystalUpsP = 0x0B
	}

	public enum CDRefinementParameterFlags
	{
		kRefinementParameterNoFlags = 0x000,
		kRefinementParameterRefinableFlag = 0x001,
		kRefinementParameterAllowIncludeFlag = 0x002,
		kRefinementParameterAllowLimitEditingFlag = 0x004,
		/// <summary>
		/// AllFlags (0x007) covers only Refinable, AllowInclude and AllowLimitEditing. Masking with
		/// it drops ForbidInclude 0x008, AllowExclude 0x010 and IsOptional 0x020.
		/// </summary>
		kRefinementParameterAllFlags = 0x007,
		kRefinementParameterForbidIncludeFlag = 0x008,
		kRefinementParameterAllowExcludeFlag = 0x010,
		IsOptional = 0x020
	}

	public enum GraphStyle
	{
		None,
		Lines,
		Markers,
		LinesMarkers
	}

	public interface IRefinementCorrelationView
	{
		/// <summary>
		/// The correlation matrix arrives as a pointer-sized integer together with the parameter
		/// list.
		/// </summary>
		void RequestUpdateForMatrix(nint newCorrelationMatrix, System.Collections.Generic.List<CDRefinementParameter> parameters);
		void RequestClearCorrelationMatrix();
	}

	public enum RefinementProfileType
	{
		kRefinementConstantWavelengthGaussianProfile = 0,
		kRefinementConstantWavelengthLorentzianProfile = 1,
		kRefinementConstantWavelengthPseudoVoigtProfile = 2,
		kRefinementTimeOfFlightProfile1 = 3,
		kRefinementTimeOfFlightProfile2 = 4
	}

	public enum RefinementType
	{
		/// <summary>
		/// The values 1, 2 and 4 are distinct bits, so 0 and 3 match no member.
		/// </summary>
		kRefinementTypeConstantWavelengthXRays = 1,
		kRefinementTypeConstantWavelengthNeutrons = 2,
		kRefinementTypeTimeOfFlightNeutrons = 4,
	}
}
