/*
 * Checks that the in-cell icon renderer picks the icon text and colour of the first threshold
 * range a value passes, else the last range.
 */
using TalmeVio.Model;
using Xunit;

namespace TalmeVio.Tests.Model
{
	public class InCellIconTests
	{
		// Three icons against ">= 100" and ">= 50"; the third range has no operator of its own.
		[Theory]
		[InlineData(70d, 1, "C", 20)]
		[InlineData(10d, 1, "J", 30)]
		[InlineData(150d, -1, "J", 30)]
		public void AValueShowsTheIconAndColourOfTheFirstRangeItPassesOrElseTheLast(double value, int order, string icon, int colour)
		{
			// With thresholds 100 and 50 and colours 10, 20, 30, the value 70 fails >= 100 but
			// passes >= 50, so it gets colour 20. The value 10 passes neither and gets 30, and
			// with order -1 the value 150 also lands on the third range.
			var cell = InCellChartRenderer.GenerateIcons(value, "arrowUp|circle|arrowDown", ">=|>=", 3, new double[] { 100, 50, 0, 0 },
				new[] { 10, 20, 30, 0, 0 }, order, null, 0, null, new double[] { 0, 0, 0, 0 }, 1);

			Assert.Equal(icon, cell.Value);
			// The result holds exactly one format run, which covers the single icon character.
			var format = Assert.Single(cell);
			Assert.Equal((1, 1, colour), (format.From, format.Length, format.Colour));
		}
	}
}
