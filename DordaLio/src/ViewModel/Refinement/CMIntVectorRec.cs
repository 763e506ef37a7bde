/*
 * Mutable integer x, y, z triple that converts to and from CMIntVector by copying each component.
 */
using CymeTec;

namespace DordaLio.ViewModel.Refinement
{
	public struct CMIntVectorRec
	{
		public int x;
		public int y;
		public int z;

		public CMIntVectorRec(int x, int y, int z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public CMIntVectorRec(CMIntVector vec)
		{
			this.x = vec.X;
			this.y = vec.Y;
			this.z = vec.Z;
		}

		/// <summary>
		/// Builds a new CMIntVector from the current fields, so later field changes don't alter it.
		/// </summary>
		public CMIntVector ToVector()
		{
			return new CMIntVector(this.x, this.y, this.z);
		}
	}
}
