/*
 * Checks how TableChartBuilder works out chart areas for a table with one string column followed
 * by two numeric columns. It should name one categories range, plus one series range for each
 * numeric column.
 */
using System.Collections.Generic;
using System.Drawing;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Model;
using TalmeVio.View;
using Xunit;

namespace TalmeVio.Tests.View
{
	public class TableChartBuilderTests
	{
		[Fact]
		public void MemberColumnMakesTheCategoriesAndTrailingNumberColumnsTheSeries()
		{
			var book = StandInWorkbook.Create(out _);
			var table = new Table { Position = new Point(0, 0), SpreadsheetDataCount = 3 };
			table.DisplayColumns.Add(new RowsetColumn(0, "Product", "Product", DataTypes.String));
			table.DisplayColumns.Add(new RowsetColumn(1, "Sales", "Sales", DataTypes.Numeric));
			table.DisplayColumns.Add(new RowsetColumn(2, "Cost", "Cost", DataTypes.Numeric));
			// Recalculates the table's columns after the display columns are added and before the
			// builder reads the table.
			table.RecalcColumns();

			var areas = new Areas(book, book.Worksheets[0], table);

			Assert.NotNull(areas.Categories);
			Assert.Equal(2, areas.Series.Count);
		}

		private class Areas : TableChartBuilder
		{
			public Areas(Workbook book, Worksheet sheet, Table table) : base(book, sheet, table, new TableChart())
			{
				// The constructor runs the area calculation straight away, so the two properties
				// below only expose its results.
				CalculateChartAreas();
			}

			public string Categories => CategoriesNamedRange;

			public List<string> Series => SeriesDataNamedRanges;
		}
	}
}
