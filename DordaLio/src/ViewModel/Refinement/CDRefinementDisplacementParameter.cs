/*
 * Models a crystal site's atomic displacement parameter as a Uiso parent with six Uij children,
 * each holding a pointer into native refinement memory. DisplacementParametersWithName reads the
 * site struct, points the parent at the ellipsoid's uIso field and the children at six elements of
 * its uAni matrix. AddUijConstraints then asks the native side for symmetry constraint codes and
 * sorts the children into free, zero-locked and master/follower groups. ConvertToUiso and
 * ConvertToUij switch the parent between isotropic and anisotropic values, and that IsIsotropic
 * flag gates IsLeaf and the equivalence checks. AddEquivalenceConstraintForParameters and
 * RemoveEquivalenceConstraint link other isotropic parameters to this one as followers, or free
 * them again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using DordaLio.Utils;

namespace DordaLio.ViewModel.Refinement
{
	public class CDRefinementDisplacementParameter : CDRefinementSiteParameter
	{
		/// <summary>
		/// Native pointer to the site's thermal ellipsoid, copied from the RefinementSite struct in
		/// the constructor; ConvertToUiso derives the isotropic value from it.
		/// </summary>
		public IntPtr ThermalEllipsoid
		{
			get => _thermalEllipsoid;
			set
			{
				if (_thermalEllipsoid == value)
				{
					return;
				}
				_thermalEllipsoid = value;
				FirePropertyChanged(nameof(ThermalEllipsoid));
			}
		}

		/// <summary>
		/// The setter also raises notifications for IsLeaf and ConstrainSelectedToBeEquivalent,
		/// because both are computed from this flag.
		/// </summary>
		public bool IsIsotropic
		{
			get => _isIsotropic;
			set
			{
				if (_isIsotropic == value)
				{
					return;
				}
				_isIsotropic = value;
				FirePropertyChanged(nameof(IsLeaf));
				FirePropertyChanged(nameof(ConstrainSelectedToBeEquivalent));
				FirePropertyChanged(nameof(IsIsotropic));
			}
		}

		/// <summary>
		/// IsUiso, IsLeaf, IsIsotropicDisplacementParameter and ConstrainSelectedToBeEquivalent all
		/// derive from the type, so each is re-notified when it changes.
		/// </summary>
		public CDDisplacementParameterType DisplacementType
		{
			get => _mDisplacementType;
			set
			{
				if (_mDisplacementType == value)
				{
					return;
				}
				_mDisplacementType = value;
				FirePropertyChanged(nameof(IsUiso));
				FirePropertyChanged(nameof(IsLeaf));
				FirePropertyChanged(nameof(IsIsotropicDisplacementParameter));
				FirePropertyChanged(nameof(ConstrainSelectedToBeEquivalent));
				FirePropertyChanged(nameof(DisplacementType));
			}
		}

		/// <summary>
		/// Holds only the last value requested through the ConstrainSelectedToBeEquivalent setter;
		/// the actual link state is computed separately by IsIndependentEquivalenceParameter.
		/// </summary>
		public bool ConstrainSelectedToBeEquivalentBinding
		{
			get => _constrainSelectedToBeEquivalentBinding;
			private set
			{
				if (_constrainSelectedToBeEquivalentBinding == value)
				{
					return;
				}
				_constrainSelectedToBeEquivalentBinding = value;
				FirePropertyChanged(nameof(ConstrainSelectedToBeEquivalentBinding));
			}
		}

		/// <summary>
		/// Passes a null name and zero pointers and reads no site struct, so ThermalEllipsoid stays
		/// zero.
		/// </summary>
		public CDRefinementDisplacementParameter() : base(null, IntPtr.Zero, IntPtr.Zero)
		{
		}

		public CDRefinementDisplacementParameter(string theName, CDDisplacementParameterType theType, IntPtr thePointer,
			IntPtr theSite) : base(theName, thePointer, theSite)
		{
			DisplacementType = theType;
			// theSite must point directly at a RefinementSite struct; the factory dereferences its
			// own argument once before passing it here.
			var refinementSite = (RefinementSite)Marshal.PtrToStructure(theSite, typeof(RefinementSite));
			ThermalEllipsoid = refinementSite.thermalEllipsoid;
			// Starts anisotropic; the factory sets the parent isotropic after the children exist.
			IsIsotropic = false;
		}

		/// <summary>
		/// Computes an isotropic equivalent from the native ellipsoid, stores it as Value, and
		/// calls UpdatePointedToValue before the flag flips, so notified listeners see the new
		/// value.
		/// </summary>
		public void ConvertToUiso()
		{
			Value = RefinementWrapper.uIsoEquivalent(ThermalEllipsoid);
			UpdatePointedToValue();
			IsIsotropic = true;
		}

		/// <summary>
		/// Seeds the children from the current Uiso: U1–U3 take Value, U4–U6 become 0. For example,
		/// Uiso 0.02 gives U11=U22=U33=0.02 and U23=U13=U12=0. Children with a Master are skipped
		/// because their value follows that master.
		/// </summary>
		public void ConvertToUij()
		{
			foreach (CDRefinementDisplacementParameter iRefinementParameter in Children)
			{
				if (iRefinementParameter.Master != null)
				{
					continue;
				}
				switch (iRefinementParameter.DisplacementType)
				{
					case CDDisplacementParameterType.kDisplacementTypeU1:
					case CDDisplacementParameterType.kDisplacementTypeU2:
					case CDDisplacementParameterType.kDisplacementTypeU3:
						iRefinementParameter.Value = Value;
						break;
					case CDDisplacementParameterType.kDisplacementTypeU4:
					case CDDisplacementParameterType.kDisplacementTypeU5:
					case CDDisplacementParameterType.kDisplacementTypeU6:
						iRefinementParameter.Value = 0;
						break;
				}

				iRefinementParameter.UpdatePointedToValue();
			}

			IsIsotropic = false;
		}

		/// <summary>
		/// Each other parameter not already in an equivalence is made isotropic if needed, then set
		/// to track this one with factor 1.0.
		/// </summary>
		public void AddEquivalenceConstraintForParameters(List<CDRefinementParameter> parameters)
		{
			List<CDRefinementParameter> equivalentParameters = new List<CDRefinementParameter>();
			foreach (CDRefinementDisplacementParameter item in parameters)
			{
				// An anisotropic item fails both equivalence checks, so it is eligible and gets
				// converted to Uiso below.
				if (item != this &&
				    item.HasEquivalenceConstraint() == false)
				{
					if (item.IsIsotropic == false)
					{
						item.ConvertToUiso();
					}

					item.Mode = CDParameterMode.kParameterModeTrackMasterValue;
					item.LinkFactor = 1.0;
					item.Master = this;
					equivalentParameters.Add(item);
				}
			}

			// When nothing new was linked, LinkedObjects stays unchanged and ValueChanged is not
			// called.
			if (equivalentParameters.Count < 1)
				return;

			// Keeps any earlier followers and appends the new ones.
			if (LinkedObjects != null)
				equivalentParameters.InsertRange(0, LinkedObjects);
			LinkedObjects = equivalentParameters;
			ValueChanged();
		}

		/// <summary>
		/// Acts only when this is an equivalence master. Followers become free and unmastered, but
		/// they keep their current values and stay isotropic.
		/// </summary>
		public void RemoveEquivalenceConstraint()
		{
			if (IsIndependentEquivalenceParameter() == false)
				return;
			foreach (CDRefinementParameter item in LinkedObjects)
			{
				item.Mode = CDParameterMode.kParameterModeFree;
				item.Master = null;
			}

			LinkedObjects = null;
		}

		/// <summary>
		/// A Uiso parent counts as a leaf only while isotropic; each Uij child is always a leaf.
		/// </summary>
		public override bool IsLeaf
		{
			get
			{
				if (IsUiso)
				{
					return IsIsotropic != false;
				}
				else
				{
					return true;
				}
			}
		}

		public override bool IsIsotropicDisplacementParameter => IsUiso;

		public override bool ShouldShowEditPopover => true;

		public override bool IsUiso => DisplacementType == CDDisplacementParameterType.kDisplacementTypeUiso;

		/// <summary>
		/// The getter reports real link state. The setter records the request in the binding
		/// property and re-raises this notification, but it creates or removes no links itself.
		/// </summary>
		public bool ConstrainSelectedToBeEquivalent
		{
			get => IsIndependentEquivalenceParameter();
			set
			{
				if (ConstrainSelectedToBeEquivalent == value)
					return;

				ConstrainSelectedToBeEquivalentBinding = value;
				FirePropertyChanged(nameof(ConstrainSelectedToBeEquivalent));
			}
		}

		/// <summary>
		/// Master side of an equivalence: an isotropic Uiso parameter that is free and has
		/// followers. A Uij child never qualifies because IsUiso is false for it.
		/// </summary>
		public bool IsIndependentEquivalenceParameter()
		{
			return IsUiso && IsIsotropic && Mode == CDParameterMode.kParameterModeFree && LinkedObjects != null;
		}

		/// <summary>
		/// Follower side: an isotropic Uiso parameter tracking a master.
		/// </summary>
		public bool IsDependentEquivalenceParameter()
		{
			return IsUiso && IsIsotropic && Mode == CDParameterMode.kParameterModeTrackMasterValue && Master != null;
		}

		public bool HasEquivalenceConstraint()
		{
			return IsIndependentEquivalenceParameter() || IsDependentEquivalenceParameter();
		}

		/// <summary>
		/// theSite here is a pointer to a pointer to the RefinementSite struct, so it is read once
		/// to reach the struct.
		/// </summary>
		public static CDRefinementDisplacementParameter DisplacementParametersWithName(string theName, IntPtr theCrystal, IntPtr theSite)
		{
			var site = Marshal.ReadIntPtr(theSite);
			var refinementSite = (RefinementSite)Marshal.PtrToStructure(site, typeof(RefinementSite));
			var thermalEllipsoid = refinementSite.thermalEllipsoid;
			var uIsoPtr = RefinementWrapper.GetPointer<RefinementThermalEllipsoidUij>(thermalEllipsoid, "uIso");
			CDRefinementDisplacementParameter result = new CDRefinementDisplacementParameter(theName,
				CDDisplacementParameterType.kDisplacementTypeUiso, uIsoPtr, site);

			var uAni = RefinementWrapper.GetPointer<RefinementThermalEllipsoidUij>(thermalEllipsoid, "uAni");
			// Offsets come from the CMMatrixRec layout, so U1–U6 map to m11, m22, m33, m23, m13
			// and m12 of uAni, the same order as the native constraint codes.
			var m11Offset = Marshal.OffsetOf<CMMatrixRec>("m11").ToInt32();
			var m22Offset = Marshal.OffsetOf<CMMatrixRec>("m22").ToInt32();
			var m33Offset = Marshal.OffsetOf<CMMatrixRec>("m33").ToInt32();
			var m23Offset = Marshal.OffsetOf<CMMatrixRec>("m23").ToInt32();
			var m13Offset = Marshal.OffsetOf<CMMatrixRec>("m13").ToInt32();
			var m12Offset = Marshal.OffsetOf<CMMatrixRec>("m12").ToInt32();
			var U1 = new CDRefinementDisplacementParameter("U1", CDDisplacementParameterType.kDisplacementTypeU1, uAni + m11Offset,  site);
			var U2 = new CDRefinementDisplacementParameter("U2", CDDisplacementParameterType.kDisplacementTypeU2, uAni + m22Offset, site);
			var U3 = new CDRefinementDisplacementParameter("U3", CDDisplacementParameterType.kDisplacementTypeU3, uAni + m33Offset, site);
			var U4 = new CDRefinementDisplacementParameter("U4", CDDisplacementParameterType.kDisplacementTypeU4, uAni + m23Offset, site);
			var U5 = new CDRefinementDisplacementParameter("U5", CDDisplacementParameterType.kDisplacementTypeU5, uAni + m13Offset, site);
			var U6 = new CDRefinementDisplacementParameter("U6", CDDisplacementParameterType.kDisplacementTypeU6, uAni + m12Offset, site);
			result.Children = new List<CDRefinementParameter>() { U1, U2, U3, U4, U5, U6 };
			// Constraints are applied before ConvertToUiso, so the isotropic value is computed
			// from the constrained matrix. The bool result is ignored; on failure the children
			// keep their constructed state.
			AddUijConstraints(result.Children, theCrystal, theSite);
			result.IsIsotropic = true;
			result.ConvertToUiso();
			return result;
		}

		/// <summary>
		/// Returns false, changing nothing, unless there are exactly six entries and a non-zero
		/// site pointer.
		/// </summary>
		static bool AddUijConstraints(List<CDRefinementParameter> UijArray, IntPtr crystalPtr, IntPtr theSite)
		{
			if (UijArray == null || UijArray.Count != 6 || theSite == IntPtr.Zero)
			{
				return false;
			}

			var site = Marshal.ReadIntPtr(theSite);
			var refinementSite = (RefinementSite)Marshal.PtrToStructure(site, typeof(RefinementSite));
			int[] constraints = new int[6];
			// The native call fills six codes in the order U11, U22, U33, U23, U13, U12, as the
			// log line shows.
			if (RefinementWrapper.TemperatureConstraintsForASite(crystalPtr, site, constraints) == false)
			{
				var msg = $"*** Error: could not generate Uij constraints for site {refinementSite.label} ***";
                Logger.Instance.Error(msg);
				return false;
			}

	        var constraintsMessage = $"Atomic displacement constraints for site {refinementSite.label,-4}: [U11 = {constraints[0],2}, U22 = {constraints[1],2}, U33 = {constraints[2],2}, U23 = {constraints[3],2}, U13 = {constraints[4],2}, U12 = {constraints[5],2}]";
	        Logger.Instance.Info(constraintsMessage);
	        WindowLog.Instance.Info(constraintsMessage);
	        
	        List<CDRefinementParameter> kTemperatureFactorIsFree = new List<CDRefinementParameter>();
			List<CDRefinementDisplacementParameter> kTemperatureFactorIsZero = new List<CDRefinementDisplacementParameter>();
			List<CDRefinementDisplacementParameter> kTemperatureFactorUiiIsReference = new List<CDRefinementDisplacementParameter>();
			List<CDRefinementDisplacementParameter> kTemperatureFactorU12HalfReference1 = new List<CDRefinementDisplacementParameter>();
			List<CDRefinementDisplacementParameter> kTemperatureFactorU23OrU13Reference = new List<CDRefinementDisplacementParameter>();
			List<CDRefinementDisplacementParameter> kTemperatureFactorU23OrU13HalfReference3 = new List<CDRefinementDisplacementParameter>();
			foreach (CDRefinementDisplacementParameter item in UijArray)
			{
				var displacementType = item.DisplacementType;
				// A type outside U1–U6 ends the loop, so any remaining items stay ungrouped.
				if (displacementType < CDDisplacementParameterType.kDisplacementTypeU1)
				{
					break;
				}

				if (displacementType > CDDisplacementParameterType.kDisplacementTypeU6)
				{
					break;
				}

				// The index is the type's numeric value minus one, so U1 through U6 must map onto
				// constraints[0] through constraints[5].
				var constraintCode = constraints[(int)displacementType - 1];
				switch ((TemperatureConstraintFactor)constraintCode)
				{
					case TemperatureConstraintFactor.kTemperatureFactorNotConstrained:
						kTemperatureFactorIsFree.Add(item);
						break;
					case TemperatureConstraintFactor.kTemperatureFactorIsZero:
						kTemperatureFactorIsZero.Add(item);
						break;
					case TemperatureConstraintFactor.kTemperatureFactorUiiIsReference:
						kTemperatureFactorUiiIsReference.Add(item);
						break;
					case TemperatureConstraintFactor.kTemperatureFactorU12HalfReference1:
						kTemperatureFactorU12HalfReference1.Add(item);
						break;
					case TemperatureConstraintFactor.kTemperatureFactorU23OrU13Reference:
						kTemperatureFactorU23OrU13Reference.Add(item);
						break;
					case TemperatureConstraintFactor.kTemperatureFactorU23OrU13HalfReference3:
						kTemperatureFactorU23OrU13HalfReference3.Add(item);
						break;
					// An unknown code is only logged, and its item joins no group, so its mode is
					// left as it was.
					default:
						var invalidCodeMessage = $"*** Error: invalid constraint ({constraintCode}) detected ***";
						Logger.Instance.Error(invalidCodeMessage);
						break;
				}
			}

			// Every item first loads its initial value from native memory before the groups adjust
			// it.
			foreach (CDRefinementDisplacementParameter item in UijArray)
			{
				item.SetInitialValueUsingPointedToValue();
			}

			foreach (CDRefinementDisplacementParameter item in kTemperatureFactorIsFree)
			{
				item.Mode = CDParameterMode.kParameterModeFree;
			}

			// Zero-constrained elements are locked at 0, and 0 is written back to the matrix.
			foreach (CDRefinementDisplacementParameter item in kTemperatureFactorIsZero)
			{
				item.Value = 0;
				item.Mode = CDParameterMode.kParameterModeLocked;
				item.UpdatePointedToValue();
			}

			// The first Uii-reference item becomes the free master. The other Uii-reference items
			// and the half-reference items become its LinkedObjects.
			CDRefinementDisplacementParameter firstObjectInSpecialGroupWithUij11Is1 = kTemperatureFactorUiiIsReference.FirstOrDefault();
			if (firstObjectInSpecialGroupWithUij11Is1 != null)
			{
				firstObjectInSpecialGroupWithUij11Is1.Mode = CDParameterMode.kParameterModeFree;
				kTemperatureFactorUiiIsReference.Remove(firstObjectInSpecialGroupWithUij11Is1);
				IEnumerable<CDRefinementDisplacementParameter> diagonalFollowers = kTemperatureFactorUiiIsReference.Concat(kTemperatureFactorU12HalfReference1);
				firstObjectInSpecialGroupWithUij11Is1.LinkedObjects = diagonalFollowers.Cast<CDRefinementParameter>().ToList();
			}

			// The master was already removed from this list, so each remaining entry becomes a
			// follower and copies the master's current value.
			foreach (CDRefinementParameter item in kTemperatureFactorUiiIsReference)
			{
				if (item != firstObjectInSpecialGroupWithUij11Is1)
				{
					item.Value = firstObjectInSpecialGroupWithUij11Is1.Value;
					item.Mode = CDParameterMode.kParameterModeTrackMasterValue;
					item.Master = firstObjectInSpecialGroupWithUij11Is1;
				}
			}

			// Half-reference items follow the same master at half its value. For example, a master
			// of 0.03 gives 0.015.
			foreach (CDRefinementDisplacementParameter item in kTemperatureFactorU12HalfReference1)
			{
				item.LinkFactor = 0.5;
				item.Value = item.LinkFactor * firstObjectInSpecialGroupWithUij11Is1.Value;
				item.Mode = CDParameterMode.kParameterModeTrackMasterValue;
				item.Master = firstObjectInSpecialGroupWithUij11Is1;
			}

			// Same scheme for the off-diagonal group: the first code-3 item is the master, and
			// code-6 items follow it at 0.5.
			CDRefinementDisplacementParameter firstObjectInSpecialGroupWithUij23Is3 = kTemperatureFactorU23OrU13Reference.FirstOrDefault();
			if (firstObjectInSpecialGroupWithUij23Is3 != null)
			{
				firstObjectInSpecialGroupWithUij23Is3.Mode = CDParameterMode.kParameterModeFree;
				firstObjectInSpecialGroupWithUij23Is3.SetInitialValueUsingPointedToValue();
				kTemperatureFactorU23OrU13Reference.Remove(firstObjectInSpecialGroupWithUij23Is3);
				IEnumerable<CDRefinementDisplacementParameter> offDiagonalFollowers = kTemperatureFactorU23OrU13Reference.Concat(kTemperatureFactorU23OrU13HalfReference3);
				firstObjectInSpecialGroupWithUij23Is3.LinkedObjects = offDiagonalFollowers.Cast<CDRefinementParameter>().ToList();
			}

			foreach (CDRefinementParameter item in kTemperatureFactorU23OrU13Reference)
			{
				if (item != firstObjectInSpecialGroupWithUij23Is3)
				{
					item.Value = firstObjectInSpecialGroupWithUij23Is3.Value;
					item.Mode = CDParameterMode.kParameterModeTrackMasterValue;
					item.Master = firstObjectInSpecialGroupWithUij23Is3;
				}
			}

			foreach (CDRefinementDisplacementParameter item in kTemperatureFactorU23OrU13HalfReference3)
			{
				item.LinkFactor = 0.5;
				item.Value = item.LinkFactor * firstObjectInSpecialGroupWithUij23Is3.Value;
				item.Mode = CDParameterMode.kParameterModeTrackMasterValue;
				item.Master = firstObjectInSpecialGroupWithUij23Is3;
			}

			// Writes all six values back, so the native matrix holds the zeros and follower values
			// set above.
			foreach (CDRefinementDisplacementParameter item in UijArray)
			{
				item.UpdatePointedToValue();
			}

			return true;
		}

		/// <summary>
		/// The numeric values are the codes the native constraint call writes, and they are cast
		/// straight from the int array, so they must match those codes.
		/// </summary>
		protected enum TemperatureConstraintFactor
		{
			kTemperatureFactorNotConstrained = -1,
			kTemperatureFactorIsZero = 0,
			kTemperatureFactorUiiIsReference = 1,
			kTemperatureFactorU12HalfReference1 = 2,
			kTemperatureFactorU23OrU13Reference = 3,
			kTemperatureFactorU23OrU13HalfReference3 = 6,
		}

		#region Member variables

		/// <summary>
		/// nint is the same type as IntPtr, so it backs ThermalEllipsoid directly.
		/// </summary>
		nint _thermalEllipsoid;
		bool _isIsotropic;
		private CDDisplacementParameterType _mDisplacementType;
		private bool _constrainSelectedToBeEquivalentBinding;
		#endregion
	}
}
