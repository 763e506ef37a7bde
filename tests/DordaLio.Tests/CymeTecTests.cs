/*
 * Unit tests for CymeTec helpers: a recent-files list that one manager saves and a fresh one loads
 * back, plus numeric, string and path utilities. Each test checks public results on fixed inputs;
 * the recent-files tests also reach a private property and the finalizer through reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using CymeTec;
using Xunit;

namespace DordaLio.Tests
{
    public class RecentFilesManagerTests
    {
        [Fact]
        public void SavedListLoadsBackNewestFirst()
        {
            var manager = new RecentFilesManager();
            manager.AddEntry("/data/quartz.cif");
            manager.AddEntry("/data/calcite.cmtx");
            // The new manager reads what Save wrote, and AddEntry puts each entry first, so
            // calcite comes before quartz.
            manager.Save();

            var loaded = new RecentFilesManager();
            loaded.Load();

            Assert.Equal(new[] { "/data/calcite.cmtx", "/data/quartz.cif" }, loaded.Files);

            // Where the list cannot be written, its finalizer leaves it unsaved rather than end the program.
            string path = (string)typeof(RecentFilesManager).GetProperty("FileName", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(loaded);
            // A directory at the file's path makes the finalizer's save fail; Invoke would wrap
            // any exception that escaped in a TargetInvocationException and fail the test.
            File.Delete(path);
            Directory.CreateDirectory(path);
            try
            {
                typeof(RecentFilesManager).GetMethod("Finalize", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(loaded, null);
            }
            finally
            {
                // Removes the directory so that later saves can write the file again.
                Directory.Delete(path);
            }
        }

        [Fact]
        public void ExistingEntryMovesToTopAndOldestDropsPastTen()
        {
            var manager = new RecentFilesManager();
            foreach (var i in Enumerable.Range(1, 3))
            {
                manager.AddEntry("file" + i);
            }
            // file1 already exists, so it moves to the front instead of being added twice, giving
            // file1, file3, file2.
            manager.AddEntry("file1");
            Assert.Equal(new[] { "file1", "file3", "file2" }, manager.Files);

            // Range(4, 9) adds file4 to file12, making 12 distinct names; with a cap of ten, the
            // two oldest, file3 and file2, drop off.
            foreach (var i in Enumerable.Range(4, 9))
            {
                manager.AddEntry("file" + i);
            }
            Assert.Equal(10, manager.Files.Count);
            Assert.Equal("file12", manager.Files.First());
            Assert.DoesNotContain("file2", manager.Files);
            Assert.DoesNotContain("file3", manager.Files);
            // Its finalizer would save this list over the one the other test saves and reads.
            GC.SuppressFinalize(manager);
        }
    }

    public class MathExtensionTests
    {
        [Fact]
        public void NearestIntegerRoundsHalvesAwayFromZero()
        {
            // Halves go away from zero in both directions, unlike Math.Round's default, which
            // rounds halves to even.
            Assert.Equal(3, MathExtension.NearestInteger(2.5));
            Assert.Equal(-3, MathExtension.NearestInteger(-2.5));
            Assert.Equal(2, MathExtension.NearestInteger(2.4));
            Assert.Equal(-2, MathExtension.NearestInteger(-2.4));
        }

        [Fact]
        public void MachineEpsilonIsTheSmallestStepAboveOne()
        {
            // The epsilon is set before it is read; by these checks, IsZero's tolerance lies
            // between 1e-15 and 1e-12.
            MathExtension.SetMachineEpsilon();

            Assert.Equal(Math.Pow(2, -53), MathExtension.MachineEpsilon);
            Assert.True(MathExtension.IsZero(1e-15));
            Assert.False(MathExtension.IsZero(1e-12));
        }
    }

    public class StringUtilsTests
    {
        [Fact]
        public void ChangeCharacterReplacesOneCharacter()
        {
            Assert.Equal("P 21/c", StringUtils.ChangeCharacter("P_21/c", 1, ' '));
            // Index 1 is past the end of a one-character string.
            Assert.Throws<ArgumentOutOfRangeException>(() => StringUtils.ChangeCharacter("P", 1, ' '));
        }

        [Fact]
        public void ToUTF8TrimsUnlessAskedNot()
        {
            // ToUTF8 trims by default, and passing false keeps the surrounding spaces.
            Assert.Equal("Quartz", "  Quartz ".ToUTF8());
            Assert.Equal("  Quartz ", "  Quartz ".ToUTF8(false));
            Assert.Equal("Quartz", " Quartz ".FromUTF8());
        }

        [Fact]
        public void TruncateCutsOnlyLongerStrings()
        {
            // A null input comes back as null rather than throwing.
            Assert.Null(StringUtils.Truncate(null, 3));
            Assert.Equal("Cal", "Calcite".Truncate(3));
            Assert.Equal("Cal", "Cal".Truncate(5));
        }
    }

    public class PathUtilitiesTests
    {
        [Fact]
        public void LocalPathGoesThroughTheAdministrativeShare()
        {
            // A local drive path becomes a loopback share path, with C: turned into the C$
            // administrative share.
            Assert.Equal("file://127.0.0.1/C$/Help/index.html", PathUtilities.GetLocalPath("file:///C:/Help/index.html"));
        }
    }
}
