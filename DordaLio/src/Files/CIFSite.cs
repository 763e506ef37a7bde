using System;
using CymeTec;
using DordaLio.Utils;

namespace DordaLio.Files
{
	public class CIFSite
	{
		public string Label { get; set; }
		//  From the IUCR, section 2.3.7:
		//  _atom_site_type_symbol = the code used by the refinement program to identify
		//  the atom type when form factors are being assigned. This need
		//  not be the conventional element symbol. Standard symbols are used
		//  for elements (H, He, Li, Be, B, C, N, O, etc.).
		public string Symbol { get; set; }
		public double? X { get; set; }
		//  _atom_site_fract_x = the fraction of the a cell dimension of the atom
		//  position; ranges from 0 to 1.0.
		public double? Y { get; set; }
		//  _atom_site_fract_y = the fraction of the b cell dimension of the atom
		//  position; ranges from 0 to 1.0.
		public double? Z { get; set; }
		//  _atom_site_fract_z = the fraction of the c cell dimension of the atom
		//  position; ranges from 0 to 1.0.
		public double? SigmaX { get; set; }
		public double? SigmaY { get; set; }
		public double? SigmaZ { get; set; }
		public double? Occupancy { get; set; }
		//  _atom_site_occupancy = the fraction of the atom type present at this site.
		//  Note that this item is defined as a fraction, not as a percentage.
		//  If not equal to 1.0, ideally, the sum for each site should equal
		//  1.0 in the final structure.
		public double? UIso { get; set; }
		public double? U11 { get; set; }
		public double? U12 { get; set; }
		public double? U13 { get; set; }
		public double? U21 { get; set; }
		public double? U22 { get; set; }
		public double? U23 { get; set; }
		public double? U31 { get; set; }
		public double? U32 { get; set; }
		public double? U33 { get; set; }
		public double? BIso { get; set; }
		//  _atom_site_B_iso_or_equiv = the equivalent isotropic temperature factor of
		//  the atom.
		public double? B11 { get; set; }
		public double? B12 { get; set; }
		public double? B13 { get; set; }
		public double? B21 { get; set; }
		public double? B22 { get; set; }
		public double? B23 { get; set; }
		public double? B31 { get; set; }
		public double? B32 { get; set; }
		public double? B33 { get; set; }

		/// <summary>
		/// Determine whether this Site can be combined with another Site. The two sites must not
		/// both define any of the same values.
		/// </summary>
		public bool FitsSite(CIFSite site2)
		{
			// Symbol is compared by emptiness rather than by HasValue. Label and the Sigma values
			// are not checked at all, so two sites may both carry them and still fit.
			if ((!string.IsNullOrEmpty(Symbol) && !string.IsNullOrEmpty(site2.Symbol))
			 || (X.HasValue && site2.X.HasValue)
			 || (Y.HasValue && site2.Y.HasValue)
			 || (Z.HasValue && site2.Z.HasValue)
			 || (Occupancy.HasValue && site2.Occupancy.HasValue)
			 || (UIso.HasValue && site2.UIso.HasValue)
			 || (U11.HasValue && site2.U11.HasValue)
			 || (U12.HasValue && site2.U12.HasValue)
			 || (U13.HasValue && site2.U13.HasValue)
			 || (U21.HasValue && site2.U21.HasValue)
			 || (U22.HasValue && site2.U22.HasValue)
			 || (U23.HasValue && site2.U23.HasValue)
			 || (U31.HasValue && site2.U31.HasValue)
			 || (U32.HasValue && site2.U32.HasValue)
			 || (U33.HasValue && site2.U33.HasValue)
			 || (BIso.HasValue && site2.BIso.HasValue)
			 || (B11.HasValue && site2.B11.HasValue)
			 || (B12.HasValue && site2.B12.HasValue)
			 || (B13.HasValue && site2.B13.HasValue)
			 || (B21.HasValue && site2.B21.HasValue)
			 || (B22.HasValue && site2.B22.HasValue)
			 || (B23.HasValue && site2.B23.HasValue)
			 || (B31.HasValue && site2.B31.HasValue)
			 || (B32.HasValue && site2.B32.HasValue)
			 || (B33.HasValue && site2.B33.HasValue))
				return false;
			else
				return true;
		}

