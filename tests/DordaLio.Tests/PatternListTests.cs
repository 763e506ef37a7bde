/*
 * Tests for CDPatternOrder's sorting and moving of patterns in an observable collection, for the
 * cloning of crystal and mixture patterns, and for how MixtureManager.Join shares fractions among
 * the patterns in a mixture. Patterns are built directly with only a title set, and orders are
 * compared as arrays of titles.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CymeTec.Mixtures;
using DordaLio.Model;
using Xunit;

namespace DordaLio.Tests
{
    public class PatternListTests
    {
        /// <summary>
        /// These helpers need no container; each makes one kind of pattern with only its title set.
        /// </summary>
        private static CDPattern Crystal(string title) => new CDCrystalPattern(new CMCrystal()) { Title = title };

        private static CDPattern Observed(string title) => new CDObservedPattern { Title = title };

        private static CDPattern Mixture(string title) => new CDMixturePattern(null) { Title = title };

        private static string[] Titles(IEnumerable<CDPattern> patterns) => patterns.Select(p => p.Title).ToArray();

        [Fact]
        public void SortsByTitleWhateverTheCaseAndByKindKeepingTheOrderWithinAKind()
        {
            // The titles mix upper and lower case across three kinds, so a case-sensitive sort
            // would put "Calcite" and "Quartz" before "albite".
            var patterns = new ObservableCollection<CDPattern> { Mixture("mix"), Observed("data"), Crystal("Quartz"), Observed("Calcite"), Crystal("albite") };

            CDPatternOrder.SortByTitle(patterns);
            Assert.Equal(new[] { "albite", "Calcite", "data", "mix", "Quartz" }, Titles(patterns));

            CDPatternOrder.SortByKind(patterns);
            // After the title sort the order is albite (crystal), Calcite (observed), data
            // (observed), mix (mixture), Quartz (crystal); the kind sort puts crystals first, then
            // observed patterns, then mixtures, and keeps the title order inside each kind.
            Assert.Equal(new[] { "albite", "Quartz", "Calcite", "data", "mix" }, Titles(patterns));
        }

        [Fact]
        public void TheSelectionMovesOnePlaceOrToAnEndAndStaysInItsOrder()
        {
            var patterns = new ObservableCollection<CDPattern>(new[] { "a", "b", "c", "d", "e" }.Select(Crystal));
            // a, b and d are selected; the end of the list is the front.
            var selected = new List<CDPattern> { patterns[0], patterns[1], patterns[3] };

            // Neighbours that are both selected move together; the last stays in front.
            CDPatternOrder.BringForward(patterns, selected);
            // From a b c d e, the run a b passes c as one block and d passes e, giving c a b e d.
            Assert.Equal(new[] { "c", "a", "b", "e", "d" }, Titles(patterns));
            CDPatternOrder.BringForward(patterns, selected);
            // d is already at the front and stays; a b passes e, giving c e a b d.
            Assert.Equal(new[] { "c", "e", "a", "b", "d" }, Titles(patterns));

            // a b falls back past e and d falls back past e, giving c a b d e.
            CDPatternOrder.SendBackward(patterns, selected);
            Assert.Equal(new[] { "c", "a", "b", "d", "e" }, Titles(patterns));

            CDPatternOrder.BringToFront(patterns, selected);
            // The selection goes to the end in its own order, after the unselected c and e.
            Assert.Equal(new[] { "c", "e", "a", "b", "d" }, Titles(patterns));

            CDPatternOrder.SendToBack(patterns, selected);
            // The selection goes to the start in its own order; a second step back then finds
            // nothing to move past.
            Assert.Equal(new[] { "a", "b", "d", "c", "e" }, Titles(patterns));
            CDPatternOrder.SendBackward(patterns, selected);
            Assert.Equal(new[] { "a", "b", "d", "c", "e" }, Titles(patterns));
        }

        [Fact]
        public void ADuplicateKeepsItsCrystalAndLabelsButIsIndependentOfThem()
        {
            var crystal = new CMCrystal { A = 5.64, B = 5.64, C = 5.64, Alpha = 90, Beta = 90, Gamma = 90, SpaceGroupSymbol = "F m -3 m" };
            crystal.SetSites(new List<CDSite> { new CDSite(0, 0, 0, "Na1", new List<CDSiteOccupant> { new CDSiteOccupant("Na", 1) }) });
            // Labels and threshold are set, so the test can check that they reach the copy.
            var pattern = new CDCrystalPattern(crystal) { Title = "Halite", LabelDSpacing = true, LabelThreshold = 0.25 };

            var copy = (CDCrystalPattern)pattern.Clone();

            Assert.Equal("Halite", copy.Title);
            Assert.True(copy.LabelDSpacing);
            Assert.Equal(0.25, copy.LabelThreshold);
            // The copy is not attached to the original's parent.
            Assert.Null(copy.Parent);
            // A separate crystal whose values match, so the edits below must not reach the
            // original.
            Assert.NotSame(crystal, copy.Crystal);
            Assert.Equal(5.64, copy.Crystal.A);
            Assert.Equal("Na1", copy.Crystal.Sites.Single().Label);

            copy.Crystal.A = 6.0;
            copy.Crystal.Sites[0].Label = "Na2";
            Assert.Equal(5.64, crystal.A);
            Assert.Equal("Na1", crystal.Sites[0].Label);
        }

        [Fact]
        public void ADuplicateMixtureKeepsItsLabelsAndLockButNotItsChildren()
        {
            var mixture = new CDMixturePattern(new List<CDPattern> { new CDCrystalPattern(new CMCrystal()) }) { Title = "Mix", LabelDSpacing = true, LabelThreshold = 0.5 };
            // A new manager starts locked, as the Join test shows, so turning the lock off shows
            // that the copy takes the value rather than the default.
            mixture.MixtureManager.LockOccupancyTotal = false;

            var copy = (CDMixturePattern)mixture.Clone();

            Assert.Equal(new object[] { "Mix", true, 0.5, false }, new object[] { copy.Title, copy.LabelDSpacing, copy.LabelThreshold, copy.MixtureManager.LockOccupancyTotal });
            // Children are not copied, even though the original has one.
            Assert.Empty(copy.Children);
        }

        [Fact]
        public void EachPatternThatJoinsALockedMixtureTakesAnEqualShare()
        {
            var manager = new MixtureManager();
            var fractions = new List<double>();
            // Trace: joined 0 turns [1] into [1]; joined 1 turns [1, 1] into [0.5, 0.5]; joined 2
            // turns [0.5, 0.5, 1] into three thirds.
            foreach (int joined in Enumerable.Range(0, 3))
            {
                // A serie starts with the whole of its pattern.
                fractions = manager.Join(fractions.Concat(new[] { 1.0 }).ToList(), joined);
                // Checked to 12 decimal places, since 1/3 cannot be held exactly.
                Assert.All(fractions, f => Assert.Equal(1.0 / (joined + 1), f, 12));
            }

            // Unlocked, a pattern joins with the fraction it has.
            manager.LockOccupancyTotal = false;
            // With the lock off, Join returns the fractions as given, even though they sum to 2.
            Assert.Equal(new[] { 0.5, 0.5, 1.0 }, manager.Join(new[] { 0.5, 0.5, 1.0 }, 2));
        }
    }
}
