using TalmeVio.Model;
using Xunit;

namespace TalmeVio.Tests.Model
{
	public class NameValidationTests
	{
		// The names a grid's named range or a slicer may take in Excel.
		[Theory]
		[InlineData("_Sales.Q1", true)]
		[InlineData("\\Sales", true)]
		[InlineData("1Sales", false)]
		[InlineData("-Sales", false)]
		[InlineData("Sales Q1", false)]
		[InlineData("Sales-Q1", false)]
		[InlineData("", false)]
		public void ANameStartsWithALetterUnderscoreOrBackslashAndHoldsOnlyWordCharactersAndDots(string name, bool valid)
		{
			Assert.Equal(valid, Name.Validate(name));
		}
	}
}
