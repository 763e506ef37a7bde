using System;

namespace DordaLio.Model
{
    /// <summary>
    /// An element or ion on a site, with its fractional occupancy and its scattering factors.
    /// </summary>
    [Serializable]
    public class CDSiteOccupant : ICloneable
    {
        /// <summary>Initializes a new instance of the <see cref="CDSiteOccupant"/> class.</summary>
        /// <param name="symbol">The element or ion symbol, such as "Fe" or "O2-".</param>
        /// <param name="occupancy">The fractional occupancy.</param>
        public CDSiteOccupant(string symbol, double occupancy)
        {
            Symbol = symbol;
            Occupancy = occupancy;
        }

        /// <summary>Gets or sets the element or ion symbol.</summary>
        public string Symbol { get; set; }

        /// <summary>Gets or sets the fractional occupancy.</summary>
        public double Occupancy { get; set; }

        /// <summary>Gets or sets the scattering factors of the species, set by CMCrystal.IndexScatteringFactors.</summary>
        public CDAtomicScatteringFactor Asf { get; set; }

        /// <summary>Makes a copy; the scattering factors are shared.</summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
