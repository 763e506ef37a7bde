/*
 * Holds three strings plus an integer rot matrix and a trans vector.
 */
namespace DordaLio.ViewModel.Refinement
{
	public struct RefinementSymmetryOperator
	{
		public string xString;
		public string yString;
		public string zString;
		public CMIntMatrixRec rot;
		public CMVectorRec trans;
	}
}
