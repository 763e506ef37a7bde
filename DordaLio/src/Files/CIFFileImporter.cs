/*
 * Reads a CIF crystallographic text file and turns each data block into a crystal structure with a
 * calculated diffraction pattern. LoadData scans the stream one character at a time, skipping
 * comments and dispatching data_ lines, loop_ tables and single item/value pairs; GetDatum cuts
 * out each value, honouring quotes and ;-text fields. ProcessItem routes values by item prefix
 * into the shared Crystal and ActiveSite, and sites move into Sites whenever a field repeats. At
 * each new block and at end of file, AddCIFStructure builds the finished block if cell items and a
 * full atom position were seen.
 */
using DordaLio.Model;
using DordaLio.Utils;
using DordaLio.ViewModel;
using CymeTec;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;

namespace DordaLio.Files
{
    /// <summary>
    /// Holds the parse state for one data block at a time; a single Import can add several crystal
    /// patterns, one for each data block that has both cell items and atom coordinates.
    /// </summary>
    public class CIFFileImporter : FileImporter
	{
		/// <summary>
		/// Reader over the import stream. Every method reads and seeks through it, so the position
		/// each method leaves behind is how it hands over to the next.
		/// </summary>
		private StreamReader DataFile;
		/// <summary>
		/// Set by any _cell item, recognized or not (for example _cell_volume); one of the two
		/// conditions for building a structure.
		/// </summary>
		private bool HasLatticeParameters;
		/// <summary>
		/// Set once an atom item leaves the active site with all of X, Y and Z; the other condition
		/// for building a structure. It stays set after that site is unloaded.
		/// </summary>
		private bool HasAsymmetricUnit;
		/// <summary>
		/// True when a space group symbol or table number passed CDSpaceGroups.CheckSymmetry; each
		/// symmetry operator item clears it again.
		/// </summary>
		private bool HasValidSpacegroup;
		/// <summary>
		/// Counts quoted values that were cut off by a line end in GetDatum.
		/// </summary>
		private int NumFileWarnings;
		/// <summary>
		/// Number of sites in the current block whose thermal ellipsoid could not be built; the
		/// alert in AddCIFStructure reports it.
		/// </summary>
		private int NumEllipsoidWarnings;
		/// <summary>
		/// Label list shown in the ellipsoid alert; it names at most nine sites and then ends with
		/// "...".
		/// </summary>
		private string InvalidEllipsoidString;
        /// <summary>
        /// Name following data_ for the block being read, used as the pattern name. Reset does not
        /// clear it.
        /// </summary>
        private string CurrentDataBlockName;
        /// <summary>
        /// Site that atom items are currently filling; UnloadActiveSite moves it into Sites and
        /// replaces it with a fresh one.
        /// </summary>
        private CIFSite ActiveSite;
		/// <summary>
		/// Sites collected for the current data block, with duplicates already merged by
		/// UnloadActiveSite.
		/// </summary>
		private List<CIFSite> Sites;
		/// <summary>
		/// Structure being built for the current block; Reset replaces it through the base class's
		/// NewCrystal.
		/// </summary>
		private CMCrystal Crystal;
		/// <summary>
		/// Visibility flag from Import, passed on to every pattern added during that call.
		/// </summary>
		private bool Visible;

		/// <summary>
		/// Reset runs here so the crystal, site list and flags exist before the first Import,
		/// including for items that come before any data_ line.
		/// </summary>
		public CIFFileImporter(IPatternFactory patternFactory) : base(patternFactory)
		{
			Reset();
		}

		/// <summary>
		/// Starts fresh state for a new data block. Runs at construction and on each data_ line,
		/// after any finished structure from the previous block has been added.
		/// </summary>
		private void Reset()
		{
			Crystal = NewCrystal();

			HasLatticeParameters = false;
			HasAsymmetricUnit = false;
			HasValidSpacegroup = false;
			InvalidEllipsoidString = null;
			NumFileWarnings = 0;
			NumEllipsoidWarnings = 0;

			ActiveSite = new CIFSite();
			Sites = new List<CIFSite>();
		}

