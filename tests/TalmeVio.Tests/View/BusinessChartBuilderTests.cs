/*
 * Checks how a business chart's series generator formats a series and adjusts its values. A nested
 * subclass of BusinessChartBuilder reaches the nested PartSeriesGenerator and builds it with null
 * arguments, as when there is no small-multiple chart. Format applies one of the generator's style
 * formatters to a chart series. AfterSeries runs its first info calculator over captions and
 * values and returns the values as changed.
 */
using System.Drawing;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.View.Charting;
using Xunit;

namespace TalmeVio.Tests.View
{
	public class BusinessChartBuilderTests
	{
		[Fact]
		public void PlainBusinessChartSeriesTakesItsSeriesStyle()
		{
			// PopulateChart builds its generators without a small-multiple chart; the default formatter asks for its rules
			// and the chart template.
			var part = NewPart();
			var series = AddSeries(part);
			// The style is stored under the "series" key, so the chart series should take its
			// BorderWidth of 3.
			series.Styles["series"] = new CustomSeriesTemplate { BorderWidth = 3 };
			var ser = NewChartSeries("s");

			PlainChartBuilder.Format(part, series, 0, ser);

			Assert.Equal(3, ser.BorderWidth);
		}

		[Fact]
		public void PlainWaterfallNegatesAPointCustomisedByItsCaption()
		{
			var part = NewPart();
			var series = AddSeries(part);
			series.ChartTypeEx = SeriesChartTypeEx.Waterfall;
			// Negate is keyed by point caption, so only North's 5 becomes -5 and South's 7 stays.
			part.CustomisationInfo.Points.Add("North", new BusinessChartPart.PointInfo { Negate = true });

			var ys = PlainChartBuilder.AfterSeries(part, series, new[] { "North", "South" }, new double?[] { 5, 7 });

			Assert.Equal(new double?[] { -5, 7 }, ys);
		}

		[Fact]
		public void PlainCompareDatesChartKeepsItsValues()
		{
			// Without retrieved members there is nothing to reorder; the values stay as read.
			var part = NewPart();
			part.ChartType = BusinessChartPart.ChartTypes.CompareDates;
			var series = AddSeries(part);

			var ys = PlainChartBuilder.AfterSeries(part, series, new[] { "2023", "2024" }, new double?[] { 5, 7 });

			Assert.Equal(new double?[] { 5, 7 }, ys);
		}

		private static BusinessChartPart NewPart()
		{
			var part = new TalmeVio.Excel.Model.BusinessChartPart(false);
			// Gives the template one colour for the single series each test adds.
			part.Template.SeriesColors.Add(Color.Blue);
			return part;
		}

		private static BusinessChartSeries AddSeries(BusinessChartPart part)
		{
			var series = new BusinessChartSeries();
			part.Series.Add(series);
			return series;
		}

		private static Series NewChartSeries(string name) => new TalmeVio.Excel.Model.BusinessChart().CreateChartSeries(name).Series;

		/// <summary>Makes series generators as PopulateChart does: with no small-multiple chart.</summary>
		private class PlainChartBuilder : BusinessChartBuilder
		{
			/// <summary>
			/// The constructor is private and never called; the static helpers below need no
			/// builder instance.
			/// </summary>
			private PlainChartBuilder() : base(null, null, null) { }

			internal static void Format(BusinessChartPart part, BusinessChartSeries series, int formatter, Series ser)
			{
				new PartSeriesGenerator(null, null, part, series)._formatters[formatter].ApplyStyles(ser);
			}

			internal static double?[] AfterSeries(BusinessChartPart part, BusinessChartSeries series, string[] xs, double?[] ys)
			{
				// One tts slot per value. xs, ys and tts are passed by ref and may be replaced, so
				// ys is read back only after the call.
				var tts = new double?[ys.Length][];
				new PartSeriesGenerator(null, null, part, series)._infoCalcs[0].AfterSeries(null, ref xs, ref ys, ref tts);
				return ys;
			}
		}
	}
}
