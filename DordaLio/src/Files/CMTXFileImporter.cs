/*
 * Reads a text crystal-structure file made of cards (lines that begin with a four-letter name)
 * into a CMCrystal and adds it as one crystal pattern. Import opens a StreamReader on the stream,
 * and LoadData hands each card to a reader method. The block readers for atoms, occupancies,
 * ellipsoids and unknown cards take the lines after their card up to the next control card, then
 * seek back to that card with GetActualPosition and SetPosition so the main loop reads it next.
 * Every reader writes into the shared Crystal, Sites and flags, so CELL must come before UANI, and
 * atoms must be read before the cards that look up sites by label.
 */
using DordaLio.Model;
using DordaLio.Utils;
using CymeTec;
using CymeTec.Internal;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;

namespace DordaLio.Files
{
    public class CMTXFileImporter : FileImporter
    {
        /// <summary>
        /// The block readers move the underlying stream back to the start of a line, and LoadData
        /// reads its Length, so the stream given to Import must support seeking.
        /// </summary>
        StreamReader DataFile;
        /// <summary>
        /// Set only by a CELL card whose six values all parse; UANI data need it, and Import needs
        /// it to build the crystal.
        /// </summary>
        bool HasLatticeParameters;
        /// <summary>
        /// Set once an atom block yields at least one site; an END card with no atoms after it
        /// succeeds only when this is already set.
        /// </summary>
        bool HasAsymmetricUnit;
        /// <summary>
        /// Count of sites whose anisotropic data gave no ellipsoid; InvalidEllipsoidString lists
        /// their labels for Import's warning and stays null until the first one.
        /// </summary>
        int NumEllipsoidWarnings;
        string InvalidEllipsoidString;

        CMCrystal Crystal;
        List<CDSite> Sites;
        /// <summary>
        /// Built from Sites at the first lookup and never rebuilt, so it holds only the sites read
        /// before the first OCCU, UISO, UANI or BANI card; with duplicate labels, the last site
        /// read wins.
        /// </summary>
        Dictionary<string, CDSite> LabelsToSitesTable;

        /// <summary>
        /// Kinds of thermal data: one isotropic value, or six anisotropic terms given as U or B
        /// values; only the six-term U kind needs the reciprocal cell.
        /// </summary>
        const int EllipsoidTypeUiso = 1;
        const int EllipsoidTypeUij = 2;
        const int EllipsoidTypeBij = 3;

        /// <summary>
        /// Sites and Crystal grow during a read and are never reset, so each instance imports one
        /// file.
        /// </summary>
        public CMTXFileImporter(IPatternFactory patternFactory) : base(patternFactory)
        {
            NumEllipsoidWarnings = 0;
            InvalidEllipsoidString = null;
            Crystal = NewCrystal();
            Sites = new List<CDSite>();
            LabelsToSitesTable = null;
        }

