/*
 * Checks the Strings lookup: a key gives its wording, an unknown key comes back unchanged, Format
 * fills placeholders in order, and Caption drops the trailing menu arrow.
 */
using InvoiceAI.Localization;
using Xunit;

namespace InvoiceAI.Tests
{
    public class StringsTests
    {
        [Fact]
        public void KeyGivesItsWording()
        {
            Assert.Equal("Save", Strings.Get("Common_Save"));
        }

        [Fact]
        public void MissingKeyFallsBackToItself()
        {
            Assert.Equal("No_Such_Key", Strings.Get("No_Such_Key"));
        }

        [Fact]
        public void FormattedKeyFillsItsArguments()
        {
            Assert.Equal("Unit kg set on 3 lines.", Strings.Format("Unit_AppliedToLines", "kg", 3));
        }

        [Fact]
        public void CaptionStripsTheMenuArrow()
        {
            Assert.Equal("More ▾", Strings.Get("Import_MoreButton"));
            Assert.Equal("More", Strings.Caption("Import_MoreButton"));
        }
    }
}
