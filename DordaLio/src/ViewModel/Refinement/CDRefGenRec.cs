/*
 * Holds an integer vector with its dSpacing, multiplicity and an int n.
 */
namespace DordaLio.ViewModel.Refinement
{
	public struct CDRefGenRec
	{
		public CMIntVectorRec vec;
		public double dSpacing;
		public int multiplicity;
		public int n;
	}
}
