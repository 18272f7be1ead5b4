/*
 * Checks two rules behind the sticker entry, both on static or per-section validation.
 * StickerNumber.IsValid takes a number above Max but within Publisher_Max only when its second
 * argument is true, and GetErrorNum reports the outcome of the last check. A Section's indexer
 * returns null for a valid sticker number and a message for one that is not six digits.
 */
using Xunit;

namespace lanriNor.Tests
{
    /// <summary>
    /// Model rules that WinBook's sticker box rests on.
    /// </summary>
    public class DialogRuleTests
    {
        [Fact]
        public void StickerCheckUsesThePublisherRangeWhenColourSoundIsTicked()
        {
            // All four static bounds are set first, because each check reads them and an earlier
            // test may have left other values.
            StickerNumber.Min = (uint)Properties.Settings.Default.PC_5100_MIN;
            StickerNumber.Max = (uint)Properties.Settings.Default.PC_5100_MAX;
            StickerNumber.Publisher_Min = (uint)Properties.Settings.Default.PC_5100_MIN;
            StickerNumber.Publisher_Max = (uint)Properties.Settings.Default.PC_5110_MAX;
            uint publisherOnly = (uint)Properties.Settings.Default.PC_5110_MAX;

            Assert.False(StickerNumber.IsValid(publisherOnly, false));
            // GetErrorNum reflects the last IsValid call, so it is read right after each one: 1
            // after the refusal here, 0 after the acceptance below.
            Assert.Equal(1, StickerNumber.GetErrorNum());
            Assert.True(StickerNumber.IsValid(publisherOnly, true));
            Assert.Equal(0, StickerNumber.GetErrorNum());
            // The flag widens the range only up to Publisher_Max, so one past it is still refused.
            Assert.False(StickerNumber.IsValid(publisherOnly + 1, true));
            Assert.False(StickerNumber.IsValid(StickerNumber.Min - 1, false));
        }

        [Fact]
        public void SectionAsksForSixDigits()
        {
            Section s = new Section("");
            // The indexer is keyed by property name and gives null while a fresh section has no
            // error.
            Assert.Null(s["StickerNumber"]);
            s.StickerNumber = "12345";
            Assert.Equal(Properties.Resources.MSG_INPUT_6DIGITS, s["StickerNumber"]);
            s.StickerNumber = "123456";
            Assert.Null(s["StickerNumber"]);
        }
    }
}
