/*
 * Renders analytics books through the web renderer, serialising grids with an analytics-specific
 * serialiser. After base preparation, it turns a leading '+' or '-' in grid row headers into drill
 * image markup. For Excel export it builds a separate blank workbook and renames its existing
 * sheets, marking them to be very-hidden. It then adds one worksheet per analytics sheet whose
 * layout contains a grid and registers that grid as a dependency. Rendering runs with drill
 * indentation and indicators switched off, and they are restored afterwards. The result is XLS97
 * bytes, or null when no sheet qualifies.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View.GridSerialising;
using TalmeVio.Web.Mvc.Model.Analytics;
using TalmeVio.ViewModel;
using SpreadsheetGear;
using TalmeVio.Model.Widgets;
using TalmeVio.Model.PowerBI;
using TalmeVio.Model.Freestyle;
using Range = TalmeVio.Model.Range;

namespace TalmeVio.Web.Mvc.View
{
	public class WebRendererAnalytics : WebRenderer {
		public Book _analyticsBook;
		private string GridDrillPlus;
		private string GridDrillMinus;

		public WebRendererAnalytics(IContext Context)
			: base(Context)
		{
			SmallMultLayout = TalmeVio.View.SmallMultipleCharts.SmallMultipleChartBuilder.ReportFinalState.Leave;
			// The "HTML:"-prefixed image markup replaces a drill sign in cell text, and its path
			// is built from the application URL.
			GridDrillPlus = "HTML:<img src=\"" + Context.ApplicationUrl + "/Css/redmond/images/plus.gif\" class=\"xl3-ab-di\">";
			GridDrillMinus = "HTML:<img src=\"" + Context.ApplicationUrl + "/Css/redmond/images/minus.gif\" class=\"xl3-ab-di\">";
		}

		public Book AnalyticsBook {
			get { return _analyticsBook; }
			// Setting this also points the base renderer's Book at the analytics book's web book,
			// so assign it before PrepareReport.
			set { _analyticsBook = value; Book = _analyticsBook.WebBook; }
		}

		protected override GridSerialiser CreateGridSerialiser(WebSheet sheet, Grid grd, Grid.RefreshMode refreshMode) {
			return new WebGridAnalyticsSerialiser(DataEngine, Book, sheet, grd, refreshMode);
		}

		public override void PrepareReport(HashSet<string> sheetsToRender) {
			base.PrepareReport(sheetsToRender);
			foreach (string sheetName in sheetsToRender) {
				// Runs after the base preparation, on each requested sheet, rewriting cell values
				// already in place.
				ReplaceDrillIndicators(Book.WebSheets[sheetName]);
			}
		}

		private void ReplaceDrillIndicators(WebSheet webSheet) {
			foreach (Grid grd in webSheet.Grids) {
				// Only the row label and row member areas are scanned; the other areas are
				// discarded.
				grd.GetGridAreas(out _, out _, out _, out _, out _, out _, out List<Rectangle> rowLabels, out List<Rectangle> rowMembers, out _, out _, out Rectangle data);
				foreach (Rectangle header in rowLabels.Concat(rowMembers)) {
					ReplaceDrillIndicators(webSheet, header);
				}
			}
		}

		private void ReplaceDrillIndicators(WebSheet webSheet, Rectangle rect) {
			// Right and Bottom are exclusive; x is the column and y the row, while Cells is
			// indexed [row, column].
			for (int x = rect.Left; x < rect.Right; x++) {
				for (int y = rect.Top; y < rect.Bottom; y++) {
					ReplaceDrillIndicators(webSheet, x, y);
				}
			}
		}

		/// <summary>
		/// Example: "  +Sales" trims to "+Sales", keeps its two leading spaces and becomes "  " +
		/// GridDrillPlus + "Sales". Non-string, empty or all-space values, and text not starting
		/// with a sign, are left unchanged.
		/// </summary>
		private void ReplaceDrillIndicators(WebSheet webSheet, int x, int y) {
			Range cell = webSheet.Cells[y, x];
			string cellValue = cell.Value as string;
			string withIndicator = null;
			if (!string.IsNullOrEmpty(cellValue)) {
				string trimmedCell = cellValue.TrimStart(' ');
				if (trimmedCell.Length > 0) {
					switch (trimmedCell[0]) {
						case '+':
							withIndicator = new string(' ', cellValue.Length - trimmedCell.Length) + GridDrillPlus + trimmedCell.Substring(1);
							break;
						case '-':
							withIndicator = new string(' ', cellValue.Length - trimmedCell.Length) + GridDrillMinus + trimmedCell.Substring(1);
							break;
					}
				}
			}
			if (withIndicator != null) {
				cell.Value = withIndicator;
			}
		}

		public override byte[] GetExcelXls(RangeRenderType renderType, IEnumerable<string> sheetNames) {
			// Uses a separate plain WebRenderer with its own blank spreadsheet rather than this
			// renderer's Book.
			WebRenderer excelRenderer = new WebRenderer(Context);
			excelRenderer.CreateBlankSpreadsheet(null);
			WebBook currentBook = excelRenderer.Book;

			List<string> sheetsToRemove = new List<string>();
			// Creates the format sheet if it is missing and rewraps the worksheets so WebSheets
			// includes it.
			if (currentBook.GetFormatSheet() == null) {
				currentBook.CreateFormatSheet();
				currentBook.WebSheets.WrapExistingWorksheets();
			}
			currentBook.UpdateFormats();
			sheetsToRemove.Add(currentBook.GetFormatSheet().Name);

			// ToArray snapshots the names before renaming. Each blank sheet gets a GUID-derived
			// name, freeing its name for analytics sheets, and is queued to be hidden.
			foreach (string sheetName in currentBook.WebSheets.Where(ws => !Workbook.IsFormatSheet(ws)).Select(ws => ws.Name).ToArray()) {
				string newSheetName = TalmeVio.Model.Analytics.Book.GetSheetName(Guid.NewGuid());
				currentBook.WebSheets[sheetName].Name = newSheetName;
				sheetsToRemove.Add(newSheetName);
			}

			bool anySheets = false;
			string sheetWithActiveGrid = null;

			List<IGuidObject> controls = new List<IGuidObject>();
			foreach (TalmeVio.Model.Analytics.Sheet analyticsSheet in AnalyticsBook.Sheets) {
				// Check if we can render this sheet
				bool canRender = false;
				// Only the Grid callback is supplied; it sets canRender once any grid is visited.
				analyticsSheet.Layout.Controls.ForEachControl<bool>(delegate (Grid g) { return canRender = true; }, null, null, null, null, null, null, null, null, null, null, null, null, null, null);

				if (!canRender) {
					continue;
				}

				anySheets = true;

				currentBook.Workbook.Worksheets.Add().Name = analyticsSheet.Name;
				// Rewrapping makes the newly added worksheet reachable by name through WebSheets.
				currentBook.WebSheets.WrapExistingWorksheets();

				WebSheet webSheet = currentBook.WebSheets[analyticsSheet.Name];

				// Add grid to display
				Grid grd = analyticsSheet.Layout.Controls.OfType<Grid>().First();
				// Collected grids have their drill display switched off while rendering.
				controls.Add(grd);
				webSheet.Grids.Add(grd);

				DependentItemCollection dependencyList = currentBook.DependencyTree;
				DependentItem newDependentItem = new DependentItem {
					ItemType = DependentItem.ItemTypes.Grid,
					SheetName = analyticsSheet.Name,
					ID = grd.Guid.ToString()
				};
				dependencyList.Add(newDependentItem);

				// The first sheet that renders becomes the active worksheet.
				if (sheetWithActiveGrid == null) {
					sheetWithActiveGrid = analyticsSheet.Name;
				}
			}

			if (!anySheets) {
				return null;
			}

			// VeryHidden sheets cannot be unhidden from Excel's own interface.
			sheetsToRemove.ForEach(s => { currentBook.WebSheets[s].Visible = TalmeVio.Model.Worksheet.Visibility.VeryHidden; });

			// The using block restores the grid flags even if preparation throws.
			using (new ExcelRenderControlPropertyUpdater(controls)) {
				excelRenderer.RenderType = renderType;
				excelRenderer.PrepareReport(true);
			}

			if (sheetWithActiveGrid != null) {
				currentBook.ActiveWorksheet = currentBook.WebSheets[sheetWithActiveGrid];
			}

			return currentBook.Workbook.SaveToMemory(FileFormat.XLS97);
		}

		/// <summary>
		/// Holds one GridPropertyUpdater per grid and disposes them all together to restore each
		/// grid's settings.
		/// </summary>
		private class ExcelRenderControlPropertyUpdater : IDisposable {
			private List<IDisposable> _disps;

			internal ExcelRenderControlPropertyUpdater(IEnumerable<IGuidObject> controls) {
				_disps = new List<IDisposable>();

				controls.ForEachControl(g => _disps.Add(new GridPropertyUpdater(g)), null, null, null, null);
			}

			public void Dispose() {
				_disps.ForEach(d => d.Dispose());
			}

			private class GridPropertyUpdater : IDisposable {
				private Grid _grd;
				private bool _indentDrilledMembers;
				private bool _showDrillIndicator;

				/// <summary>
				/// Saves the grid's current drill flags, then turns both off until Dispose writes
				/// them back.
				/// </summary>
				internal GridPropertyUpdater(Grid grd) {
					_grd = grd;
					_indentDrilledMembers = _grd.IndentDrilledMembers;
					_showDrillIndicator = _grd.ShowDrillIndicator;

					_grd.IndentDrilledMembers = false;
					_grd.ShowDrillIndicator = false;
				}

				public void Dispose() {
					_grd.IndentDrilledMembers = _indentDrilledMembers;
					_grd.ShowDrillIndicator = _showDrillIndicator;
				}
			}
		}
	}
}
