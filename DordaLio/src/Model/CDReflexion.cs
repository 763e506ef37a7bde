using System;

namespace DordaLio.Model
{
    /// <summary>
    /// One calculated reflexion hkl of a crystal: its multiplicity, d-spacing and peak position,
    /// structure factor, Lorentz-polarisation factor, intensity and width. A saved session holds
    /// each as five Int32 (H, K, L, Multiplicity, N) and nine singles (DSpacing to HalfWidth).
    /// </summary>
    [Serializable]
    public class CDReflexion
    {
        /// <summary>Gets or sets the Miller index h.</summary>
        public int H { get; set; }

        /// <summary>Gets or sets the Miller index k.</summary>
        public int K { get; set; }

        /// <summary>Gets or sets the Miller index l.</summary>
        public int L { get; set; }

        /// <summary>Gets or sets the number of symmetry-equivalent planes merged into this reflexion.</summary>
        public int Multiplicity { get; set; }

        /// <summary>Gets or sets the fifth integer of the saved record (h² + k² + l² in the older generator).</summary>
        public int N { get; set; }

        /// <summary>Gets or sets the d-spacing, in Å.</summary>
        public double DSpacing { get; set; }

        /// <summary>
        /// Gets or sets the peak position in the simulation type's own coordinate: 2θ in degrees
        /// for X-rays and neutrons.
        /// </summary>
        public double TwoTheta { get; set; }

        /// <summary>Gets or sets the integrated intensity, on the pattern's scale.</summary>
        public double Intensity { get; set; }

        /// <summary>Gets or sets the intensity relative to the strongest reflexion.</summary>
        public double RelativeIntensity { get; set; }

        /// <summary>Gets or sets the phase of the structure factor.</summary>
        public double PhaseAngle { get; set; }

        /// <summary>Gets or sets the real part of the structure factor F(hkl).</summary>
        public double FReal { get; set; }

        /// <summary>Gets or sets the imaginary part of the structure factor F(hkl).</summary>
        public double FImag { get; set; }

        /// <summary>Gets or sets the Lorentz-polarisation factor.</summary>
        public double LorentzPol { get; set; }

        /// <summary>Gets or sets the peak's full width at half maximum, in the units of TwoTheta.</summary>
        public double HalfWidth { get; set; }
    }
}
