using System.ComponentModel;

namespace DordaLio.ViewModel
{
	/// <summary>
	/// Description carries display text that can differ from the member name, e.g. MatchElements
	/// reads "Elements Match".
	/// </summary>
	public enum AdvancedSearchFormulaMode
	{
		[Description("Elements")]
		Elements = 0,
		[Description("Elements Match")]
		MatchElements = 1,
		[Description("Formula Match")]
		Formula = 2
	}

	public enum AdvancedSearchLocation
	{
		All = 0,
		Selected = 1
	}

	public enum AdvancedSearchMode
	{
		Filename = 0,
		Notes = 1,
		FormulaE = 2,
		Auto = 3
	}

	public enum CDPeaksControllerSortType
	{
		kSortPeaksUndefined = 0,
		kSortPeaksByXValue,
		kSortPeaksByDSpacing,
		kSortPeaksByIntensity
	}

	public enum GalleryCollection
	{
		None = 0,
		Example,
		Tutorial,
		VideoTutorials,
		Recent,
		Documentation,
		Support
	}

	/// <summary>
	/// Default is 0, One is 1 and Second is 2, so the numbered choices equal their Description
	/// text.
	/// </summary>
	public enum OriginChoice
	{
		[Description("Default")]
		Default = 0,
		[Description("1")]
		One,
		[Description("2")]
		Second
	}

	/// <summary>
	/// Error is 0, so an unset status reads as an error rather than Continue.
	/// </summary>
	public enum RefinementCycleStatus
	{
		RefinementCycleError = 0,
		RefinementCycleConverged = 1,
		RefinementCycleContinue,
		RefinementCycleDecreasingChi2Failed
	}

	/// <summary>
	/// The first member is 0, so an unset code reads as an invalid profile parameter, not
	/// RefinementGenericError.
	/// </summary>
	public enum RefinementErrorCode
	{
		RefinementInvalidProfileParameterError = 0,
		RefinementNegativeCovarianceDiagonalError,
		RefinementCannotEstimateUncertaintiesError,
		RefinementZeroDiagonalElementError,
		RefinementMatrixIsSingularError,
		RefinementDiffractCrystalError,
		RefinementNaNDetectedError,
		RefinementInfinityDetectedError,
		RefinementInsufficentDataPointsError,
		RefinementCrystalConversionError,
		RefinementGenericError
	}

	/// <summary>
	/// Values are implicit, from 0 for Unavailable to 5 for RunningAutoCycle.
	/// </summary>
	public enum RefinementMode
	{
		Unavailable,						// refinement is not available
		ReadyToLoadParameters,				// ready to load parameters
		LoadingParameters,					// parameters have been loaded
		ReadyForCycle,						// parameters have loaded and the refinement cycle can be run
		RunningManualCycle,						// refinement cycle running
		RunningAutoCycle			// auto refining
	}

	/// <summary>
	/// Axis indices 0 to 2 share values with Fixed, DeltaX and HalfDeltaX. A stored 1 cannot tell
	/// DeltaX from the Y index, and ToString may show either name.
	/// </summary>
	public enum RefinementSiteAxisConstraints
	{
		RefinementSiteAxisConstrainFixed = 0,			// site axis cannot move
		RefinementSiteAxisConstrainDeltaX = 1,			// site axis can only move in + direction
		RefinementSiteAxisConstrainMinusDeltaX = -1,	// site axis can only move in - direction
		RefinementSiteAxisConstrainHalfDeltaX = 2,		// site axis can only move in + direction, at half delta X speed
		RefinementSiteAxisFree3 = 3,					// can move in 3D
		RefinementSiteAxisFree5 = 5,					// can move in 3D, but Uij tensor can also be refined
		RefinementSiteXAxisIndex = 0,
		RefinementSiteYAxisIndex = 1,
		RefinementSiteZAxisIndex = 2
	}

	public enum SiteType
	{
		None,
		Uiso,
		Uij
	}
}
