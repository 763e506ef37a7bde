/*
 * Runs CommandLine.Run with argument arrays as the program would receive them, then reads the
 * preferences file back with Preferences<CDPreferences>.Load(false) to see what was stored. The
 * Container collection keeps these tests from running in parallel with others that touch the same
 * file.
 */
using CymeTec;
using DordaLio.Model;
using Xunit;

namespace DordaLio.Tests
{
    /// <summary>The command-line jobs, on the preferences file that the program keeps.</summary>
    [Collection("Container")]
    public class CommandLineTests
    {
        [Fact]
        public void PreferencesCommandSavesAValidValueAndRefusesAnInvalidOne()
        {
            Assert.True(CommandLine.Run(new[] { "/Preferences", "ShowRuler", "true" }));
            Assert.True(Preferences<CDPreferences>.Load(false).UserPreferences.ShowRuler);
            Assert.True(CommandLine.Run(new[] { "/Preferences", "CheckForUpdates", "false" }));
            Assert.False(Preferences<CDPreferences>.Load(false).CheckForUpdates);

            // An unreadable boolean still returns true but leaves the value the earlier call
            // saved; only an empty argument list returns false.
            Assert.True(CommandLine.Run(new[] { "/Preferences", "ShowRuler", "maybe" }));
            Assert.True(Preferences<CDPreferences>.Load(false).UserPreferences.ShowRuler);
            Assert.False(CommandLine.Run(new string[0]));
        }

        [Fact]
        public void ALicenceCodeIsRefusedAndNothingIsSaved()
        {
            // The state before the run is kept so that the checks below show the licence fields
            // unchanged, not equal to some fixed value.
            Preferences<CDPreferences> before = Preferences<CDPreferences>.Load();

            Assert.True(CommandLine.Run(new[] { "/Code=ABCD-EFGH-IJKL", "/User=Somebody", "/Org=Somewhere" }));

            Preferences<CDPreferences> after = Preferences<CDPreferences>.Load(false);
            Assert.Equal(before.LicenceName, after.LicenceName);
            Assert.Equal(before.LicenceEncrypted, after.LicenceEncrypted);
            Assert.NotEqual("Somebody", after.LicenceName);
        }
    }
}
