/*
 * Profile, range and reflexion records. ReflexionRangeRec overlays two views on the same 16 bytes.
 * RefinementProfile and RefinementReflexion are flat records of doubles, ints and enums.
 */
using System;
using System.Runtime.InteropServices;

namespace DordaLio.ViewModel.Refinement
{
	/// <summary>
	/// With explicit layout, minX at offset 0 shares its bytes with iLeft and iCenter, and maxX at
	/// 8 shares its bytes with iRight and length. Writing either view overwrites the other. Because
	/// the doubles are private, callers only see the four ints.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
	public struct ReflexionRangeRec
	{
		[FieldOffset(0)]
		public int iLeft;
		[FieldOffset(4)]
		public int iCenter;
		[FieldOffset(8)]
		public int iRight;
		[FieldOffset(12)]
		public int length;
		[FieldOffset(0)]
		private double minX;
		[FieldOffset(8)]
		private double maxX;
	}

	public struct RefinementProfile
	{
		public double		GU;
		public double		GV;
		public double		GW;
		public double		LX;
		public double		LY;
		public double		asym;
		public double		lambdaAngstroms;
		public double		lambda2Angstroms;
		public double		radiationIntensityRatio;
		/// <summary>
		/// Unlike the bools in the other refinement structs, this one has no MarshalAs, so it uses
		/// the default four-byte BOOL when marshaled.
		/// </summary>
		public bool			isDualWavelength;
		public double		twoThetaTOF;
		public double		dtt1;
		public double		dtt2;
		public double		sigma0;
		public double		sigma1;
		public double		sigma2;
		public double		gamma0;
		public double		gamma1;
		public double		gamma2;
		public double		alpha0;
		public double		alpha1;
		public double		beta0;
		public double		beta1;
		public double		zero;
		public double		minX;
		public double		maxX;
		/// <summary>
		/// B0 through B12 are thirteen separate doubles rather than an array, so each one has its
		/// own fixed offset.
		/// </summary>
		public double		B0;
		public double		B1;
		public double		B2;
		public double		B3;
		public double		B4;
		public double		B5;
		public double		B6;
		public double		B7;
		public double		B8;
		public double		B9;
		public double		B10;
		public double		B11;
		public double		B12;
		/// <summary>
		/// These enum fields marshal as their underlying int.
		/// </summary>
		public RefinementProfileType profileType;
		public RefinementType refinementType;
		public DordaLio.Model.RadiationType radiationType;
	}

	public struct RefinementReflexion
	{
		public int			h;
		public int			k;
		public int			l;
		public int			multiplicity;
		public double		dSpacing;
		public double		twoTheta;
		public double		intensity;
		public double		relativeIntensity;
		public double		fReal;
		public double		fImag;
		public double		lorentzPol;
		public nint			vtable;
	}
}
