using System.Collections.Generic;
using System.Linq;
using CymeTec;

namespace DordaLio.Model
{
    public partial class CDCrystalPattern
    {
        /// <summary>
        /// The stick profile of reflexions from the phase library: one point at each reflexion's
        /// position on the plot axis with its relative intensity, in ascending x; null for none.
        /// </summary>
        public static IList<DataPoint> profileForDatabaseReflexions(List<CDDatabaseReflexion> reflexions, CDPlotSpecs ps)
        {
            var points = (reflexions ?? new List<CDDatabaseReflexion>())
                .Select(r => new DataPoint(ps.XForDSpacing(r.DSpacing), r.RelativeIntensity))
                .Where(p => !double.IsNaN(p.X)).OrderBy(p => p.X).ToList();
            return points.Count > 0 ? points : null;
        }
    }
}
