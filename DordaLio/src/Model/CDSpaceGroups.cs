using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using DordaLio.Utils;
using CymeTec;

namespace DordaLio.Model
{
    /// <summary>Initializes, stores, and retrieves spacegroup information.</summary>
    public static partial class CDSpaceGroups
    {
        #region Spacegroup 

        #region Cell choice data 
        /// <summary>Denotes no cell choice</summary>
        public static readonly char CellChoiceNone;
        /// <summary>Denotes A origin cell choice</summary>
        public static readonly char CellChoiceA;
        /// <summary>Denotes A1 origin cell choice</summary>
        public static readonly char CellChoiceA1;
        /// <summary>Denotes A2 origin cell choice</summary>
        public static readonly char CellChoiceA2;
        /// <summary>Denotes A3 origin cell choice</summary>
        public static readonly char CellChoiceA3;
        /// <summary>Denotes B origin cell choice</summary>
        public static readonly char CellChoiceB;
        /// <summary>Denotes B1 origin cell choice</summary>
        public static readonly char CellChoiceB1;
        /// <summary>Denotes B2 origin cell choice</summary>
        public static readonly char CellChoiceB2;
        /// <summary>Denotes B3 origin cell choice</summary>
        public static readonly char CellChoiceB3;
        /// <summary>Denotes C origin cell choice</summary>
        public static readonly char CellChoiceC;
        /// <summary>Denotes C1 origin cell choice</summary>
        public static readonly char CellChoiceC1;
        /// <summary>Denotes C2 origin cell choice</summary>
        public static readonly char CellChoiceC2;
        /// <summary>Denotes C3 origin cell choice</summary>
        public static readonly char CellChoiceC3;
        /// <summary>Denotes ABC origin cell choice</summary>
        public static readonly char CellChoiceABC;
        /// <summary>Denotes BAC origin cell choice</summary>
        public static readonly char CellChoiceBAC;
        /// <summary>Denotes ACB origin cell choice</summary>
        public static readonly char CellChoiceACB;
        /// <summary>Denotes BCA origin cell choice</summary>
        public static readonly char CellChoiceBCA;
        /// <summary>Denotes CBA origin cell choice</summary>
        public static readonly char CellChoiceCBA;
        /// <summary>Denotes CAB origin cell choice</summary>
        public static readonly char CellChoiceCAB;
        /// <summary>Denotes R origin cell choice</summary>
        public static readonly char CellChoiceRhombohedral;
        /// <summary>Denotes H origin cell choice</summary>
        public static readonly char CellChoiceHexagonal;
        #endregion

        #region Crystal system data

        /// <summary>Denotes an undefined crystal system</summary>
        public const int CrystalSystemNone = 0;
        /// <summary>Denotes a triclinic crystal system</summary>
        public const int CrystalSystemTriclinic = 1;
        /// <summary>Denotes a monoclinic crystal system</summary>
        public const int CrystalSystemMonoclinic = 2;
        /// <summary>Denotes a orthorhombic crystal system</summary>
        public const int CrystalSystemOrthorhombic = 3;
        /// <summary>Denotes a tetragonal crystal system</summary>
        public const int CrystalSystemTetragonal = 4;
        /// <summary>Denotes a trigonal crystal system</summary>
        public const int CrystalSystemTrigonal = 5;
        /// <summary>Denotes a rhombohedral crystal system</summary>
        public const int CrystalSystemRhombohedral = 6;
        /// <summary>Denotes a hexagonal crystal system</summary>
        public const int CrystalSystemHexagonal = 7;
        /// <summary>Denotes a cubic crystal system</summary>
        public const int CrystalSystemCubic = 8;
        #endregion
        #endregion

        #region Symmetry operation data
        /// <summary>Translation components of the encoded symmetry operations</summary>
        private static readonly String[] Translations;

        /// <summary>Rotation components of the encoded symmetry operations</summary>
        private static readonly String[] Rotation;

        /// <summary>Reverse 'Rotation' encoding, as alternative representation</summary>
        private static readonly String[] Noitator;

        /// <summary>Spacegroup name synonyms</summary>
        private static SynonymRec[] SpaceGroupSynonyms;

        /// <summary>Array of spacegroups with dual origins</summary>
        private static OffsetSpacegroupRec[] gOffsetSpacegroups;
        #endregion

        #region Spacegroup data 

        /// <summary>Spacegroup records</summary>
        public static SpacegroupRec[] Spacegroups;

        /// <summary>
        /// A dictionary containing description text for each of the recognized characters denoting the cell choice for a spacegroup.
        /// </summary>
        private static Dictionary<int, string> CellChoiceDescriptors;

        /// <summary>
        /// Transformation t with shift numerators and denominators
        /// </summary>
        private static string[] transc;
        private static char[] numerc;
        private static char[] denomc;
        #endregion

        /// <summary>
        /// The maximum number of GEPs
        /// </summary>
        public static readonly int MaxGEPs;

        /// <summary>
        /// Expresses a spacegroup as a set of general equivalent positions, reporting the lattice type
        /// </summary>
        /// <param name="spgr">The spacegroup expressed as an integer symmetry number, Schoenflies symbol, or International symbol</param>
        /// <param name="originChoice">The origin choice</param>
        /// <param name="alpha">The alpha cell parameter</param>
        /// <param name="beta">The alpha cell parameter</param>
        /// <param name="gamma">The alpha cell parameter</param>
        /// <param name="latticeType">The returned lattice type</param>
        /// <param name="numGEPs">The number of general equivalent positions</param>
        /// <param name="gep">The returned general equivalent positions</param>
        /// <remarks>  
        /// May return an empty gep set and an unknown lattice if the spacegroup name is undefined.
        /// </remarks>
        public static void SpaceG(string spgr, int originChoice, double alpha, double beta, double gamma, ref char latticeType, ref int numGEPs, ref char[][] gep)
        {
            char cellChoice = Convert.ToChar(0);

            // default cell choice is none, lattice type is primitive, and there are no generated positions
            int spacegroupIndex = 0;
            // Throws IndexOutOfRangeException on an empty spgr, because the first character is
            // read before any length check.
            if (spgr[0] == 'R')   // should be at the beginning if it exists at all
            {
                // Equal rounded angles (e.g. 89.6, 90.4, 90.0 all round to 90) select the
                // rhombohedral cell; any mismatch selects the hexagonal one. This only applies to
                // names starting with 'R'.
                if (alpha.NearestInteger() == beta.NearestInteger() && beta.NearestInteger() == gamma.NearestInteger())
                {
                    cellChoice = CellChoiceRhombohedral;
                }
                else
                {
                    cellChoice = CellChoiceHexagonal;
                }
            }
            latticeType = 'P';
            numGEPs = 0;

            // try to convert the symmetry number to the space group symbol
            if ((spacegroupIndex = GetNumericSpacegroupIndex(spgr, originChoice, cellChoice)) >= 0)
            {
                spgr = new string(Spacegroups[spacegroupIndex].shortIntl);
            }
            // if there's no match for the number, try the spacegroup symbol
            else if ((spacegroupIndex = GetSchoenfliesSpacegroupIndex(spgr, originChoice, cellChoice)) >= 0)
            {
                spgr = new string(Spacegroups[spacegroupIndex].shortIntl);
            }
            else if ((spacegroupIndex = GetInternationalSpacegroupIndex(spgr, originChoice, cellChoice)) >= 0)
            {
                // A name that matched only through spacing differences or a synonym is replaced by
                // the full international symbol, so spgr[0] below is always a table lattice
                // letter.
                if (!spgr.Equals(new string(Spacegroups[spacegroupIndex].shortIntl)) && !spgr.Equals(new String(Spacegroups[spacegroupIndex].fullIntl)))
                {
                    spgr = new string(Spacegroups[spacegroupIndex].fullIntl);
                }
            }
            else
            {
                // On no match, latticeType stays 'P', numGEPs stays 0 and gep is left untouched.
                return;
            }
                                                                                                      
            // The lattice type is the first character of the chosen symbol, so every table symbol
            // must begin with its lattice letter.
            latticeType = spgr[0];
            numGEPs = Spacegroups[spacegroupIndex].numGEPs;
            for (int entry = 0; entry < numGEPs; entry++)
            {
                // gep must already hold at least numGEPs rows; it is indexed, not resized.
                DecodeSymmCard(Spacegroups[spacegroupIndex].isym[entry], ref gep[entry]);
            }
        }