        /// <summary>
        /// Any exception from the card readers, such as an unreadable number in OCCU or OSHF data,
        /// is logged here and turns into false, so the caller shows its default message unless
        /// Error was set.
        /// </summary>
        public override bool Import(Stream stream, string name, bool visible)
        {
            try
            {
                using (stream)
                using (DataFile = new StreamReader(stream))
                {
                    if (LoadData())
                    {
                        // Without a cell or an atom block nothing is built, yet Import still
                        // returns true and adds no pattern.
                        if (HasLatticeParameters && HasAsymmetricUnit)
                        {
                            // Sites are handed over only after the whole file is read, so
                            // occupancy and ellipsoid cards, which edit the CDSite objects in
                            // Sites, apply whatever order the cards came in.
                            Crystal.SetSites(Sites);
                            Crystal.MergeDuplicateSites();
                            Crystal.SortSitesByLabel();
                            Crystal.AppendLatticeCentringGeps();
                            Crystal.DetectSpaceGroup();
                            Crystal.GenerateUnitCell();
                            Crystal.CalculateDiffract(false);

                            AddCrystalPattern(Crystal, name, visible);

                            // Post detailed warning about missing thermal ellipsoid data, if
                            // applicable. Result will be drawn, but may not look like user expects.
                            if (!string.IsNullOrEmpty(InvalidEllipsoidString))
                            {
                                // The pattern has already been added; Error and ErrorDetail only
                                // carry the warning for the caller to show.
                                Error = "Invalid data detected!";

                                ErrorDetail = string.Format("Invalid thermal ellipsoid data were detected for {0} sites and have been discarded. A diffraction pattern will be plotted, but may not match the expected result. Please check your data for:\\n\\n{1}", NumEllipsoidWarnings, InvalidEllipsoidString);
                            }
                        }

                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Warn(String.Format("Error importing CMTX file {1}: {0}", e.ToString(), name));
            }

            return false;
        }

        bool LoadData()
        {
            // An empty file fails without setting Error, so the caller falls back to its default
            // message.
            if (DataFile.BaseStream.Length == 0)
            {
                return false;
            }

            // Checked before any line is read; a different encoding sets a message for the user
            // and stops the load.
            if (DataFile.CurrentEncoding != System.Text.Encoding.UTF8)
            {
                Error = "Syntax error in CMTX File";
                ErrorDetail = string.Format("This file does not appear to contain any readable data. (CrystalDiffract expects plain-text ASCII.)");
                return false;
            }

            string line = string.Empty;
            while (!DataFile.EndOfStream)
            {
                line = DataFile.ReadLine();
                string cs = line.ToUTF8(true);
                // Lines shorter than 3 characters once trimmed are skipped. A 3-character card
                // such as "END" is padded to the four characters of the card names below.
                if (cs.Length >= 3)
                {
                    if (!IsCommentCard(cs))
                    {
                        bool result = true;
                        // Only the first four characters choose the reader, so "CELLPAR 5 5 5 90
                        // 90 90" is read as CELL. A card that returns false stops the load, and a
                        // card with no case here is skipped together with its block.
                        switch (cs.PadRight(4).Substring(0, 4))
                        {
                            case "MOLE":
                                // 'MOLEcular' (molecular) section is not represented in CMTX files.
                                return false;

                            case "CELL":
                                result = ReadCell(cs);
                                break;

                            case "LATC":
                                result = ReadLatticeType(cs);
                                break;

                            case "SPGR":
                                result = ReadSpacegroup(cs);
                                break;

                            case "SYMM":
                                result = ReadGeneralEquivalentPosition(cs);
                                break;

                            case "ATOM":
                                result = ReadAtoms();
                                break;

                            // "END " also starts an atom block, so atom lines following an END
                            // card are read as atoms; an END card with none after it ends the
                            // atoms read before it.
                            case "END ":
                                result = ReadAtoms() || HasAsymmetricUnit;
                                break;

                            case "OCCU":
                                result = ReadSiteOccupancies();
                                break;

                                case "OSHF":
                                result = ReadOriginShift(cs);
                                break;

                            case "UISO":
                                result = ReadThermalEllipsoidsOfType(EllipsoidTypeUiso);
                                break;

                            case "UANI":
                                result = ReadThermalEllipsoidsOfType(EllipsoidTypeUij);
                                break;

                            case "BANI":
                                result = ReadThermalEllipsoidsOfType(EllipsoidTypeBij);
                                break;

                            default:
                                // SkipBlock returns true in every case, so an unknown card never
                                // fails the load and result keeps its initial true.
                                SkipBlock();
                                break;
                        }

                        if (!result)
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Needs the card name and six numbers (a b c alpha beta gamma); too few words or an
        /// unreadable value returns false, which stops the load and leaves HasLatticeParameters
        /// unset.
        /// </summary>
        bool ReadCell(string line)
        {
            string[] tokens = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length < 7)
            {
                return false;
            }

            string keyToken = tokens[0];
            try
            {
                Crystal.A = Convert.ToDouble(tokens[1], CultureInfo.InvariantCulture);
                Crystal.B = Convert.ToDouble(tokens[2], CultureInfo.InvariantCulture);
                Crystal.C = Convert.ToDouble(tokens[3], CultureInfo.InvariantCulture);
                Crystal.Alpha = Convert.ToDouble(tokens[4], CultureInfo.InvariantCulture);
                Crystal.Beta = Convert.ToDouble(tokens[5], CultureInfo.InvariantCulture);
                Crystal.Gamma = Convert.ToDouble(tokens[6], CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }

            // Runs only after all six values are set. UANI reading, which uses Crystal.AStar,
            // BStar and CStar, is allowed only once this has run, checked through
            // HasLatticeParameters.
            Crystal.CalculateReciprocalCell();
            HasLatticeParameters = true;

            return true;
        }

        bool ReadLatticeType(string line)
        {
            string[] tokens = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string keyToken = tokens[0];
            // Convert.ToChar throws unless the word is exactly one character, so "LATC FC" ends
            // the import through Import's catch; a bare LATC card gives P.
            if (tokens.Length > 1)
                Crystal.LatticeType = Convert.ToChar(tokens[1]);
            else
                Crystal.LatticeType = 'P';

            return true;
        }

        /// <summary>
        /// Consumes the lines after an unrecognised card up to the next control card, then seeks
        /// back so LoadData reads that card. IsControlCard also counts any line shorter than four
        /// characters after ToUTF8, so such a line ends the skip too.
        /// </summary>
        bool SkipBlock()
        {
            while (!DataFile.EndOfStream)
            {
                // Taken before ReadLine, so the rewind lands on the start of the line just read
                // rather than the one after it.
                long checkpoint = CMTXFileImporter.GetActualPosition(DataFile);
                string line = DataFile.ReadLine();
                string cs = line.ToUTF8(true);
                if (IsControlCard(cs))
                {
                    SetPosition(checkpoint);
                    break;
                }
            }

            return true;
        }

        // SPGR: P 21/c ! 14
        bool ReadSpacegroup(string line)
        {
            // The symbol is the rest of the card after its name, trimmed of characters at or below
            // space; for example, "SPGR  P 21/c " gives "P 21/c".
            Crystal.SpaceGroupSymbol = TrimLineChars(line);
            return true;
        }

        // SYMM: 'x, y, z'  'x+1/2, y, z+1/2'  etc
        bool ReadGeneralEquivalentPosition(string line)
        {
            // Each SYMM card adds one operator to Crystal.Geps; the list grows card by card and is
            // not cleared here.
            CDSymmetryOperator op = new CDSymmetryOperator(TrimLineChars(line));
            Crystal.Geps.Add(op);
            return true;
        }

        // ATOM: SYMB [N]  X  Y  Z
        bool ReadAtoms()
        {
            // Reads atom lines up to the next control card, passing over comments and lines of two
            // characters or fewer. Lines that ReadAtomLine rejects are skipped but not counted.
            // With no atom counted the block fails, which stops the load unless it came from an
            // END card after earlier atoms.
            int atomCount = 0;
            while (!DataFile.EndOfStream)
            {
                long checkpoint = CMTXFileImporter.GetActualPosition(DataFile);
                string cs = DataFile.ReadLine().ToUTF8(true);
                if (cs.Length > 2)
                {
                    // Skip comment lines.
                    if (IsCommentCard(cs))
                    {
                        continue;
                    }

                    // A line whose first four characters are capitals or underscores starts a new
                    // card, e.g. "UISO"; "Fe 0.5 0.5 0.5" is data because 'e' is lower case. Any
                    // three-character line, such as END, also ends the block.
                    if (IsControlCard(cs))
                    {
                        SetPosition(checkpoint);
                        break;
                    }

                    if (ReadAtomLine(cs))
                    {
                        atomCount++;
                    }
                }
            }

            if (atomCount == 0)
            {
                Logger.Instance.Warn("No atoms found in CMTX file\n");
                return false;
            }

            HasAsymmetricUnit = true;
            return true;
        }

        /// <summary>
        /// Adds one site from a line of four or five words; any other word count or an unreadable
        /// coordinate returns false and adds nothing. The site starts fully occupied by the element
        /// in the first word, until an OCCU card replaces its occupants.
        /// </summary>
        bool ReadAtomLine(string cs)
        {
            double x, y, z;
            string label;

            string[] tokens = cs.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            // Label (SYMB) and a coordinate.
            if (tokens.Length == 5)
            {
                // When the second token starts with a digit, it is a site number appended to the
                // symbol. For example, "Fe 12 0 0 0" gives the label "Fe12".
                if (tokens[1][0] >= '0' && tokens[1][0] <= '9')
                    label = string.Format("{0}{1}", tokens[0], tokens[1]);
                else
                    label = tokens[1].FromUTF8();
                try
                {
                    x = Convert.ToDouble(tokens[2], CultureInfo.InvariantCulture);
                    y = Convert.ToDouble(tokens[3], CultureInfo.InvariantCulture);
                    z = Convert.ToDouble(tokens[4], CultureInfo.InvariantCulture);
                }
                catch
                {
                    return false;
                }
            }
            // Only type and a coordinate.
            else if (tokens.Length == 4)
            {
                label = tokens[0].FromUTF8();
                try
                {
                    x = Convert.ToDouble(tokens[1], CultureInfo.InvariantCulture);
                    y = Convert.ToDouble(tokens[2], CultureInfo.InvariantCulture);
                    z = Convert.ToDouble(tokens[3], CultureInfo.InvariantCulture);
                }
                catch
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            // For "Fe Fe1 0 0 0" the site is labelled Fe1 and its occupant is Fe; with four words,
            // the label and the element are the same word.
            CDSiteOccupant occ = new CDSiteOccupant(tokens[0].FromUTF8(), 1.0);
            List<CDSiteOccupant> occupants = new List<CDSiteOccupant> { occ };
            CDSite site = new CDSite(x, y, z, label, occupants);
            Sites.Add(site);

            return true;
        }

        /// <summary>
        /// Replaces the occupants of each named site with element and fraction pairs. For "Fe1 Fe
        /// 0.7 Mn 0.3" there are (5 - 1) / 2 = 2 pairs. An odd word left over is ignored, a line
        /// without a full pair is skipped, and a line with an unknown label is passed over. An
        /// unreadable fraction throws, ending the whole import through Import's catch.
        /// </summary>
        bool ReadSiteOccupancies()
        {
            while (!DataFile.EndOfStream)
            {
                long checkpoint = CMTXFileImporter.GetActualPosition(DataFile);
                string line = DataFile.ReadLine();
                string cs = line.ToUTF8(true);

                if (cs.Length < 3)
                {
                    continue;
                }

                if (IsCommentCard(cs))
                {
                    continue;
                }

                if (IsControlCard(cs))
                {
                    SetPosition(checkpoint);
                    break;
                }

                // Site | [ Occupier | Fraction ]+
                string[] tokens = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                int occupCount = (tokens.Length - 1) / 2;
                if (occupCount < 1)
                {
                    continue;
                }

                string siteLabel = tokens[0];
                CDSite site = SiteWithLabel(siteLabel);
                if (site != null)
                {
                    site.Occupants.Clear();         // clear ones with default occ of 1!
                    int index = 1;
                    for (int i = 0; i < occupCount; i++)
                    {
                        string occ = tokens[index++];
                        double frac = Convert.ToDouble(tokens[index++], CultureInfo.InvariantCulture);
                        CDSiteOccupant occupant = new CDSiteOccupant(occ, frac);
                        site.Occupants.Add(occupant);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Needs exactly the card name and three numbers; an unreadable number throws to Import's
        /// catch instead of returning false.
        /// </summary>
        bool ReadOriginShift(string line)
        {
            string[] tokens = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length != 4)
            {
                return false;
            }
            double x = Convert.ToDouble(tokens[1], CultureInfo.InvariantCulture);
            double y = Convert.ToDouble(tokens[2], CultureInfo.InvariantCulture);
            double z = Convert.ToDouble(tokens[3], CultureInfo.InvariantCulture);
            Crystal.OriginShift = new CMVector(x, y, z);
            return true;
        }

        /// <summary>
        /// Reads one block of thermal data lines up to the next control card. Too few words or an
        /// unreadable number fails the whole load, as do U-type anisotropic data for a known site
        /// read before any CELL card. A line with an unknown label is passed over.
        /// </summary>
        bool ReadThermalEllipsoidsOfType(int ellipsoidType)
        {
            string label;
            double uiso = 0.0;
            double u11 = 0.0;
            double u22 = 0.0;
            double u33 = 0.0;
            double u12 = 0.0;
            double u13 = 0.0;
            double u23 = 0.0;

            while (!DataFile.EndOfStream)
            {
                long checkpoint = CMTXFileImporter.GetActualPosition(DataFile);
                string line = DataFile.ReadLine();
                string cs = line.ToUTF8(true);

                if (cs.Length < 3)
                {
                    continue;
                }

                if (IsCommentCard(cs))
                {
                    continue;
                }

                if (IsControlCard(cs))
                {
                    SetPosition(checkpoint);
                    break;
                }

                string[] tokens = cs.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (ellipsoidType == EllipsoidTypeUiso)
                {
                    // Label | UISO
                    if (tokens.Length < 2)
                    {
                        return false;
                    }

                    label = tokens[0];
                    if (!double.TryParse(tokens[1], NumberStyles.Float, CultureInfo.InvariantCulture, out uiso))
                    {
                        return false;
                    }
                }
                else
                {
                    // Label | U11 U22 U33 U12 U13 U23
                    if (tokens.Length < 7)
                    {
                        return false;
                    }

                    try
                    {
                        label = tokens[0];
                        u11 = Convert.ToDouble(tokens[1], CultureInfo.InvariantCulture);
                        u22 = Convert.ToDouble(tokens[2], CultureInfo.InvariantCulture);
                        u33 = Convert.ToDouble(tokens[3], CultureInfo.InvariantCulture);
                        u12 = Convert.ToDouble(tokens[4], CultureInfo.InvariantCulture);
                        u13 = Convert.ToDouble(tokens[5], CultureInfo.InvariantCulture);
                        u23 = Convert.ToDouble(tokens[6], CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        return false;
                    }
                }

                string siteLabel = label.FromUTF8();
                CDSite site = SiteWithLabel(siteLabel);
                if (site != null)
                {
                    if (ellipsoidType == EllipsoidTypeUiso)
                    {
                        CDThermalEllipsoid tle = CDThermalEllipsoid.CreateUIso(uiso);
                        site.ThermalEllipsoid = tle;
                    }
                    else
                    {
                        CDAnisotropicThermalEllipsoid ate = null;
                        // The six terms fill a symmetric 3×3 matrix: the first three on the
                        // diagonal, and each of the last three at both mirrored places, so U12
                        // sits at [0,1] and [1,0].
                        CMMatrix m = new CMMatrix();
                        m.Matrix[0, 0] = u11;
                        m.Matrix[1, 1] = u22;
                        m.Matrix[2, 2] = u33;
                        m.Matrix[1, 0] = m.Matrix[0, 1] = u12;
                        m.Matrix[2, 0] = m.Matrix[0, 2] = u13;
                        m.Matrix[2, 1] = m.Matrix[1, 2] = u23;

                        if (ellipsoidType == EllipsoidTypeBij)
                        {
                            // B values are passed without the cell, while U values also take the
                            // reciprocal axes, which is why that branch checks
                            // HasLatticeParameters first.
                            ate = CDAnisotropicThermalEllipsoid.Create(m);
                        }
                        else
                        {
                            if (!HasLatticeParameters)
                            {
                                return false;
                            }
                            ate = CDAnisotropicThermalEllipsoid.Create(m, Crystal.AStar, Crystal.BStar, Crystal.CStar);
                        }

                        // A null result leaves any ellipsoid the site already had, for instance
                        // one from a UISO card, and is counted for Import's warning.
                        if (ate != null)
                        {
                            site.ThermalEllipsoid = ate;
                        }
                        else
                        {                            
                            ++NumEllipsoidWarnings;

                            // If there will be multiple invalid ellipsoids, only list the first 9 in the
                            // detailed warning list...
                            if (string.IsNullOrEmpty(InvalidEllipsoidString))
                            {
                                InvalidEllipsoidString = "";
                            }
                            // Warnings 1 to 9 each add a label and two spaces, the 10th adds
                            // "...", and later ones only raise the count.
                            if (NumEllipsoidWarnings < 10)
                            {
                                InvalidEllipsoidString += string.Format("{0}  ", site.Label);
                            }
                            else if (NumEllipsoidWarnings == 10)
                            {
                                InvalidEllipsoidString += "...";
                            }
                        }
                    }

                    // But, if *any* of the sites in the pattern have ellipsoids, set
                    // flag for entire pattern...
                    if (site.ThermalEllipsoid != null)
                    {
                        Crystal.HasEllipsoids = true;
                    }
                }
            }

            return true;
        }

        // Return the Site whose label matches the given string, or null if there is no
        // such site.
        CDSite SiteWithLabel(string labelString)
        {
            // Lookups use the dictionary's default string comparer, so labels must match exactly,
            // including case.
            if (LabelsToSitesTable == null)
            {
                LabelsToSitesTable = new Dictionary<string, CDSite>();
                foreach (CDSite cds in Sites)
                {
                    LabelsToSitesTable[cds.Label] = cds;
                }
            }

            CDSite site = null;
            LabelsToSitesTable.TryGetValue(labelString, out site);

            return site;
        }

        /// <summary>
        /// Returns the text of a card after its name. Scanning starts at index 5, past a
        /// four-character name and one separator, and the result runs from the first to the last
        /// character above space; "SYMM  x+1/2, y, z " gives "x+1/2, y, z".
        /// </summary>
        string TrimLineChars(string line)
        {
            int len = line.Length;
            int firstNonSp = 0;
            int lastNonSp = 0;

            // 6 chars of fixed field, var 80 chars of data...
            for (int i = 5; i < len; i++)
            {
                if (line[i] > ' ')      // skip any <= space...
                {
                    firstNonSp = i;
                    break;
                }
            }
            for (int i = len - 1; i >= firstNonSp; i--)
            {
                if (line[i] > ' ')      // skip any <= space...
                {
                    lastNonSp = i;
                    break;
                }
            }

            string result = string.Empty;
            int actualLen = 0;
            for (int i = firstNonSp; i <= lastNonSp; i++)
            {
                result += line[i];
                ++actualLen;
            }

            return result;
        }

        /// <summary>
        /// A line is a comment when it starts with '!', '*' or "//". Every caller passes lines of
        /// at least three characters, so reading cs[1] stays in range.
        /// </summary>
        bool IsCommentCard(string cs)
        {
            bool result = false;
            switch (cs[0])
            {
                case '!':
                case '*':
                    result = true;
                    break;

                case '/':
                    if (cs[1] == cs[0])
                    {
                        result = true;
                    }
                    break;
            }

            return result;
        }

        /// <summary>
        /// A card name is four characters, each A–Z or '_', e.g. "UANI"; any line shorter than four
        /// characters also counts as a card.
        /// </summary>
        bool IsControlCard(string cs)
        {
            bool result = true;
            if (cs == "END " || cs == "END")
            {
                return true;
            }
            if (cs.Length >= 4)
            {
                for (int i = 0; i < 4; i++)
                {
                    if (cs[i] != '_')
                    {
                        if (cs[i] < 'A' || cs[i] > 'Z')
                        {
                            result = false;
                            break;
                        }
                    }
                }
            }
            else
            {
                result = true;
            }

            return result;
        }

        // NOTE: This code is a workaround for the fact that the StreamReader cannot
        // rewind lines read via ReadLine().

        public static long GetActualPosition(StreamReader reader)
        {
            // The private fields are named "charBuffer"… in .NET Framework and "_charBuffer"… in Mono.
            const BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.NonPublic | BindingFlags.Instance;
            // Each field is looked up under its plain name, then with a leading underscore. If
            // neither exists, GetValue is called on null and throws, which ends the import through
            // Import's catch.
            Func<string, object> field = name => (reader.GetType().GetField(name, flags) ?? reader.GetType().GetField("_" + name, flags)).GetValue(reader);

            // The current buffer of decoded characters
            char[] charBuffer = (char[])field("charBuffer");

            // The current position in the buffer of decoded characters
            int charPos = (int)field("charPos");

            // The total number of decoded characters read into the buffer
            int charLen = (int)field("charLen");

            // The current buffer of read bytes (byteBuffer.Length = 1024; this is critical).
            byte[] byteBuffer = (byte[])field("byteBuffer");

            // The total number of bytes read into the buffer.
            // This is usually 1024 until EOF when it can be less.
            int byteLen = (int)field("byteLen");

            // The number of bytes the remaining chars use in the original encoding.
            int numBytesLeft = reader.CurrentEncoding.GetByteCount(charBuffer, charPos, charLen - charPos);

            // For variable-byte encodings, deal with partial chars at the end of the buffer
            int numFragments = 0;
            // Single-byte encodings need no correction, since every buffered byte has already
            // become a character.
            if (byteLen > 0 && !reader.CurrentEncoding.IsSingleByte)
            {
                // Walks back over the continuation bytes and one lead byte at the end of the
                // buffer, and counts them as held back unless the lead byte announces exactly that
                // many. Ending E2 82 AC gives three bytes and mask 0b1110, and E2 >> 4 is 0b1110,
                // so the character is complete and nothing is subtracted. Ending E2 82 gives mask
                // 0b110, but E2 >> 5 is 0b111, so 2 bytes are held back.
                if (reader.CurrentEncoding.CodePage == 65001)       // UTF-8
                {
                    byte byteCountMask = 0;
                    while (byteBuffer[byteLen - numFragments - 1] >> 6 == 2) // if the byte is "10xx xxxx", it's a continuation-byte, throw it away.
                        byteCountMask |= (byte)(1 << ++numFragments); // count the number of continuation bytes read.
                    if (byteBuffer[byteLen - numFragments - 1] >> 6 == 3)
                        byteCountMask |= (byte)(1 << ++numFragments); // count the start of the continuation bytes, if present.
                    // Now we have all the num fragment bytes in top, and the bitmask for the expected remaining bytes to finish the glyph in bottom.

                    // check if that many bytes would have been expected to be in this glyph.
                    if (numFragments > 1 && (byteBuffer[byteLen - numFragments] >> (7 - numFragments)) == byteCountMask)
                        numFragments = 0; // we have a valid sequence, so the bytes we grabbed are complete.
                }
                else if (reader.CurrentEncoding.CodePage == 1200)   // Unicode (Little Endian)
                {
                    // If the last char is a high char (between 0xD800 and 0xDBFF), drop it.
                    if (byteBuffer[byteLen - 1] >= 0xD8)
                        numFragments = 2;
                }
                else if (reader.CurrentEncoding.CodePage == 1201)   // Unicode (Big Endian)
                {
                    // If the last char is a high char (between 0xD800 and 0xDBFF), drop it.
                    if (byteBuffer[byteLen - 2] >= 0xD8)
                        numFragments = 2;
                }
            }

            // The stream position is past everything the reader has buffered, so the bytes of
            // characters not yet returned and of any partial character are subtracted. With the
            // stream at 1024 and 100 unread ASCII characters, the next line starts at 1024 - 100 =
            // 924.
            return reader.BaseStream.Position - numBytesLeft - numFragments;
        }

        /// <summary>
        /// Takes a byte offset from GetActualPosition and drops the reader's buffers, so the next
        /// ReadLine starts at that line; the stream must support seeking.
        /// </summary>
        public void SetPosition(long offset)
        {
            DataFile.BaseStream.Seek(offset, SeekOrigin.Begin);
            DataFile.DiscardBufferedData();
        }
    }
}
