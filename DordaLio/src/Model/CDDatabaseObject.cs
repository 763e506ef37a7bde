/*
 * Holds one crystal-structure record of the reference database and turns it into a tagged binary
 * blob. It also selects its reflexions by d-spacing and builds the summary shown in a fit's popup.
 * DataRepresentation writes each field as a record of a one-character tag, a 16-bit length and a
 * payload, through the private Append helpers that call CDDatabaseController's writers; reflexions
 * serialize themselves through CDDatabaseReflexion.DataRepresentation. The queries chain:
 * ReflexionMatchingDSpacing turns a d-spacing and tolerance into a range,
 * StrongestReflexionInRange picks from ReflexionsInRange, and that method chooses X-ray or neutron
 * data and filters it with ReflexionsFromArray.
 */
using CymeTec;
using CMWpfUtils;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using DordaLio.ViewModel;
using DordaLio.Utils;

namespace DordaLio.Model
{
    public class CDDatabaseObject
    {
        public string SpaceGroupSymbol;
        public string Notes;
        public string Publication;
        public string CODCode;
        public string Filepath;
        public double A;
        public double B;
        public double C;
        public double Alpha;
        public double Beta;
        public double Gamma;
        /// <summary>
        /// Stored in kg/m³; DensityGCC and PopupInfo both divide by 1000 to show g/cm³.
        /// </summary>
        public double Density;
        /// <summary>
        /// Neutron data is optional: each query that asks for neutron reflexions falls back to
        /// XRayRefs when NeutronRefs is null.
        /// </summary>
        public List<CDDatabaseReflexion> XRayRefs;
        public List<CDDatabaseReflexion> NeutronRefs;
        /// <summary>
        /// Tags that start each record in the blob from DataRepresentation; a reader must match
        /// these same characters to tell the fields apart.
        /// </summary>
        private const char CDDatabaseTitleChar = 'T';
        private const char CDDatabaseFormulaChar = 'F';
        private const char CDDatabaseSpaceGroupChar = 'S';
        private const char CDDatabaseNotesChar = 'I';
        private const char CDDatabaseJournalChar = 'J';
        private const char CDDatabasePathChar = 'P';
        private const char CDDatabaseCODCChar = 'C';
        private const char CDDatabaseUnitCellChar = 'U';
        private const char CDDatabaseDensityChar = 'D';
        private const char CDDatabaseXRayReflexionsChar = 'X';
        private const char CDDatabaseNeutronReflexionsChar = 'N';
        public string Title { get; set; }
        public string Formula { get; set; }
        public CDDatabaseObject() { }

