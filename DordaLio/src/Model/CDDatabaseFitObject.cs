/*
 * Pairs a reference database entry with the score it earned in a fit, and exposes the entry's
 * display fields as read-only properties so callers can bind to one object. Every property
 * forwards to DatabaseObject. When that reference is null, each returns a fallback: null for
 * strings, 0 for Density and "Unknown" for Title. ToString builds a one-line text summary of the
 * score and the X-ray reflexions.
 */
using CymeTec;
using System;
using System.Linq;

namespace DordaLio.Model
{
    public class CDDatabaseFitObject
    {
        public CDDatabaseObject DatabaseObject { get; set; }  //Can be null
        public double Score { get; set; }
        /// <summary>
        /// Falls back to "Unknown" both when there is no database object and when its Title is null
        /// or empty, so the result is never null or empty.
        /// </summary>
        public string Title
        {
            get
            {
                string xtitle = string.Empty;
                if (DatabaseObject != null)
                {
                    xtitle = DatabaseObject.Title;
                }
                if (!string.IsNullOrEmpty(xtitle))
                {
                    return xtitle;
                }
                else
                {
                    return "Unknown";
                }
            }
        }
        public string FilePath  //Path to the file on disk (for the locally added files)
        {
            get
            {
                if (DatabaseObject != null)
                {
                    return DatabaseObject.Filepath;
                }
                else
                {
                    return null;
                }
            }
        }
        public string Filename
        {
            get
            {
                if (DatabaseObject != null)
                {
                    return DatabaseObject.Filename;
                }
                else
                {
                    return null;
                }
            }
        }
        public string CODCode
        {
            get
            {
                if (DatabaseObject != null)
                {
                    return DatabaseObject.CODCode;
                }
                else
                {
                    return null;
                }
            }
        }
        public string SpaceGroupSymbol
        {
            get
            {
                if (DatabaseObject != null)
                {
                    return DatabaseObject.SpaceGroupSymbol;
                }
                else
                {
                    return null;
                }
            }
        }
        /// <summary>
        /// Forwards DensityGCC, so the value is in g/cm³ and not the raw Density of the database
        /// object; e.g. a stored 2650 reads here as 2.65.
        /// </summary>
        public double Density
        {
            get
            {
                if (DatabaseObject != null)
                {
                    return DatabaseObject.DensityGCC;
                }
                else
                {
                    return 0;
                }
            }
        }
        public string Publication
        {
            get
            {
                if (DatabaseObject != null)
                {
                    return DatabaseObject.Publication;
                }
                else
                {
                    return null;
                }
            }
        }

        public override string ToString()
        {
            // Pads short titles with dots to 20 characters, e.g. "Quartz" becomes "Quartz"
            // followed by 14 dots; longer titles are kept whole, so the columns only line up for
            // titles of up to 20 characters.
            string s = Title.PadRight(20, '.');
            // Score is shown with three decimals in a field 8 wide, and the reference count is
            // right-aligned in a field 3 wide.
            string sscore = string.Format("{0} score: {1,8:F3} ({2,3} refs): ", s, Score, DatabaseObject.XRayRefs.Count);
            foreach (var rx in DatabaseObject.XRayRefs)
            {
                // Each reflexion adds its d-spacing in ångström and its intensity as a percent,
                // e.g. a relative intensity of 0.5 shows as "50.0%".
                sscore += string.Format("{0,8:F4} A ({1,5:F1}%); ", rx.DSpacing, rx.RelativeIntensity * 100.0);
            }
            return sscore;
        }
    }
}
