using System.Runtime.InteropServices;

namespace DordaLio.ViewModel.Refinement
{
	public struct RefinementAtom
	{
		public double		x;
		public double		y;
		public double		z;
		public nint			symmetryOperator;                          // which symmetry operator produced this atom
	}

	/// <summary>
	/// Three one-byte flags come first, so under default packing b starts at offset 8 after five
	/// padding bytes.
	/// </summary>
	public struct RefinementAtomicScatteringFactor
	{
		[MarshalAs(UnmanagedType.I1)]
		public bool hasB;
		[MarshalAs(UnmanagedType.I1)]
		public bool hasXHi;
		[MarshalAs(UnmanagedType.I1)]
		public bool hasXLo;
		public double b;
		public double xHi0;
		public double xHi1;
		public double xHi2;
		public double xHi3;
		public double xLo0;
		public double xLo1;
		public double xLo2;
		public double xLo3;
		public double xLo4;
		public double xLo5;
		public double xLo6;
		public double xLo7;
		public double xLo8;
	}

	/// <summary>
	/// Pointer fields are nint, so this record's size and offsets differ between 32- and 64-bit
	/// processes.
	/// </summary>
	public struct RefinementSite
	{
		public double 		x;
		public double 		y;
		public double 		z;
		[MarshalAs(UnmanagedType.I1)]
		public bool 		include;									// should this site be used in simulation?
		public string 		label;										// unique ID
		public nint			atoms;
		public nint			occupants;									// atoms owned by this site
		public nint 		thermalEllipsoid;							// thermal motion parameters
		public uint 		simIndex;									// for refinement code...
		public CMIntVectorRec siteConstraints;
		public nint 		vtable;
	}

	/// <summary>
	/// asf is an address, so copies of this record share the same native scattering factor.
	/// </summary>
	public struct RefinementSiteOccupant
	{
		public string		symbol;
		public double		occupancy;
		public nint			asf;                                    // atomic scattering factor
		private nint		vtable;
	}
}
