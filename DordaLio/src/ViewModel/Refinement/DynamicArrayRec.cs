using System.Runtime.InteropServices;

namespace DordaLio.ViewModel.Refinement
{
	/// <summary>
	/// Only indexes below count hold entries, e.g. count 3 with capacity 8 leaves 5 free slots.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct DynamicArrayRec
	{
		public int	count;
		public int	capacity;
		public nint	objects;
	}
}