		/// <summary>
		/// Merge another CIFSite object into this one.
		/// </summary>
		public void MergeWithSite(CIFSite site2)
		{
			// Only non-empty values from site2 overwrite this site, so a blank field in site2
			// never erases data. When both define a value, site2 wins; FitsSite is what rules such
			// clashes out.
			if (!string.IsNullOrEmpty(site2.Label))
				Label = site2.Label;
			if (!string.IsNullOrEmpty(site2.Symbol))
				Symbol = site2.Symbol;
			if (site2.X != null)
				X = site2.X;
			if (site2.Y != null)
				Y = site2.Y;
			if (site2.Z != null)
				Z = site2.Z;
			if (site2.SigmaX != null)
				SigmaX = site2.SigmaX;
			if (site2.SigmaY != null)
				SigmaY = site2.SigmaY;
			if (site2.SigmaZ != null)
				SigmaZ = site2.SigmaZ;
			if (site2.Occupancy != null)
				Occupancy = site2.Occupancy;
			if (site2.UIso != null)
				UIso = site2.UIso;
			if (site2.U11 != null)
				U11 = site2.U11;
			if (site2.U12 != null)
				U12 = site2.U12;
			if (site2.U13 != null)
				U13 = site2.U13;
			if (site2.U21 != null)
				U21 = site2.U21;
			if (site2.U22 != null)
				U22 = site2.U22;
			if (site2.U23 != null)
				U23 = site2.U23;
			if (site2.U31 != null)
				U31 = site2.U31;
			if (site2.U32 != null)
				U32 = site2.U32;
			if (site2.U33 != null)
				U33 = site2.U33;
			if (site2.BIso != null)
				BIso = site2.BIso;
			if (site2.B11 != null)
				B11 = site2.B11;
			if (site2.B12 != null)
				B12 = site2.B12;
			if (site2.B13 != null)
				B13 = site2.B13;
			if (site2.B21 != null)
				B21 = site2.B21;
			if (site2.B22 != null)
				B22 = site2.B22;
			if (site2.B23 != null)
				B23 = site2.B23;
			if (site2.B31 != null)
				B31 = site2.B31;
			if (site2.B32 != null)
				B32 = site2.B32;
			if (site2.B33 != null)
				B33 = site2.B33;
		}

		//  From the IUCR, section 3.4.2:
		//  Element Symbol
		//  In CIF files, the chemical symbols in the loop_ following the
		//  item _atom_site_type_symbol and in all the items in the _atom_type
		//  category should comply with the site labeling rules below for column
		//  1-4 in the atom site labels. The chemical symbol is case sensitive.
		//  The atom symbols should be taken from the periodic table of chemical
		//  elements and should be followed by the ionic or atomic charge where
		//  appropriate. Examples:
		//  H  = hydrogen atom
		//  H+ = hydrogen atomic ion
		//  Hd = deuteron
		//  Hd1+ = deuteronic ion
		//  Hu = muon
		//  Hu1+ = muonic ion
		//  D  = deuterium atom
		//  D+ = deuterium atomic ion
		//  O2- = oxygen atomic ion
		//  Oa = oxygen anion
		//  Oc = oxygen cation
		//  U4+ = uranium atomic ion
		//  Uuu = unnilunium atom (Z = 111)
		//  U[235] = uranium isotope with A = 235
		//  U[235]4+ = uranium isotope atomic ion with A = 235
		//  F(000) = fluorine in the center of the unit cell with Z = 0
		//  Yb1c = 1st ytterbium core
		//  Yb2f3+ = 2nd f-shell electrons on a 3+ ytterbium atomic ion
		//  Yb3f4- = 3rd f-shell electrons on a 4- ytterbium atomic ion
		public string ElementSymbolWithString(string inputString)
		{
			// Only the first two characters are examined. An empty input throws at s[0], because
			// there is no length check before it.
			var s = inputString.ToUTF8(true);
			var symbol = new char[2];
			var character_count = 2;
			symbol[0] = s[0];
			// A lowercase first letter is raised to uppercase. Anything that is not a letter
			// becomes '?' rather than being dropped, so the result always has at least one
			// character.
			if (symbol[0] < 'A' || symbol[0] > 'Z') {
				if (symbol[0] >= 'a' && symbol[0] <= 'z') {
					symbol[0] = char.ToUpper(symbol[0]);
				} else {
					symbol[0] = '?';
				}
			}
			if (s.Length > 1) {
				symbol[1] = s[1];
				if (symbol[1] >= 'A' && symbol[1] <= 'Z') {
					// A second uppercase letter is lowered so that "FE" reads as "Fe". After 'O'
					// it is kept as is, so "OH" stays two letters and is not read as "Oh".
					if (symbol[0] != 'O') {
						symbol[1] = char.ToLower(symbol[1]);
					}
				} else if (symbol[1] < 'a' || symbol[1] > 'z') {
					// A digit, sign or bracket in the second position ends the symbol after one
					// letter. For example "O2-" gives "O" and "U[235]" gives "U".
					character_count = 1;
				}
			} else {
				character_count = 1;
			}
			return (new string(symbol, 0, character_count)).FromUTF8();
		}

