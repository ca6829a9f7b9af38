using System.Drawing;
using TalmeVio.Data;
using TalmeVio.Excel.UserInterface.Serialisers;
using Xunit;
using Grid = TalmeVio.Model.Grid;

namespace TalmeVio.Tests.View
{
	public class GridTitleTests
	{
		/// <summary>The add-in's grid serialiser, asked only to write the grid's title.</summary>
		private class TitleWriter : ExcelGridSerialiser
		{
			public TitleWriter(DataEngine de, TalmeVio.Model.Workbook book, TalmeVio.Model.Worksheet sheet, Grid grid)
				: base(de, null, book, sheet, grid, Grid.RefreshMode.ReplaceAll, null)
			{
			}

			public void WriteTitle() => InsertGridTitle();
		}

		[Fact]
		public void ATwoLineTitleIsWrittenDownItsOneColumnTitleArea()
		{
			var book = StandInWorkbook.Create(out var de);
			var sheet = book.Worksheets[0];
			var cells = sheet.Cells;
			cells["C2"].Value = "Neighbour";

			// A grid at B2 whose title takes two rows (TitleHeight 2) above its filters.
			var grid = new Grid { Position = new Point(1, 1), UseTitle = true, Title = "Sales\nNorth", TitlePosition = Grid.TitlePositions.AboveFilters, LeaveUserFormatting = true };
			Assert.Equal(2, grid.TitleHeight);

			new TitleWriter(de, book, sheet, grid).WriteTitle();

			Assert.Equal("Sales", cells["B2"].Value as string);
			// The second line goes into the row below, not over C2.
			Assert.Equal("North", cells["B3"].Value as string);
			Assert.Equal("Neighbour", cells["C2"].Value as string);
		}
	}
}
