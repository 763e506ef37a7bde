/*
 * Tests the shared CymeTec types: preferences saved and loaded through Preferences<T> with a test
 * user-preference class, the tagged binary records of CMDataDictionary, byte-order reads of
 * BinaryReaderExtension, refusal of a licence code, four-character tags, quoting and version
 * integers. The preferences and byte-order tests run in the Container collection because they use
 * a preferences file and a static flag that other tests use too. Each preferences test calls Reset
 * before its checks so that values left by earlier tests cannot satisfy them.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using CymeTec;
using Xunit;

namespace DordaLio.Tests
{
    /// <summary>
    /// The user-preference type for these tests: one bool and one string property, each checked
    /// after a save and load.
    /// </summary>
    public class TestUserPreferences
    {
        public bool ShowRuler { get; set; }

        public string DiffractionDatabaseFilePath { get; set; }
    }

    [Collection("Container")]
    public class PreferencesTests
    {
        [Fact]
        public void SavedPreferencesLoadBack()
        {
            var prefs = Preferences<TestUserPreferences>.Load(false);
            // Resetting before the fields are set keeps values from other tests out of the
            // asserts.
            prefs.Reset(false);
            prefs.LicenceName = "Ada";
            prefs.BlackList.Add(763);
            prefs.UserPreferences.ShowRuler = true;
            prefs.Save();

            var loaded = Preferences<TestUserPreferences>.Load(false);

            Assert.Equal("Ada", loaded.LicenceName);
            Assert.Equal(new[] { 763 }, loaded.BlackList);
            Assert.True(loaded.UserPreferences.ShowRuler);
        }

        [Fact]
        public void CommandLineSetValueChangesTheNamedPreferenceOnly()
        {
            var prefs = Preferences<TestUserPreferences>.Load(false);
            prefs.Reset(true);

            // GetMemberName turns the lambda into the property's name, so SetValue is driven by
            // name as on the command line; an unknown name is passed without throwing.
            prefs.UserPreferences.SetValue(prefs.UserPreferences.GetMemberName(p => p.ShowRuler), true);
            prefs.SetValue(prefs.GetMemberName(p => p.CheckForUpdates), false);
            prefs.SetValue("NoSuchPreference", true);
            prefs.Save();

            var loaded = Preferences<TestUserPreferences>.Load(false);
            Assert.True(loaded.UserPreferences.ShowRuler);
            Assert.False(loaded.CheckForUpdates);
        }

        [Fact]
        public void PartialSavesKeepTheOtherStoredPart()
        {
            var first = Preferences<TestUserPreferences>.Load(false);
            first.Reset(false);
            first.LicenceName = "Stored";
            first.Save();

            // stale is loaded after LicenceName was stored as "Stored". Save(true, false) writes
            // its user preferences but not its licence name, and UpdateUserPreference then stores
            // one user preference without losing the path just written.
            var stale = Preferences<TestUserPreferences>.Load(false);
            stale.LicenceName = "Stale";
            stale.UserPreferences.DiffractionDatabaseFilePath = "/data/phases.db";
            stale.Save(true, false);
            stale.UpdateUserPreference(nameof(TestUserPreferences.ShowRuler), true);

            var loaded = Preferences<TestUserPreferences>.Load(false);
            Assert.Equal("Stored", loaded.LicenceName);
            Assert.Equal("/data/phases.db", loaded.UserPreferences.DiffractionDatabaseFilePath);
            Assert.True(loaded.UserPreferences.ShowRuler);

            // Reset(true) writes the reset state back: a fresh load has no licence name, and
            // CheckForUpdates is back on.
            loaded.Reset(true);
            Assert.Null(Preferences<TestUserPreferences>.Load(false).LicenceName);
            Assert.True(loaded.CheckForUpdates);
        }
    }

    public class CMDataDictionaryTests
    {
        private static byte[] Record(string tag, byte[] data)
        {
            // Each record is a four-byte ASCII tag, the data length as a 32-bit integer in machine
            // byte order, then the data.
            return Encoding.ASCII.GetBytes(tag).Concat(BitConverter.GetBytes(data.Length)).Concat(data).ToArray();
        }

        [Fact]
        public void TaggedRecordsAndSubBlocksDecode()
        {
            byte[] block = Record("FVER", BitConverter.GetBytes(10)).Concat(Record("LABL", Encoding.UTF8.GetBytes("Si1"))).ToArray();

            var dictionary = CMDataDictionary.FromData(block);
            Assert.Equal(10, BitConverter.ToInt32(dictionary["FVER"], 0));
            Assert.Equal("Si1", Encoding.UTF8.GetString(dictionary["LABL"]));

            byte[] second = Record("LABL", Encoding.UTF8.GetBytes("O1"));
            // SplitData reads a run of length-prefixed blocks and decodes each into its own
            // dictionary, in order.
            byte[] blocks = BitConverter.GetBytes(block.Length).Concat(block).Concat(BitConverter.GetBytes(second.Length)).Concat(second).ToArray();
            Assert.Equal(new[] { "Si1", "O1" }, CMDataDictionary.SplitData(blocks).Select(d => Encoding.UTF8.GetString(d["LABL"])));
        }

        [Fact]
        public void RepeatedTagIsRefused()
        {
            // Two records with one tag: decoding throws ArgumentException.
            byte[] block = Record("LABL", new byte[] { 1 }).Concat(Record("LABL", new byte[] { 2 })).ToArray();
            Assert.Throws<ArgumentException>(() => CMDataDictionary.FromData(block));
        }
    }

    // The byte order is a static that the binary importers set too.
    [Collection("Container")]
    public class BinaryReaderExtensionTests
    {
        [Fact]
        public void FlippedReadsAreBigEndianAndPlainReadsLittleEndian()
        {
            byte[] bigEndian = { 0x00, 0x01, 0xFF, 0xFF, 0xFF, 0xFE, 0x3F, 0x80, 0x00, 0x00 };
            // The finally resets FlipBytes so that a failed assert cannot leave other tests
            // reading with flipped bytes.
            try
            {
                BinaryReaderExtension.FlipBytes = true;
                var reader = new BinaryReader(new MemoryStream(bigEndian));
                // With FlipBytes set, multi-byte values are read big-endian; the same bytes read
                // plainly below give a different 16-bit value.
                Assert.Equal(1, reader.ReadEndiannessUInt16());
                Assert.Equal(-2, reader.ReadEndiannessInt32());
                Assert.Equal(1.0f, reader.ReadEndiannessSingle());

                BinaryReaderExtension.FlipBytes = false;
                reader = new BinaryReader(new MemoryStream(bigEndian));
                Assert.Equal(256, reader.ReadEndiannessUInt16());
                // A 4-byte read from 3 bytes throws EndOfStreamException.
                Assert.Throws<EndOfStreamException>(() => new BinaryReader(new MemoryStream(new byte[3])).ReadEndiannessUInt32());
            }
            finally
            {
                BinaryReaderExtension.FlipBytes = false;
            }
        }
    }

    public class LicenceTests
    {
        [Fact]
        public void LicenceCodeIsRefused()
        {
            // The dashes are removed before the code reaches CMLicense.
            var licence = new CMLicense("ABCD-EFGH-IJKL".Replace("-", ""));

            var result = licence.Authenticate(ProductCode.CrystalDiffract, PlatformType.Windows, 6);

            // A refused code reports invalid with a non-empty error and leaves the serial number
            // at 0.
            Assert.False(result.Valid);
            Assert.False(string.IsNullOrEmpty(result.Error));
            Assert.Equal(0, licence.SerialNumber);
        }
    }

    public class StringAndVersionTests
    {
        [Fact]
        public void FourCharacterTagsPackHighByteFirst()
        {
            // The first character goes into the highest byte of the result.
            Assert.Equal(0x56455253L, StringUtils.FourCharsToLong("VERS"));
        }

        [Fact]
        public void QuotedFieldsDoubleTheirQuotes()
        {
            // Outer spaces are trimmed, inner quotes doubled, and the whole is wrapped in quotes.
            Assert.Equal("\"a \"\"b\"\"\"", " a \"b\" ".ToUTF8(addQuotes: true));
        }

        [Fact]
        public void VersionIntegersFollowTheVersionString()
        {
            // The version string keeps major, minor and build and drops the revision; with two
            // digits per part, 6.9.3 gives 60903 and 6.10 ranks above it.
            string current = VersionUtils.GetStringCMVersion(new Version(6, 9, 3, 1200));

            Assert.Equal("6.9.3", current);
            Assert.Equal(60903u, VersionUtils.GetVersionInteger(current));
            Assert.True(VersionUtils.GetVersionInteger("6.10") > VersionUtils.GetVersionInteger("6.9.3"));
        }
    }
}
