using System;

namespace DordaLio.Model
{
    /// <summary>
    /// Atom sites in unit cell.
    /// </summary>
    [Serializable]
    public class CDAtom
    {/// <summary>
     /// Position of atom.
     /// </summary>
        public double X { get; set; }

        /// <summary>
        /// Position of atom.
        /// </summary>
        public double Y { get; set; }

        /// <summary>
        /// Position of atom.
        /// </summary>
        public double Z { get; set; }

        /// <summary>
        /// Constructor to create object of atom types information.
        /// </summary>
        /// <param name="x">X-position of atom site.</param>
        /// <param name="y">Y-position of atom site.</param>
        /// <param name="z">Z-position of atom site.</param>
        public CDAtom(double x, double y, double z)
        {
            // Coordinates are stored exactly as given; no range check or wrapping into the unit
            // cell is done here.
            X = x;
            Y = y;
            Z = z;
        }
    }
}
