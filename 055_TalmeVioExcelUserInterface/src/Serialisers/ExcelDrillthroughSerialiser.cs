using System.Drawing;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.View.Tabular;
using Range = TalmeVio.Model.Range;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using Workbook = TalmeVio.Excel.Model.Workbook;
using Worksheet = TalmeVio.Excel.Model.Worksheet;

namespace TalmeVio.Excel.UserInterface.Serialisers
{
	/// <summary>
	/// Writes the rows of a drillthrough (of a grid cell, or of an action's instructions) to an
	/// Excel sheet at a location; formatting goes through the Excel table helper, as for the other
	/// Excel table serialisers.
	/// </summary>
	internal class ExcelDrillthroughSerialiser : DrillthroughSerialiser
	{
		protected ExcelTableSerialiserCommon _helper;

		public ExcelDrillthroughSerialiser(DataEngine de, Grid grd, Workbook book, Worksheet sheet, Point location, WorkbookSet wbs)
			: base(de, grd, book, sheet, location)
		{
			_helper = new ExcelTableSerialiserCommon(wbs, book, sheet, _tbl, this);
		}

		public ExcelDrillthroughSerialiser(DataEngine de, Connection conn, CustomInstruction[] instructions, Workbook book, Worksheet sheet, Point location, WorkbookSet wbs)
			: base(de, conn, instructions, book, sheet, location)
		{
			_helper = new ExcelTableSerialiserCommon(wbs, book, sheet, _tbl, this);
		}

		/// <summary>
		/// Text values are written with an apostrophe in front, so Excel keeps them as text; the
		/// setting is the drillthrough table's.
		/// </summary>
		public bool UseApostropheInFrontOfStrings
		{
			get { return _tbl.UseApostropheInFrontOfStrings; }
			set { _tbl.UseApostropheInFrontOfStrings = value; }
		}

		public override void Serialise()
		{
			_helper.Serialise(base.Serialise);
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
