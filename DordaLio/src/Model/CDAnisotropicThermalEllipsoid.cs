using System;
namespace DordaLio.Model
{
    /// <summary>
    /// Anisotropic thermal ellipsoid.
    /// </summary>
    public class CDAnisotropicThermalEllipsoid : CDThermalEllipsoid
    {
        /// <summary>
        /// Get or set anisotropic beta tensor.
        /// </summary>
        public CymeTec.CMMatrix BAni { get; set; }

        /// <summary>
        /// Create object using anisotropic beta tensor.
        /// </summary>
        /// <param name="betaij">Anisotropic beta tensor.</param>
        /// <returns>Anisotropic displacement parameters object or null (if tensor is invalid).</returns>
        public static CDAnisotropicThermalEllipsoid Create(CymeTec.CMMatrix betaij)
        {
            // The object is built before validation, but it is returned only when the tensor
            // passes; otherwise the caller gets null.
            var obj = new CDAnisotropicThermalEllipsoid();
            if (IsTensorValid(betaij))
            {
                obj.BAni = betaij;
                return obj;
            }
            return null;
        }

        /// <summary>
        /// Create object using anisotropic uij tensor and reciprocal unit cell edges.
        /// </summary>
        /// <param name="uij">Anisotropic uij tensor.</param>
        /// <param name="aStar">Reciprocal unit cell edge along a-axid.</param>
        /// <param name="bStar">Reciprocal unit cell edge along b-axid.</param>
        /// <param name="cStar">Reciprocal unit cell edge along c-axid.</param>
        /// <returns>Anisotropic displacement parameters object or null (if tensor is invalid).</returns>
        public static CDAnisotropicThermalEllipsoid Create(CymeTec.CMMatrix uij, double aStar, double bStar, double cStar)
        {
            var obj = new CDAnisotropicThermalEllipsoid();
            if (IsTensorValid(uij))
            {
                // Each term is beta_ij = 2π² a*_i a*_j U_ij. For example, U11 = 0.01 with a* = 0.2
                // gives beta11 ≈ 19.739 × 0.04 × 0.01 ≈ 0.0079.
                obj.BAni = Betaij(uij, aStar, bStar, cStar);
                // This must follow the BAni assignment, because UIsoEquivalent reads BAni through
                // Uij.
                obj.UIso = obj.UIsoEquivalent(aStar, bStar, cStar);
                return obj;
            }
            return null;
        }

        /// <summary>
        /// Construct Uij using beta tensor and reciprocal unit cell edges.
        /// </summary>
        /// <param name="aStar">Reciprocal unit cell edge along a-axid.</param>
        /// <param name="bStar">Reciprocal unit cell edge along b-axid.</param>
        /// <param name="cStar">Reciprocal unit cell edge along c-axid.</param>
        /// <returns>Anisotropic uij tensor.</returns>
        public CymeTec.CMMatrix Uij(double aStar, double bStar, double cStar)
        {
            CymeTec.CMMatrix ret = new CymeTec.CMMatrix();
            // This inverts Betaij term by term, so a zero reciprocal edge gives infinite or NaN
            // entries.
            double An = 2 * Math.PI * Math.PI;
            ret.Matrix[0, 0] = BAni.Matrix[0, 0] / (An * aStar * aStar);
            ret.Matrix[1, 1] = BAni.Matrix[1, 1] / (An * bStar * bStar);
            ret.Matrix[2, 2] = BAni.Matrix[2, 2] / (An * cStar * cStar);
            // Only the upper triangle of BAni is read, and it is mirrored so the result stays
            // symmetric.
            ret.Matrix[1, 0] = ret.Matrix[0, 1] = BAni.Matrix[0, 1] / (An * aStar * bStar);
            ret.Matrix[2, 0] = ret.Matrix[0, 2] = BAni.Matrix[0, 2] / (An * aStar * cStar);
            ret.Matrix[2, 1] = ret.Matrix[1, 2] = BAni.Matrix[1, 2] / (An * bStar * cStar);
            return ret;
        }

