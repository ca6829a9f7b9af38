using System.Globalization;
using TalmeVio.Resources;
using Xunit;

namespace TalmeVio.Tests.Core {
  public class TextResourcesTests {
    [Theory]
    [InlineData("pt-BR", TextResources.TextResourcesLanguage.Portuguese)]
    [InlineData("de-AT", TextResources.TextResourcesLanguage.German)]
    [InlineData("pt-PT", TextResources.TextResourcesLanguage.Portuguese)]
    [InlineData("sv-SE", TextResources.TextResourcesLanguage.Default)]
    public void TheUsersCultureChoosesTheProductLanguageByNameThenLanguageThenItsFamily(string culture, TextResources.TextResourcesLanguage expected) {
      // GetBestMatch returns an int, so the expected enum value is cast for comparison.
      Assert.Equal((int)expected, TextResources.GetBestMatch(new CultureInfo(culture)));
    }
  }
}