		/// <summary>
		/// Any single Uij or Bij term, or either isotropic value, counts as an ellipsoid even if
		/// the set is incomplete. ValidateEllipsoid then decides what to keep.
		/// </summary>
		public bool HasEllipsoid()
		{
			if (UIso != null || 
				U11 != null || U12 != null || U13 != null || U21 != null || U22 != null || U23 != null || U31 != null || U32 != null || U33 != null ||
				BIso != null || 
				B11 != null || B12 != null || B13 != null || B21 != null || B22 != null || B23 != null || B31 != null || B32 != null || B33 != null)
				return true;
			else
				return false;
		}

		//  When ellipsoid parameters are present and in doubt, be conservative
		//  and discard the offending terms.
		public void ValidateEllipsoid()
		{
			//  If this site doesn't have any ellipsoid, there's nothing to do.
			if (!HasEllipsoid()) 
				return;
			
			//  Validate Bij.
			if (B11 != null || B12 != null || B13 != null || B21 != null || B22 != null || B23 != null || B31 != null || B32 != null || B33 != null) {
				//  If this site defines any Bij, it must define the diagonal terms and each pair of offdiagonal terms
				if (B11 == null || B22 == null || B33 == null
				  || (B12 == null && B21 == null) || (B13 == null && B31 == null) || (B23 == null && B32 == null)) {
					// All Bij terms are cleared here, so a later call sees no Bij terms and does
					// not warn again.
					Logger.Instance.Warn($"Incomplete set of Bij temperature factors for site '{ Label }'; discarding data");
					B11 = B12 = B13 = B21 = B22 = B23 = B31 = B32 = B33 = null;
				} else {
					//  Copy offdiagonal components if only one set was given (this is an error, but whatever)
					if (B12 == null)
						B12 = B21;
					else
						B21 = B12;
					// After this step each off-diagonal pair holds one shared value, which makes
					// the tensor symmetric. For example, B13 = 0.2 with no B31 gives B31 = 0.2.
					if (B13 == null)
						B13 = B31;
					else
						B31 = B13;
					if (B23 == null)
						B23 = B32;
					else
						B32 = B23;
				}
			}
			
			//  Validate Uij.
			if (U11 != null || U12 != null || U13 != null || U21 != null || U22 != null || U23 != null || U31 != null || U32 != null || U33 != null) {
				//  If this site defines any Uij, it must define the diagonal terms and each pair of offdiagonal terms
				if (U11 == null || U22 == null || U33 == null
					|| (U12 == null && U21 == null) || (U13 == null && U31 == null) || (U23 == null && U32 == null)) {
					Logger.Instance.Warn($"Incomplete set of Uij temperature factors for site '{ Label }'; discarding data");
					U11 = U12 = U13 = U21 = U22 = U23 = U31 = U32 = U33 = null;
				} else {
					//  Copy offdiagonal components if only one set was given (this is an error, but whatever)
					if (U12 == null)
						U12 = U21;
					else
						U21 = U12;
					if (U13 == null)
						U13 = U31;
					else
						U31 = U13;
					if (U23 == null)
						U23 = U32;
					else
						U32 = U23;
				}
			}
			
			//  Validate the isotropic terms.
			if (BIso != null && BIso <= 0.0)
				BIso = null;
			// A zero or negative isotropic factor has no physical meaning and is dropped. A
			// positive value is kept even when a full tensor is also present.
			if (UIso != null && UIso <= 0.0)
				UIso = null;
		}

		/// <summary>
		/// Label and the Sigma values are ignored here, so a row carrying only a label still counts
		/// as blank.
		/// </summary>
		public bool IsBlank()
		{
			if (string.IsNullOrEmpty(Symbol) && 
				X == null && Y == null && Z == null && 
				Occupancy == null &&
				UIso == null &&
				U11 == null && U12 == null && U13 == null && U21 == null && U22 == null && U23 == null && U31 == null && U32 == null && U33 == null &&
				BIso == null &&
				B11 == null && B12 == null && B13 == null && B21 == null && B22 == null && B23 == null && B31 == null && B32 == null && B33 == null)
				return true;
			else
				return false;
		}
	}
}
