using System;
using System.Drawing;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.View.Charting;
using Xunit;

namespace TalmeVio.Tests.View
{
	public class LayoutGeneratorTests
	{
		[Fact]
		public void SmallMultipleAreasWrapIntoTheFewestRowsNeeded()
		{
			// Auto: 10 areas take a 4-wide grid, and 3 rows suffice; wrapping at 3 puts 7 areas in 3 rows.
			Assert.Equal(new Size(4, 3), LayoutGenerator.GenerateWrappedSize(10, null));
			Assert.Equal(new Size(3, 3), LayoutGenerator.GenerateWrappedSize(7, 3));
			Assert.Equal(new Size(2, 1), LayoutGenerator.GenerateWrappedSize(2, 5));
		}

		[Fact]
		public void WaterfallWithFewerPointTypesThanValuesStillBuilds()
		{
			// Revenue 100, expense 30 (expense sign "+"), then 20 with no type: it starts on the running total 70.
			var (table, _) = BusinessChartHelper.GetWaterfallValuesAndTypes(new double?[] { 100, 30, 20 }, new[] { "R", "E" }, "+", "+");

			Assert.Equal(3, table.Length);
			Assert.Equal(new double?[] { 0, 100 }, table[0]);
			Assert.Equal(new double?[] { 100, -30 }, table[1]);
			Assert.Equal(new double?[] { 70, 20 }, table[2]);
		}

		[Fact]
		public void RepeatedPlaceholderResolvedToShorterTextIsReplacedEverywhere()
		{
			var resolver = new TextResolver(System.Globalization.CultureInfo.InvariantCulture, DataSourceTypes.Cube);
			Func<string, string, string> replace = (text, token) => text.Replace(token, token == "%A1%" ? "7" : "8");

			Assert.Equal("7 of 7", resolver.ResolvePlaceholders("%A1% of %A1%", replace));
			Assert.Equal("7 and 8", resolver.ResolvePlaceholders("%A1% and %B2%", replace));
		}
	}
}
