using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.View.Grids;
using Grid = TalmeVio.Model.Grid;
using Range = TalmeVio.Model.Range;
using Workbook = TalmeVio.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using Worksheet = TalmeVio.Model.Worksheet;

namespace TalmeVio.Excel.UserInterface.Serialisers
{
	/// <summary>
	/// Writes a grid into its Excel sheet: member captions, data values and formulae into the cells, the grid formats,
	/// and notes on the cells for the axis operation indicators and the grid's warnings. Screen updating is held while
	/// it writes; hyperlinks the grid queued are applied to the sheet afterwards.
	/// </summary>
	public class ExcelGridSerialiser : GridSerialiser
	{
		/// <summary>
		/// False while old books are imported: the grid is then written without checking that it would overwrite cells
		/// it did not write itself.
		/// </summary>
		public static bool CheckForGridOverwrite { get; set; } = true;

		private readonly WorkbookSet _workbookSet;
		private readonly LinkController _linkController;

		public ExcelGridSerialiser(DataEngine de, WorkbookSet workbookSet, Workbook book, Worksheet sheet, Grid grid, Grid.RefreshMode mode, LinkController linkController)
			: base(de, book, sheet, grid, mode)
		{
			_workbookSet = workbookSet;
			_linkController = linkController;
		}

		public override void Serialise()
		{
			using (new ExcelHideUpdate(_workbookSet.Application))
			{
				base.Serialise();
			}
			_linkController?.FormatNewHyperlinks(TalmeVio.Excel.Model.Range.Convert(sheet.Cells));
		}

		protected override void ClearBorders()
		{
			grid.GetGridAreas(out var filterLabels, out var filterMembers, out var columnLabels, out var columnMembers, out var columnPropLabels, out var columnPropMembers,
				out var rowLabels, out var rowMembers, out var rowPropLabels, out var rowPropMembers, out Rectangle data);
			var areas = new List<Rectangle> { data };
			foreach (var rects in new[] { filterLabels, filterMembers, columnLabels, columnMembers, columnPropLabels, columnPropMembers, rowLabels, rowMembers, rowPropLabels, rowPropMembers })
				areas.AddRange(rects);
			foreach (Rectangle r in areas)
			{
				if (!r.IsEmpty)
					sheet.Cells[r].Borders.Style = TalmeVio.Model.Borders.BorderStyles.None;
			}
		}

		protected override void OnFormatRangeBegin()
		{
		}

		protected override void OnFormatRangeEnd()
		{
		}

		protected override void FormatRange(Rectangle oRect, CellFormat CellFmt)
		{
			var range = sheet.Cells[oRect];
			if (range != null)
				CellFormat.Apply(CellFmt, range);
		}

		protected override void FormatRange(Rectangle oRect, Range CellFmtSource)
		{
			sheet.Cells[oRect]?.Format(CellFmtSource);
		}

		protected override GridSerialisationHandler CreateSerialisationHandler()
		{
			var handler = new Handler(dataEngine, grid, book, sheet, ApplyGridFormat, RefreshMode == Grid.RefreshMode.UpdateNumbers);
			handler.BeforeSerialise += OnBeforeSerialisation;
			return handler;
		}

		/// <summary>
		/// On a full refresh the grid is cleared before it is written; it is not written at all when it would overwrite
		/// cells it did not write itself (while that check is on).
		/// </summary>
		private void OnBeforeSerialisation(object sender, CancelEventArgs e)
		{
			if (RefreshMode != Grid.RefreshMode.ReplaceAll)
				return;
			if (CheckForGridOverwrite && sheet is TalmeVio.Excel.Model.Worksheet excelSheet && ExcelSerialiserCommon.WillOverwriteOccur(grid, excelSheet))
			{
				e.Cancel = true;
				return;
			}
			ClearGrid(false);
		}

		protected override void AddAxisOperationIndicator(Point point, string desc)
		{
			sheet.Cells[point].Comment.Text = desc;
		}

		protected override void ClearAxisOperationIndicator(Point pt)
		{
			sheet.Cells[pt].ClearComments();
		}

		public override void AddDrivingCellOutOfSyncWarning()
		{
			grid.Location.Comment.Text = TextResources.GetString("WarnOnDrivingCellOutOfSync");
		}

		public override void AddWritebackRefreshWarning()
		{
			grid.Location.Comment.Text = TextResources.GetString("writebackrefreshtype");
		}

		/// <summary>Writes the values through the sheet's cells (a point is column X, row Y).</summary>
		internal class Handler : GridSerialisationHandler
		{
			private readonly Worksheet _sheet;

			internal Handler(DataEngine de, Grid grd, Workbook book, Worksheet sheet, bool applyGridFormat, bool updateNumbersOnly)
				: base(de, grd, book, sheet, applyGridFormat, updateNumbersOnly)
			{
				_sheet = sheet;
			}

			protected override void SetMemberText(Axes axis, Point p, string text) => _sheet.Cells[p].Value = text;

			protected override void SetMemberValue(Axes axis, Point p, object value) => _sheet.Cells[p].Value = value;

			protected override void SetMemberFormula(Axes axis, Point p, string formula) => _sheet.Cells[p].Formula = formula;

			protected override void SetDataValue(Point p, double value) => _sheet.Cells[p].Value = value;

			protected override void SetDataValue(Point p, string value) => _sheet.Cells[p].Value = value;

			protected override void SetDataValue(Point p, bool bln) => _sheet.Cells[p].Value = bln;

			protected override void SetDataFormula(Point p, string formula) => _sheet.Cells[p].Formula = formula;
		}
	}
}