        /// <summary>
        /// Gets the saved origin choice, adjusting the origin shift if appropriate
        /// </summary>
        /// <param name="spgr">The spacegroup</param>
        /// <param name="oshift">The origin shift</param>
        /// <returns>The origin choice</returns>
        public static int GetSavedSGOriginChoice(String spgr, ref CMVector oshift)
        {
            double[] testShift = new double[] { 0d, 0d, 0d };
            CMVector cshift = new CMVector();

            int originChoice = 0;

            int mismatchCount = 0;
            int nonZeroCount = 0;
            
            // Only dual-origin groups get an origin choice; every other group reports 0 and keeps
            // oshift unchanged.
            if (IsDualOriginSpacegroup(spgr, ref testShift))
            {
                cshift.X = testShift[0];
                cshift.Y = testShift[1];
                cshift.Z = testShift[2];

                // Do no origin shift for origin choice of 2
                if (oshift.IsZero())
                {
                    originChoice = 2;
                }

                    // An origin shift equal to the spacegroup-specific offset reports no origin choice
                else if ((oshift - cshift).IsZero())
                {
                    originChoice = 0;
                }
                else
                {
                    // Count number of matches between the origin and origin choice 1 offset
                    for (int i = 0; i < 3; i++)
                    {
                        if (Math.Abs(oshift[i]) > 1e-05)
                        {
                            nonZeroCount++;
                        }
                        if (Math.Abs(oshift[i] - testShift[i]) > 1e-05)
                        {
                            mismatchCount++;
                        }
                    }
                    
                    // Partial match to origin 1 offset is origin choice is 2 in most cases
                    if (mismatchCount > nonZeroCount)
                    {
                        originChoice = 2;
                    }

                        // Exact or null match to origin 1 offset is origin choice 1
                    else
                    {
                        originChoice = 1;
                    }
                }

                // Only origin choice 1 moves oshift, subtracting the tabulated offset so the
                // caller's shift becomes relative to that origin.
                if (originChoice == 1)
                {
                    oshift = oshift - cshift;
                }
            }
            else
            {
                originChoice = 0;
            }

            return originChoice;
        }

        /// <summary>Attempts to find the numeric spacegroup index for a spacegroup name, with optional origin choice and cell choice.</summary>
        /// <param name="spgr">The spacegroup name</param>
        /// <param name="originChoice">The origin choice</param>
        /// <param name="cellChoice">The cell choice</param>
        /// <returns>The number of the spacegroup, or -1 if not found or identified as a numeric spacegroup</returns>      
        private static int GetNumericSpacegroupIndex(string spgr, int originChoice, char cellChoice)
        {
            long spacegroupNumber = 0L;
            int spacegroupIndex;

            try
            {
                // Only the leading digits count, so "14" and "14 (P 21/c)" both give 14; input
                // with no leading digit leaves the number at 0, which no record with a positive
                // num matches.
                string astring = new string(spgr.TakeWhile(c => Char.IsDigit(c)).ToArray());
                if (astring.Length > 0)
                {
                    // A digit run too long for a long throws OverflowException, which the catch
                    // below turns into "not found".
                    spacegroupNumber = Convert.ToInt64(astring);
                }
            }
            catch
            {
                return -1;
            }

            // Scans the table until the first record whose num exceeds 230, so Spacegroups must
            // end with such a sentinel record or the loop runs off the array.
            for (spacegroupIndex = 0; Spacegroups[spacegroupIndex].num <= 230; spacegroupIndex++)
            {
                if (Spacegroups[spacegroupIndex].num == spacegroupNumber)
                {
                    // An origin choice or cell choice of zero acts as a wildcard, so the first
                    // table record with that number wins; table order therefore decides the
                    // default setting.
                    if (originChoice == 0 || (originChoice == Spacegroups[spacegroupIndex].originChoice))
                    {
                        if (cellChoice == 0 || (cellChoice == Spacegroups[spacegroupIndex].cellChoice))
                        {
                            return spacegroupIndex;
                        }
                    }
                }
            }

            return -1;
        }   // GetNumericSpacegroupIndex(.)

        /// <summary>Attempts to find the numeric spacegroup index for a spacegroup name, with optional origin choice and cell choice.</summary>
        /// <param name="spgr">The spacegroup name</param>
        /// <param name="originChoice">The origin choice</param>
        /// <param name="cellChoice">The cell choice</param>
        /// <returns>The number of the spacegroup, or '-1' if not found or identified as a numeric spacegroup</returns>
        private static int GetSchoenfliesSpacegroupIndex(string spgr, int originChoice, char cellChoice)
        {
            // A Schoenflies symbol is only tried when it has a parenthesis, which keeps plain
            // international names from doing a full scan here.
            if (spgr.IndexOf("(") < 0)
            {
                return -1;
            }

            for (int spacegroupIndex = 0; Spacegroups[spacegroupIndex].num <= 230; spacegroupIndex++)
            {
                // The table symbol has its spaces removed but the input does not, so a spaced
                // input cannot match at this point.
                if (spgr.Equals(Spacegroups[spacegroupIndex].schoenflies.Replace(" ", string.Empty)))
                {
                    if (originChoice == 0 || (originChoice == Spacegroups[spacegroupIndex].originChoice))
                    {
                        if (cellChoice == 0 || (cellChoice == Spacegroups[spacegroupIndex].cellChoice))
                        {
                            return spacegroupIndex;
                        }
                    }
                }
            }

            return -1;
        }   // GetSchoenfliesSpacegroupIndex(.)