        public CDDatabaseObject(byte[] bufferPtr, uint bufferLen)
        {
        }
        /// <summary>
        /// Records are written in a fixed order: the seven strings, then the unit cell, the
        /// density, the X-ray reflexions and finally the neutron reflexions. Null or empty strings
        /// and null reflexion lists are left out, with no tag at all. The unit cell and density are
        /// always written, even when zero. Every double is narrowed to float, so any precision
        /// beyond single precision is lost in the blob.
        /// </summary>
        public byte[] DataRepresentation()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(stream))
                {
                    // This strips spaces from Formula itself, not just from the written copy. A
                    // null Formula stays null and is left out.
                    Formula = Formula?.Replace(" ", "");
                    //Append items that are strings:
                    AppendString(Title, bw, CDDatabaseTitleChar);
                    AppendString(Formula, bw, CDDatabaseFormulaChar);
                    AppendString(SpaceGroupSymbol, bw, CDDatabaseSpaceGroupChar);
                    AppendString(Notes, bw, CDDatabaseNotesChar);
                    AppendString(Publication, bw, CDDatabaseJournalChar);
                    AppendString(Filepath, bw, CDDatabasePathChar);
                    AppendString(CODCode, bw, CDDatabaseCODCChar);
                    AppendUnitCell(bw, CDDatabaseUnitCellChar);
                    AppendFloat((float)Density, bw, CDDatabaseDensityChar);
                    AppendReflexions(XRayRefs, bw, CDDatabaseXRayReflexionsChar);  //Critical
                    // AppendReflexions also returns early on a null list, so this check only makes
                    // the optional neutron block explicit here.
                    if (NeutronRefs != null)
                    {
                        AppendReflexions(NeutronRefs, bw, CDDatabaseNeutronReflexionsChar);
                    }     
                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// For a Filepath such as "C:\data\quartz.cif" this gives "quartz"; an empty or null
        /// Filepath gives null rather than an empty string.
        /// </summary>
        public string Filename  //Returns the filename without the old Windows full pathname.
        {
            get 
            {
                if (!string.IsNullOrEmpty(Filepath))
                {
                    return Path.GetFileNameWithoutExtension(Filepath);
                }
                else
                {
                    return null;
                }                
            }
        }
        /// <summary>
        /// E.g. 2650 kg/m³ gives 2.65 g/cm³.
        /// </summary>
        public double DensityGCC       //Converts Density from kg/m^3 to g/cm^3
        {
            get
            {
                return (0.001 * Density);
            }
        }

        /// <summary>
        /// With useXRays false, the neutron list is used when present and the X-ray list otherwise,
        /// so a missing neutron list alone never empties the result. The result is always a new
        /// list, and it is empty when nothing falls in range.
        /// </summary>
        public List<CDDatabaseReflexion> ReflexionsInRange(CMRange dRange, bool useXRays)
        {
            if (useXRays)
            {
                return ReflexionsFromArray(XRayRefs, dRange);
            }
            else
            {
                if (NeutronRefs == null)
                {
                    return ReflexionsFromArray(XRayRefs, dRange);
                }
                else
                {
                    return ReflexionsFromArray(NeutronRefs, dRange);
                }
            }
        }
        /// <summary>
        /// Makes the same X-ray/neutron choice as ReflexionsInRange, but returns the stored list
        /// itself, unfiltered, so changes to it change this object; the result is null when the
        /// chosen list is XRayRefs and that is null.
        /// </summary>
        public List<CDDatabaseReflexion> ReflexionsForXRays(bool useXRays)
        {
            if (useXRays)
            {
                return XRayRefs;
            }
            else
            {
                if (NeutronRefs == null)
                {
                    return XRayRefs;
                }
                else
                {
                    return NeutronRefs;
                }
            }
        }
        /// <summary>
        /// Keeps reflexions with Min &lt;= DSpacing &lt;= Max, both bounds inclusive: for a range
        /// of 2.0 to 3.0, the d-spacings 2.0 and 3.0 are kept and 3.01 is dropped. A null list
        /// yields an empty list, and the order of refs is kept.
        /// </summary>
        public List<CDDatabaseReflexion> ReflexionsFromArray(List<CDDatabaseReflexion> refs, CMRange dRange)
        {
            var list = new List<CDDatabaseReflexion>();
            if (refs != null)
            {
                foreach (var r in refs)
                {
                    if (!(r.DSpacing < dRange.Min) && !(r.DSpacing > dRange.Max))
                    {
                        list.Add(r);
                    }
                }
            }
            return list;
        }
        /// <summary>
        /// Returns the reflexion with the highest RelativeIntensity in range, or null when none
        /// falls in it.
        /// </summary>
        public CDDatabaseReflexion StrongestReflexionInRange(CMRange dRange, bool useXRays)
        {
            var list = ReflexionsInRange(dRange, useXRays);
            if (list != null)
            {
                if (list.Count > 0)
                {
                    if (list.Count > 1)
                    {
                        // OrderByDescending is a stable sort, so among equally strong reflexions
                        // the first one in the stored list wins.
                        list = list.OrderByDescending(r => r.RelativeIntensity).ToList();
                    }
                    return list.FirstOrDefault();
                }
            }
            return null;
        }
        /// <summary>
        /// Searches the inclusive window dSpacing ± dTolerance, e.g. 2.50 with a tolerance of 0.05
        /// covers 2.45 to 2.55. It returns the strongest reflexion in that window, not the one
        /// closest to dSpacing.
        /// </summary>
        public CDDatabaseReflexion ReflexionMatchingDSpacing(double dSpacing, double dTolerance, bool useXRays)
        {
            var range = new CMRange(dSpacing - dTolerance, dSpacing + dTolerance);
            var refl = StrongestReflexionInRange(range, useXRays);
            return refl;
        }
        public double Volume
        {
            get
            {
                return CMCrystal.CellVolume(A, B, C, Alpha, Beta, Gamma);
            }
        }

        public CDPopupInfo PopupInfo //A summary of important parameters of the database object - used in the popup windows of a fit
        {
            get
            {
                var xinfo = new CDPopupInfo();
                // The crystal-system name chooses which cell parameters are shown, e.g. a cubic
                // cell shows only a, and a monoclinic one shows a, b, c and β.
                string sgs = CMCrystal.CrystalSystemStringForSpacegroupSymbol(this.SpaceGroupSymbol, this.Alpha, this.Beta, this.Gamma);
                xinfo.SpacegroupAndCrystalSystem = this.SpaceGroupSymbol + " [" + sgs + "]";
                if (sgs.Equals("Cubic"))
                {
                    xinfo.CellParameters = String.Format("a={0:F3} Å", this.A);
                }
                else if (sgs.Equals("Tetragonal") || sgs.Equals("Hexagonal") || sgs.Equals("Trigonal"))
                {
                    xinfo.CellParameters = String.Format("a={0:F3}; c={1:F3} Å", this.A, this.C);
                }
                else if (sgs.Equals("Orthorhombic"))
                {
                    xinfo.CellParameters = String.Format("a={0:F3}; b={1:F3}; c={2:F3} Å", this.A, this.B, this.C);
                }
                else if (sgs.Equals("Rhombohedral"))
                {
                    xinfo.CellParameters = String.Format("a={0:F3} Å", this.A);
                    xinfo.CellParameters2 = String.Format("α={0:F2}°", this.Alpha);
                    xinfo.CellParameters2Visible = true;
                }
                else if (sgs.Equals("Monoclinic"))
                {
                    xinfo.CellParameters = String.Format("a={0:F3}; b={1:F3}; c={2:F3} Å", this.A, this.B, this.C);
                    xinfo.CellParameters2 = String.Format("β={0:F2}°", this.Beta);
                    xinfo.CellParameters2Visible = true;
                }
                else
                {
                    // Any other name, including triclinic or a name not listed above, shows all
                    // six parameters.
                    xinfo.CellParameters = String.Format("a={0:F3}; b={1:F3}; c={2:F3} Å", this.A, this.B, this.C);
                    xinfo.CellParameters2 = String.Format("α={0:F2}; β={1:F2}; γ={2:F2}°", this.Alpha, this.Beta, this.Gamma);
                    xinfo.CellParameters2Visible = true;
                }

                xinfo.Volume = String.Format("{0:F3} Å³", Volume);
                // Same conversion as DensityGCC: 2650 kg/m³ shows as "2.650 g/cm³".
                xinfo.Density = String.Format("{0:F3} g/cm³", (Density / 1000.0));
                // Optional fields are filled only when non-empty; otherwise their Visible flag
                // keeps the false set by the CDPopupInfo constructor, so the popup can hide that
                // row.
                if (!String.IsNullOrEmpty(CODCode))
                {
                    xinfo.CODCode = CODCode;
                    xinfo.CODCodeVisible = true;
                }
                string filename = this.Filename;
                if (!String.IsNullOrEmpty(filename))
                {
                    xinfo.Filename = filename;
                    xinfo.FilenameVisible = true;
                }
                if (!String.IsNullOrEmpty(this.Publication))
                {
                    xinfo.Publication = Publication;
                    xinfo.PublicationVisible = true;
                }
                if (!String.IsNullOrEmpty(this.Notes))
                {
                    xinfo.Notes = this.Notes;
                    xinfo.NotesVisible = true;
                }
                return xinfo;
            }
        }
        /// <summary>
        /// Writes nothing for a null or empty string, so absent fields have no record at all. The
        /// length field holds the UTF-8 byte count, not the character count; e.g. "Å" is one
        /// character but two bytes.
        /// </summary>
        private void AppendString(string theString, BinaryWriter mData, char tag)
        {
            if (String.IsNullOrEmpty(theString))
            {
                return;
            }
            if (theString.Length > short.MaxValue)  //Ushort is 65K, longest we can store as a string is 32K
            {
                theString = StringUtils.Truncate(theString, short.MaxValue);
            }
            CDDatabaseController.AppendUInt8(tag, mData);
            CDDatabaseController.AppendUInt16((ushort)Encoding.UTF8.GetBytes(theString).Length, mData);
            CDDatabaseController.AppendString(theString, mData);
        }

        /// <summary>
        /// A record of the tag, a declared length of 4 for one float, and then the value.
        /// </summary>
        private void AppendFloat(float floatValue, BinaryWriter mData, char tag)
        {
            CDDatabaseController.AppendUInt8(tag, mData);   //tag  8
            CDDatabaseController.AppendUInt16((ushort)4, mData);    //length 16
            CDDatabaseController.AppendFloat(floatValue, mData);
        }

        private void AppendUnitCell(BinaryWriter mData, char tag)
        {
            CDDatabaseController.AppendUInt8(tag, mData);  //8
            CDDatabaseController.AppendUInt16((ushort)24, mData);  //The 24 here is the size, 24 because we have 6 float values
            CDDatabaseController.AppendFloat((float)A, mData);
            CDDatabaseController.AppendFloat((float)B, mData);
            CDDatabaseController.AppendFloat((float)C, mData);
            CDDatabaseController.AppendFloat((float)Alpha, mData);
            CDDatabaseController.AppendFloat((float)Beta, mData);
            CDDatabaseController.AppendFloat((float)Gamma, mData);
        }
        /// <summary>
        /// Writes the tag, then a 16-bit length covering the count plus all reflexion bytes, then a
        /// 16-bit count, then the reflexion bytes. The records are first built in a separate
        /// stream, because the length must be known before they are written. A null list writes
        /// nothing. A list of byte.MaxValue (255) or more entries is logged and skipped, so the
        /// object is saved without that block.
        /// </summary>
        private void AppendReflexions(List<CDDatabaseReflexion> refs, BinaryWriter mData, char tag)
        {
            if (refs == null)
            {
                return;
            }
            if (refs.Count >= byte.MaxValue)
            {
                Logger.Instance.Error("Error, UINT_MAX exceeded");
                return;
            }
            CDDatabaseController.AppendUInt8(tag, mData);

            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(stream))
                {
                    foreach (var rx in refs)
                    {
                        byte[] rdata = rx.DataRepresentation();
                        bw.Write(rdata);
                    }
                    var arr = stream.ToArray();      //An array for the Reflexion objects only
                    // E.g. reflexion records totalling 30 bytes give a length of 32: 2 for the
                    // count plus the 30 record bytes.
                    CDDatabaseController.AppendUInt16((ushort)(sizeof(UInt16) + arr.Length), mData); //16 - length, size of array plus the number of reflexions
                    CDDatabaseController.AppendUInt16((ushort)refs.Count, mData);
                    mData.Write(arr);
                }
            }
        }
    }
}
