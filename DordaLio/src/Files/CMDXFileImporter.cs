/*
 * Reads a chunked little-endian binary file of crystal structures and adds one crystal pattern per
 * decoded crystal. Import resets the shared byte-flip flag and reads every top-level chunk into
 * DataDictionary. It then checks the format version and decodes the STRS chunk into crystals
 * through LoadCrystal, which fills the cell, symmetry operators and sites before generating the
 * unit cell. Crystals, VisibleCrystals and CrystalNames are fields filled during decoding and read
 * back together in Import, so their contents must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;
using CymeTec;
using DordaLio.Model;
using DordaLio.Utils;
using CMWpfUtils;

namespace DordaLio.Files
{
	public class CMDXFileImporter : FileImporter
	{
		/// <summary>
		/// Assigned by the using block in Import, so it is only readable while Import runs.
		/// </summary>
		private BinaryReader DataFile;
		/// <summary>
		/// Top-level chunks keyed by their four-character id, filled by LoadDataDictionary before
		/// any other step reads it.
		/// </summary>
		private CMDataDictionary DataDictionary;
		private CMCrystal CurrentCrystal;
		private List<CMCrystal> Crystals;
		private List<CMCrystal> VisibleCrystals;
		/// <summary>
		/// Parallel to Crystals: entry i is the name of crystal i, which Import relies on when
		/// pairing them.
		/// </summary>
		private List<string> CrystalNames;
		
		private const int EllipsoidTypeUiso = 1;
		private const int EllipsoidTypeUij = 2;
		private const int EllipsoidTypeBij = 3;
		/// <summary>
		/// Highest format version this reader accepts; VerifyFormat rejects anything above it.
		/// </summary>
		const int gCMDXFormatVersion = 10;

		public CMDXFileImporter(IPatternFactory patternFactory) : base(patternFactory)
		{
			CurrentCrystal = null;
			Crystals = new List<CMCrystal>();
			VisibleCrystals = new List<CMCrystal>();
			CrystalNames = new List<string>();
			DataDictionary = new CMDataDictionary();
		}

		/// <summary>
		/// Returns true only when the STRS chunk exists and decoding succeeds. Any exception is
		/// logged and yields false, and so does a missing STRS chunk, without setting Error.
		/// </summary>
		public override bool Import(Stream stream, string name, bool visible)
		{
			try {
				// The file is little-endian throughout; an older big-endian import may have left the
				// shared flag of the ReadEndianness readers set.
				BinaryReaderExtension.FlipBytes = false;
				using (stream)
				using (DataFile = new BinaryReader(stream)) {
					if (LoadDataDictionary() && VerifyFormat()) {
						//  Load structures into the document.
						Crystals = LoadStructures();
						//  Build crystal displays
						if (Crystals != null) {
							// Index walks CrystalNames in step with Crystals; a crystal is visible
							// only if its VISI flag was set.
							int index = 0;
							foreach (var crystal in Crystals) {
								AddCrystalPattern(crystal, CrystalNames[index], VisibleCrystals.Contains(crystal));
								index++;
							}

							// Every pattern is marked selected after all are added, hidden ones
							// included.
							foreach (var pattern in Patterns.Cast<CDCrystalPattern>().ToList())
								pattern.Selected = true;

							return true;
						}
					}
				}
			} catch (Exception ex) {
				Logger.Instance.Warn(string.Format("Error importing CMDX file: {0}", ex));
			}
			return false;
		}

		private bool VerifyFormat()
		{
			// FVER holds a 32-bit version in its first four bytes.
			var format_version = BitConverter.ToInt32(DataDictionary["FVER"], 0);
			// Newer versions are refused: for example, 11 > 10 sets Error and returns false, while
			// 10 or lower passes.
			if (format_version > gCMDXFormatVersion) {
				Error = "Unknown file format";
				ErrorDetail = string.Format(CultureInfo.InvariantCulture,
					"Sorry, this file was saved in a newer file format ({0}), which this program is unable to read.",
					format_version);
				return false;
			}
			return true;
		}

		private bool LoadDataDictionary()
		{
			// Each chunk is a four-character id, an int32 size and that many payload bytes. The
			// loop also ends at the end of the stream if no STOP chunk appears.
			while (DataFile.BaseStream.Position < DataFile.BaseStream.Length) {
				var chunk_id = new string(DataFile.ReadChars(4));
				var chunk_size = DataFile.ReadInt32();
				// The STOP chunk's size is read but its payload is not, so the trailing bytes are
				// never stored.
				if (chunk_id.Equals("STOP")) {
					//  This is the end of the file. Skip the CRC and stop processing chunks.
					break;
				}
				var dataBlock = DataFile.ReadBytes(chunk_size);
				DataDictionary.Add(chunk_id, dataBlock);
			}
			return true;
		}

		private List<CMCrystal> LoadStructures()
		{
			if (!DataDictionary.ContainsKey("STRS"))
				return null;
			
			// STRS holds a sequence of nested blocks, each decoded into its own dictionary for one
			// structure.
			var StructureDataBlocks = CMDataDictionary.SplitData(DataDictionary["STRS"]);
			var Crystals = new List<CMCrystal>();
			foreach (var structure in StructureDataBlocks) {
				var crystal = LoadCrystal(structure);
				// Null means the structure was a molecule, had an unknown type or had no type, so
				// it is skipped.
				if (crystal != null)
					Crystals.Add(crystal);
			}
			return Crystals;
		}

		private CMCrystal LoadCrystal(CMDataDictionary decoder)
		{
			// Cleared first so a rejected structure never leaves the previous crystal behind.
			CurrentCrystal = null;
			
			//  The type of this structure must be either "crystal" or "molecule".
			//  If we encounter a molecule, skip it.
			var type = decoder.ReadString("TYPE");
			if (!string.IsNullOrEmpty(type)) {
				// The type match is exact and case-sensitive, so "crystal" in lowercase is logged
				// as unknown and skipped.
				if (type.Equals("Molecule")) {
					//  Don't support molecules.
					return null;
				} else if (type.Equals("Crystal")) {
					//  Allocate a crystal structure object.
					CurrentCrystal = NewCrystal();
				} else {
					Logger.Instance.DebugFormat("Unknown structure type '{0}' detected", type);
					return null;
				}
			} else {
				Logger.Instance.DebugFormat("No structure type detected when reading pattern data.");
				return null;
			}

			var crystalName = decoder.ReadString("NAME");
			// The name is added only after the type check passes, which keeps CrystalNames aligned
			// with the returned crystals.
			CrystalNames.Add(crystalName);

			//  Check the visibility flag of the structure.
			if (decoder.ReadBoolean("VISI"))
				VisibleCrystals.Add(CurrentCrystal);

			CurrentCrystal.HasEllipsoids = decoder.ReadBoolean("Ell?");
			LoadCellParameters(CurrentCrystal, decoder);
			LoadReciprocalCellParameters(CurrentCrystal, decoder);
			CurrentCrystal.ReciprocalMetricTensor = decoder.ReadMatrix("RMET");
			CurrentCrystal.DirectMetricTensor = decoder.ReadMatrix("DMET");
			// Runs after the cell and metric tensors are loaded, because it needs those values.
			CurrentCrystal.CalculateReciprocalCell();
			CurrentCrystal.SpaceGroupSymbol = decoder.ReadString("SPGR");
			CurrentCrystal.LatticeType = decoder.ReadChar("LTYP");
			CurrentCrystal.OriginShift = decoder.ReadVector("OSHF");
			CurrentCrystal.OriginChoice = decoder.ReadInt("ORG#");

			//  Symmetry operators.
			CurrentCrystal.Geps = LoadGeps(decoder);
			CurrentCrystal.IsCentroSymmetric = decoder.ReadBoolean("CEN?");
			CurrentCrystal.HasInversionOperator = decoder.ReadBoolean("INV?");

			//  Atom sites.
			CurrentCrystal.SetSites(LoadSites(decoder));

			//  Now that the sites are populated with scattering matter and positions, 
			//  generate the complete unit cell with symmetry-equivalent positions.
			CurrentCrystal.GenerateUnitCell();

			return CurrentCrystal;
		}

		/// <summary>
		/// DCEL is six consecutive doubles at 8-byte offsets: a, b, c, alpha, beta, gamma. If the
		/// chunk is absent, the crystal keeps its defaults.
		/// </summary>
		private void LoadCellParameters(CMCrystal crystal, CMDataDictionary decoder)
		{
			if (!decoder.ContainsKey("DCEL"))
				return;

			var dataBlock = decoder["DCEL"];
			crystal.A = BitConverter.ToDouble(dataBlock, 0);
			crystal.B = BitConverter.ToDouble(dataBlock, 8);
			crystal.C = BitConverter.ToDouble(dataBlock, 16);
			crystal.Alpha = BitConverter.ToDouble(dataBlock, 24);
			crystal.Beta = BitConverter.ToDouble(dataBlock, 32);
			crystal.Gamma = BitConverter.ToDouble(dataBlock, 40);
		}

		private void LoadReciprocalCellParameters(CMCrystal crystal, CMDataDictionary decoder)
		{
			if (!decoder.ContainsKey("RCEL"))
				return;

			var dataBlock = decoder["RCEL"];
			crystal.AStar = BitConverter.ToDouble(dataBlock, 0);
			crystal.BStar = BitConverter.ToDouble(dataBlock, 8);
			crystal.CStar = BitConverter.ToDouble(dataBlock, 16);
			crystal.AlphaStar = BitConverter.ToDouble(dataBlock, 24);
			crystal.BetaStar = BitConverter.ToDouble(dataBlock, 32);
			crystal.GammaStar = BitConverter.ToDouble(dataBlock, 40);
		}

		private List<CDSymmetryOperator> LoadGeps(CMDataDictionary decoder)
		{
			// GEPS starts with an int32 count. Each operator then has nine int32 rotation entries
			// in row order, followed by a translation vector.
			var reader = CMDataDictionary.ByteArrayToBinaryReader(decoder["GEPS"]);
			var geps_count = reader.ReadEndiannessInt32();
			// A zero count returns null rather than an empty list.
			if (geps_count == 0)
				return null;
			var geps = new List<CDSymmetryOperator>(geps_count);
			for (int i = 0; i < geps_count; i++) {
				var gep = new CDSymmetryOperator();
				var matrix = new CMIntMatrix();
				matrix.Matrix[0, 0] = reader.ReadEndiannessInt32();
				matrix.Matrix[0, 1] = reader.ReadEndiannessInt32();
				matrix.Matrix[0, 2] = reader.ReadEndiannessInt32();
				matrix.Matrix[1, 0] = reader.ReadEndiannessInt32();
				matrix.Matrix[1, 1] = reader.ReadEndiannessInt32();
				matrix.Matrix[1, 2] = reader.ReadEndiannessInt32();
				matrix.Matrix[2, 0] = reader.ReadEndiannessInt32();
				matrix.Matrix[2, 1] = reader.ReadEndiannessInt32();
				matrix.Matrix[2, 2] = reader.ReadEndiannessInt32();
				gep.Rotation = matrix;
				gep.Transformation = reader.ReadDoubleVector();
				geps.Add(gep);
			}
			return geps;
		}

		private List<CDSite> LoadSites(CMDataDictionary decoder)
		{
			byte[] data;
			// Without a SITS chunk the crystal gets a null site list.
			if (!decoder.TryGetValue("SITS", out data))
				return null;
			var reader = CMDataDictionary.ByteArrayToBinaryReader(data);
			var numSites = reader.ReadEndiannessInt32();
			var sites = new List<CDSite>(numSites);
			for (var i = 0; i < numSites; i++) {
				// Each site is stored as an int32 byte length followed by its own chunk
				// dictionary.
				var dataBlockSize = reader.ReadEndiannessInt32();
				var dataBlock = reader.ReadBytes(dataBlockSize);
				var site = LoadSite(dataBlock);
				sites.Add(site);
			}
			return sites;
		}

		private CDSite LoadSite(byte[] dataBlock)
		{
			var site = new CDSite();
			var dataDictionary = CMDataDictionary.FromData(dataBlock);
			// OCCU is read through the indexer with no presence check, unlike the other site
			// chunks.
			var occupData = dataDictionary["OCCU"];
			site.Occupants = LoadOccupants(occupData);
			site.Label = dataDictionary.ReadString("LABL");
			CMVector numbers = dataDictionary.ReadVector("FRAC");
			site.X = numbers.X;
			site.Y = numbers.Y;
			site.Z = numbers.Z;
			site.ThermalEllipsoid = LoadThermalEllipsoid(dataDictionary);
			var UIso = 0.0;
			if (dataDictionary.ContainsKey("UISO")) {
				UIso = dataDictionary.ReadDouble("UISO");
			}
			// A positive UISO is applied and zero, negative or absent values are ignored. For
			// example, 0.02 sets UIso on the BANI ellipsoid if one exists, or creates an isotropic
			// ellipsoid otherwise.
			if (UIso > 0.0) {
				if (site.ThermalEllipsoid == null)
					site.ThermalEllipsoid = CDThermalEllipsoid.CreateUIso(UIso);
				else
					site.ThermalEllipsoid.UIso = UIso;
			}
			return site;
		}

		private List<CDSiteOccupant> LoadOccupants(byte[] dataBlock)
		{
			var reader = CMDataDictionary.ByteArrayToBinaryReader(dataBlock);
			// The occupant count is a single byte, so a site holds at most 255 occupants. Each
			// occupant is a length-prefixed element string followed by a single-precision
			// occupancy.
			var numOccupants = reader.ReadByte();
			var occupants = new List<CDSiteOccupant>(numOccupants);
			for (var i = 0; i < numOccupants; i++) {
				var element = reader.ReadString();
				var occupancy = reader.ReadEndiannessSingle();
				var occupant = new CDSiteOccupant(element, occupancy);
				occupants.Add(occupant);
			}
			return occupants;
		}

		private CDAnisotropicThermalEllipsoid LoadThermalEllipsoid(CMDataDictionary decoder)
		{
			byte[] dataBlock;
			if (!decoder.TryGetValue("BANI", out dataBlock))
				return null;

			BinaryReader reader = CMDataDictionary.ByteArrayToBinaryReader(dataBlock);
			// BANI stores only the six upper-triangle terms in the order 11, 12, 13, 22, 23, 33;
			// the symmetric tensor is rebuilt from them.
			var B11 = reader.ReadDouble();
			var B12 = reader.ReadDouble();
			var B13 = reader.ReadDouble();
			var B22 = reader.ReadDouble();
			var B23 = reader.ReadDouble();
			var B33 = reader.ReadDouble();
			var bij = CMMatrixMath.CMTensorFromComponents(B11, B12, B13, B22, B23, B33);
			return CDAnisotropicThermalEllipsoid.Create(bij);
		}
	}
}
