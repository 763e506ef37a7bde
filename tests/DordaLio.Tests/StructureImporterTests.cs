/*
 * Tests for the structure importers, each fed a small file built in memory in a text card format,
 * a chunked little-endian binary format or an older big-endian binary format with a file map.
 * Every test hands text or bytes with an extension to ImporterSetup.Import, then checks the
 * importer type chosen, the imported flag and the crystals read. The rock-salt checks in
 * AssertRockSalt are shared by all three formats. The binary helpers nest: Bytes turns a writer
 * action into an array, Records writes tag, size and data chunks, Sized prefixes blocks with their
 * lengths, and CmdxSite, CmdxCrystal and Cmdx build a whole file from these.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CymeTec;
using DordaLio.Files;
using DordaLio.Model;
using Xunit;

namespace DordaLio.Tests
{
    /// <summary>The structure importers, each given a small file in the format its code reads.</summary>
    [Collection("Container")]
    public class StructureImporterTests
    {
        /// <summary>
        /// Fractional positions of a face-centred cell; shifted by 0.5 they become the chlorine
        /// positions.
        /// </summary>
        private static readonly double[][] FaceCentring = { new[] { 0.0, 0, 0 }, new[] { 0, 0.5, 0.5 }, new[] { 0.5, 0, 0.5 }, new[] { 0.5, 0.5, 0 } };

        /// <summary>Positions as ordered text, to compare sets of atoms.</summary>
        private static IEnumerable<string> Positions(IEnumerable<double[]> atoms)
        {
            // Rounding to four places lets positions read as single-precision floats match
            // doubles, invariant culture keeps a dot as the decimal point, and ordinal sorting
            // makes the comparison ignore the order in which atoms are generated.
            return atoms.Select(p => string.Join(" ", p.Select(v => Math.Round(v, 4).ToString(CultureInfo.InvariantCulture)))).OrderBy(s => s, StringComparer.Ordinal);
        }

        /// <summary>The site holds the four face-centred positions moved by shift.</summary>
        private static void AssertAtoms(CDSite site, double shift)
        {
            // Modulo 1 wraps shifted coordinates back into the cell: with shift 0.5, (0, 0.5, 0.5)
            // becomes (0.5, 0, 0).
            Assert.Equal(Positions(FaceCentring.Select(p => p.Select(v => (v + shift) % 1).ToArray())), Positions(site.Atoms.Select(a => new[] { a.X, a.Y, a.Z })));
        }

        /// <summary>
        /// Checks shared by the card, CMDX and older binary tests: cell, symbol, lattice, operator
        /// count, site positions, occupants and generated atoms.
        /// </summary>
        private static void AssertRockSalt(CMCrystal salt)
        {
            // Rounding to five places lets cell values read from floats, such as 5.64f, compare
            // equal to 5.64.
            Assert.Equal(new[] { 5.64, 5.64, 5.64, 90, 90, 90 }, new[] { salt.A, salt.B, salt.C, salt.Alpha, salt.Beta, salt.Gamma }.Select(v => Math.Round(v, 5)));
            Assert.Equal("F m -3 m", salt.SpaceGroupSymbol);
            Assert.Equal('F', salt.LatticeType);
            // Fm-3m has 48 point operations times 4 centring translations, 192 in all; the CMDX
            // test lists only the identity operator, yet this count is still expected.
            Assert.Equal(192, salt.Geps.Count);
            CDSite na = salt.Sites.Single(s => s.Label == "Na1"), cl = salt.Sites.Single(s => s.Label == "Cl1");
            Assert.Equal(new[] { 0.5, 0.5, 0.5 }, new[] { cl.X, cl.Y, cl.Z });
            // Occupants of Na1 then Cl1 are flattened into symbol and occupancy pairs, rounded
            // because the binary formats store occupancy as float.
            Assert.Equal(new object[] { "Na", 0.9, "K", 0.1, "Cl", 1.0 }, na.Occupants.Concat(cl.Occupants).SelectMany(o => new object[] { o.Symbol, Math.Round(o.Occupancy, 5) }));
            // Sodium at the origin gives the unshifted face-centred positions, chlorine the
            // half-shifted ones.
            AssertAtoms(na, 0);
            AssertAtoms(cl, 0.5);
        }

        [Fact]
        public void ACmtxCardFileGivesItsCrystalDiffracted()
        {
            var setup = new ImporterSetup();
            // ATOM lines give symbol, label, x, y, z; the line starting with ! must not become a
            // site, since only two sites are expected; OCCU gives a label then symbol and
            // occupancy pairs.
            string text = "TITL Rock salt\nCELL 5.64 5.64 5.64 90 90 90\nSPGR F m -3 m\nATOM\n! symbol, label, x, y, z\nNa Na1 0 0 0\nCl Cl1 0.5 0.5 0.5\n"
                + "OCCU\nNa1 Na 0.9 K 0.1\nUISO\nCl1 0.012\n";

            Assert.IsType<CMTXFileImporter>(setup.Import(".cmtx", text, out bool imported));
            Assert.True(imported);
            CMCrystal salt = setup.Crystals.Single();
            AssertRockSalt(salt);
            // Sites come back as Cl1, Na1 although the file lists Na1 first, so Sites[0] below is
            // Cl1 with its UIso of 0.012.
            Assert.Equal(new[] { "Cl1", "Na1" }, salt.Sites.Select(s => s.Label));
            Assert.Equal(0.012, salt.Sites[0].ThermalEllipsoid.UIso, 6);
            // For the cubic 5.64 Å cell, d(200) = 5.64/2 = 2.82; {200} is the only form of
            // multiplicity 6 above 2 Å, since {111} has multiplicity 8 at 3.256 Å.
            Assert.Equal(2.82, salt.Reflexions.Single(r => r.Multiplicity == 6 && r.DSpacing > 2).DSpacing, 3);

            // Sites numbered after their symbol, lines of blanks, and an END card closing the file.
            setup.Import(".cmtx", "CELL 5.64 5.64 5.64 90 90 90\n   \nSPGR F m -3 m\nATOM\nNa 1 0 0 0\nNa 12 0.5 0.5 0.5\nUISO\nNa1 0.01\n \t \nNa12 0.02\nEND\n", out imported);
            Assert.True(imported);
            // Labels "Na 1" and "Na 12" join into Na1 and Na12, and the UISO card keeps reading
            // past the whitespace-only line up to END.
            Assert.Equal(new object[] { "Na1", 0.01, "Na12", 0.02 }, setup.Crystals.Last().Sites.SelectMany(s => new object[] { s.Label, s.ThermalEllipsoid.UIso }));
        }

        // ---- CMDX: chunks of a 4-character tag, an Int32 size and the data, little-endian ----

        private static byte[] Bytes(Action<BinaryWriter> write)
        {
            // Disposing the writer flushes it; MemoryStream.ToArray still works on the closed
            // stream.
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                write(writer);
            }
            return stream.ToArray();
        }

        private static byte[] Records(params object[] tagsAndData)
        {
            return Bytes(w =>
            {
                for (int i = 0; i < tagsAndData.Length; i += 2)
                {
                    object data = tagsAndData[i + 1];
                    // Data is used as is when a byte array, encoded as UTF-8 without a length
                    // prefix when a string, or otherwise written as 8-byte doubles.
                    byte[] bytes = data as byte[] ?? (data is string s ? Encoding.UTF8.GetBytes(s) : Bytes(v => Array.ForEach((double[])data, v.Write)));
                    // The tag goes out as raw ASCII with no length prefix, so every tag must have
                    // four characters.
                    w.Write(Encoding.ASCII.GetBytes((string)tagsAndData[i]));
                    w.Write(bytes.Length);
                    w.Write(bytes);
                }
            });
        }

        /// <summary>Blocks each preceded by its Int32 size; with a count first where counted is set.</summary>
        private static byte[] Sized(bool counted, params byte[][] blocks)
        {
            return Bytes(w =>
            {
                // SITS uses the counted form; the crystal list in STRS is written without a count.
                if (counted) w.Write(blocks.Length);
                foreach (byte[] block in blocks) { w.Write(block.Length); w.Write(block); }
            });
        }

        private static byte[] CmdxSite(string label, double[] position, params object[] occupants)
        {
            byte[] occupancies = Bytes(w =>
            {
                // Occupant count as one byte; BinaryWriter.Write(string) adds a 7-bit-encoded
                // length before the UTF-8 symbol, and the occupancy goes out as a float.
                w.Write((byte)(occupants.Length / 2));
                for (int i = 0; i < occupants.Length; i += 2) { w.Write((string)occupants[i]); w.Write((float)(double)occupants[i + 1]); }
            });
            return Records("OCCU", occupancies, "LABL", label, "FRAC", position);
        }

        /// <summary>A crystal record; each operator is nine rotation integers row by row and three translations.</summary>
        private static byte[] CmdxCrystal(string name, double a, string symbol, char lattice, int[][] rotations, double[][] translations, params byte[][] sites)
        {
            byte[] geps = Bytes(w =>
            {
                w.Write(rotations.Length);
                // Per operator: nine Int32 rotation entries, then three doubles for the
                // translation.
                for (int i = 0; i < rotations.Length; i++) { Array.ForEach(rotations[i], w.Write); Array.ForEach(translations[i], w.Write); }
            });
            // VISI is a single byte 1, DCEL six doubles with right angles, and LTYP the lattice
            // character as one byte.
            return Records("TYPE", "Crystal", "NAME", name, "VISI", new byte[] { 1 }, "DCEL", new[] { a, a, a, 90, 90, 90 },
                "SPGR", symbol, "LTYP", new[] { (byte)lattice }, "GEPS", geps, "SITS", Sized(true, sites));
        }

        private static byte[] Cmdx(int version, params byte[][] crystals)
        {
            return Bytes(w =>
            {
                // FVER holds the version as four raw bytes; the file closes with a STOP tag of
                // size zero.
                w.Write(Records("FVER", BitConverter.GetBytes(version), "STRS", Sized(false, crystals)));
                w.Write(Encoding.ASCII.GetBytes("STOP"));
                w.Write(0);
            });
        }

        /// <summary>
        /// The identity rotation, row by row.
        /// </summary>
        private static readonly int[] Identity = { 1, 0, 0, 0, 1, 0, 0, 0, 1 };

        [Fact]
        public void ACmdxFileGivesEachOfItsCrystals()
        {
            var setup = new ImporterSetup();
            // A big-endian file read before leaves the shared byte-order flag set.
            BinaryReaderExtension.FlipBytes = true;
            // Rock salt gets only the identity operator with zero translation; its two sites give
            // Na1 a 0.9 Na and 0.1 K mix.
            byte[] salt = CmdxCrystal("Rock salt", 5.64, "F m -3 m", 'F', new[] { Identity }, new[] { new double[3] },
                CmdxSite("Na1", new double[3], "Na", 0.9, "K", 0.1), CmdxSite("Cl1", new[] { 0.5, 0.5, 0.5 }, "Cl", 1.0));
            // A crystal given by its operators alone, without a symbol: x,y,z and -x+1/2,-y+1/2,-z+1/2.
            byte[] triclinic = CmdxCrystal("Fe P-1", 2.87, "", 'P', new[] { Identity, Identity.Select(v => -v).ToArray() }, new[] { new double[3], new[] { 0.5, 0.5, 0.5 } },
                CmdxSite("Fe1", new[] { 0.1, 0.2, 0.3 }, "Fe", 1.0));

            // Version 10 is accepted here; version 11 is refused in the next test.
            FileImporter importer = setup.Import(".cmdx", Cmdx(10, salt, triclinic), out bool imported);

            Assert.IsType<CMDXFileImporter>(importer);
            Assert.True(imported);
            // The importer yields one pattern per crystal, titled with the crystal's name.
            Assert.Equal(new[] { "Rock salt", "Fe P-1" }, importer.Patterns.Select(p => p.Title));
            Assert.Equal(2, setup.Crystals.Count);
            AssertRockSalt(setup.Crystals[0]);
            // The volume and the original cell come from the cell read, so an edited cell can be restored.
            Assert.Equal(5.64 * 5.64 * 5.64, setup.Crystals[0].Volume, 6);
            setup.Crystals[0].SetCellParameter(0, 5.80, false);
            setup.Crystals[0].SetCellParameter(0, 5.90, false);
            // After edits to 5.80 and then 5.90, restoring gives 5.64, the value read from the
            // file, not the previous edit.
            setup.Crystals[0].RestoreOriginalCell();
            Assert.Equal(5.64, setup.Crystals[0].A);
            CMCrystal fe = setup.Crystals[1];
            Assert.Equal(2.87, fe.A);
            Assert.Equal(string.Empty, fe.SpaceGroupSymbol);
            // The second operator, rotation −1 and translation 0.5, reads as "-x+1/2".
            Assert.Equal(new[] { "x", "-x+1/2" }, fe.Geps.Select(g => g.XString));
            CDSite site = fe.Sites.Single();
            Assert.Equal(new object[] { "Fe1", 0.1, 0.2, 0.3, "Fe", 1.0 }, new object[] { site.Label, site.X, site.Y, site.Z, site.Occupants.Single().Symbol, site.Occupants.Single().Occupancy });
            // The inversion maps (0.1, 0.2, 0.3) to (−0.1+0.5, −0.2+0.5, −0.3+0.5) = (0.4, 0.3,
            // 0.2).
            Assert.Equal(new[] { "0.1 0.2 0.3", "0.4 0.3 0.2" }, Positions(site.Atoms.Select(a => new[] { a.X, a.Y, a.Z })));
        }

        [Fact]
        public void ACmdxFileOfANewerFormatIsRefused()
        {
            var setup = new ImporterSetup();
            setup.Import(".cmdx", Cmdx(11, CmdxCrystal("Iron", 2.87, "I m -3 m", 'I', new int[0][], new double[0][])), out bool imported);

            Assert.False(imported);
            Assert.Empty(setup.Crystals);
            // Exactly one message is recorded, naming the version read.
            Assert.Equal("Unknown file format: Sorry, this file was saved in a newer file format (11), which this program is unable to read.", setup.Messages.Single());
        }

        // ---- The older binary files: a header, then chunks that a file map at the end locates ----

        /// <summary>Writes numbers with their bytes reversed, as the big-endian formats 5 to 8 hold them.</summary>
        private static void Big(BinaryWriter w, params object[] values)
        {
            foreach (object value in values)
            {
                // Floats and ushorts keep their own sizes; anything else is unboxed as int and
                // written as four bytes.
                byte[] bytes = value is float f ? BitConverter.GetBytes(f) : value is ushort u ? BitConverter.GetBytes(u) : BitConverter.GetBytes((uint)(int)value);
                Array.Reverse(bytes);
                w.Write(bytes);
            }
        }

        /// <summary>
        /// Raw ASCII with no length prefix, as tags and fixed-width names need.
        /// </summary>
        private static void Ascii(BinaryWriter w, string text) => w.Write(Encoding.ASCII.GetBytes(text));

        [Fact]
        public void AnOlderBinaryStructureFileGivesItsCrystalDiffracted()
        {
            var setup = new ImporterSetup();
            var chunks = new List<byte[]>
            {
                Bytes(w => { Ascii(w, "CELL"); Big(w, 5.64f, 5.64f, 5.64f, 90f, 90f, 90f); }),
                Bytes(w => { Ascii(w, "SYMM" + "F m -3 m".PadRight(21, '\0') + "F"); Big(w, 0f, 0f, 0f, (ushort)0); }),
                Bytes(w =>
                {
                    // Per site: occupant count, (two-letter symbol, occupancy) each, 4 bytes unused, label
                    // length and label, 6 unused, x y z, 8 unused, atoms in the cell, 1 unused.
                    Ascii(w, "AUN7");
                    // Two sites follow.
                    Big(w, 2);
                    // Two occupants, each with a two-character symbol, so potassium is padded to
                    // "K ".
                    w.Write((byte)2); Ascii(w, "Na"); Big(w, 0.9f); Ascii(w, "K "); Big(w, 0.1f);
                    w.Write(new byte[4]); w.Write((byte)3); Ascii(w, "Na1"); w.Write(new byte[6]); Big(w, 0f, 0f, 0f); w.Write(new byte[8]); Big(w, 4); w.Write((byte)0);
                    w.Write((byte)1); Ascii(w, "Cl"); Big(w, 1f);
                    w.Write(new byte[4]); w.Write((byte)3); Ascii(w, "Cl1"); w.Write(new byte[6]); Big(w, 0.5f, 0.5f, 0.5f); w.Write(new byte[8]); Big(w, 4); w.Write((byte)0);
                }),
                Bytes(w =>
                {
                    // Na1 has a record per atom and species (the K copies are passed over), Cl1 one per atom.
                    Ascii(w, "ATO7");
                    // Twelve atom records: four positions times two species for Na1, plus four for
                    // Cl1.
                    Big(w, 12, 8);
                    w.Write(new byte[12]);
                    // Site index 0 for the eight Na1 records, 1 for the four Cl1 records at the
                    // half-shifted positions.
                    var records = FaceCentring.Concat(FaceCentring).Select(p => Tuple.Create(0, p)).Concat(FaceCentring.Select(p => Tuple.Create(1, p.Select(v => (v + 0.5) % 1).ToArray())));
                    foreach (var record in records)
                    {
                        w.Write(new byte[4]); Big(w, record.Item1); w.Write(new byte[5]); Big(w, (float)record.Item2[0], (float)record.Item2[1], (float)record.Item2[2], 0);
                    }
                }),
            };
            byte[] file = Bytes(w =>
            {
                // The version is the code of the last of the 14 name characters: 8, big-endian.
                Ascii(w, "CMDF" + "NaCl".PadRight(13) + "\u0008" + "12.3.4B07 ");
                // Chunks start at 32: the 28 header characters plus the four-byte offset written
                // next.
                var offsets = new List<int> { 32 };
                // Each chunk's offset adds the length of the one before, so the last entry is
                // where FMAP starts, which the header records.
                chunks.ForEach(c => offsets.Add(offsets.Last() + c.Length));
                Big(w, offsets.Last());
                chunks.ForEach(w.Write);
                Ascii(w, "FMAP");
                // The map holds one entry per chunk plus FMAP's own position, five in all.
                Big(w, (ushort)offsets.Count);
                offsets.ForEach(o => Big(w, o));
            });

            // The .cmd extension selects CrystalFileImporter for this big-endian version-8 file.
            Assert.IsType<CrystalFileImporter>(setup.Import(".cmd", file, out bool imported));
            Assert.True(imported);
            CMCrystal salt = setup.Crystals.Single();
            AssertRockSalt(salt);
            // Diffraction from the older format gives the same 2.82 Å {200} reflexion as the card
            // file.
            Assert.Equal(2.82, salt.Reflexions.Single(r => r.Multiplicity == 6 && r.DSpacing > 2).DSpacing, 3);
        }
    }
}
