using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Model;
using static TalmeVio.Model.TableDataEntryPendingChange;
using Xunit;

namespace TalmeVio.Tests.Controller
{
	public class TableDataEntryControllerTests
	{
		/// <summary>Stands in for the sheet's calculation: the row check passes when the row output holds a name.</summary>
		private class NamedRowsController : TableDataEntryController
		{
			public NamedRowsController(Table table, Worksheet sheet) : base(table, null, sheet) { }

			protected override void Calculate()
			{
				((BoolVariable)Table.DataEntryOptions.ValidateRowCheck).Value =
					Table.DataEntryOptions.ValidateRowOutput.Value is string s && s.Length > 0;
			}
		}

		[Fact]
		public void EachPendingRowIsJudgedOnItsOwnValues()
		{
			var book = StandInWorkbook.Create(out _);
			var sheet = book.Worksheets[0];
			var cells = sheet.Cells;
			// A failed row is highlighted with the changed-row format; a new book has read no formats, so one is given.
			var formats = (Dictionary<GridFormatType, CellFormat>)typeof(GridFormats)
				.GetField("m_oCellFormats", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(book.GridFormats);
			formats[GridFormatType.TableDataEntryStyleChanged] = new CellFormat();

			// A one-column table at A1: header in A1, two rows in A2:A3; the first row is named, the second is blank.
			var table = new Table { Position = new Point(0, 0), SpreadsheetDataCount = 2 };
			table.DisplayColumns.Add(new RowsetColumn(0, "Name", "Name", DataTypes.Other));
			table.RecalcColumns();
			cells["A2"].Value = "Bikes";

			var options = table.DataEntryOptions;
			options.IsRowValidated = true;
			options.ValidateRowMessageBox = true;
			options.ValidateRowOutput = cells["C1"];
			options.ValidateRowCheck = new BoolVariable();
			options.PendingChanges.Add(new TableDataEntryPendingChange { ChangeType = PendingChangeType.Update, Row = 0 });
			options.PendingChanges.Add(new TableDataEntryPendingChange { ChangeType = PendingChangeType.Update, Row = 1 });

			var messages = new List<string>();
			Assert.False(new NamedRowsController(table, sheet).CommitChanges(messages));

			// Only the blank row fails.
			Assert.Single(messages);
		}

		[Fact]
		public void AddedRowTakesTheFormulaOfTheCellAbove()
		{
			var book = StandInWorkbook.Create(out _);
			var sheet = book.Worksheets[0];
			var cells = sheet.Cells;
			// The new row is given the empty-row format; a new book has read no formats, so one is given.
			var formats = (Dictionary<GridFormatType, CellFormat>)typeof(GridFormats)
				.GetField("m_oCellFormats", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(book.GridFormats);
			formats[GridFormatType.TableDataEntryStyleEmptyRow] = new CellFormat();

			// A two-column table at B1: header in B1:C1, one row in B2:C2 whose second column is a formula.
			var table = new Table { Position = new Point(1, 0), SpreadsheetDataCount = 1 };
			table.DisplayColumns.Add(new RowsetColumn(0, "Name", "Name", DataTypes.Other));
			table.DisplayColumns.Add(new RowsetColumn(1, "Total", "Total", DataTypes.Other));
			table.RecalcColumns();
			cells["B2"].Value = "Bikes";
			cells["C2"].FormulaR1C1 = "=RC[-1]";

			new TableDataEntryController(table, null, sheet).HandleAddRow();

			// The new row B3:C3 follows the row above it.
			Assert.Equal("=RC[-1]", cells["C3"].FormulaR1C1);
		}
	}
}
