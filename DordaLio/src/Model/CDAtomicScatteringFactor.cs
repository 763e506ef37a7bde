using System;

namespace DordaLio.Model
{
    /// <summary>
    /// Scattering factors of one atom or ion: the X-ray form factor as a function of
    /// s = sinθ/λ (a low-angle Cromer–Mann form and, where known, a high-angle form), the neutron
    /// coherent scattering length and the atomic mass. The default table is
    /// src/Resources/ScatteringFactors.txt, loaded by VMScatteringFactors.
    /// </summary>
    [Serializable]
    public class CDAtomicScatteringFactor
    {
        /// <summary>
        /// The s = sinθ/λ (Å⁻¹) above which the high-angle form is used, when there is one.
        /// </summary>
        public const double HighAngleLimit = 2.0;

        /// <summary>Gets or sets the element or ion symbol, for example "Fe", "Fe3+", "Na+" or "O2-".</summary>
        public string Symbol { get; set; }

        /// <summary>Gets or sets the atomic mass, in g/mol.</summary>
        public double Mass { get; set; }

        /// <summary>Gets or sets whether B holds a neutron scattering length.</summary>
        public bool HasB { get; set; }

        /// <summary>Gets or sets whether XHi0..XHi3 hold a high-angle X-ray form.</summary>
        public bool HasXHi { get; set; }

        /// <summary>Gets or sets whether XLo0..XLo8 hold a low-angle X-ray form.</summary>
        public bool HasXLo { get; set; }

        /// <summary>Gets or sets the neutron coherent scattering length b, in fm.</summary>
        public double B { get; set; }

        /// <summary>Gets or sets the constant term of the high-angle form ln f = XHi0 + XHi1·s + XHi2·s² + XHi3·s³.</summary>
        public double XHi0 { get; set; }

        /// <summary>Gets or sets the coefficient of s in the high-angle form.</summary>
        public double XHi1 { get; set; }

        /// <summary>Gets or sets the coefficient of s² in the high-angle form.</summary>
        public double XHi2 { get; set; }

        /// <summary>Gets or sets the coefficient of s³ in the high-angle form.</summary>
        public double XHi3 { get; set; }

        /// <summary>
        /// Gets or sets a1 of the low-angle Cromer–Mann form
        /// f = a1·exp(−b1·s²) + a2·exp(−b2·s²) + a3·exp(−b3·s²) + a4·exp(−b4·s²) + c,
        /// whose nine coefficients are held in the order XLo0..XLo3 = a1..a4, XLo4..XLo7 = b1..b4
        /// (Å²), XLo8 = c.
        /// </summary>
        public double XLo0 { get; set; }

        /// <summary>Gets or sets a2 of the low-angle form.</summary>
        public double XLo1 { get; set; }

        /// <summary>Gets or sets a3 of the low-angle form.</summary>
        public double XLo2 { get; set; }

        /// <summary>Gets or sets a4 of the low-angle form.</summary>
        public double XLo3 { get; set; }

        /// <summary>Gets or sets b1 of the low-angle form, in Å².</summary>
        public double XLo4 { get; set; }

        /// <summary>Gets or sets b2 of the low-angle form, in Å².</summary>
        public double XLo5 { get; set; }

        /// <summary>Gets or sets b3 of the low-angle form, in Å².</summary>
        public double XLo6 { get; set; }

        /// <summary>Gets or sets b4 of the low-angle form, in Å².</summary>
        public double XLo7 { get; set; }

        /// <summary>Gets or sets the constant c of the low-angle form.</summary>
        public double XLo8 { get; set; }

        /// <summary>
        /// The X-ray form factor, in electrons, at s = sinθ/λ (Å⁻¹): the high-angle form when there
        /// is one and s is above HighAngleLimit (or there is no low-angle form), else the low-angle
        /// form; 0 when neither is present.
        /// </summary>
        /// <param name="s">sinθ/λ, in Å⁻¹.</param>
        public double XRayFactor(double s)
        {
            if (HasXHi && (s > HighAngleLimit || !HasXLo))
            {
                return Math.Exp(XHi0 + s * (XHi1 + s * (XHi2 + s * XHi3)));
            }

            if (!HasXLo)
            {
                return 0.0;
            }

            double s2 = s * s;
            return XLo0 * Math.Exp(-XLo4 * s2)
                 + XLo1 * Math.Exp(-XLo5 * s2)
                 + XLo2 * Math.Exp(-XLo6 * s2)
                 + XLo3 * Math.Exp(-XLo7 * s2)
                 + XLo8;
        }
    }
}
