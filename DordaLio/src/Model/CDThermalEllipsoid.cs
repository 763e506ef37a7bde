using System;
using CymeTec;

namespace DordaLio.Model
{
    /// <summary>
    /// Isotropic atomic displacement of a site, and the base of the anisotropic forms.
    /// </summary>
    [Serializable]
    public class CDThermalEllipsoid : ICloneable
    {
        /// <summary>Gets or sets the isotropic displacement parameter U(iso), in square ångström.</summary>
        public double UIso { get; set; }

        /// <summary>
        /// Matrix of the displacement parameters: UIso times the identity for the isotropic case.
        /// </summary>
        public virtual CMMatrix MatrixRec
        {
            get { return new CMMatrix(UIso, 0, 0, 0, UIso, 0, 0, 0, UIso); }
        }

        /// <summary>Creates an isotropic ellipsoid from U(iso).</summary>
        public static CDThermalEllipsoid CreateUIso(double uIso)
        {
            return new CDThermalEllipsoid { UIso = uIso };
        }

        /// <summary>Creates an isotropic ellipsoid from B(iso) = 8π²U(iso).</summary>
        public static CDThermalEllipsoid CreateBIso(double bIso)
        {
            return CreateUIso(bIso / (8.0 * Math.PI * Math.PI));
        }

        /// <summary>Makes a copy of this ellipsoid.</summary>
        public virtual object Clone()
        {
            return MemberwiseClone();
        }
    }
}
