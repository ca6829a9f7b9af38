using System;
using System.Drawing;
using TalmeVio.Data;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.View.Tabular;
using Range = TalmeVio.Excel.Model.Range;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using Workbook = TalmeVio.Excel.Model.Workbook;
using Worksheet = TalmeVio.Excel.Model.Worksheet;


namespace TalmeVio.Excel.UserInterface.Serialisers
{
	/// Provides Excel specific overrides for a Joined query to, amongst other things, store the range in the table for Hide/UnHide.
	internal class ExcelJoinedQuerySerialiser : JoinedQuerySerialiser
	{
		/// <summary>
		/// All spreadsheet-specific work goes through this shared helper, so each override below
		/// only passes through.
		/// </summary>
		protected ExcelTableSerialiserCommon _helper;

		/// <summary>
		/// Construct a JoinedQuerySerialiser, which presents the results of a query of a Joined Query source to the user source.
		/// </summary>
		/// <param name="de">Data engine partially constructed to permit serialising some data.</param>
		/// <param name="book">Workbook containing the Sheet.</param>
		/// <param name="sheet">Worksheet the tbl is within.</param>
		/// <param name="tbl">Table defining the location of the area to fill with data.</param>
		/// <param name="wbs">WorkbookSet to which the workbook belongs, needed for Excel UI hooks.</param>
		public ExcelJoinedQuerySerialiser(DataEngine de, Workbook book, Worksheet sheet, Table tbl, WorkbookSet wbs)
			: base(de, book, sheet, tbl)
		{
			// Passing this lets the helper call back into the serialiser, and the base constructor
			// has already run.
			_helper = new ExcelTableSerialiserCommon(wbs, book, sheet, tbl, this);
		}

		public override void Serialise()
		{
			// The helper receives base.Serialise as a delegate and controls when the base fill
			// runs.
			_helper.Serialise(base.Serialise);
		}

		protected override void OnBeforeSerialise(out bool cancelled)
		{
			// base.ClearTable is handed over so clearing happens inside the helper, which also
			// sets cancelled.
			_helper.OnBeforeSerialise(base.ClearTable, out cancelled);
		}

		protected override void OnAfterData()
		{
			// Runs once data has been written, so the formula client calculations are recomputed
			// against the new rows.
			_helper.RecalculateFormulaClientCalculations();
		}

		protected override void OnFormatRangeBegin()
		{
			_helper.OnFormatRangeBegin();
		}

		protected override void OnFormatRangeEnd()
		{
			_helper.OnFormatRangeEnd();
		}

		protected override void FormatRange(Rectangle oRect, Range CellFmtSource)
		{
			_helper.FormatRange(oRect, CellFmtSource);
		}

		protected override void FormatRange(Rectangle oRect, CellFormat CellFmt)
		{
			_helper.FormatRange(oRect, CellFmt);
		}

		protected override void FormatRangeAlternate(Rectangle oRect, Range CellFmtSource, TableDisplayHelper displayHelper, bool even)
		{
			_helper.FormatRangeAlternate(oRect, CellFmtSource, displayHelper, even);
		}

		protected override void UpdateTableCharts()
		{
			_helper.UpdateTableCharts();
		}
	}
}
