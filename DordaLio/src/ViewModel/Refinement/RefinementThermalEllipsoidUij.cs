/*
 * Pairs a scalar uIso with a CMMatrixRec uAni.
 */
namespace DordaLio.ViewModel.Refinement
{
	public struct RefinementThermalEllipsoidUij
	{
		public double 			uIso;
		public CMMatrixRec 		uAni;
	}
}