		/// <summary>
		/// Returns true only when LoadData finishes; any exception from parsing, reflection or
		/// structure building is logged and turns into false. The stream is disposed on return, so
		/// the caller cannot use it afterwards.
		/// </summary>
		public override bool Import(Stream stream, string name, bool visible)
		{
			Visible = visible;

			try
			{
				using (stream)
				{
					// DataFile is assigned here and disposed when this block ends, so every helper
					// that touches it must run inside LoadData.
					using (DataFile = new StreamReader(stream))
					{
						if (LoadData())
						{
							return true;
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.Instance.ErrorFormat("Error importing CIF file: {0}", e.ToString());
			}

			return false;
		}

		/// <summary>
		/// Top-level scan: each character outside a value decides what follows. Only '#', 'd', 'l'
		/// and '_' (after capitals are lowered) start something; any other character, such as
		/// whitespace or stray text, is skipped one at a time. Returns false on an empty stream, a
		/// reader whose encoding is not UTF-8, an item with no name or a failing loop; otherwise
		/// true, even when no structure was built.
		/// </summary>
		private bool LoadData()
		{
			char c;
			string item, datum;

            // if the file is empty, return
            if (DataFile.BaseStream.Length == 0)
            {
                return false;
            }
            else if (DataFile.CurrentEncoding != System.Text.Encoding.UTF8)
			{
				Error = "Syntax error in CIF File";
                ErrorDetail = string.Format("This file does not appear to contain any readable data. (CrystalDiffract expects plain-text ASCII.)");
				return false;
			}

			while (!DataFile.EndOfStream)
			{
				// EndOfStream is checked first, so the -1 that Read returns at the end is never
				// cast here.
				c = (char)DataFile.Read();

                // ignore case
                if ((c >= 'A') && (c <= 'Z'))
                {
                    c = char.ToLower(c);
                }

                // determine what the next command is
                if (c == '#')
				{
					// skip comments
					DataFile.ReadLine();
				}
				else if (c == 'd')
				{
					// IsDataCommand checks the next four characters for "ata_" and rewinds, so the
					// reader is still just after the 'd'.
					if (IsDataCommand())
					{
						// advance the file position and extract the new data block name
						SetPosition(4);
                        // The rest of the line holds the block name and only its first
                        // space-separated word is kept: for "data_quartz  extra" the name is
                        // "quartz".
                        string fullDataBlockName = DataFile.ReadLine();
                        string dataBlockName = fullDataBlockName.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[0];

                        // The previous block is built only if it had both cell items and full atom
                        // coordinates; otherwise its data are dropped by the Reset below.
                        if (HasLatticeParameters && HasAsymmetricUnit)
						{
							AddCIFStructure();
						}

						// Reset must come first so the new block starts empty; since Reset leaves
						// CurrentDataBlockName alone, the name is stored afterwards.
						Reset();
						CurrentDataBlockName = dataBlockName;
					}
					else
					{
						// not a data tag, skip this line
						SetPosition(1);
                        // The look-ahead rewind left the reader after the 'd', and SetPosition(1)
                        // skips one more character, so the logged text is the rest of the line
                        // without those two characters.
                        string currentLine = DataFile.ReadLine();
                        Logger.Instance.Warn(string.Format("Error processing CIF file; skipping line: '{0}'", currentLine));
					}
				}
                else if (c == 'l')
                {
                    // Same four-character look-ahead as for data_, here for "oop_".
                    if (IsLoopCommand())
                    {
                        // advance the file position and extract items and values to interpret
                        SetPosition(4);
                        // A failing loop ends the whole import; Error and ErrorDetail have already
                        // been set where the problem was found.
                        if (ProcessLoop() == false)
                        {
                            // upon failure, return
                            return false;
                        }
                    }
                    else
                    {
                        // not a data tag, skip this line
                        SetPosition(1);
                        string currentLine = DataFile.ReadLine();
                        Logger.Instance.Warn(string.Format("Error processing CIF file; skipping line: '{0}'", currentLine));
                    }
                }
				else if (c == '_')
				{
					// this is a single item/value pair, not part of a loop
					item = GetItem();
					// A lone "_" followed by whitespace gives an empty name, which stops the
					// import without setting Error.
					if (item.Length < 2)
					{
						// no item detected, return
						return false;
					}

					// GetDatum starts right after the whitespace that ended the item name. A
					// missing value, or one that is only '?' or '.', arrives as an empty string
					// rather than null.
					datum = GetDatum();
					if (datum == null)
					{
						// no value detected, return
						return false;
					}

					// The result is not checked here: a rejected value leaves Error and
					// ErrorDetail set but parsing goes on, whereas inside a loop the same
					// rejection stops the import.
					ProcessItem(item, datum);
				}
			}

			// Builds the last block, since a data_ line only builds the block before it.
			if (HasLatticeParameters && HasAsymmetricUnit)
			{
				// if on last datablock in file, add final structure
				AddCIFStructure();
			}

			return true;
		}

        /// <summary>
        /// Reads an item name up to the first character at or below space (0x20), which is
        /// consumed. The name is capped at 255 characters including the leading underscore, and
        /// anything past that stays in the stream. For "cell_length_a 5.43" read after the '_', it
        /// returns "_cell_length_a" and leaves the reader at "5.43".
        /// </summary>
        private string GetItem()
        {
            string newItem = string.Empty;
            int length = 0;

            // initialize item with underscore character
            newItem += "_";

            // read until finding end character
            char c;
            while (newItem.Length + 1 < 256 && !DataFile.EndOfStream)
            {
                c = (char)DataFile.Read();

                // break if we find end character
                if (c <= 0x020) // unsigned char: c < 33
                {
                    break;
                }

                // add character to string
                newItem += c.ToString();
                length++;
            }

            // return empty string if no length
            if (length == 0)
            {
                // Returning "" rather than "_" lets LoadData spot a missing name with its length
                // test.
                return "";
            }

            // convert to UTF8
            return StringUtils.FromUTF8(newItem);
        }

        /// <summary>
        /// Reads one value and returns its text, or "" when none was found before an item marker or
        /// the end of the stream. The scan only counts content characters and records the byte
        /// offset of the first one; afterwards it seeks back, reads that many characters at once
        /// and restores the position. This needs the counted characters to be contiguous and one
        /// byte each, because the offsets come from GetActualPosition minus one.
        /// </summary>
        private string GetDatum()
        {
            string retVal = "";
            int stringType = 0; // 0 - unset; 1 - single-quoted; 2 - double-quoted; 3 - semi-colon set; 4 - unquoted
            int strLength = 0;
            int datLength = 0;
            // Byte offset of the first counted character, taken as GetActualPosition minus one
            // right after that character is read.
            long strPosition = 0;
            char firstChar = '\0';
            char c, cc;
            bool exitLoop;
            bool isImproperEOLN;

            exitLoop = false;
            while (!exitLoop)
            {
                // At end of stream the value read so far is kept, so a final unquoted value needs
                // no line end after it.
                if (DataFile.EndOfStream)
                {
                    exitLoop = true;
                    break;
                }

                cc = (char)DataFile.Read();
                switch (cc)
                {
                    case '#':
                        // read prior char (and the original read char so we don't go backwards)
                        SetPosition(-2);
                        c = (char)DataFile.Read();
                        DataFile.Read();

                        // A '#' at the start of a line always discards the rest of that line.
                        // After a blank it does so only while no value has started. Otherwise it
                        // is content, as in the quoted value 'a #b' or the unquoted abc#1.
                        isImproperEOLN = false;
                        if (IsEndOfLineCharacter(c) == true)
                        {
                            // Note from the RCIF documentation:
                            // Whenever a syntax error is encountered by the dictionary reader during the syntactic 
                            // processing of a dictionary, the dictionary reader should enter an error recovery mode in which 
                            // the reader skips characters in the input file until it finds an end of line character. 
                            // Receipt of an end-of-line character shall cause the reader to leave this error recovery 
                            // mode and resume normal processing.
                            isImproperEOLN = true;
                        }
                        else if (char.IsWhiteSpace(c) == true)
                        {
                            if ((stringType == 0) || (stringType == 4))
                            {
                                // also the character before is whitespace, meaning comment
                                isImproperEOLN = true;
                            }
                        }

                        if (isImproperEOLN == true)
                        {
                            DataFile.ReadLine();
                        }
                        else
                        {
                            // append character to our datum
                            if (datLength == 0)
                            {
                                strPosition = GetActualPosition(DataFile) - 1;
                            }
                            datLength++;
                        }
                        break;

                    case '_':
                        // '_' marks the next item only when no value has started: the reader is
                        // put back onto it for the caller and the datum stays empty. Inside a
                        // value it is content, as in C_2.
                        if (stringType == 0)
                        {
                            // item marker - put back the character and exit
                            SetPosition(-1);
                            exitLoop = true;
                        }
                        else
                        {
                            // append character to our datum
                            if (datLength == 0)
                            {
                                strPosition = GetActualPosition(DataFile) - 1;
                            }
                            datLength++;
                        }
                        break;

                    // Line ends close unquoted values. In single- or double-quoted values they end
                    // the value with a warning. In ;-text fields they are content, and before a
                    // value starts they are skipped.
                    case '\n':
                    case '\r':
                        if (stringType == 4)
                        {
                            // unquoted value - line feed terminates the string
                            exitLoop = true;
                        }
                        else if ((stringType == 1) || (stringType == 2))
                        {
                            // unfinished single- or double-quoted string
                            Logger.Instance.Warn(string.Format("ERROR in CIF file: unterminated string at character {0}",
                                GetActualPosition(DataFile) - 1));

                            // The value keeps the characters counted before the line end; the
                            // opening quote was never part of it.
                            NumFileWarnings++;
                            exitLoop = true;
                        }
                        else
                        {
                            // append character to our datum (ignore multiple EOL characters when string type unset)
                            if (stringType != 0)
                            {
                                if (datLength == 0)
                                {
                                    strPosition = GetActualPosition(DataFile) - 1;
                                }
                                datLength++; ;
                            }
                        }
                        break;

                    case '\t':
                    case ' ':
                        if (stringType == 4)
                        {
                            // whitespace in unquoted value - value is finished
                            exitLoop = true;
                        }
                        else if (stringType != 0)
                        {
                            // append character to our datum (ignore multiple whitespace when string type unset)
                            if (datLength == 0)
                            {
                                strPosition = GetActualPosition(DataFile) - 1;
                            }
                            datLength++;
                        }
                        break;

                    case '\'':
                        if (stringType == 0)
                        {
                            // begin the single-quote delimited token
                            stringType = 1;
                        }
                        else if (stringType == 1)
                        {
                            // We need to determine if this single-quote is part of
                            // the token or it is just a delimiter:
                            //
                            //  SINGLE_QUOTE (=BLACK) BLACK
                            //  '          blown'          is not a totally valid token
                            // *.-- is a valid token 
                            // Peeks at the next character, so the following blank is seen by
                            // the next read. The end of the file closes the value too.
                            cc = (char)DataFile.Peek();

                            // Example: for 'O'Neil' followed by a space, the opening quote only
                            // sets the type; the quote after O is followed by N and is counted;
                            // the final quote is followed by the space and closes the value,
                            // giving O'Neil (six characters).
                            if (char.IsWhiteSpace(cc) || IsEndOfLineCharacter(cc) || DataFile.EndOfStream)
                            {
                                exitLoop = true;
                            }
                            else
                            {
                                // append character to our datum
                                if (datLength == 0)
                                {
                                    strPosition = GetActualPosition(DataFile) - 1;
                                }
                                datLength++;
                            }
                        }
                        else
                        {
                            // append character to our datum
                            if (datLength == 0)
                            {
                                strPosition = GetActualPosition(DataFile) - 1;
                            }
                            datLength++;
                        }
                        break;

                    case '"':
                        if (stringType == 0)
                        {
                            // begin the double-quote delimited token
                            stringType = 2;
                        }
                        else if (stringType == 2)
                        {
                            // same logic as for single-quote
                            // *.-- is a valid token
                            // "          slap"          is not a totally valid token
                            cc = (char)DataFile.Peek();
                            if (char.IsWhiteSpace(cc) || IsEndOfLineCharacter(cc) || DataFile.EndOfStream)
                            {
                                exitLoop = true;
                            }
                            else
                            {
                                // append character to our datum
                                if (datLength == 0)
                                {
                                    strPosition = GetActualPosition(DataFile) - 1;
                                }
                                datLength++;
                            }
                        }
                        else
                        {
                            // append character to our datum
                            if (datLength == 0)
                            {
                                strPosition = GetActualPosition(DataFile) - 1;
                            }
                            datLength++;
                        }
                        break;

                    case ';':
                        // We need to determine if this semi-colon begins or ends the multi-line token
                        // The character is understood the semi-colon only occurs as the first character
                        // of a line
                        if (IsWhiteSpaceBefore() == true)
                        {
                            // Only a ';' with nothing but blanks before it on its line opens or
                            // closes a text field. The opening ';' is not counted, but the line
                            // end after it and the one before the closing ';' are, so the text
                            // keeps a leading and a trailing line break.
                            if (stringType == 0)
                            {
                                // begin the semi-colon delimited token
                                stringType = 3;
                            }
                            else if (stringType == 3)
                            {
                                exitLoop = true;
                            }
                            else
                            {
                                // append character to our datum
                                if (datLength == 0)
                                {
                                    strPosition = GetActualPosition(DataFile) - 1;
                                }
                                datLength++;
                            }
                        }
                        else
                        {
                            // append character to our datum
                            if (datLength == 0)
                            {
                                strPosition = GetActualPosition(DataFile) - 1;
                            }
                            datLength++;
                        }
                        break;

                    // Any other character is content and, when nothing has started yet, begins an
                    // unquoted value that runs to the next blank or line end.
                    default:
                        // append character to our datum
                        if (datLength == 0)
                        {
                            strPosition = GetActualPosition(DataFile) - 1;
                        }
                        datLength++;
                        if (stringType == 0)
                        {
                            // begin the unquoted string
                            stringType = 4;
                        }
                        break;
                }
            }

            // Re-reads the counted characters from strPosition, then returns to where the scan
            // stopped. Buffered data are discarded after each seek so later reads follow the base
            // stream.
            if (datLength > 0)
            {
                long position = GetActualPosition(DataFile);
                DataFile.BaseStream.Seek(strPosition, SeekOrigin.Begin);
                DataFile.DiscardBufferedData();
                char[] chars = new char[datLength];
                DataFile.Read(chars, 0, datLength);
                DataFile.BaseStream.Seek(position, SeekOrigin.Begin);
                DataFile.DiscardBufferedData();
        
                // Counts non-blank characters, stopping at two. A value that is just '?' or '.'
                // (CIF's unknown and inapplicable markers), possibly with blanks around it, is
                // returned as "", as is an all-blank value. For "?", totalLength is 1 with
                // firstChar '?', so retVal stays empty; for "?x", totalLength reaches 2 and the
                // text is kept.
                int totalLength = 0;
                for (int i = 0; i < datLength; ++i)
                {
                    cc = chars[i];
                    if (cc > 0x20)
                    {
                        // unsigned char: cc > 32
                        if (totalLength == 0)
                        {
                            firstChar = cc;
                        }

                        ++totalLength;

                        if (totalLength > 1)
                        {
                            break;
                        }
                    }
                }

                if (totalLength > 0)
                {
                    if ((totalLength != 1) || ((firstChar != '?') && (firstChar != '.')))
                    {
                        retVal = new string(chars);
                    }
                }
            }

            return retVal;
        }

		/// <summary>
		/// Handles a loop_: reads the header item names, counts the rows with a dry run, then reads
		/// the rows, passing each value with its column's item to ProcessItem. Atom sites are split
		/// by ProcessAtomItem as repeated columns come round, and the last row's site is unloaded
		/// at the end. Returns false with Error set on end of file inside the header or on a
		/// rejected value.
		/// </summary>
		private bool ProcessLoop()
		{
			int lengthLoop = 0;
			int numLoops = 0;
			bool endOfLoop = false;
			bool inItem = false;
			string item = string.Empty;
			List<string> items = new List<string>();

			// move through preamble looking for items
			while (!endOfLoop)
			{
				// Reaching the end inside the header is an error, since a loop header must be
				// followed by values.
				if (DataFile.EndOfStream)
				{
					endOfLoop = true;
					Error = "Syntax error in CIF File";
                    ErrorDetail = "Unexpected end of file detected";
					return false;
				}

				char c = (char)DataFile.Read();
				switch (c)
				{
					// Underscores inside a name, as in _atom_site_label, are appended because
					// inItem is already set.
					case ('_'):
						// mark new item
						if (!inItem)
						{
							inItem = true;
							item = string.Empty;
						}
						item += c.ToString();
					break;
			 
					// A separator ends the current name, which is stored after passing through
					// StringUtils.FromUTF8.
					case (' '):
					case ('\n'):
					case ('\r'):
					case ('\t'):
					case ('#'):
						// add the item
						if (inItem)
						{
							inItem = false;
							items.Add(StringUtils.FromUTF8(item));
						}

						// if comment read the line
						if (c == '#')
						{
							DataFile.ReadLine();
						}
                        break;

                    // The first character that is neither a separator nor part of a name ends the
                    // header. It is put back because it starts the first value.
                    default:
						if (inItem)
						{
							// append any other char
							item += c.ToString();
						}
						else
						{
							endOfLoop = true;

							// put back this char as we've reached the end of loop preamble
							SetPosition(-1);
						}
					break;
				}
			}

			// determine number of columns per loop
			lengthLoop = items.Count;
			// The row count is found by a dry run over the values, so ProcessItem is never called
			// for a partial row.
			if (!GetLoopSizeWithNumberOfItems(lengthLoop, ref numLoops))
			{
				// items[0] exists here: with no items the row count is zero and this branch is not
				// taken.
				Error = "Syntax error in CIF File";
				ErrorDetail = string.Format("One or more data values are missing from the loop that begins with the item \"{0}\". Please check this file.", items[0]);
				return false;
			}

			// iterate the entire loop at once, searching for errors as we go
			for (int iterLoop = 0; iterLoop < numLoops; iterLoop++)
			{
				// process each item with its associated data value
				foreach (string iterItem in items)
				{
					// Values are taken in header order, so each value is paired with its column's
					// item.
					string thisValue = GetDatum();
					if (thisValue == null)
					{
						Error = "Syntax error in CIF File";
						ErrorDetail = string.Format("One or more data values are missing from the loop that includes item \"{0}\"", iterItem);
						return false;
					}

					// ProcessItem both stores the value and decides site boundaries; a false
					// result stops the loop and the import.
					if (!ProcessItem(iterItem, thisValue))
					{
						return false;
					}

					// will call unloadActiveSite automatically if required
				}
			}

			// make sure the last site is saved
			if (!ActiveSite.IsBlank())
			{
				// unload the active site now that we're finished; otherwise
				// we will discard it in ProcessItem().
				UnloadActiveSite();
			}
            return true;
		}

		/// <summary>
		/// Routes a value by its lower-cased item prefix: _symmetry and _space go to symmetry
		/// handling, _cell to the cell and _atom to the active site, while items with any other
		/// prefix are accepted and ignored. An empty item name or a null value returns false
		/// without setting Error; a false from a handler sets Error and ErrorDetail.
		/// </summary>
		private bool ProcessItem(string item, string theString)
		{
			bool result = true;

			if (string.IsNullOrEmpty(item) || theString == null)
			{
				return false;
			}

			// After lower-casing, every handler compares against lower-case names, so
			// _Cell_Length_A matches "_cell_length_a"; ErrorDetail also shows the lower-cased
			// name.
			item = item.ToLower();

			if (item.StartsWith("_symmetry") || item.StartsWith("_space"))
			{
				result = ProcessSymmetryItem(item, theString);
			}
			else if (item.StartsWith("_cell"))
			{
				result = ProcessCellItem(item, theString);
				// Set even when the value was rejected or the item is one ProcessCellItem does not
				// use.
				HasLatticeParameters = true;
			}
            else if (item.StartsWith("_atom_site_aniso") || item.StartsWith("_atom"))
            {
                result = ProcessAtomItem(item, theString);
                if (result == true)
                {
                    // Checked after each atom item, so the flag turns on as soon as one site has
                    // all three coordinates.
                    if (ActiveSite.X.HasValue && ActiveSite.Y.HasValue && ActiveSite.Z.HasValue)
                    {
                        HasAsymmetricUnit = true;
                    }
                }
            }

            if (!result)
			{
				Error = "Error reading CIF File";
				ErrorDetail = string.Format("Item: '{0}'\\nDatum: '{1}'", item, theString);
			}

			return result;
		}

        /// <summary>
        /// Fills the crystal's symmetry from three kinds of item. Explicit symmetry operators take
        /// priority: each one clears any symbol already accepted, and once one is stored a later
        /// symbol or table number is not used for the space group, so the operators win whichever
        /// comes first. Returns false only when a Hermann–Mauguin symbol does not start with a
        /// letter.
        /// </summary>
        private bool ProcessSymmetryItem(string item, string theString)
		{	
			int originChoice = 0;
			int crystalSystem = 0;
			if((item == "_symmetry_space_group_name_h-m") ||
			   (item == "_space_group_name_h-m_alt"))
			{
				if(string.IsNullOrEmpty(theString))
				{
					return true;
				}
				
                // The first letter is the lattice centring letter, such as 'F' in "F m -3 m"; it
                // is upper-cased and stored even when operators are already present.
                char latticeType = theString[0];
				if(!char.IsLetter(latticeType))
				{
					return false;
				}

                Crystal.LatticeType = char.ToUpper(latticeType);
                if (Crystal.Geps.Count == 0)
                {
                    string symbol = StringUtils.ToUTF8(theString, true);

                    // Keeps only the part before the first bracket, when there is one.
                    int pos = symbol.IndexOfAny (new char[]{ '{', '[', '<' });
                    if (pos != -1) 
					{
                        symbol = symbol.Substring(0, pos);
                    }

                    // convert to HM format
                    originChoice = 0;
                    // ConvertSpacegroupSymbol can change the symbol and sets originChoice by
                    // reference; CheckSymmetry then checks the two together.
                    CDSpaceGroups.ConvertSpacegroupSymbol(ref symbol, ref originChoice);

                    // see if it's valid
                    if (CDSpaceGroups.CheckSymmetry(ref symbol, originChoice, 0, 0, 0, ref crystalSystem))
                    {
                        Crystal.SpaceGroupSymbol = StringUtils.FromUTF8(symbol);
                        Crystal.OriginChoice = originChoice;
                        HasValidSpacegroup = true;
                    }
                }
            }
            else if ((item == "_symmetry_int_tables_number") ||
                     (item == "_space_group_it_number"))
            {
                // The table number is used only when there are no operators and no valid symbol,
                // and is ignored when unknown ('?' or '.', which arrive as ""). Convert.ToInt32
                // throws on text such as "14(2)", and the exception aborts the whole import.
                if ((Crystal.Geps.Count == 0) && (HasValidSpacegroup == false) && (theString.Length > 0))
                {
                    // The number is passed as its decimal text, so 227 becomes "227"; whatever
                    // CheckSymmetry leaves in symbol is stored, and OriginChoice is not changed.
                    int it = Convert.ToInt32(theString);

                    string symbol = string.Format("{0}", it);
                    originChoice = 0;
                    if (CDSpaceGroups.CheckSymmetry(ref symbol, originChoice, 0, 0, 0, ref crystalSystem))
                    {
                        Crystal.SpaceGroupSymbol = StringUtils.FromUTF8(symbol);
                        HasValidSpacegroup = true;
                    }
                }
            }
            else if ((item == "_symmetry_equiv_pos_as_xyz") ||
                     (item == "_space_group_symop_operation_xyz"))
            {
                // Each operator clears any accepted symbol, so once one has been read only the
                // operator list describes the symmetry.
                Crystal.SpaceGroupSymbol = null;
                HasValidSpacegroup = false;
                string longRepresentation;

                // UpdateSymmCard turns xyz text such as "-x, y+1/2, -z" into the representation
                // the operator is built from; duplicate operators are not filtered here.
                CDSpaceGroups.UpdateSymmCard(StringUtils.ToUTF8(theString, true), out longRepresentation);
                CDSymmetryOperator gep = new CDSymmetryOperator(StringUtils.FromUTF8(longRepresentation));
                Crystal.Geps.Add(gep);
            }
			return true;
		}

        /// <summary>
        /// Sets cell lengths and angles from value(sigma) text, discarding the uncertainty. Lengths
        /// are stored in ångströms: picometre items are multiplied by 0.01 and nanometre items by
        /// 10, so _cell_length_a_pm 543.1 gives 5.431. A length that cannot be parsed, including
        /// '?' (which arrives as ""), makes the item fail, while an angle that cannot be parsed
        /// falls back to 90 degrees. Unrecognized _cell items are accepted and ignored.
        /// </summary>
        private bool ProcessCellItem(string item, string theString)
        {
            double result, resultError;
            bool hasError = false;

            if (item == "_cell_length_a")
            {
                bool worked = GetValueAndErrorFromString(theString, out result, out resultError, out hasError);
                Crystal.A = result;
                if (!worked)
                {
                    return false;
                }
            }
            else if (item == "_cell_length_a_pm")
            {
                bool worked = GetValueAndErrorFromString(theString, out result, out resultError, out hasError);
                if (!worked)
                {
                    return false;
                }
                Crystal.A = 0.01 * result;
            }
            else if (item == "_cell_length_a_nm")
            {
                bool worked = GetValueAndErrorFromString(theString, out result, out resultError, out hasError);
                if (!worked)
                {
                    return false;
                }
                Crystal.A = 10 * result;
            }
            else if (item == "_cell_length_b")
            {
                bool worked = GetValueAndErrorFromString(theString, out result, out resultError, out hasError);
                if (!worked)
                {
                    return false;
                }
                Crystal.B = result;
            }
            else if (item == "_cell_length_b_pm")
            {
                bool worked = GetValueAndErrorFromString(theString, out result, out resultError, out hasError);
                if (!worked)
                {
                    return false;
                }
                Crystal.B = 0.01 * result;
            }
            else if (item == "_cell_length_b_nm")
            {
                bool worked = GetValueAndErrorFromString(theString, out result, out resultError, out hasError);
                if (!worked)
                {
                    return false;
                }
                Crystal.B = 10 * result;
            }
            else if (item == "_cell_length_c")
            {
                bool worked = GetValueAndErrorFromString(theString, out result, out resultError, out hasError);
                if (!worked)
                {
                    return false;
                }
                Crystal.C = result;
            }
            else if (item == "_cell_length_c_pm")
            {
                bool worked = GetValueAndErrorFromString(theString, out result, out resultError, out hasError);
                if (!worked)
                {
                    return false;
                }
                Crystal.C = 0.01 * result;
            }
            else if (item == "_cell_length_c_nm")
            {
                bool worked = GetValueAndErrorFromString(theString, out result, out resultError, out hasError);
                if (!worked)
                {
                    return false;
                }
                Crystal.C = 10 * result;
            }
            else if (item == "_cell_angle_alpha")
            {
                if (GetValueAndErrorFromString(theString, out result, out resultError, out hasError))
                {
                    Crystal.Alpha = result;
                }
                else
                {
                    Crystal.Alpha = 90.0;
                }
            }
            else if (item == "_cell_angle_beta")
            {
                if (GetValueAndErrorFromString(theString, out result, out resultError, out hasError))
                {
                    Crystal.Beta = result;
                }
                else
                {
                    Crystal.Beta = 90.0;
                }
            }
            else if (item == "_cell_angle_gamma")
            {
                if (GetValueAndErrorFromString(theString, out result, out resultError, out hasError))
                {
                    Crystal.Gamma = result;
                }
                else
                {
                    Crystal.Gamma = 90.0;
                }
            }
            return true;
        }

        /// <summary>
        /// Fills the active site from one _atom_site value and decides where one site ends. When a
        /// label or type symbol arrives and the site already has one, or a numeric field that is
        /// already set arrives (see ProcessCIFFloat), the site is unloaded first, so in a loop the
        /// repeat of any column marks the next row. Items not listed are accepted and ignored, and
        /// the method always returns true.
        /// </summary>
        private bool ProcessAtomItem(string item, string theString)
        {
            if ((item == "_atom_site_label") ||
                (item == "_atom_site_aniso_label"))
            {
                // An _atom_site_aniso loop repeats the labels of the main site loop, so each aniso
                // row becomes a new site that UnloadActiveSite can merge into the earlier site
                // with the same label.
                if (string.IsNullOrEmpty(ActiveSite.Label) == false)
                {
                    UnloadActiveSite();
                }
                ActiveSite.Label = theString;
            }
            else if (item == "_atom_site_fract_x")
            {
                // The lambdas are only inspected to find the property to set and are never run;
                // their parameter name does not refer to the ActiveSite field.
                ProcessCIFFloat(ActiveSite => ActiveSite.X, ActiveSite => ActiveSite.SigmaX, theString);
            }
            else if (item == "_atom_site_fract_y")
            {
                ProcessCIFFloat(ActiveSite => ActiveSite.Y, ActiveSite => ActiveSite.SigmaY, theString);
            }
            else if (item == "_atom_site_fract_z")
            {
                ProcessCIFFloat(ActiveSite => ActiveSite.Z, ActiveSite => ActiveSite.SigmaZ, theString);
            }
            else if (item == "_atom_site_occupancy")
            {
                // Occupancy, U and B values go through the one-argument overload, which keeps only
                // the leading number and drops any uncertainty.
                ProcessCIFFloat(ActiveSite => ActiveSite.Occupancy, theString);
            }
            else if (item == "_atom_site_type_symbol")
            {
                if (string.IsNullOrEmpty(ActiveSite.Symbol) == false)
                {
                    UnloadActiveSite();
                }
                ActiveSite.Symbol = theString;
            }
            else if (item == "_atom_site_u_iso_or_equiv")
            {
                ProcessCIFFloat(ActiveSite => ActiveSite.UIso, theString);
            }
            else if (item == "_atom_site_aniso_u_11")
            {
                ProcessCIFFloat(ActiveSite => ActiveSite.U11, theString);
            }
            else if (item == "_atom_site_aniso_u_12")
            {
                ProcessCIFFloat(ActiveSite => ActiveSite.U12, theString);
            }
            else if (item == "_atom_site_aniso_u_13")
            {
                ProcessCIFFloat(ActiveSite => ActiveSite.U13, theString);
            }
            else if (item == "_atom_site_aniso_u_21")
            {
                ProcessCIFFloat(ActiveSite => ActiveSite.U21, theString);
            }
            else if (item == "_atom_site_aniso_u_22")
            {
                ProcessCIFFloat(ActiveSite => ActiveSite.U22, theString);
            }
            else if (item == "_atom_site_aniso_u_23")
            {
                ProcessCIFFloat(ActiveSite => ActiveSite.U23, theString);
            }
            else if (item == "_atom_site_aniso_u_31")
            {
                ProcessCIFFloat(ActiveSite => ActiveSite.U31, theString);
            }
            else if (item == "_atom_site_aniso_u_32")
            {
                ProcessCIFFloat(ActiveSite => ActiveSite.U32, theString);
            }
            else if (item == "_atom_site_aniso_u_33")
            {
                ProcessCIFFloat(ActiveSite => ActiveSite.U33, theString);
            }
            else if (item == "_atom_site_b_iso_or_equiv")
            {
                ProcessCIFFloat(ActiveSite => ActiveSite.BIso, theString);
            }
            else if (item == "_atom_site_aniso_b_11")
            {
                ProcessCIFFloat(ActiveSite => ActiveSite.B11, theString);
            }
            else if (item == "_atom_site_aniso_b_12")
            {
                ProcessCIFFloat(ActiveSite => ActiveSite.B12, theString);
            }
            else if (item == "_atom_site_aniso_b_13")
            {
                ProcessCIFFloat(ActiveSite => ActiveSite.B13, theString);
            }
            else if (item == "_atom_site_aniso_b_21")
            {
                ProcessCIFFloat(ActiveSite => ActiveSite.B21, theString);
            }
            else if (item == "_atom_site_aniso_b_22")
            {
                ProcessCIFFloat(ActiveSite => ActiveSite.B22, theString);
            }
            else if (item == "_atom_site_aniso_b_23")
            {
                ProcessCIFFloat(ActiveSite => ActiveSite.B23, theString);
            }
            else if (item == "_atom_site_aniso_b_31")
            {
                ProcessCIFFloat(ActiveSite => ActiveSite.B31, theString);
            }
            else if (item == "_atom_site_aniso_b_32")
            {
                ProcessCIFFloat(ActiveSite => ActiveSite.B32, theString);
            }
            else if (item == "_atom_site_aniso_b_33")
            {
                ProcessCIFFloat(ActiveSite => ActiveSite.B33, theString);
            }

            return true;
        }

        /// <summary>
        /// Sets a nullable double property of the active site from the leading numeric part of the
        /// text: for "0.0213(7)" the regular expression matches "0.0213", which is parsed with the
        /// invariant culture. Empty text, which is what '?' and '.' become, leaves the property
        /// untouched. If the property already holds a value, the site is unloaded first, so this
        /// value starts a new site.
        /// </summary>
        private void ProcessCIFFloat<T>(Expression<Func<CIFSite, T>> exp, string theString)
        {
            if (string.IsNullOrEmpty(theString))
            {
                return;
            }

            Expression body = exp.Body;
            if (body is MemberExpression)
            {
                PropertyInfo prop = ((MemberExpression)body).Member as PropertyInfo;
                // is double? is true only for a non-null value, because a null nullable boxes to
                // null.
                if (prop.GetValue(ActiveSite, null) is double?)
                {
                    UnloadActiveSite();
                }

                Match match = Regex.Match(theString, @"^-?\d*\.?\d*");

                if (match.Success)
                {
                    prop.SetValue(ActiveSite, Convert.ToDouble(match.Value, CultureInfo.InvariantCulture), null);
                }
                else
                {
                    throw new FormatException(string.Format("{0} is not a valid double value.", theString));
                }
            }
            else
            {
                throw new ArgumentException("The expression has to MemberExpression.");
            }
        }

        /// <summary>
        /// Works like the one-argument overload but parses the full value(sigma) form and also
        /// stores the uncertainty. For "0.1234(5)", X becomes 0.1234 and SigmaX 0.0005; for "0.25"
        /// only X is set and the sigma property keeps its old value. Text that cannot be parsed
        /// leaves both properties unchanged.
        /// </summary>
        private void ProcessCIFFloat<T>(Expression<Func<CIFSite, T>> valueExp, Expression<Func<CIFSite, T>> sigmaValueExp, string theString)
        {
            if (string.IsNullOrEmpty(theString))
            {
                return;
            }

            Expression body = valueExp.Body;
            if (body is MemberExpression)
            {
                PropertyInfo prop = ((MemberExpression)body).Member as PropertyInfo;
                if (prop.GetValue(ActiveSite, null) is double?)
                {
                    UnloadActiveSite();
                }

                PropertyInfo sigmaProp = ((MemberExpression)sigmaValueExp.Body).Member as PropertyInfo;

                double value, sigma;
                bool hasSigma;
                if (GetValueAndErrorFromString(theString, out value, out sigma, out hasSigma))
                {
                    prop.SetValue(ActiveSite, value, null);

                    if (hasSigma)
                    {
                        sigmaProp.SetValue(ActiveSite, sigma, null);
                    }
                }
            }
            else
            {
                throw new ArgumentException("The expression has to MemberExpression.");
            }
        }

        /// <summary>
        /// Moves the active site into Sites and starts a fresh one. The site is merged into the
        /// first existing site that FitsSite accepts when both carry the same label or either has
        /// none; two fitting sites with different labels stay apart and the search goes on. When
        /// nothing merges, the active site object itself is stored, which is why a new CIFSite
        /// replaces it rather than being cleared.
        /// </summary>
        private void UnloadActiveSite()
        {
            // update the site list
            bool foundSite = false;
            foreach (CIFSite iterSite in Sites)
            {
                if (iterSite.FitsSite(ActiveSite))
                {
                    if ((string.IsNullOrEmpty(iterSite.Label) == false) && (string.IsNullOrEmpty(ActiveSite.Label) == false))
                    {
                        if (iterSite.Label == ActiveSite.Label)
                        {
                            // both sites are named, and they're the same, so merge
                            iterSite.MergeWithSite(ActiveSite);
                            foundSite = true;
                            break;
                        }
                    }
                    else
                    {
                        // one of the sites has no label, and they're both the same, so just merge "blindly"
                        iterSite.MergeWithSite(ActiveSite);
                        foundSite = true;
                        break;
                    }
                }
            }

            // if active site was unique, add it
            if (foundSite == false)
            {
                Sites.Add(ActiveSite);
            }

            // reset the active site
            ActiveSite = null;
            ActiveSite = new CIFSite();
        }
 
        /// <summary>
        /// Counts loop rows without interpreting them: while StillInLoop sees more values, it reads
        /// numItems values and counts one row. The base stream position recorded on entry is set
        /// back before returning, so ProcessLoop reads the same values again. With zero items the
        /// count is zero.
        /// </summary>
        private bool GetLoopSizeWithNumberOfItems(int numItems, ref int numLines)
        {
            long startPos = DataFile.BaseStream.Position;
            numLines = 0;
            // A loop without tags has no rows; its values are then read past as stray text.
            while (numItems > 0 && StillInLoop() == true)
            {
                for (int i = 0; i < numItems; i++)
                {
                    if (GetDatum() == null)
                    {
                        // Column and row numbers in the warning count from one.
                        Logger.Instance.Warn(string.Format("Missing data in CIF loop for item {0} at line {1}",
                            i + 1, numLines + 1));
                        DataFile.BaseStream.Position = startPos;
                        return false;
                    }
                }
                numLines += 1;
            }
            DataFile.BaseStream.Position = startPos;

            return true;
        }

        /// <summary>
        /// Looks past blanks and comments for the next token and reports whether it belongs to the
        /// loop. A '_' is put back and ends the loop, and a data_ or loop_ start ends it too. Any
        /// other character is treated as the start of a value and put back by the default case. End
        /// of stream ends the loop.
        /// </summary>
        private bool StillInLoop()
        {
            bool retVal = true;

            bool endOfLoop = false;
            while (endOfLoop == false)
            {
                if (DataFile.EndOfStream)
                {
                    retVal = false;
                    endOfLoop = true;
                    break;
                }

                char c = (char)DataFile.Read();
                // Blanks and control characters are skipped, so a row may be spread over several
                // lines.
                if ((c > 0x020))
                {
                    // unsigned char: c > 032
                    switch (c)
                    {
                        case '#':
                            // consume the comment
                            DataFile.ReadLine();
                            break;

                        case '_':
                            // item marker
                            SetPosition(-1);
                            retVal = false;
                            endOfLoop = true;
                            break;

                        case 'L':
                        case 'l':
                            if (IsLoopCommand() == true)
                            {
                                retVal = false;
                            }
                            endOfLoop = true;
                            break;

                        case 'D':
                        case 'd':
                            if (IsDataCommand() == true)
                            {
                                retVal = false;
                            }
                            endOfLoop = true;
                            break;

                        default:
                            // not one of the above characters, so we're in the loop
                            SetPosition(-1);
                            endOfLoop = true;
                            break;
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Finishes the current block and hands it to the base class. The steps run in a fixed
        /// order. The reciprocal cell comes before site conversion because anisotropic ellipsoids
        /// use AStar, BStar and CStar. Sites are set before duplicates are merged, sorted and
        /// checked against the space group. The unit cell is generated once symmetry is settled,
        /// and the diffraction pattern last. If any site lacks a coordinate, the whole block is
        /// dropped with only a log warning.
        /// </summary>
        private void AddCIFStructure()
        {
            // Without operators or an accepted symbol, the block falls back to P 1 after an alert.
            if ((Crystal.Geps.Count == 0) && (HasValidSpacegroup == false))
            {
                DisplayMessage.ShowAlert("Missing, or unrecognized spacegroup",
                    string.Format("This file does not contain a list of symmetry operators or a valid spacegroup symbol. " +
                    "A default spacegroup of 'P 1' will be used instead."));
                Crystal.SpaceGroupSymbol = "P 1";
            }
            Crystal.CalculateReciprocalCell();

            List<CDSite> sites = new List<CDSite>();
            foreach (CIFSite iterSite in Sites)
            {
                CDSite site = ConvertCIFSite(iterSite);
                if (site == null)
                {
                    Logger.Instance.Warn(string.Format("Error loading crystal site {0}", iterSite.Label));
                    return; // on error from convertCIFSite, just ignore this file
                }

                // add to our new site array
                sites.Add(site);
            }

            // warn of invalid ellipsoid data
            if (string.IsNullOrEmpty(InvalidEllipsoidString) == false)
            {
                // The alert names up to nine sites (see ConvertCIFSite), while
                // NumEllipsoidWarnings gives the full count for the block.
                DisplayMessage.ShowAlert("Invalid data detected!",
                    string.Format("Invalid thermal ellipsoid data were detected for {0} sites and have been discarded. " +
                        "A diffraction pattern will be plotted, but may not match the expected result. " +
                        "Please check your data for:\\n\\n{1}", NumEllipsoidWarnings, InvalidEllipsoidString));
            }

            // update the site array
            Crystal.SetSites(sites);

            // merge sites which were created as a result of symmetry expansion
            Crystal.MergeDuplicateSites();

            // sort the sites by name
            Crystal.SortSitesByLabel();

            // verify the cif file doesn't lie about its spacegroup
            if (!(Crystal.DetectSpaceGroup()))
            {
                DisplayMessage.ShowAlert("Spacegroup detection failed!", 
                    "Unable to verify the symmetry in this file. Please check the general-equivalent positions. " +
                    "A default spacegroup of 'P 1' will be assumed.");
                Crystal.SpaceGroupSymbol = "P 1";
                Crystal.GenerateGepsFromSpacegroup();
            }

            // generate full unit cell
            Crystal.GenerateUnitCell();

            // calculate the diffraction pattern
            Crystal.CalculateDiffract(false);

            // The block name from the data_ line names the pattern; for content before any data_
            // line it is null.
            AddCrystalPattern(Crystal, CurrentDataBlockName, Visible);
        }

        /// <summary>
        /// Turns a parsed site into a model site and writes the defaults back into theSite. A
        /// missing label becomes "blank". ElementSymbolWithString supplies the element symbol, from
        /// the label when none was given or from the given symbol when it matches no
        /// scattering-factor entry. A missing occupancy becomes 1.0. Returns null when any
        /// fractional coordinate is missing. When ValidateEllipsoid leaves one, a thermal ellipsoid
        /// is attached, chosen in the order U tensor, B tensor, isotropic U, isotropic B.
        /// </summary>
        public CDSite ConvertCIFSite(CIFSite theSite)
        {
            CDSite retVal = null;

            // generate a valid site label
            if (string.IsNullOrEmpty(theSite.Label))
            {
                theSite.Label = "blank";
            }

            // generate a valid element symbol
            if (string.IsNullOrEmpty(theSite.Symbol))
            {
                if (string.IsNullOrEmpty(theSite.Label) == false)
                {
                    theSite.Symbol = theSite.ElementSymbolWithString(theSite.Label);
                }
                else
                {
                    theSite.Symbol = "?";
                }
            }
            else
            {
                // detect symbol in scattering factors
                bool foundElementInScatteringFactors = false;
                // The match against the scattering-factor table is an exact, case-sensitive
                // comparison; any symbol not equal to an entry's Symbol is passed to
                // ElementSymbolWithString.
                foreach (CDAtomicScatteringFactor iterFactor in VMScatteringFactors.Instance.ScatteringFactors)
                {
                    if (iterFactor.Symbol == theSite.Symbol)
                    {
                        foundElementInScatteringFactors = true;
                        break;
                    }
                }

                // if not found, attempt to determine valid element ourself
                if (foundElementInScatteringFactors == false)
                {
                    theSite.Symbol = theSite.ElementSymbolWithString(theSite.Symbol);
                }
            }

            // generate valid occupancy
            if (theSite.Occupancy == null)
            {
                theSite.Occupancy = 1.0;
            }

            // create an occupant for our site
            Model.CDSiteOccupant occupant = new Model.CDSiteOccupant(theSite.Symbol, (double)theSite.Occupancy);

            // test for valid coordinates
            if (!(theSite.X.HasValue && theSite.Y.HasValue && theSite.Z.HasValue))
            {
                // A null result here makes AddCIFStructure abandon the whole block.
                Logger.Instance.Warn(string.Format("Missing coordinate for site label: {0}", theSite.Label));
                return null;
            }
            // Each site gets a single occupant carrying the element symbol and occupancy.
            retVal = new CDSite((double)theSite.X, (double)theSite.Y, (double)theSite.Z,
                                      theSite.Label, new List<Model.CDSiteOccupant> { occupant });

            // validate ellipsoid
            theSite.ValidateEllipsoid();
            if (theSite.HasEllipsoid())
            {
                if (theSite.U11 != null)
                {
                    CMMatrix m = new CMMatrix();
                    // The nullable components are cast directly, so a missing one throws
                    // InvalidOperationException, which ends the import in Import's catch.
                    m.Matrix[0, 0] = (double)theSite.U11;
                    m.Matrix[0, 1] = (double)theSite.U12;
                    m.Matrix[0, 2] = (double)theSite.U13;

                    m.Matrix[1, 0] = (double)theSite.U21;
                    m.Matrix[1, 1] = (double)theSite.U22;
                    m.Matrix[1, 2] = (double)theSite.U23;

                    m.Matrix[2, 0] = (double)theSite.U31;
                    m.Matrix[2, 1] = (double)theSite.U32;
                    m.Matrix[2, 2] = (double)theSite.U33;

                    // Create receives the reciprocal lengths from CalculateReciprocalCell, which
                    // AddCIFStructure runs before converting sites.
                    CDAnisotropicThermalEllipsoid te = CDAnisotropicThermalEllipsoid.Create(m, Crystal.AStar, Crystal.BStar, Crystal.CStar);
                    retVal.ThermalEllipsoid = te;
                }
                else if (theSite.B11 != null)
                {
                    // B = 8π²U, so dividing B(ij) by 8π² (about 78.96) gives the U tensor.
                    double constant = 1.0 / (8.0 * Math.PI * Math.PI);

                    CMMatrix m = new CMMatrix();
                    // For B11 = 1.0 the stored U11 is about 0.01267.
                    m.Matrix[0, 0] = constant * (double)theSite.B11;
                    m.Matrix[0, 1] = constant * (double)theSite.B12;
                    m.Matrix[0, 2] = constant * (double)theSite.B13;

                    m.Matrix[1, 0] = constant * (double)theSite.B21;
                    m.Matrix[1, 1] = constant * (double)theSite.B22;
                    m.Matrix[1, 2] = constant * (double)theSite.B23;

                    m.Matrix[2, 0] = constant * (double)theSite.B31;
                    m.Matrix[2, 1] = constant * (double)theSite.B32;
                    m.Matrix[2, 2] = constant * (double)theSite.B33;

                    CDAnisotropicThermalEllipsoid te = CDAnisotropicThermalEllipsoid.Create(m, Crystal.AStar, Crystal.BStar, Crystal.CStar);
                    retVal.ThermalEllipsoid = te;
                }
                else if (theSite.UIso != null)
                {
                    // Isotropic values are used only when neither anisotropic tensor has its first
                    // element set.
                    CDThermalEllipsoid te = CDThermalEllipsoid.CreateUIso((double)theSite.UIso);
                    retVal.ThermalEllipsoid = te;
                }
                else if (theSite.BIso != null)
                {
                    CDThermalEllipsoid te = CDThermalEllipsoid.CreateBIso((double)theSite.BIso);
                    retVal.ThermalEllipsoid = te;
                }
                else
                {
                    Logger.Instance.Warn("Error at -convertCIFSite: unexpected thermal ellipsoid setting");
                }

                // remove ellipsoid from site if invalid
                if (retVal.ThermalEllipsoid == null)
                {
                    // Every failed ellipsoid is counted, but only the first nine labels are
                    // listed, each followed by two spaces; the tenth adds "..." and later ones add
                    // nothing. The site itself is kept without an ellipsoid.
                    NumEllipsoidWarnings++;
                    if (string.IsNullOrEmpty(InvalidEllipsoidString))
                    {
                        InvalidEllipsoidString = "";
                    }

                    if (NumEllipsoidWarnings < 10)
                    {
                        InvalidEllipsoidString += string.Format("{0}  ", theSite.Label);
                    }
                    else if (NumEllipsoidWarnings == 10)
                    {
                        InvalidEllipsoidString += "...";
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Parses CIF numbers in the forms value, value(sigma), value e exp and value(sigma)e exp
        /// by blanking 'E', 'e', '(' and ')' and splitting on spaces. The uncertainty digits are
        /// scaled by the number of decimals in the value, then both value and sigma are multiplied
        /// by the power of ten. Returns false for empty text, for too few pieces or for text that
        /// does not convert; in the last case value is set to negative infinity.
        /// </summary>
        private bool GetValueAndErrorFromString(string theString, out double value, out double sigma, out bool hasSigma)
        {
            hasSigma = false;
            value = 0;
            sigma = 0;

            // NIL CIFs are just special cases where there is no value whatsoever.
            if (string.IsNullOrEmpty(theString))
            {
                return false;
            }

            // convert to UTF8
            string theData = StringUtils.ToUTF8(theString, true);
            int length = theData.Length;
            if (length == 0)
            {
                return false; // saw a null element in the stream
            }

            // handle exponents
            int sigmaDigits = 0;
            int powerOfTen = 0;
            bool hasexp = false;

            // change all 'E' or '(' characters to ' ' (a space)
            for (int i = 0; i < length; ++i)
            {
                switch (theData[i])
                {
                    // Watch out, there's some devious E number-whatever floats that are used without e-n notation
                    // (and are actually intended to be a sigma value) e.g. 
                    //
                    // cell_length_a           7.120(3)e-02
                    case 'E':
                    case 'e':
                        hasexp = true;
                        theData = StringUtils.ChangeCharacter(theData, i, ' ');
                        break;

                    case '(':
                        hasSigma = true;
                        theData = StringUtils.ChangeCharacter(theData, i, ' ');
                        break;

                    case ')':
                        theData = StringUtils.ChangeCharacter(theData, i, ' ');
                        break;
                }
            }

            // get exponent
            int length2 = 0;
            string[] theSplit = null;
            try
            {
                // Empty pieces from adjacent blanks are dropped, so "7.120 3  -02" splits into
                // exactly three pieces.
                theSplit = theData.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                length2 = theSplit.Length;

                if (hasexp && hasSigma)
                {
                    if (theSplit.Length < 3)
                    {
                        return false;
                    }

                    value = Convert.ToDouble(theSplit[0], CultureInfo.InvariantCulture);
                    // In the value(sigma)e-exp form, the second piece is the uncertainty digits
                    // and the third is the exponent.
                    sigmaDigits = Convert.ToInt32(theSplit[1], CultureInfo.InvariantCulture);
                    powerOfTen = Convert.ToInt32(theSplit[2], CultureInfo.InvariantCulture);
                }
                else if (hasexp)
                {
                    if (theSplit.Length < 2)
                    {
                        return false;
                    }

                    value = Convert.ToDouble(theSplit[0], CultureInfo.InvariantCulture);
                    powerOfTen = Convert.ToInt32(theSplit[1], CultureInfo.InvariantCulture);
                }
                else if (hasSigma)
                {
                    if (theSplit.Length < 2)
                    {
                        return false;
                    }

                    value = Convert.ToDouble(theSplit[0], CultureInfo.InvariantCulture);
                    sigmaDigits = Convert.ToInt32(theSplit[1], CultureInfo.InvariantCulture);
                }
                else
                {
                    if (theSplit.Length < 1)
                    {
                        return false;
                    }

                    value = Convert.ToDouble(theSplit[0], CultureInfo.InvariantCulture);
                }

                if (length2 == 0)
                {
                    value = double.NegativeInfinity;
                    return false;
                }
            }
            catch (Exception)
            {
                value = double.NegativeInfinity;
                return false;
            }

            // calculate the sigma value
            if (hasSigma)
            {
                // Only the decimals of the value part are counted, because the scan stops at the
                // first blank after a digit. For "7.120(3)e-02", blanked to "7.120 3  -02", it
                // finds three decimals, so sigma = 3 / 10^3 = 0.003; the exponent then gives value
                // 0.0712 and sigma 0.00003.
                int i = 0;
                int numDecimals = 0;
                int tsum = 0;
                bool hitDecimal = false;
                bool breakLoop = false;
                for (i = 0; ((i < length) && !breakLoop); ++i)
                {
                    switch (theData[i])
                    {
                        case (' '):
                            if (tsum > 0)
                            {
                                breakLoop = true;
                            }
                            break;

                        case ('.'):
                            hitDecimal = true;
                            break;

                        case ('1'):
                        case ('2'):
                        case ('3'):
                        case ('4'):
                        case ('5'):
                        case ('6'):
                        case ('7'):
                        case ('8'):
                        case ('9'):
                        case ('0'):
                            tsum++;
                            if (hitDecimal)
                            {
                                numDecimals++;
                            }
                            break;

                        // '/' is skipped without ending the scan, and characters with no case
                        // here, such as '-', are ignored as well.
                        case ('/'):
                            // ignore this character
                            break;
                    }
                }

                // apply computation for sigma
                if (numDecimals > 0)
                {
                    sigma = sigmaDigits / Math.Pow(10.0, numDecimals);
                }
                else
                {
                    // Without a decimal point the digits are the uncertainty itself: "152(4)"
                    // gives sigma 4.
                    sigma = sigmaDigits;
                }
            }

            // apply prefix
            if (hasexp)
            {
                // For "1.5E3" the split gives 1.5 and 3, so value becomes 1500, and sigma is
                // scaled by the same factor.
                double factor = Math.Pow(10.0, powerOfTen);

                value *= factor;
                sigma *= factor;
            }

            return true;
        }

        /// <summary>
        /// Reports whether only blanks (characters at or below space) lie between the line start
        /// and the character just read, which must be the last one consumed. Each pass moves back
        /// two and reads one, so it steps back one character at a time, and the original position
        /// is restored at the end. Reaching position 0 ends the scan with true.
        /// </summary>
        private bool IsWhiteSpaceBefore()
        {
            char c = '\0';
            bool exitLoop = false;
            bool isWhiteSpaceBeforeCharacter = true;
            long startPos = GetActualPosition(DataFile);
            while (!exitLoop)
            {
                SetPosition(-2);
                if (GetActualPosition(DataFile) <= 0)
                {
                    break;
                }

                c = (char)DataFile.Read();
                if (c > 0x020)
                {
                    // unsigned char: c > 32
                    isWhiteSpaceBeforeCharacter = false;
                    break;
                }

                if (IsEndOfLineCharacter(c))
                {
                    break;
                }
            }

            // The position is restored by byte offset and the buffer discarded, so GetDatum
            // carries on right after the ';'.
            DataFile.BaseStream.Position = startPos;
            DataFile.DiscardBufferedData();

            return isWhiteSpaceBeforeCharacter;
        }

        private bool IsEndOfLineCharacter(char c)
        {
            return (c == '\n' || c == '\r');
        }

        /// <summary>
        /// Called after a 'd' has been read: checks whether the next four characters are "ata_",
        /// ignoring case, then rewinds four bytes so the reader is back where it was.
        /// </summary>
        private bool IsDataCommand()
        {
            string testString = string.Empty;

            for (int i = 0; i < 4; i++)
            {
                if (DataFile.EndOfStream)
                {
                    return false;
                }

                char c = (char)DataFile.Read();
                testString += char.ToLower(c).ToString();
            }

            // move the position backwards
            SetPosition(-4);

            if (testString == "ata_")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same look-ahead as IsDataCommand, here for "oop_" after an 'l'.
        /// </summary>
        private bool IsLoopCommand()
        {
            string testString = string.Empty;

            for (int i = 0; i < 4; i++)
            {
                if (DataFile.EndOfStream)
                {
                    return false;
                }

                char c = (char)DataFile.Read();
                testString += char.ToLower(c).ToString();
            }

            // move the position backwards
            SetPosition(-4);

            if (testString == "oop_")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps the reader's decoded position back to a byte offset in the base stream by reading
        /// the private fields of StreamReader through reflection. The fields are charBuffer, charPos,
        /// charLen, byteBuffer and byteLen in the .NET Framework and the same names with a leading
        /// underscore in Mono. If neither name exists, the import fails inside Import's catch.
        /// Every seek in this class depends on this value, so it must be correct before any rewind.
        /// </summary>
        public static long GetActualPosition(StreamReader reader)
        {
            // DeclaredOnly limits the lookup to fields declared on the reader's own runtime type,
            // so this works on a plain StreamReader and not on a subclass.
            const BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic;
            object Field(string name) => (reader.GetType().GetField(name, flags) ?? reader.GetType().GetField("_" + name, flags)).GetValue(reader);

            // The current buffer of decoded characters
            char[] charBuffer = (char[])Field("charBuffer");

            // The index of current character in the buffer
            int charPos = (int)Field("charPos");

            // The number of characters read into the buffer
            int charLen = (int)Field("charLen");

            // The current buffer of read bytes
            byte[] byteBuffer = (byte[])Field("byteBuffer");

            // The number of bytes read into the buffer
            int byteLen = (int)Field("byteLen");

            // The number of bytes the remaining chars use in the original encoding.
            int numBytesLeft = reader.CurrentEncoding.GetByteCount(charBuffer, charPos, charLen - charPos);

            // For variable-byte encodings, deal with partial chars at the end of the buffer
            int numFragmentBytes = 0;
            // Single-byte encodings never leave a partial character. Among multi-byte encodings
            // only UTF-8 and the two UTF-16 byte orders are corrected; any other leaves
            // numFragmentBytes at 0.
            if (byteLen > 0 && !reader.CurrentEncoding.IsSingleByte)
            {
                if (reader.CurrentEncoding.CodePage == 65001) // UTF-8
                {
                    byte lastByte = byteBuffer[byteLen - 1];

                    if (lastByte >= 0x80)
                    {
                        // We have a multibyte UTF-8 char at the end of the buffer
                        // Bits 765 of a four-byte UTF-8 char are always 11110
                        // Bits 7654 of a three-byte UTF-8 char are always 1110
                        // Bits 765 of a two-byte UTF-8 char are always 110
                        // Bits 76 of a continuation UTF-8 char are always 10

                        byte findMask = 0;
                        // Walks back over trailing continuation bytes (top bits 10), setting one
                        // mask bit per byte, then takes the lead byte (top bits 11). A complete
                        // char 110xxxxx 10xxxxxx gives numFragmentBytes 2 and findMask 110, and
                        // the lead byte shifted right by 5 equals 110, so no fragment remains. A
                        // lone lead byte 110xxxxx at the end gives one fragment byte, which is
                        // then left out of the position.
                        while (byteBuffer[byteLen - numFragmentBytes - 1] >> 6 == 0x02)
                        {
                            findMask |= (byte)(1 << ++numFragmentBytes);
                        }

                        if (byteBuffer[byteLen - numFragmentBytes - 1] >> 6 == 0x03)
                        {
                            findMask |= (byte)(1 << ++numFragmentBytes);
                        }

                        if (numFragmentBytes > 1 && byteBuffer[byteLen - numFragmentBytes] >> (7 - numFragmentBytes) == findMask)
                        {
                            numFragmentBytes = 0; // No partial char at end of buffer
                        }
                    }
                }
                else if (reader.CurrentEncoding.CodePage == 1200) // UTF-16LE
                {
                    // Low surrogate char at the end of the buffer means
                    // we've read only the first char of a surrogate pair
                    if (byteBuffer[byteLen - 1] >= 0xd8)
                    {
                        numFragmentBytes = 2;
                    }
                }
                else if (reader.CurrentEncoding.CodePage == 1201) // UTF-16BE
                {
                    // In big-endian order the high byte of the last code unit is the
                    // second-to-last byte.
                    if (byteBuffer[byteLen - 2] >= 0xd8)
                    {
                        numFragmentBytes = 2;
                    }
                }
            }

            // BaseStream.Position lies past all buffered bytes, so subtracting the bytes of the
            // characters not yet returned and of any partial character gives the offset of the
            // next character. Example: with the base stream at 1024 after one buffer of ASCII and
            // charPos 10, numBytesLeft is 1014 and the result is 10.
            return reader.BaseStream.Position - numBytesLeft - numFragmentBytes;
        }

        /// <summary>
        /// Moves the reader by offset bytes from its logical position and discards the buffer so
        /// the next Read decodes from there. Offsets count bytes, so -1 steps back exactly one
        /// character only when that character is a single byte, as in ASCII.
        /// </summary>
        public void SetPosition(long offset)
        {
            DataFile.BaseStream.Seek(GetActualPosition(DataFile) + offset, SeekOrigin.Begin);
            DataFile.DiscardBufferedData();
        }
    }
}
