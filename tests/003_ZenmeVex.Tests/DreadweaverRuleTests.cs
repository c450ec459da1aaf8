/*
 * Checks pure rule helpers without a running game. Swing, reveal and size rules are fed normal and
 * out-of-range inputs, and config section headers are renamed by text.
 */
using ObnoTec.Shared;
using Xunit;

namespace ZenmeVex.Tests
{
    public class DreadweaverRuleTests
    {
        [Fact]
        public void SwingRevealAndSizeRulesFloorTheirInputs()
        {
            // 10 + 1.2 + 1.8 = 13, compared to three decimals.
            Assert.Equal(13f, DreadweaverGameplayPolicy.NextSwingTime(10f, 1.2f, 1.8f), 3);
            // Negative intervals add nothing, so the time stays at 10.
            Assert.Equal(10f, DreadweaverGameplayPolicy.NextSwingTime(10f, -1f, -2f));
            Assert.Equal(22.05f, DreadweaverGameplayPolicy.EarliestRevealDamage(20f, 0.55f), 3);
            // A negative second argument still yields 21.5, not a value below the base of 20.
            Assert.Equal(21.5f, DreadweaverGameplayPolicy.EarliestRevealDamage(20f, -3f));
            // The sign of the second argument is ignored and its magnitude is used as the divisor.
            Assert.Equal(1.9f / 1.75f, DreadweaverGameplayPolicy.LocalDimension(1.9f, -1.75f), 4);
            // A zero second argument gives 190, which equals 1.9 divided by 0.01.
            Assert.Equal(190f, DreadweaverGameplayPolicy.LocalDimension(1.9f, 0f), 2);
        }

        [Fact]
        public void OnlyKnownNumberedHeadersAreRenamedKeepingLineEnds()
        {
            // Mixes CRLF and LF endings, a padded header and an unlisted number ("05") to show
            // that only some headers change.
            string text = "[00 - General]\r\nA = 1\r\n  [99 - Diagnostics]  \n[05 - Other]\nB = 2\n[Spawning]\n";
            string renamed = ConfigSectionNameMigration.RenameSectionHeaders(text, out int count);
            // Only "[00 - General]" and "[99 - Diagnostics]" are counted, and each keeps its
            // padding and line end.
            Assert.Equal(2, count);
            Assert.Equal("[General]\r\nA = 1\r\n  [Diagnostics]  \n[05 - Other]\nB = 2\n[Spawning]\n", renamed);
            // Text with no numbered header comes back unchanged, and the out count is reset to 0.
            Assert.Equal("[Spawning]\n", ConfigSectionNameMigration.RenameSectionHeaders("[Spawning]\n", out count));
            Assert.Equal(0, count);
        }
    }
}
