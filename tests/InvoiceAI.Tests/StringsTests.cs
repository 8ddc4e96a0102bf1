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
    }
}