        /// <summary>Attempts to find the numeric spacegroup index for a spacegroup name, with optional origin choice and cell choice.</summary>
        /// <param name="spgr">The spacegroup name</param>
        /// <param name="originChoice">The origin choice</param>
        /// <param name="cellChoice">The cell choice</param>
        /// <returns>The number of the spacegroup, or '-1' if not found or identified as a numeric spacegroup</returns>
        private static int GetInternationalSpacegroupIndex(string spgr, int originChoice, char cellChoice)
        {
            string spacegroup = spgr.Replace(" ", string.Empty);
            string shortIntlSymbol;
            string fullIntlSymbol;

            int spacegroupIndex;
            for (spacegroupIndex = 0; Spacegroups[spacegroupIndex].num <= 230; spacegroupIndex++)
            {
                shortIntlSymbol = (new string(Spacegroups[spacegroupIndex].shortIntl)).Replace(" ", string.Empty);
                fullIntlSymbol = (new string(Spacegroups[spacegroupIndex].fullIntl)).Replace(" ", string.Empty);
                if (spacegroup.Equals(shortIntlSymbol) || spacegroup.Equals(fullIntlSymbol))
                {
                    if (originChoice == 0 || (originChoice == Spacegroups[spacegroupIndex].originChoice))
                    {
                        if (cellChoice == 0 || (cellChoice == Spacegroups[spacegroupIndex].cellChoice))
                        {
                            return spacegroupIndex;
                        }
                    }
                }
            }

            // The synonym lookup gets the original spgr and strips spaces itself. It ignores cell
            // choice, so a synonym can return a record whose cell choice differs from the one
            // asked for.
            int synonym = GetSpacegroupSynonym(spgr, originChoice);

            // Index 0 is a valid table row but is reported as -1 here, so a synonym that resolves
            // to the first record is not found.
            return (synonym > 0 ? synonym : -1);

        }   // GetInternationalSpacegroupIndex(.)