        /// <summary>
        /// The constructor is private, so instances come only from Create or Clone, and both Create
        /// overloads validate the tensor first.
        /// </summary>
        private CDAnisotropicThermalEllipsoid()
        {
        }

        /// <summary>
        /// Validate anisotropic tensor.
        /// </summary>
        /// <param name="tensor">Anisotropic tensor.</param>
        /// <returns>True if anisotropic tensor is valid. False otherwise.</returns>
        public static bool IsTensorValid(CymeTec.CMMatrix tensor)
        {
            var ret = true;
            // A tensor is rejected when its determinant is zero or negative, or when any diagonal
            // term is zero or negative; the diagonal is checked only after the determinant passes.
            if (CymeTec.CMVectorMath.Determinant(tensor) <= 0)
            {
                ret = false;
            }
            else
            {
                for (var i = 0; i < 3; ++i)
                {
                    if (tensor.Matrix[i, i] <= 0)
                    {
                        ret = false;
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Construct Betaij using uij and reciprocal unit cell edges.
        /// </summary>
        /// <param name="aStar">Reciprocal unit cell edge along a-axid.</param>
        /// <param name="bStar">Reciprocal unit cell edge along b-axid.</param>
        /// <param name="cStar">Reciprocal unit cell edge along c-axid.</param>
        /// <returns>Anisotropic beta tensor.</returns>
        private static CymeTec.CMMatrix Betaij(CymeTec.CMMatrix uij, double aStar, double bStar, double cStar)
        {
            CymeTec.CMMatrix ret = new CymeTec.CMMatrix();
            double an = 2 * Math.PI * Math.PI;
            ret.Matrix[0, 0] = an * aStar * aStar * uij.Matrix[0, 0];
            ret.Matrix[1, 1] = an * bStar * bStar * uij.Matrix[1, 1];
            ret.Matrix[2, 2] = an * cStar * cStar * uij.Matrix[2, 2];
            ret.Matrix[1, 0] = ret.Matrix[0, 1] = an * aStar * bStar * uij.Matrix[0, 1];
            ret.Matrix[2, 0] = ret.Matrix[0, 2] = an * aStar * cStar * uij.Matrix[0, 2];
            ret.Matrix[2, 1] = ret.Matrix[1, 2] = an * bStar * cStar * uij.Matrix[1, 2];
            return ret;
        }

        private double UIsoEquivalent(double aStar, double bStar, double cStar)
        {
            CymeTec.CMMatrix uij = Uij(aStar, bStar, cStar);
            double[,] a = new double[3, 3];
            for (int k = 0; k < 3; k++)
                for (int l = 0; l < 3; l++)
                    a[k, l] = uij.Matrix[k, l];
            double[] d = new double[3];
            double[,] v = new double[3, 3];
            // The mean of the three values written to d is returned as the equivalent isotropic
            // value.
            CymeTec.CMVectorMath.DiagonalizeTensor(a, d, v);
            return (d[0] + d[1] + d[2]) / 3.0;
        }

        /// <summary>
        /// Reference to matrix which represents anisotropic displacement parameters (BAni for anisotropic case or UIso*Identity matrix for isotropic case).
        /// </summary>
        override public CymeTec.CMMatrix MatrixRec
        {
            get
            {
                // This returns the stored matrix itself, not a copy, so edits made through it
                // change this ellipsoid.
                return BAni;
            }
        }

        /// <summary>
        /// Make copy of current instance.
        /// </summary>
        /// <returns>Anisotropic thermal ellipsoid.</returns>
        public override object Clone()
        {
            var ret = (CDAnisotropicThermalEllipsoid)MemberwiseClone();
            // MemberwiseClone would share BAni, so the matrix is cloned to keep the copy
            // independent.
            ret.BAni = (CymeTec.CMMatrix)BAni.Clone();
            return ret;
        }
    }
}
