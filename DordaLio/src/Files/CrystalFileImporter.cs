/*
 * Reads a binary crystal structure file and turns it into a diffraction pattern. Import calls
 * LoadCrystalFile, which checks the header and version, sets byte order and creates the crystal,
 * and then LoadCrystal. LoadCrystal reads a table of chunk offsets and hands each tagged chunk to
 * one of the Get* readers. All of these readers share the File reader, its stream position and the
 * Crystal being filled. Chunk order matters: the atom and displacement readers rely on the sites
 * and per-site atom counts set earlier by the asymmetric-unit reader. Anisotropic displacement
 * type 2 also uses reciprocal lengths that the unit-cell reader's calculation is called to
 * produce.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using DordaLio.Utils;
using DordaLio.Model;
using CymeTec;

namespace DordaLio.Files {
    public class CrystalFileImporter : FileImporter {
        /// <summary>
        /// Absolute stream offsets of each chunk, in file order, as read from the map chunk;
        /// consecutive entries give each chunk's length.
        /// </summary>
        List<UInt32> FileMap;
        /// <summary>
        /// Reader over the whole file, shared by every Get* method; each method starts reading at
        /// the current position and leaves it at the end of what it consumed.
        /// </summary>
        BinaryReader File;
        /// <summary>
        /// Crystal being built during one import; created in LoadCrystalFile and filled chunk by
        /// chunk.
        /// </summary>
        CMCrystal Crystal;
        /// <summary>
        /// Atom count per site, appended in site order by GetAsymmetricUnit and looked up by site
        /// index in GetAtoms.
        /// </summary>
        List<UInt32> NumAtomsPerSite;

        public CrystalFileImporter(IPatternFactory patternFactory)
            : base(patternFactory) {
            NumAtomsPerSite = new List<uint>();
        }
        
        /// <summary>
        /// Diffraction is calculated and a pattern added only after a successful load; otherwise
        /// nothing is added and false is returned.
        /// </summary>
        public override bool Import(Stream stream, string name, bool visible) {
            if(LoadCrystalFile(stream)) {
                Crystal.CalculateDiffract(false);
                AddCrystalPattern(Crystal, name, visible);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Parses the header and, if accepted, the chunks. Any exception is only logged and gives
        /// false, while the version rejection also fills Error and ErrorDetail. Both the caller's
        /// stream and the reader are disposed on exit.
        /// </summary>
        private bool LoadCrystalFile(Stream stream) {
            try {
                using(stream) {
                    bool fileFormat5 = false;
                    using(File = new BinaryReader(stream)) {
                        // The first four characters select the format; any tag other than the two
                        // accepted ones throws and so ends in false.
                        string magic = new string(File.ReadChars(4));
                        if(magic == "CMDF" || magic == "CMD5") {
                            fileFormat5 = true;
                        } else {
                            throw new Exception("Not implemented");
                        }

                        if(fileFormat5) {
                            // Header continues with a 14-character name field and a 10-character
                            // field; the version is taken from the last character of the name
                            // field.
                            char[] filename = File.ReadChars(14);
                            char[] birthdayString = File.ReadChars(10);

                            int BETAVersion = 0;
                            uint birthday = 0;
                            uint days;
                            uint day;
                            uint month;
                            uint year = 0;
                            char[] dates = new char[2];
                            char sday;
                            char smonth;
                            char syear;
                            char[] syearEm = new char[2];

                            if(birthdayString[1] == '.') {
                                dates[0] = ' ';
                                dates[1] = birthdayString[0];
                                sday = birthdayString[2];
                                smonth = birthdayString[4];
                                syear = birthdayString[5];
                                syearEm[0] = birthdayString[6];
                                syearEm[1] = birthdayString[7];
                            } else {
                                dates[0] = birthdayString[0];
                                dates[1] = birthdayString[1];
                                sday = birthdayString[3];
                                smonth = birthdayString[5];
                                syear = birthdayString[6];
                                syearEm[0] = birthdayString[7];
                                syearEm[1] = birthdayString[8];
                            }

                            days = (uint)(sday - '0');

                            if(dates[0] == ' ') {
                                day = (uint)(dates[1] - '0');
                            } else {
                                day = (uint)(10 * (dates[0] - '0') + (dates[1] - '0'));
                            }

                            month = (uint)(smonth - '0');

                            if(syear != '-') {
                                if(syearEm[1] > ' ') {
                                    year = (uint)(10 * (syearEm[0] - '0') + (syearEm[1] - '0'));
                                } else
                                    year = (uint)(syearEm[0] - '0');
                            }

                            birthday = (day * 100 + days * 10 + month) * 1000;

                            switch(syear) {
                                case 'D':
                                case 'P':
                                case 'd':
                                case 'p':
                                birthday += year;
                                break;
                                case 'A':
                                case 'a':
                                birthday += 100 + year;
                                break;
                                case 'B':
                                case 'b':
                                birthday += 200 + year;
                                break;
                                default:
                                birthday += (uint)(300);
                                break;
                            }

                            // A name field starting with '(' leaves the version at 0, which the
                            // check below rejects.
                            if(filename[0] != '(') {
                                BETAVersion = (int)filename[13];
                            }

                            // The check uses the character's numeric code, not a digit, so only
                            // codes 5 through 9 pass.
                            if(BETAVersion < 5 || BETAVersion > 9) {
                                Error = "Error importing Crystal file";
                                ErrorDetail = "File format not supported";
                                return false;
                            }


                            // This is a static setting of BinaryReaderExtension, so it applies to
                            // every later ReadEndianness call, including those outside this
                            // import, until it is set again. Versions 5 to 8 read with flipped
                            // bytes and version 9 reads without.
                            BinaryReaderExtension.FlipBytes = false;
                            if(BETAVersion < 9) {
                                BinaryReaderExtension.FlipBytes = true;
                            }

                            Crystal = NewCrystal();

                            // Reading resumes directly after the header, where LoadCrystal expects
                            // the offset of the file map.
                            LoadCrystal();
                            return true;
                        }
                    }
                }
            } catch(Exception ex) {
                Logger.Instance.Warn(string.Format("Error importing Crystal file: {0}", ex.Message));
            }

            return false;
        }

        private void LoadCrystal() {
            // The map's offset is absolute. The current position is saved so the chunks after the
            // header can be read once the map is loaded.
            UInt32 filemapPos = File.ReadEndiannessUInt32();
            long pos = File.BaseStream.Position;
            File.BaseStream.Position = filemapPos;

            // Read FileMap
            if(!GetFileMap())
                return;

            // Chunk i starts at FileMap[i], so the loop index must stay in step with the map. The
            // for increment also runs on each continue.
            File.BaseStream.Position = pos;
            int i = 0;
            // Stops at end of stream or on reaching the map chunk itself, which closes the chunk
            // sequence.
            for(; File.BaseStream.Position < File.BaseStream.Length; i++) {
                string keyValue = new string(File.ReadChars(4));
                if(keyValue == "FMAP")
                    break;

                // Payload length is the distance to the next chunk minus the 4-byte tag. For
                // example, offsets 100 and 160 give 56 bytes.
                UInt32 size = FileMap[i + 1] - FileMap[i] - 4;

                // Known chunks are read by their handler, which must consume exactly its payload,
                // because the next tag is read from wherever the handler leaves the position.
                switch(keyValue) {
                    case "ATO7":
                    GetAtoms();
                    continue;
                    case "ATOM":
                    throw new Exception("Not implemented");
                    case "AUEL":
                    GetEllipsoidsForCrystal();
                    continue;
                    case "AUN7":
                    GetAsymmetricUnit();
                    continue;
                    case "AUNI":
                    throw new Exception("Not implemented");
                    case "CELL":
                    GetUnitCell();
                    continue;
                    case "SYMM":
                    GetSymmetry();
                    continue;
                }

                // Ignore unknown chunks
                File.BaseStream.Position += (size);

            }
        }

        /// <summary>
        /// Map layout: the tag, a 16-bit entry count, then that many 32-bit offsets. A wrong tag
        /// returns false, and LoadCrystal then reads no chunks.
        /// </summary>
        bool GetFileMap() {
            string magic = new string(File.ReadChars(4)) ;
            if(magic != "FMAP") {
                return false;
            }

            UInt32 u32Size;
            UInt16 u16Count;

            u16Count = File.ReadEndiannessUInt16();

            FileMap = new List<uint>();
            for(int i = 0; i < u16Count; i++) {
                u32Size = File.ReadEndiannessUInt32();

                FileMap.Add(u32Size);
                // Reading past the end normally throws inside the reader. This position check
                // covers streams whose reads do not throw.
                if(File.BaseStream.Position > File.BaseStream.Length) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Cell lengths a, b, c and then angles alpha, beta, gamma. The derived reciprocal cell and
        /// density are recalculated immediately, so later chunks see consistent values.
        /// </summary>
        void GetUnitCell() {
            Crystal.A = File.ReadEndiannessSingle();
            Crystal.B = File.ReadEndiannessSingle();
            Crystal.C = File.ReadEndiannessSingle();
            Crystal.Alpha = File.ReadEndiannessSingle();
            Crystal.Beta = File.ReadEndiannessSingle();
            Crystal.Gamma = File.ReadEndiannessSingle();
            Crystal.CalculateReciprocalCell();
            Crystal.CalculateDensity();
        }

        /// <summary>
        /// Reads the space group symbol, lattice type, origin shift and a count of packed symmetry
        /// operators. It then fills in whichever of symbol or operators is missing.
        /// </summary>
        void GetSymmetry() {
            CMVector origin_choice_vec = new CMVector();
            UInt16 r;
            char[] endoSym = new char[32];

            // A fixed 21-character field; the padding NULs and trailing spaces are removed.
            Crystal.SpaceGroupSymbol = new string(File.ReadChars(21)).Replace("\0", "").TrimEnd(); // \0 terminated
            Crystal.LatticeType = File.ReadChar();
            Crystal.OriginShift = new CMVector(File.ReadEndiannessSingle(), File.ReadEndiannessSingle(), File.ReadEndiannessSingle());
            // Origin choice comes from the space group library lookup by symbol, not from the
            // file; origin_choice_vec is only passed through.
            Crystal.OriginChoice = CDSpaceGroups.GetSavedSGOriginChoice(Crystal.SpaceGroupSymbol, ref origin_choice_vec);
            r = File.ReadEndiannessUInt16();
            if(r > 0) {
                for(int u = 0; u < r; u++) {
                    // Each 32-bit value is decoded into the 32-character buffer, and the text is
                    // parsed into a symmetry operator appended to Crystal.Geps.
                    CDSpaceGroups.DecodeSymmCard(File.ReadEndiannessUInt32(), ref endoSym);
                    CDSymmetryOperator k = new CDSymmetryOperator(new string(endoSym));
                    Crystal.Geps.Add(k);
                }

                if(string.IsNullOrEmpty(Crystal.SpaceGroupSymbol)) {
                    // Append lattice centring operators, such as face/body/inner centring
                    Crystal.AppendLatticeCentringGeps();

                    // We have no space group symbol; compare generated geps against the
                    // space group library and supply the missing info, if it matches.
                    Crystal.DetectSpaceGroup();
                }
            } else {
                // With neither operators nor a symbol, the crystal is left with no generated
                // symmetry.
                if(!string.IsNullOrEmpty(Crystal.SpaceGroupSymbol)) {
                    // No geps specified; generate them from the space group info
                    Crystal.GenerateGepsFromSpacegroup();
                }
            }
        }

        /// <summary>
        /// Reads each site's occupants, name and fractional position, and records how many atoms
        /// each site expands to. The sites are set on the crystal only after all of them are read.
        /// Returning early leaves the crystal's sites unchanged.
        /// </summary>
        void GetAsymmetricUnit() {
            UInt32 aunCount = File.ReadEndiannessUInt32();  // Unsigned 32-bit integer containing the number of 'site' structures to follow)
            if(aunCount == 0)
                return;

            List<CDSite> sites = new List<CDSite>();
            UInt32 uAtomCount = 0;
            // Loop through all sites in this file
            for(UInt32 siteCount = 0; siteCount < aunCount; siteCount++) {
                if(File.BaseStream.Position > File.BaseStream.Length) {
                    return;
                }

                List<CDSiteOccupant> occupants = new List<CDSiteOccupant>();

                // Site occupancy
                char occupancycount = File.ReadChar(); // Unsigned 8-bit integer containing the number of 'specie/occupancy' structures to follow)

                if(occupancycount > 0) {
                    // Loop through all specie/occupants
                    for(int occupcount = 0; occupcount < occupancycount; occupcount++) {
                        UInt16 packedSymbol = File.ReadEndiannessUInt16();
                        float occupancy = File.ReadEndiannessSingle();

                        // The high byte is the first character of the element symbol and the low
                        // byte the second. For example, 0x4300 gives 'C' followed by NUL, which
                        // the check below cuts to "C".
                        string occupantName = new string(new char[] { HiByte(packedSymbol), LoByte(packedSymbol) });

                        // Fix for data with a weird blank in the unused part of the name
                        if(occupantName[1] == ' ' || occupantName[1] == (char)0x00)
                            occupantName = occupantName.Substring( 0, 1);

                        occupants.Add(new CDSiteOccupant(occupantName.TrimEnd(), occupancy));
                    }
                } else {
                    occupants.Add(new CDSiteOccupant("ZZ", 1));
                    throw new Exception("Crystal site found with no occupants defined!");
                }

                // The fixed skips in this loop step over record fields this importer does not use.
                // Their sizes must match the record layout, or every following site is misread.
                File.BaseStream.Position += 4;

                // The name is stored as a length character followed by that many characters.
                char sitenamesize = File.ReadChar();
                string sitename = new string(File.ReadChars(sitenamesize));

                File.BaseStream.Position += 6;

                float xloc = File.ReadEndiannessSingle();
                float yloc = File.ReadEndiannessSingle();
                float zloc = File.ReadEndiannessSingle();

                File.BaseStream.Position += 8;

                UInt32 uAtomsAtSite = File.ReadEndiannessUInt32();
                // Kept in the same order as sites, so GetAtoms can look it up by site index.
                NumAtomsPerSite.Add(uAtomsAtSite);
                File.BaseStream.Position += 1;

                uAtomCount += uAtomsAtSite;

                CDSite site = new CDSite(xloc, yloc, zloc, sitename, occupants);
                sites.Add(site);
            }

            Crystal.SetSites(sites);

        }

        /// <summary>
        /// Reads the expanded atom list, in which each entry names its site by index. Only the
        /// first expected number of consecutive entries per site is kept. The result replaces each
        /// site's atoms only if the kept total matches the stated count.
        /// </summary>
        void GetAtoms() {
            // Uses the sites set by the asymmetric-unit chunk, so that chunk must come first in
            // the file.
            int iSites = Crystal.Sites.Count;
            List<List<CDAtom>> minorSites = new List<List<CDAtom>>();
            for(int i  = 0; i < iSites; i++) {
                minorSites.Add(new List<CDAtom>());
            }
            UInt32 array_size = File.ReadEndiannessUInt32();
            // array_size counts all entries, including duplicates. numatoms is the number expected
            // to be kept.
            UInt32 numatoms = File.ReadEndiannessUInt32();
            File.BaseStream.Position += 12;

            // The initial value is an index that real files are not expected to use, so the first
            // entry starts a new run.
            uint actualSite = 9999;
            uint actualAtom = 0;
            uint atomCount = 0;

            // Loop through all sites in this file
            for(uint atomArrayPos = 0; atomArrayPos < array_size; atomArrayPos++) {
                if(File.BaseStream.Position > File.BaseStream.Length) {
                    return;
                }

                File.BaseStream.Position += 4;
                uint siteIndex = File.ReadEndiannessUInt32();
                uint expectedAtomsPerSite = NumAtomsPerSite.ElementAt(Convert.ToInt32(siteIndex));
                List<CDAtom> minorSite = minorSites[Convert.ToInt32(siteIndex)];

                // A run is a group of consecutive entries for one site. actualAtom counts within
                // the run. For example, with 2 expected atoms and 4 entries for site 0, positions
                // 0 and 1 are kept and 2 and 3 are skipped.
                if(siteIndex != actualSite) {
                    actualAtom = 0;
                    actualSite = siteIndex;
                } else {
                    actualAtom++;
                }

                File.BaseStream.Position += 5;
                if(actualAtom < expectedAtomsPerSite) { // Partial occupancy possible: here the file contains duplicate atomis tagged with different species..
                    // Get the XLOC, YLOC, ZLOC
                    float xLoc = File.ReadEndiannessSingle();
                    float yLoc = File.ReadEndiannessSingle();
                    float zLoc = File.ReadEndiannessSingle();
                    atomCount++;
                    minorSite.Add(new CDAtom(xLoc, yLoc, zLoc));
                } else {
                    // Just skip reading these duplicate atoms with different species tag
                    File.BaseStream.Position += 12;
                }

                // Skip remaining data fields
                UInt32 extrafields = File.ReadEndiannessUInt32();
                // Each entry ends with a variable number of 4-byte fields, counted by the
                // preceding value.
                File.BaseStream.Position += (extrafields * 4); // Skip each int32 field
            }

            // Check the number of atoms counted is as expected
            if(atomCount != numatoms) {
                // Thrown before any site is changed, so on a mismatch no site's atoms are
                // replaced; the exception ends the import as failed.
                throw new Exception(string.Format("Unexpected number of atoms at ReadCrystalAtoms_7. Found {0} atoms in cell; expected: {1}", atomCount, numatoms));
            }

            for(int i = 0; i < iSites; i++) {
                List<CDAtom> minorSite = minorSites[i];
                Crystal.Sites[i].Atoms = minorSite;
            }
        }

        /// <summary>
        /// Assigns a thermal ellipsoid to each site from its displacement parameters. The saved
        /// count must equal the number of sites, and entries map to sites by position.
        /// </summary>
        void GetEllipsoidsForCrystal() {
            var crystalSites = Crystal.Sites.ToArray();
            if(crystalSites == null)
                throw (new Exception("Error retrieving crystal sites for ellipsoid creation"));

            UInt32 minorSiteCount = File.ReadEndiannessUInt32();
            if(minorSiteCount != crystalSites.Count())
                throw (new Exception("Number of saved ellipsoids does not match number of saved sites"));


            bool foundInvalidTensors = false;

            // Get the ADP params
            for(UInt32 minorSiteIndex = 0; minorSiteIndex < minorSiteCount; minorSiteIndex++) {
                if(File.BaseStream.Position > File.BaseStream.Length) {
                    return;
                }
                CDSite site = crystalSites[minorSiteIndex];
                CDThermalEllipsoid ellipsoid = null;
                CMMatrix u = new CMMatrix();

                // Get ADP values
                File.BaseStream.Position += 2;
                // The model code selects how the values are used: 1 isotropic, 2 and 3
                // anisotropic, and 0 or any other code none.
                UInt16 thermalModel = File.ReadEndiannessUInt16();
                double UIso = File.ReadEndiannessSingle();
                // Diagonal terms, then the off-diagonal terms for (2,3), (1,3) and (1,2), each
                // mirrored to keep the matrix symmetric.
                u.Matrix[0, 0] = File.ReadEndiannessSingle();
                u.Matrix[1, 1] = File.ReadEndiannessSingle();
                u.Matrix[2, 2] = File.ReadEndiannessSingle();
                u.Matrix[2, 1] = u.Matrix[1, 2] = File.ReadEndiannessSingle();
                u.Matrix[2, 0] = u.Matrix[0, 2] = File.ReadEndiannessSingle();
                u.Matrix[1, 0] = u.Matrix[0, 1] = File.ReadEndiannessSingle();

                if(thermalModel == 3 || thermalModel == 2) {
                    // Double check the tensor is valid before going further
                    if(!CDAnisotropicThermalEllipsoid.IsTensorValid(u)) {
                        foundInvalidTensors = true;
                        // An invalid anisotropic tensor downgrades the site to no ellipsoid
                        // instead of failing the import; one alert is shown after the loop.
                        thermalModel = 0;
                    }
                }

                switch(thermalModel) {
                    case 1:
                    ellipsoid = CDThermalEllipsoid.CreateUIso(UIso);
                    break;
                    case 3:
                    ellipsoid = CDAnisotropicThermalEllipsoid.Create(u);
                    break;
                    case 2:
                    // This model also needs the reciprocal axis lengths, which are taken from the
                    // crystal's current cell.
                    ellipsoid = CDAnisotropicThermalEllipsoid.Create(u, Crystal.AStar, Crystal.BStar, Crystal.CStar);
                    break;
                    case 0:
                    default:
                    break;
                }

                // Sites with model 0, an unknown model or a rejected tensor keep whatever
                // ellipsoid they already had.
                if(ellipsoid != null) {
                    site.ThermalEllipsoid = ellipsoid;
                }
            }

            if(foundInvalidTensors) {
                DisplayMessage.ShowAlert("Error in atomic displacement parameters!",
                    "This structure has been saved with one or more invalid atomic displacement parameters. " +
                    "These data have been discarded for the relevant sites. " +
                    "Please edit this structure in ZalsaTor to review the problem.");
            }
        }

        /// <summary>
        /// Lower 8 bits of a packed two-character symbol, as a char.
        /// </summary>
        char LoByte(UInt16 value) {
            return (char)(value & 0xFF);
        }

        /// <summary>
        /// Upper 8 bits of a packed two-character symbol, as a char.
        /// </summary>
        char HiByte(UInt16 value) {
            return (char)(value >> 8);
        }
    }
}