        /// <summary>Translates a spacegroup name to a synonymous Hermann-Mauguin name</summary>
        /// <param name="spgr">The spacegroup name</param>
        /// <param name="originChoice">The origin choice</param>
        /// <returns>The number to the spacegroup</returns>
        private static int GetSpacegroupSynonym(string spgr, int originChoice)
        {
            string spacegroup, synonym;
            int spacegroupNumber;

            // use the synonym to get the official spacegroup symbol
            int synonymIndex = 0;
            spacegroupNumber = 0;
            spacegroup = spgr.Replace(" ", string.Empty);
            // SpaceGroupSynonyms also needs a sentinel with num above 230, or a non-matching name
            // runs past the end.
            for (; SpaceGroupSynonyms[synonymIndex].num <= 230; synonymIndex++)
            {
                synonym = SpaceGroupSynonyms[synonymIndex].synonym.WithoutSpaces();
                if (spacegroup.Equals(synonym))
                {
                    spacegroupNumber = SpaceGroupSynonyms[synonymIndex].num;
                    break;
                }
            }

            // look up the spacegroup number for the spacegroup
            if (spacegroupNumber > 0)
            {
                // Takes the first record with that number and origin choice.
                for (int spacegroupIndex = 0; Spacegroups[spacegroupIndex].num <= 230; spacegroupIndex++)
                {
                    if (Spacegroups[spacegroupIndex].num == spacegroupNumber)
                    {
                        if (originChoice == 0 || (originChoice == Spacegroups[spacegroupIndex].originChoice))
                        {
                            return spacegroupIndex;
                        }
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Reprocesses the compacted form of a spacegroup rotation and translation data to produce a standard representation
        /// </summary>
        /// <param name="icard">The condensed card</param>
        /// <param name="s">The decompacted representation</param>
        public static void DecodeSymmCard(long icard, ref char[] s)
        {
            // Six hex digits, one nibble per part, in the order translation then rotation for each
            // row of x, y and z. Example: 0x012345 is rows (0,1), (2,3) and (4,5).
            string ihex = String.Format("{0:X6}", icard);
            // Subtracting '0' only maps 0..9; a hex digit A..F gives an index above 9, so every
            // nibble must stay within the table bounds.
            s = String.Format("{0, 3}{1, -4}  {2, 3}{3, -4}  {4, 3}{5, -4}",
                    Translations[ihex[0] - '0'], Rotation[ihex[1] - '0'], Translations[ihex[2] - '0'], Rotation[ihex[3] - '0'], Translations[ihex[4] - '0'], Rotation[ihex[5] - '0']).ToCharArray();
        }

        /// <summary>
        /// Compacts a standard-form string of a spacegroup general equivalent position into a 32-bit number
        /// </summary>
        /// <param name="s">The longer standard character representation</param>
        /// <returns>The condensed symcard integer</returns>
        public static int EncodeSymmCard(string s)
        {
            char[] ch = new char[3];
            string symbol = string.Empty;
            char c;

            int i;

            for (int ipos = 0; ipos < 3; ipos++)
            {
                // Each row of the fixed-width card is 9 characters: 3 for the translation and then
                // up to 4 for the rotation, as written by DecodeSymmCard. s must be at least 27
                // characters long.
                int l = ipos * 9;

                // by setting first character to 0, no row can accept two operations
                ch[ipos] = Convert.ToChar(0);
                // A translation with no match adds nothing, so its nibble stays 0, the same as
                // Translations[0].
                for (i = 0; i < 8; i++)
                {
                    if ( (s[l] == Translations[i][0]) &&
                         (s[l + 1] == Translations[i][1]) &&
                         (s[l + 2] == Translations[i][2])
                         )
                    {
                        // The translation goes into the high nibble of each row byte, and the
                        // rotation index is added into the low nibble below.
                        ch[ipos] += Convert.ToChar(i * 16);
                        break;
                    }
                }
            }

            for (int irow = 0; irow < 3; irow++)
            {
                symbol = string.Empty;
                int l = irow * 9 + 3;
                // The rotation text ends at the first blank or NUL, so at most 4 characters are
                // read.
                for (int i1 = 0; i1 < 4; i1++)
                {
                    c = s[l++];
                    if (c == '\0' || c == ' ')
                    {
                        break;
                    }

                    symbol += c + string.Empty;
                }

                for (i = 0; i < 8; i++)
                {
                    if (Rotation[i] == symbol)
                    {
                        ch[irow] += Convert.ToChar(i);
                        break;
                    }

                    // Noitator gives a second spelling of the same rotation, and either one
                    // encodes to the same index i.
                    if (Noitator[i] == symbol)
                    {
                        ch[irow] += Convert.ToChar(i);
                        break;
                    }
                }
            }

            // Packs the row bytes as x, then y, then z, from the high byte down, matching the
            // nibble order DecodeSymmCard reads.
            return (ch[2] + (ch[1] << 8) + (ch[0] << 16));
        }   // EncodeSymmCard(.)

        /// <summary>
        /// Reformats a string representing a spacegroup rotation and translation so that it is standard
        /// </summary>
        /// <param name="oldCard">The old symmetry card</param>
        /// <param name="newCard">Return string</param>
        public static void UpdateSymmCard(string oldCard, out string newCard)
        {
            string[] a = new string[3];
            string[] f = new string[3];

            char c, d, e, firstSign, g, h, i;
            string k = "000";
            char l;

            long tenThousandth;

            short irow, l1;
            short j = 1;
            short m;

            bool isDecimal, isFraction;   // flags for decimal notation in rotation or origin

            bool fromSguClL = false;
            irow = 0;

            // A comma marks comma-separated input. That flag only affects the whitespace case
            // below, which skips the character either way.
            for (; irow < oldCard.Length; irow++)
            {
                if (oldCard[irow] == ',')
                {
                    fromSguClL = true;
                    break;
                }
            }
            irow = 0;
            for (; irow < 3; irow++)
            {
                a[irow] = string.Empty;
            }
            bool pp = false;
            irow = 0;
            l1 = 0;
            irow = 0;
            foreach (char p in oldCard)
            {
                switch (p)
                {
                    case ',':
                        irow++;
                        if (irow > 2)
                        {
                            // A fourth field ends the scan, and anything after the third comma is
                            // ignored.
                            pp = true;
                        }   // decoding is done
                        else
                        {
                            l1 = 0;
                        }
                        break;

                    case ' ':
                    case '\t':
                        if (!fromSguClL && l1 == 0)
                        {
                            break;
                        }
                        break;
                    case 'x':
                    case 'y':
                    case 'z':
                        a[irow] += p + string.Empty;
                        break;

                    case 'X':
                    case 'Y':
                    case 'Z':
                        // Upper-case axes are folded to lower case so later steps only test 'x',
                        // 'y' and 'z'.
                        a[irow] += Char.ToLower(p) + string.Empty;
                        break;

                    case '+':
                    case '-':
                    case '.':
                    case '/':
                    case '0':
                    case '1':
                    case '2':
                    case '3':
                    case '4':
                    case '5':
                    case '6':
                    case '7':
                    case '8':
                    case '9':
                        // Only signs, digits, '.', '/' and axis letters are kept, so each row
                        // becomes something like "1/2+x" or "-y+0.25".
                        a[irow] += p + string.Empty;
                        break;
                    default:
                        break;
                }
                if (pp)
                {
                    break;
                }
            }

            for (irow = 0; irow < 3; irow++)
            {
                j = 1;
                isDecimal = isFraction = false;
                l1 = 0;
                foreach (char curChar in a[irow])
                {
                    if (curChar == '/')
                    {
                        isFraction = true;
                        break;
                    }

                    if (curChar == '.')
                    {
                        isDecimal = true;
                        break;
                    }
                }
                
                c = d = ' ';
                firstSign = '+';
                g = h = i = ' ';

                char lastChar;
                k = "000";
                m = 0;
                // e is the separator printed between numerator and denominator; it is '/' for
                // fractional or decimal translations and blank otherwise.
                if (isFraction | isDecimal)
                {
                    e = '/';
                }
                else
                {
                    e = ' ';
                }

                for (l1 = 1; l1 <= a[irow].Length; l1++)
                {
                    // last character - used in determining whether rotations are 'x y z' or '-x -y -z'
                    lastChar = a[irow][l1 - 1];

                    switch (lastChar)
                    {
                        case '+':
                        case '-':
                            // Reads one character past the sign. A row that ends in '+' or '-'
                            // throws IndexOutOfRangeException here.
                            l = a[irow][l1];
                            if (l == 'x' || l == 'y' || l == 'z')
                            {
                                // The first signed axis fills firstSign and h; a second one fills
                                // g and i, so "x-y" gives h='x', g='-', i='y'.
                                if (h > ' ')
                                {
                                    g = lastChar;
                                    i = l;
                                }
                                else
                                {
                                    firstSign = lastChar;
                                    h = l;
                                }

                                // The axis letter after a sign is blanked so the next pass does
                                // not read it again as an unsigned axis.
                                a[irow] = StringUtils.ChangeCharacter(a[irow], l1, ' ');
                                break;
                            }

                            if (l == '.' || (l >= '0' && l <= '9'))
                            {
                                if (lastChar == '-')
                                {
                                    j = -1;
                                }
                                else if (lastChar == '+')
                                {
                                    j = 1;
                                }
                            }
                            break;

                        case 'X':
                        case 'Y':
                        case 'Z':
                        case 'x':
                        case 'y':
                        case 'z':
                            h = lastChar;
                            break;

                        case '1':
                        case '2':
                        case '3':
                        case '4':
                        case '5':
                        case '6':
                        case '7':
                        case '8':
                        case '9':
                            // In a fraction the first nonzero digit is the numerator and the
                            // second is the denominator. Only single digits are supported, so
                            // "1/2" works but "1/12" does not.
                            if (isFraction)
                            {
                                if (c > ' ')
                                {
                                    d = lastChar;
                                }
                                else
                                {
                                    c = lastChar;
                                }
                            }
                            else if (isDecimal)
                            {
                                // Up to three decimal digits are stored in k; a '0' digit is
                                // skipped by the switch, so ".05" stores only "5" in the first
                                // position.
                                m++;
                                if (m < 4)
                                {
                                    k = StringUtils.ChangeCharacter(k, m - 1, lastChar);
                                }
                            }
                            break;
                        
                        case ',':
                        case '.':
                        case '/':
                        case '0':
                        default:
                            break;
                    }
                }

                // When the numerator is larger than the denominator, its whole part is dropped.
                // Example: "3/2" gives c='1', d='2', i.e. 1/2.
                if (!isDecimal && c > d)
                {
                    c = (char)(c - d + '0');
                }
                if (j < 0)
                {
                    if (isDecimal)
                    {
                        if (long.TryParse(k, out tenThousandth))
                        {
                            // A negative decimal is mapped into [0,1) in thousandths. Example:
                            // "-.25" gives k "250" and then 1000-250 = 750, i.e. 0.75.
                            tenThousandth = 1000 - tenThousandth;
                            k = string.Format("{0}", tenThousandth);
                        }
                    }
                    else
                    {
                        // A negative fraction is turned into its positive complement. Example:
                        // "-1/4" gives c='3', d='4', i.e. 3/4.
                        c = (char)('0' + d - c);
                    }
                }

                if (isDecimal)
                {
                    for (l1 = 0; l1 < 14; l1++)
                    {
                        // Only the thousandths strings in transc turn into a fraction; any other
                        // decimal keeps the raw c and d from the scan.
                        if (k.Equals(transc[l1]))
                        {
                            c = numerc[l1];
                            if (c > ' ')
                            {
                                e = '/';
                            }
                            else
                            {
                                e = ' ';
                            }
                            d = denomc[l1];
                        }
                    }
                }

                // The row is rebuilt as fraction, sign and axis, for example "1/2+x", with blanks
                // where parts are absent.
                f[irow] = String.Format("{0}{1}{2}{3}{4}{5}{6}", c, e, d, firstSign, h, g, i);
            }   // irow

            // Recombine components
            newCard = String.Format("{0,7}  {1,7}  {2,7}", f[0], f[1], f[2]);
        }   // UpdateSymmCard(.)

        /// <summary>Fills out structure gep from an ascii card</summary>
        /// <param name="symcard">The symmetry card</param>
        /// <param name="gep">The general equivalent position record</param>
        private static void Symcard2GEP(string symcard, ref SymmOpRec gep)
        {
            double top = 0.0d;
            double bot = 1.0d;
            char c;
            int sign = 1, fraction = 0, j;
            int i;
            int seenNonBlank;

            // assure that rotation matrix and translation part are zero-filled
            i = 0;
            while (i < 3)
            {
                gep.rot[i, 0] = gep.rot[i, 1] = gep.rot[i, 2] = 0;
                gep.trans[i] = 0.0d;
                i++;
            }

            i = 0;
            sign = 1;
            fraction = 0;
            top = 0.0d;
            bot = 1.0d;
            seenNonBlank = 0;
            // Reads at most 68 characters. If fewer than three separators occur, the last
            // component is written only after the loop.
            for (j = 0; j < 68 && j < symcard.Length; j++)
            {
                c = symcard[j];
                if (c != ' ' && c != '\t')
                {
                    seenNonBlank++;
                }
                // Check for end of translation part, and move to next else-wise
                if (c == ',' || (c == ' ' && seenNonBlank > 0) || (c == '\t' && seenNonBlank > 0))
                {
                    gep.trans[i] = top / bot;
                    seenNonBlank = 0;
                    if (i == 2)
                    {
                        break;
                    }

                    i++;
                    sign = 1;
                    top = 0.0d;
                    bot = 1.0d;
                    fraction = 0;
                    continue;

                }       // if
                else
                {
                    switch (c)
                    {
                        case ',':/* fall-through */
                        case '.':/* fall-through */
                        case '0':
                            break;
                        case '-':
                            sign = -1;
                            break;
                        case '+':
                            sign = 1;
                            break;
                        case '/':
                            fraction = 1;
                            break;
                        case 'X':
                        case 'x':
                            gep.rot[i, 0] = sign;
                            break;
                        case 'Y':
                        case 'y':
                            gep.rot[i, 1] = sign;
                            break;
                        case 'Z':
                        case 'z':
                            gep.rot[i, 2] = sign;
                            break;
                        case '1':
                        case '2':
                        case '3':
                        case '4':
                        case '5':
                        case '6':
                        case '7':
                        case '8':
                        case '9':
                            // Only single-digit numerators and denominators are supported; a later
                            // digit overwrites an earlier one, so "12" reads as 2.
                            int value = c - '1' + 1;
                            if (fraction == 0)
                            {
                                // The sign is folded into the numerator, so "-1/2" gives -0.5.
                                top = sign * value;
                            }
                            else
                            {
                                bot = value;
                            }
                            break;
                        default:
                            break;
                    }       // switch
                }
            }       // for j

            // delayed update of last translation component
            gep.trans[2] = top / bot;
        }   // Symcard2GEP(.)

        /// <summary>Determines whether two GEPs have identical rotation matrices but different translation vectors</summary>
        /// <param name="sym1">The first symmop record</param>
        /// <param name="sym2">The second symmop record</param>
        /// <returns>'true' if same and different, respectively</returns>
        private static bool SymmOpsHaveSameRotation(SymmOpRec sym1, SymmOpRec sym2)
        {
            int nMatched = 0;
            for (int i = 0; i < 3; i++)
            {
                if (sym1.rot[i, 0] == sym2.rot[i, 0] && sym1.rot[i, 1] == sym2.rot[i, 1] && sym1.rot[i, 2] == sym2.rot[i, 2])
                {
                    nMatched++;
                }
            }

            if (nMatched == 3)
            {
                return true;
            }

            return false;
        }

        /// <summary>Determines whether two GEPs have the same translation vector</summary>
        /// <param name="sym1">The first symmop record</param>
        /// <param name="sym2">The second symmop record</param>
        /// <returns>'true' if the same, else 'false'</returns>
        private static bool SymmOpsHaveSameTranslation(SymmOpRec sym1, SymmOpRec sym2)
        {
            for (int i = 0; i < 3; i++)
            {
                double absdiff = Math.Abs(sym1.trans[i] - sym2.trans[i]);
                // Differences are compared modulo whole cell units, so translations 0.0 and 1.0
                // count as equal. A difference like 0.999999 is not caught, because only the
                // fractional part above the integer is tested.
                int eff = (int)absdiff;
                if (absdiff - eff > 1e-05)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Attempts to make a spacegroup symbol into a normal spacegroup type symbol</summary>
        /// <param name="spgr">The spacegroup symbol</param>
        /// <param name="originChoice">Plain old origin choice</param>
        /// <returns>'true' if conversion was a success, else 'false'</returns>
        public static bool ConvertSpacegroupSymbol(ref string spgr, ref int originChoice)
        {
            int index = 0;

            // Remove any origin designation
            // ..........i.....
            // 000000000011.....
            // 012345678901.....
            // a[origin choice 2]..
            bool recognized = false;

            long num;
            int position;

            // The "[origin ...]" suffix sets the origin choice from the first '1' or '2' after it
            // and is then removed with the rest of the string.
            var posOfBracketTwo = spgr.IndexOf("[origin");
            // A suffix at position 0 is not stripped, since the test is for a position greater
            // than zero.
            if (posOfBracketTwo > 0)
            {
                int length = spgr.Length;
                for (int i = posOfBracketTwo + 7; i < length; i++)
                {
                    if (spgr[i] == '1')
                    {
                        originChoice = 1;
                        break;
                    }
                    else if (spgr[i] == '2')
                    {
                        originChoice = 2;
                        break;
                    }
                }

                spgr = spgr.Remove(posOfBracketTwo, length - posOfBracketTwo);
            }
            else if (!(originChoice == 0 || originChoice == 1 || originChoice == 2))
            {
                originChoice = 0;
            }

            // Throws IndexOutOfRangeException on an empty string, including one emptied by
            // removing the suffix.
            if (spgr[0] >= '1' && spgr[0] <= '9')       // numeric designation
            {
                String astring = new String(spgr.TakeWhile(c => Char.IsDigit(c)).ToArray());
                if (astring.Length > 0)
                {
                    num = Convert.ToInt64(astring);
                    // Only 1..230 count as numbers. Any other number falls through to the symbol
                    // checks below.
                    if (num > 0 && num < 231)
                    {
                        recognized = true;
                        index = GetNumericSpacegroupIndex(spgr, 0, '\0');
                    } 
                }
            }

            // http://scripts.iucr.org/cgi-bin/sgtsearch?nsfc=34;
            // Cn and Cnv non-converted;
            // cell-centering conversion into more standard names
            if (!recognized && spgr.IndexOf("(") > 0 && spgr.IndexOf(")") > 0)
            {
                switch (spgr[0])
                {
                    case 'D':
                    case 'o':
                    case 'O':
                    case 's':
                    case 'S':
                    case 't':
                    case 'T':
                    case 'd':
                        {
                            recognized = true;
                            break;
                        }
                    case 'c':
                    case 'C':
                        // This only holds when the string starts with 'm', which the case label
                        // already rules out, so C/c names never pass here.
                        if (spgr.IndexOf("m") == 0)
                        {
                            if (spgr.IndexOf("2 2") == 0 || spgr.IndexOf("22") == 0)
                            {
                                recognized = true;
                            }
                        }
                        break;
                }

                if (recognized)
                {
                    // Subtracting 32 upper-cases an ASCII letter.
                    if (spgr[0] >= 'a' && spgr[0] <= 'z')
                    {
                        // Make sure symbol is capitalized
                        spgr = StringUtils.ChangeCharacter(spgr, 0, (char)(spgr[0] - 32));
                    }
                    // The leading letter is upper-cased for this lookup; the rest must already
                    // match the table spelling.
                    index = GetSchoenfliesSpacegroupIndex(spgr, 0, '\0');
                    if (index < 0)
                    {
                        recognized = false;
                    }
                }
            }

            // Check to see if the spacegroup name is in the standard International forms.
            if (!recognized)
            {
                switch (spgr[0])     // check Hermann-Mauguin designation
                {
                    case 'A':
                    case 'B':
                    case 'C':
                    case 'F':
                    case 'I':
                    case 'P':
                    case 'R':
                        {
                            recognized = true;
                            break;
                        }
                    case 'a':
                    case 'b':
                    case 'c':
                    case 'f':
                    case 'i':
                    case 'p':
                    case 'r':
                        {
                            spgr = StringUtils.ChangeCharacter(spgr, 0, (char)(spgr[0] - 32));   // make sure symbol is a capital
                            recognized = true;
                            break;
                        }
                    default:
                        recognized = false;
                        break;

                }

                // set up the name to be translated by the table routine
                if (recognized)
                {
                    position = spgr.Length;

                    // the name is always restructured so that the lattice type is followed
                    // by a space and then the rest of the name 
                    if ((position == 1) || (spgr[1] != ' '))
                    {
                        // The lattice letter is always followed by one space, so "Pm-3m" becomes
                        // "P m-3m".
                        spgr = spgr.Insert(1, " ");
                        position = spgr.Length;
                    }

                    // The plain name "P 1" is left alone, while other names have their tail
                    // lower-cased and tabs, parentheses, dots and underscores removed.
                    if (position != 3 || spgr[2] != '1')
                    {
                        spgr = spgr.Substring(0, 2) + spgr.Substring(2).ToLower();           // take care of last minute
                        spgr = spgr.Substring(0, 2) + spgr.Substring(2).Replace("\t", " ");  // clean up the spacegroup name, 
                        spgr = spgr.Substring(0, 2) + spgr.Substring(2).Replace(")", " ");   // removing any undesireable characters
                        // '(' becomes '.', which the next line then removes along with the other
                        // dots.
                        spgr = spgr.Substring(0, 2) + spgr.Substring(2).Replace("(", ".");   //
                        spgr = spgr.Substring(0, 2) + spgr.Substring(2).Replace(".", string.Empty);   //
                        spgr = spgr.Substring(0, 2) + spgr.Substring(2).Replace("_", string.Empty);   //
                        spgr = spgr.TrimEnd(new char[] { ' ' });      // 
                    }
                }

                // derive the spacegroup number if the spacegroup name does not conform to one of the 
                // recognized directly-defined Schoenflies or Hermann-Mauguin symbols
                if (recognized)
                {
                    // translation, cell-choice, origin choice retrieved here
                    index = GetInternationalSpacegroupIndex(spgr, 0, '\0');
                    if (index < 0)
                    {
                        recognized = false;
                    }
                }
            }

            if (recognized)
            {
                // The origin choice is checked against the matched short symbol, and dropped to 0
                // if that group has no dual origin.
                VerifyOriginChoiceForSpacegroup(new string(Spacegroups[index].shortIntl), ref originChoice);
            }

            return recognized;
        }

        /// <summary>Resets the origin choice if the spacegroup does not have dual origins</summary>
        /// <param name="spgr">The spacegroup symbol</param>
        /// <param name="originChoice">The origin choice</param>
        private static void VerifyOriginChoiceForSpacegroup(string spgr, ref int originChoice)
        {
            double[] shift = new double[3];
            if (originChoice > 0 && !IsDualOriginSpacegroup(spgr, ref shift))
            {
                originChoice = 0;
            }

        }

        /// <summary>Reports whether a spacegroup has dual origins</summary>
        /// <param name="spgr">The spacegroup symbol</param>
        /// <param name="oshift">The returned origin shift vector</param>
        /// <returns>'true' if the spacegroup is found to be a dual origin spacegroup, else 'false'</returns>
        public static bool IsDualOriginSpacegroup(string spgr, ref double[] oshift)
        {
            bool isDualOriginSpacegroup = false;
            // The lookup is skipped for names starting with 'A' or 'B', or with any character that
            // sorts before 'C'.
            if (spgr.Count() > 0 && spgr.First() >= 'C')
            {
                // gOffsetSpacegroups must end with a sentinel whose Num is 231 or more.
                for (int i = 0; gOffsetSpacegroups[i].Num < 231; i++)
                {
                    string s = gOffsetSpacegroups[i].Symbol;
                    if (spgr.Equals(s))
                    {
                        isDualOriginSpacegroup = true;
                        // oshift must have at least three elements; it is only written when a
                        // match is found.
                        oshift[0] = gOffsetSpacegroups[i].OShift[0];
                        oshift[1] = gOffsetSpacegroups[i].OShift[1];
                        oshift[2] = gOffsetSpacegroups[i].OShift[2];
                        break;
                    }
                }
            }

            return isDualOriginSpacegroup;
        }

        /// <summary>Reports whether a symmetry number and symmetry group name are consistent</summary>
        /// <param name="spgr">The spacegroup symbol</param>
        /// <param name="originChoice">The origin choice</param>
        /// <param name="alpha">The alpha unit cell parameter</param>
        /// <param name="beta">The beta unit cell parameter</param>
        /// <param name="gamma">The gamma unit cell parameter</param>
        /// <param name="crystalSystem">The returned crystal system</param>
        /// <returns>'true' if symmetry symbol is consistent with the name, else 'false'</returns>
        public static bool CheckSymmetry(ref String spgr, int originChoice, double alpha, double beta, double gamma, ref int crystalSystem)
        {
            int spacegroupIndex, spacegroupNumber;

            // The default is triclinic, and it is also what a false return leaves behind.
            crystalSystem = CrystalSystemTriclinic; // Triclinic;
            char requestedCellChoice = '\0';

            if (spgr.Length < 1)
            {
                return false;
            }

            if ((spacegroupIndex = GetNumericSpacegroupIndex(spgr, originChoice, requestedCellChoice)) >= 0)
            {
                spgr = new string(Spacegroups[spacegroupIndex].shortIntl);
            }
            else if ((spacegroupIndex = GetSchoenfliesSpacegroupIndex(spgr, originChoice, requestedCellChoice)) >= 0)
            {
                spgr = new string(Spacegroups[spacegroupIndex].shortIntl);
            }
            else if ((spacegroupIndex = GetInternationalSpacegroupIndex(spgr, originChoice, requestedCellChoice)) >= 0)
            {
                if (!spgr.Equals(new string(Spacegroups[spacegroupIndex].shortIntl)) && !spgr.Equals(new string(Spacegroups[spacegroupIndex].fullIntl)))
                {
                    spgr = new string(Spacegroups[spacegroupIndex].fullIntl);
                }
            }
            else
            {
                return false;
            }

            /* determine crystalsystem from the 230 spacegroup number */
            spacegroupNumber = Spacegroups[spacegroupIndex].num;
            // The standard number bands are 1-2, 3-15, 16-74, 75-142, 143-167, 168-194 and
            // 195-230.
            if (spacegroupNumber < 3)
            {
                crystalSystem = CrystalSystemTriclinic; // Triclinic;
            }
            else if (spacegroupNumber < 16)
            {
                crystalSystem = CrystalSystemMonoclinic;  // Monoclinic;
            }
            else if (spacegroupNumber < 75)
            {
                crystalSystem = CrystalSystemOrthorhombic;  // Orthorhombic;
            }
            else if (spacegroupNumber < 143)
            {
                crystalSystem = CrystalSystemTetragonal;  // Tetragonal;
            }
            else if (spacegroupNumber < 168)
            {
                crystalSystem = CrystalSystemTrigonal;  // Must 'Specialize'
            }
            else if (spacegroupNumber < 195)
            {
                crystalSystem = CrystalSystemHexagonal;  // Hexagonal;
            }
            else
            {
                crystalSystem = CrystalSystemCubic;  // Cubic;
            }

            // A trigonal R group becomes rhombohedral only when its three angles round to the same
            // integer. Otherwise it stays trigonal, a hexagonal-axes setting.
            if (crystalSystem == CrystalSystemTrigonal && spgr[0] == 'R' && alpha.NearestInteger() == beta.NearestInteger() && beta.NearestInteger() == gamma.NearestInteger())
            {
                crystalSystem = CrystalSystemRhombohedral;  // Rhombohedral
            }

            return true;
        }

        /// <summary>Gets a spacegroup index from the database and a description of the data contained within it</summary>
        /// <param name="spgr">The spacegroup name</param>
        /// <param name="originChoice">The origin choice</param>
        /// <param name="cellChoice">The cell choice</param>
        /// <param name="spgrIndex">Index of the spacegroup in the internal spacegroup array</param>
        /// <returns>'true' if the spacegroup could be found, else 'false'</returns>
        public static bool GetSpacegroupIndex(string spgr, int originChoice, char cellChoice, out int spgrIndex)
        {
            bool found = true;

            int spacegroupIndex;
            if ((spacegroupIndex = GetNumericSpacegroupIndex(spgr, originChoice, cellChoice)) >= 0)
            {
                // spgr is a by-value parameter, so these rewrites do not reach the caller.
                spgr = new string(Spacegroups[spacegroupIndex].shortIntl);
                spgrIndex = spacegroupIndex;
            }
            else if ((spacegroupIndex = GetSchoenfliesSpacegroupIndex(spgr, originChoice, cellChoice)) >= 0)
            {
                spgr = new string(Spacegroups[spacegroupIndex].shortIntl);
                spgrIndex = spacegroupIndex;
            }
            else if ((spacegroupIndex = GetInternationalSpacegroupIndex(spgr, originChoice, cellChoice)) >= 0)
            {
                if (!spgr.Equals(new string(Spacegroups[spacegroupIndex].shortIntl)) && !spgr.Equals(new string(Spacegroups[spacegroupIndex].fullIntl)))
                {
                    spgr = new string(Spacegroups[spacegroupIndex].fullIntl);
                }

                spgrIndex = spacegroupIndex;
            }
            else
            {
                // On failure spgrIndex is -1 and must not be used as an index.
                spgrIndex = spacegroupIndex;
                found = false;
            }
            
            return found;
        }   // GetSpacegroupIndex(.)

        /// <summary>Gets a description of the cell choice from the character value</summary>
        /// <param name="cellChoice">The character used to represent the cell choice</param>
        /// <param name="description">A string containing a description of the cell choice</param>
        /// <returns>'true', if the cell choice can be found in the cell choice dictionary, else 'false'</returns>
        public static bool GetCellChoiceDescription(char cellChoice, ref string description)
        {
            bool found = false;
            if (CellChoiceDescriptors.ContainsKey(cellChoice) && !string.IsNullOrEmpty(CellChoiceDescriptors[cellChoice]) )
            {
                found = true;
                description = CellChoiceDescriptors[cellChoice];
            }            
            
            return found;
        }   // GetCellChoiceDescription(.)

        /// <summary>Checks the general equivalent positions for indicated lattice type</summary>
        /// <param name="symcards">The symmetry operation cards</param>
        /// <param name="numSymcards">The number of symcards</param>
        /// <returns>The lattice type</returns>
        private static char LatticeTypeFromGEPs(string[] symcards, int numSymcards)
        {
            // The lattice types are tried in this order and the first full match wins, so F is
            // tried before the A, B and C centrings it contains.
            string latSymbols = "FABCIR";

            // symm is sized by MaxGEPs, so numSymcards must not exceed MaxGEPs.
            SymmOpRec[] symm = new SymmOpRec[MaxGEPs];
            for (int i = 0; i < symm.Length; i++)
            {
                symm[i] = new SymmOpRec();
            }

            int nLatSymbols = latSymbols.Length;

            // encode general equivalent position symmetry operations
            for (int iop = 0; iop < numSymcards; iop++)
            {   // many times, problems with adding in ".5 / .5 / 0" vs ".3333 / .6667 / 0"
                Symcard2GEP(symcards[iop], ref symm[iop]);

                // Ensure translation part lies on [0,1)
                for (int jop = 0; jop < 3; jop++)
                {
                    // This is only a single shift of one cell, so it leaves 1.0 as it is and does
                    // not fold values beyond ±2.
                    if (symm[iop].trans[jop] > 1)
                    {
                        symm[iop].trans[jop] = symm[iop].trans[jop] - 1;
                    }

                    if (symm[iop].trans[jop] < 0)
                    {
                        symm[iop].trans[jop] = symm[iop].trans[jop] + 1;
                    }
                }
            }

            // try different permutations of additional translation types
            for (int isym = 0; isym < nLatSymbols; isym++)
            {
                // calculate and pack additional translation components
                int nLatOffsets = 0;
                double[,] lattransOffsets = new double[4, 3];
                Bravais(latSymbols[isym], ref nLatOffsets, lattransOffsets);

                // again avoid the identity
                bool[] symmetryUsed = new bool[] { true, false, false, false };
                bool[] gepRemoved = new bool[MaxGEPs];

                int uniqueGEPsMatched = 1;
                for (int k = 0; k < numSymcards; k++)
                {
                    gepRemoved[k] = false;
                }

                for (int k = 0; k < (numSymcards - 1); k++)
                {
                    // check to see whether current symgrp has been removed
                    if (!gepRemoved[k])
                    {
                        for (int i = 1; i < nLatOffsets; i++)
                        {
                            symmetryUsed[i] = false;
                        }
                        uniqueGEPsMatched = 1;

                        for (int k1 = k + 1; k1 < numSymcards; k1++)
                        {
                            // Another position with the same rotation is tested against each
                            // unused centring offset. Each offset may match at most once per base
                            // position.
                            if (!gepRemoved[k1] && SymmOpsHaveSameRotation(symm[k], symm[k1]))
                            {
                                for (int i = 1; i < nLatOffsets; i++)
                                {
                                    if (!symmetryUsed[i])
                                    {
                                        SymmOpRec op = (SymmOpRec)symm[k1].Clone();
                                        op.trans[0] = op.trans[0] + lattransOffsets[i, 0];
                                        op.trans[1] = op.trans[1] + lattransOffsets[i, 1];
                                        op.trans[2] = op.trans[2] + lattransOffsets[i, 2];

                                        if (SymmOpsHaveSameTranslation(symm[k], op))
                                        {
                                            symmetryUsed[i] = true;
                                            gepRemoved[k1] = true;
                                            uniqueGEPsMatched++;
                                        }
                                    }
                                }
                            }
                        }

                        // The scan stops at the first base position whose centring partners are
                        // not all present, so that lattice type fails.
                        if (uniqueGEPsMatched < nLatOffsets)    // not all Bravais latticeGEPs matched
                        {
                            break;
                        }
                    }
                }   // jsym

                // all the bravais lattice symops matched:  we have found the gep matching this lattice type
                if (uniqueGEPsMatched == nLatOffsets)
                {
                    return latSymbols[isym];
                }
            }   // isym

            // if no additional lattice offset matches, it's a primitive lattice
            return 'P';
        }   // LatticeTypeFromGEPs(.)

        /// <summary>Determines the spacegroup from the ensemble of general equivalent positions</summary>
        /// <remarks>Parses general equivalent positions.  A general equivalent position is a symmetry operator
        /// and an associated translation vector.  A space group is defined by a set of general equivalent
        /// positions that in theory applies to an entire diffraction pattern.  The most condensed form of
        /// a space group is a set of symmetry operators plus a Bravais lattice type that calls out types
        /// of other symmetry operations that are inserted into the set of defined symmetry operators.  Also
        /// check the number of permutations of the general equivalent position set bear the same number of
        /// permutations reported by our database of space groups.</remarks>
        /// <param name="symcards">The symmetry operation cards</param>
        /// <param name="numGEPs">The number of general equivalent positions</param>
        /// <param name="ltyp">The lattice type</param>
        /// <param name="symbol">The spacegroup symbol</param>
        /// <param name="originChoice">The origin choice</param>
        /// <returns>'true' if a space group was found to match the derived sets of general equivalent positions, else 'false'</returns> 
        public static bool GetSpacegroupFromGEPs(string[] symcards, ref int numGEPs, ref char ltyp, ref string symbol, ref int originChoice)
        {
            int[] symguard = new int[MaxGEPs];
            int isym, i, ii;
            int numSpacegroups = Spacegroups.Length;
            int numLatOffsets = 0;
            double[,] lattransOffsets = new double[4, 3];
            int numUniqueGEPs = 0;

            // This check comes before LatticeTypeFromGEPs, which indexes arrays of MaxGEPs size.
            if (numGEPs > MaxGEPs)
            {
                return false;
            }

            ltyp = LatticeTypeFromGEPs(symcards, numGEPs);

            Bravais(ltyp, ref numLatOffsets, lattransOffsets);
            // Integer division by the lattice multiplicity. Example: 8 positions with C centring
            // (2 offsets) give 4 unique positions.
            numUniqueGEPs = numGEPs / numLatOffsets;

            // encode the symops into integers, one integer per symop
            for (isym = 0; isym < numGEPs; isym++)
            {
                symguard[isym] = EncodeSymmCard(symcards[isym]);
            }

            // now check for a match with current space groups
            for (ii = 0; ii < numSpacegroups; ii++)
            {
                if (Spacegroups[ii].numGEPs == numUniqueGEPs)
                {
                    // check for possible match in lattice type
                    if (Spacegroups[ii].fullIntl.Length == 0 || Spacegroups[ii].fullIntl[0] == ltyp || (Spacegroups[ii].fullIntl.Length != 0 && Spacegroups[ii].fullIntl[0] == 'R' && ltyp == 'P'))
                    {
                        bool symopMatched = false;
                        for (i = 0; i < numUniqueGEPs; i++)
                        {
                            symopMatched = false;
                            // A table row with fewer codes than numGEPs claims is logged and fails
                            // the match.
                            if (i >= Spacegroups[ii].isym.Length)
                            {
                                Logger.Instance.WarnFormat(CultureInfo.InvariantCulture, "numUniqueGEPS({0}) has exceeded the isym length ({1})", i, Spacegroups[ii].isym.Length);
                            }
                            else
                            {
                                // Each table code only has to appear somewhere among the input
                                // codes; order and duplicates are not checked.
                                for (isym = 0; isym < numGEPs; isym++)
                                {
                                    if (Spacegroups[ii].isym[i] == symguard[isym])
                                    {
                                        symopMatched = true;
                                        break;
                                    }
                                }
                            }

                            if (!symopMatched)
                            {
                                break;
                            }
                        }

                        // derive the spacegroup number
                        if (symopMatched)
                        {
                            if (Spacegroups[ii].shortIntl.Length != 0)
                            {
                                symbol = new string(Spacegroups[ii].shortIntl);
                            }
                            else
                            {
                                symbol = new string(Spacegroups[ii].fullIntl);
                            }

                            // The first table row that matches gives the symbol and the origin
                            // choice, so table order decides between settings.
                            originChoice = Spacegroups[ii].originChoice;
                            if (Spacegroups[ii].shortIntl.Length != 0)
                            {
                                ltyp = Spacegroups[ii].shortIntl[0];
                            }
                            else
                            {
                                ltyp = '\0';
                            }
      
                            return true;
                        }   // if symopMatched
                    }   // if
                }   // if
            }   // isym

            return false;
        }

        /// <summary>Calculates additional symmetry operations from the type of Bravais lattice type</summary>
        /// <param name="ltyp">The lattice type specifier</param>
        /// <param name="nltrans">The number of Bravais lattice translation offsets</param>
        /// <param name="ltrans">The vector offsets that are required to produce a full Bravais lattice </param>
        public static void Bravais(char ltyp, ref int nltrans, double[,] ltrans)
        {
            // All four offset rows are cleared first, so unused rows read as zero. ltrans must be
            // at least 4 by 3.
            for (int ix = 0; ix < 4; ix++)
            {
                ltrans[ix, 0] = ltrans[ix, 1] = ltrans[ix, 2] = 0.0d;
            }

            switch (ltyp)
            {
                case 'P':
                    nltrans = 1;
                    return;
                case 'I':
                    nltrans = 2;
                    // Body centring adds (1/2,1/2,1/2).
                    ltrans[1, 0] = ltrans[1, 1] = ltrans[1, 2] = 1.0d / 2.0d;
                    return;
                case 'A':
                    nltrans = 2;
                    ltrans[1, 0] = 0.0d;
                    ltrans[1, 1] = 1.0d / 2.0d;
                    ltrans[1, 2] = 1.0d / 2.0d;
                    return;
                case 'B':
                    nltrans = 2;
                    ltrans[1, 0] = ltrans[1, 2] = 1.0d / 2.0d;
                    ltrans[1, 1] = 0.0d;
                    return;
                case 'C':
                    nltrans = 2;
                    ltrans[1, 0] = ltrans[1, 1] = 1.0d / 2.0d;
                    ltrans[1, 2] = 0.0d;
                    return;
                case 'F':
                    nltrans = 4;
                    ltrans[1, 0] = 0.0d;
                    ltrans[1, 1] = ltrans[1, 2] = 1.0d / 2.0d;
                    ltrans[2, 0] = ltrans[2, 1] = 1.0d / 2.0d;
                    ltrans[2, 2] = 0.0d;
                    ltrans[3, 0] = ltrans[3, 2] = 1.0d / 2.0d;
                    ltrans[3, 1] = 0.0d;
                    return;
                case 'R':
                    /* rhombohedral space groups -in the hexagonal setting- obtain an */
                    /* additional offset due to triple lattice   */
                    nltrans = 3;
                    // The hexagonal-setting R centring offsets are (2/3,1/3,1/3) and
                    // (1/3,2/3,2/3).
                    ltrans[1, 0] = 2.0d / 3.0d;
                    ltrans[1, 1] = ltrans[1, 2] = 1.0d / 3.0d;
                    ltrans[2, 0] = 1.0d / 3.0d;
                    ltrans[2, 1] = ltrans[2, 2] = 2.0d / 3.0d;
                    return;
                default:
                    // Any unknown letter is treated as primitive, with only the identity offset.
                    nltrans = 1;
                    return;
            }
        }
        
        /// <summary>
        /// Squashes a string containing whitespace to one without any whitespace
        /// </summary>
        /// <param name="withSpacesString">The string to squash</param>
        /// <returns>A new string without the whitespace </returns>
        public static string WithoutSpaces(this string withSpacesString)
        {
            // Only space characters are removed; tabs and other whitespace stay.
            return withSpacesString.Replace(" ", string.Empty);
        }

        /// <summary>
        /// Squashes a character array containing whitespace to one without any whitespace
        /// </summary>
        /// <param name="withSpacesString">The character array to squash</param>
        /// <returns>A new string without the whitespace derived from the character array </returns>
        public static string WithoutSpaces(this char[] withSpacesString)
        {
            return new string(withSpacesString).Replace(" ", string.Empty);
        }
    }   // CDSpaceGroups
}
