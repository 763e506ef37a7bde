using System;
using System.Collections.Generic;
using System.Linq;

namespace DordaLio.Model
{
    /// <summary>
    /// A site of the asymmetric unit: its position, its occupants and displacement, and the atoms
    /// that the symmetry operators generate from it in the unit cell.
    /// </summary>
    [Serializable]
    public class CDSite : ICloneable
    {
        /// <summary>Initializes a new, empty site that takes part in the simulation.</summary>
        public CDSite()
        {
            Label = string.Empty;
            Occupants = new List<CDSiteOccupant>();
            Atoms = new List<CDAtom>();
            Include = true;
        }

        /// <summary>Initializes a new site at a position.</summary>
        /// <param name="x">Fractional x.</param>
        /// <param name="y">Fractional y.</param>
        /// <param name="z">Fractional z.</param>
        /// <param name="label">The site label.</param>
        /// <param name="occupants">The species on the site.</param>
        public CDSite(double x, double y, double z, string label, List<CDSiteOccupant> occupants)
            : this()
        {
            X = x;
            Y = y;
            Z = z;
            Label = label;
            Occupants = occupants ?? new List<CDSiteOccupant>();
        }

        /// <summary>Gets or sets the fractional x coordinate.</summary>
        public double X { get; set; }

        /// <summary>Gets or sets the fractional y coordinate.</summary>
        public double Y { get; set; }

        /// <summary>Gets or sets the fractional z coordinate.</summary>
        public double Z { get; set; }

        /// <summary>Gets or sets the site label.</summary>
        public string Label { get; set; }

        /// <summary>Gets or sets the species on the site.</summary>
        public List<CDSiteOccupant> Occupants { get; set; }

        /// <summary>Gets or sets the atoms of the unit cell generated from this site.</summary>
        public List<CDAtom> Atoms { get; set; }

        /// <summary>Gets or sets the atomic displacement; null for none.</summary>
        public CDThermalEllipsoid ThermalEllipsoid { get; set; }

        /// <summary>Gets or sets whether the site is used in the simulation.</summary>
        public bool Include { get; set; }

        /// <summary>Gets or sets whether editing one occupancy keeps the total of the site.</summary>
        public bool LockOccupancyTotal { get; set; }

        /// <summary>Gets or sets the index of the site in the simulation.</summary>
        public int SimIndex { get; set; }

        /// <summary>
        /// Replaces the occupants. With LockOccupancyTotal their occupancies are scaled so that the
        /// site keeps the total it had.
        /// </summary>
        public void SetOccupants(List<CDSiteOccupant> occupants)
        {
            double total = Occupants.Sum(o => o.Occupancy), newTotal = occupants.Sum(o => o.Occupancy);
            if (LockOccupancyTotal && newTotal > 0)
            {
                foreach (CDSiteOccupant occupant in occupants)
                {
                    occupant.Occupancy *= total / newTotal;
                }
            }
            Occupants = occupants;
        }

        /// <summary>Sorts the occupants, largest occupancy first, then by symbol.</summary>
        public void SortOccupants()
        {
            Occupants = Occupants.OrderByDescending(o => o.Occupancy).ThenBy(o => o.Symbol, StringComparer.Ordinal).ToList();
        }

        /// <summary>Makes a deep copy of the site.</summary>
        public object Clone()
        {
            var site = (CDSite)MemberwiseClone();
            site.Occupants = Occupants.Select(o => (CDSiteOccupant)o.Clone()).ToList();
            site.Atoms = Atoms.Select(a => new CDAtom(a.X, a.Y, a.Z)).ToList();
            site.ThermalEllipsoid = (CDThermalEllipsoid)ThermalEllipsoid?.Clone();
            return site;
        }
    }
}
