using System.Drawing;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Model.Freestyle;
using Xunit;

namespace TalmeVio.Tests.Controller
{
	public class FreestyleReportControllerTests
	{
		[Fact]
		public void TransposeSwapsTheAxesOverMergedCells()
		{
			// The controller takes its logger from the service provider.
			var book = StandInWorkbook.Create(out var de);
			var cells = book.Worksheets[0].Cells;

			// Two column hierarchies over three column members, one row hierarchy over three row members; a note merged
			// over two rows stands right of the data, where the transposed report lands.
			var values = new[,]
			{
				{ null,      "Year",  "Region", null },
				{ null,      "2023",  null,     "2024" },
				{ "Product", "North", "South",  "North" },
				{ "Bikes",   "1",     "2",      "3" },
				{ "Cars",    "4",     "5",      "6" },
				{ "Vans",    "7",     "8",      "9" },
			};
			for (int r = 0; r < values.GetLength(0); r++)
				for (int c = 0; c < values.GetLength(1); c++)
					cells[r, c + 1].Value = values[r, c];
			cells["F3"].Value = "Note";
			cells["F3:F4"].Merge();

			var freeRep = new FreestyleReport
			{
				ColumnHierarchies = cells["C1:D1"],
				ColumnMembers = cells["C2:E3"],
				RowHierarchies = cells["B3"],
				RowMembers = cells["B4:B6"],
				DataArea = cells["C4:E6"],
			};

			new TalmeVio.Excel.Controller.FreestyleReportController(de, book, freeRep).Transpose();

			string Text(string address) => cells[address].Value as string;
			Rectangle Area(TalmeVio.Model.Range range) => new Rectangle(range.Column, range.Row, range.ColumnCount, range.RowCount);
			Assert.False(cells["F3:F4"].IsInMerge);
			Assert.Equal(new Rectangle(3, 1, 3, 1), Area(freeRep.ColumnMembers));
			Assert.Equal(new[] { "Bikes", "Cars", "Vans" }, new[] { "D2", "E2", "F2" }.Select(Text));
			Assert.Equal(new Rectangle(1, 2, 2, 3), Area(freeRep.RowMembers));
			Assert.Equal(new[] { "2023", "North", "South", "2024", "North" }, new[] { "B3", "C3", "C4", "B5", "C5" }.Select(Text));
			Assert.Equal(new[] { "1", "4", "7", "2", "8", "9" }, new[] { "D3", "E3", "F3", "D4", "F4", "F5" }.Select(Text));
			Assert.Equal(new Rectangle(3, 2, 3, 3), Area(freeRep.DataArea));
			Assert.Equal(new[] { "Product", "Year", "Region" }, new[] { "D1", "B2", "C2" }.Select(Text));
		}
	}
}
