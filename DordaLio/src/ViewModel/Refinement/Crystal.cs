/*
 * RefinementCrystal stores the direct and starred cell parameters, metric tensors, preferred
 * orientation settings, symmetry points and a nested error record. The MarshalAs attributes decide
 * how its fields are laid out when marshaled.
 */
using System.Runtime.InteropServices;

namespace DordaLio.ViewModel.Refinement
{
	public struct RefinementCrystal
	{
		public double			scale;
		public double			weightFraction;
		public double			a;                                         // unit cell parameters
		public double			b;
		public double			c;
		public double			alpha;
		public double			beta;
		public double			gamma;
		public double			aStar;
		public double			bStar;
		public double			cStar;
		public double			alphaStar;
		public double			betaStar;
		public double			gammaStar;
		public double			volume;
		/// <summary>
		/// sites, refs and geps are pointer-sized integers, not managed collections, so nothing in
		/// this struct can read what they refer to.
		/// </summary>
		public nint				sites;
		public nint				refs;
		public nint				geps;
		public char				ltyp;                                      // lattice type in crystal coordinates

		public string			spaceGroupSymbol;                          // International Tables space group symbol
		public CMMatrixRec		reciprocalMetricTensor;
		public CMMatrixRec		directMetricTensor;
		public CMVectorRec		preferredOrientationVector;                // u,v,w
		public int				preferredOrientationType;                  // 0 = plates, 1 = needles
		public DordaLio.Model.VectorType preferredOrientationVectorType;
		public CMVectorRec		originShift;
		public double			maxIntensity;
		public double			particleSize;                              // in Angstroms
		public double			strain;                                    // unitless
		public double			preferredOrientationAmount;                // % PO [0:100], 0 none, 100 perfect
		/// <summary>
		/// With I1 each bool marshals as one byte rather than the default four-byte Win32 BOOL.
		/// This keeps the byte offsets of the fields that follow.
		/// </summary>
		[MarshalAs(UnmanagedType.I1)]
		public bool				usePreferredOrientation;
		[MarshalAs(UnmanagedType.I1)]
		public bool				useEllipsoids;
		[MarshalAs(UnmanagedType.I1)]
		public bool				isCentrosymmetric;                         // inversion symmetry detected?
		[MarshalAs(UnmanagedType.I1)]
		public bool				includeFriedel;
		[MarshalAs(UnmanagedType.I1)]
		public bool				hasInversionOperator;
		public double			normalizationForMarchEquation;

		/// <summary>
		/// ByValArray with SizeConst 192 embeds the array inline when marshaled. The managed array
		/// must therefore hold exactly 192 elements, and a default struct holds null.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 192)]
		public CMVectorRec[]	symmetryPoints;					// all symmetry equvivalent points
		public int				crystalSystem;
		public int				crystalIndex;
		/// <summary>
		/// The error record is embedded by value, not referenced.
		/// </summary>
		public RefinementCrystalErrors errors;

		private nint			vtable;
	}

	/// <summary>
	/// Holds one error field for each of the first eight RefinementCrystal fields, scale through
	/// gamma.
	/// </summary>
	public struct RefinementCrystalErrors
	{
		public double			scaleError;
		public double			weightFractionError;
		public double			aError;
		public double			bError;
		public double			cError;
		public double			alphaError;
		public double			betaError;
		public double			gammaError;
	}
}
