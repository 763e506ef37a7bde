/*
 * Checks that opening a file by its extension picks the right importer, and that the importer
 * either gives the right points or refuses the file.
 */
using System.Linq;
using DordaLio.Files;
using Xunit;

namespace DordaLio.Tests
{
    /// <summary>The importers, each reached through FileImporter.GetFileImporter as the program opens a file.</summary>
    [Collection("Container")]
    public class ObservedImporterTests
    {
        [Fact]
        public void TwoColumnFilesGiveTheirPointsInAscendingX()
        {
            var setup = new ImporterSetup();
            // The lines are out of order, one is a comment, and one is tab-separated with a third
            // column. The import keeps only x and y and sorts by x.
            Assert.IsType<ObservedFileImporter>(setup.Import(".xy", "10.04 140\n# comment\n10.00 120\n10.02\t135 9\n", out bool imported));
            Assert.True(imported);
            setup.Import(".csv", "10.00,120\n10.02,135\n", out imported);
            Assert.True(imported);

            Assert.Equal(new[] { 10.00, 10.02, 10.04 }, setup.Points[0].Select(p => p.X));
            Assert.Equal(new[] { 120.0, 135, 140 }, setup.Points[0].Select(p => p.Y));
            Assert.Equal(new[] { 120.0, 135 }, setup.Points[1].Select(p => p.Y));
        }

        [Fact]
        public void AnAsciiStepScanPlacesItsValuesFromStartInSteps()
        {
            var setup = new ImporterSetup();
            // Each value is placed at START plus its index times STEP, so the fifth lands at 10 +
            // 4 × 0.02 = 10.08. The values run on across lines, and the whitespace-only line is
            // passed over.
            FileImporter importer = setup.Import(".asc", "*START=10\n*STOP=10.08\n*STEP=0.02\n \t\n*COUNT=5\n1 2 3\n4 5\n*END\n", out bool imported);

            Assert.IsType<ASCIIFileImporter>(importer);
            Assert.True(imported);
            // Rounded to six places because 0.02 has no exact double, so the computed positions
            // differ in their last digits.
            Assert.Equal(new[] { 10.0, 10.02, 10.04, 10.06, 10.08 }, setup.Points[0].Select(p => System.Math.Round(p.X, 6)));
            Assert.Equal(new[] { 1.0, 2, 3, 4, 5 }, setup.Points[0].Select(p => p.Y));
        }

        [Fact]
        public void FilesOfNoKnownKindOrWithoutDataAreRefused()
        {
            var setup = new ImporterSetup();
            Assert.Null(setup.Import(".png", "10 20\n", out bool imported));
            Assert.False(imported);

            // A known extension with nothing numeric is refused with one message and no points.
            setup.Import(".xy", "no numbers here\n", out imported);
            Assert.False(imported);
            Assert.Empty(setup.Points);
            Assert.Single(setup.Messages);
        }
    }
}
