/*
 * Builds a multi-sheet workbook from a template on top of the SpreadsheetGear-backed WebBook
 * model. CreateWorkbook clones the template's bytes into a new book, strips it down to a single
 * placeholder sheet, and binds a WebRenderer to it. GenerateWorkbook then runs the base generation
 * and prepares the report through that renderer, so it needs CreateWorkbook to have run first.
 * Column widths and row heights are copied between the underlying SpreadsheetGear ranges.
 */
using SpreadsheetGear;
using System;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.View.MultisheetTemplate;
using TalmeVio.Web.Mvc.Model;

namespace TalmeVio.Web.Mvc.View
{
	public class MultisheetTemplateSerialiser : TalmeVio.View.MultisheetTemplate.MultisheetTemplateSerialiser
	{
		#region Private members

		private IRenderer _renderer;
		private IContext _ctx;
		#endregion

		#region Constructor

		public MultisheetTemplateSerialiser(IContext ctx, TalmeVio.Model.Workbook templateBook)
		: base(ctx.DataEngine, templateBook)
		{
			_ctx = ctx;
		}

		#endregion

		#region Overrides

		protected override TalmeVio.Model.Workbook CreateWorkbook()
		{
			IWorkbook templateWB = ((WebBook)TemplateBook).Workbook;
			// Saving in the template's own file format and loading those bytes gives the new book
			// copies of the template's sheets without touching the template.
			byte[] data = templateWB.SaveToMemory(templateWB.FileFormat);

			WebBook wb = new WebBook(DataEngine, DataEngine.CurrentCulture);
			wb.SetupWorkbook(_ctx, data);
			wb.WebSheets.WrapExistingWorksheets();
			wb.WebSheets.Add("__xl3_dummy_sheet__"); // dummy sheet to avoid deleting last sheet
			// Deletes the first sheet until only one is left.
			while (wb.WebSheets.Count > 1)
				wb.WebSheets[0].Delete(); // all template sheets were copied to workbook, should delete.
			_renderer = new WebRenderer(_ctx) { Book = wb };
			return wb;
		}

		public override void GenerateWorkbook()
		{
			base.GenerateWorkbook();
			_renderer.PrepareReport(true);
		}

		protected override void CopyColumnWidth(TalmeVio.Model.Range templateColumn, TalmeVio.Model.Range targetColumn)
		{
			// Both ranges must be Model.Range wrappers, or the casts throw.
			IRange tempCol = ((Model.Range)templateColumn).UnwrapRange();
			((Model.Range)targetColumn).UnwrapRange().ColumnWidth = tempCol.ColumnWidth;
		}

		protected override void CopyRowHeight(TalmeVio.Model.Range templateRow, TalmeVio.Model.Range targetRow)
		{
			IRange tempRow = ((Model.Range)templateRow).UnwrapRange();
			((Model.Range)targetRow).UnwrapRange().RowHeight = tempRow.RowHeight;
		}

		#endregion

	}
}
