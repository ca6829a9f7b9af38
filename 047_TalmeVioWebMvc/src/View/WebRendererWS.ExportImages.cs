/*
 * Prepares a static copy of the report workbook for export and swaps web-only content for picture
 * shapes. ConditionallyGetExcel checks the report's run and e-mail parameters, keeps a static
 * workbook open, and may narrow it to chosen sheets or to the active sheet. It then recalculates
 * and runs the caller's render callback inside a protection scope. The Add… helpers walk
 * Book.WebSheets and add pictures for microcharts, small multiples, treemaps, pattern charts,
 * viewports, paged viewports and comment frames. The shapes they add go back to the caller in out
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Web;
using SpreadsheetGear;
using SpreadsheetGear.Shapes;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Web.Core;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View.SmallMultipleCharts;
using TalmeVio.Web.SpreadsheetFunctions.MicroChartFunctions;
using Range = TalmeVio.Model.Range;
using CellParameter = TalmeVio.Web.Mvc.Model.CellParameter;
using PasteOperation = SpreadsheetGear.PasteOperation;
using PasteType = SpreadsheetGear.PasteType;

namespace TalmeVio.Web.Mvc.View
{
	public partial class WebRendererWS : IRendererWS
	{
		/// <summary>
		/// Returns default(T) and a null reportName when the parameter check says the report need
		/// not run; otherwise renders inside the PrepareStaticWorkbook scope and returns the
		/// callback's result.
		/// </summary>
		T ConditionallyGetExcel<T>(
			Func<IWorkbook, T> render,
			RangeRenderType renderType,
			IEnumerable<string> sheetNames,
			string mustBeTrueParamName,
			string emailAddressesParamName,
			bool convertFormulasToValues,
			out string emailAddressesValue,
			out string reportName)
		{
			Boolean mustClosePopups;

			if (!PrepareAndCheckReportForRender(renderType, mustBeTrueParamName, emailAddressesParamName, out emailAddressesValue))
			{
				reportName = null;
				return default;
			}

			// Popups are closed only for the PDFOrPPT render type.
			mustClosePopups = renderType == RangeRenderType.PDFOrPPT;

			// Everything below runs while the object returned here is alive, and it is disposed on
			// every exit from the block.
			using (PrepareStaticWorkbook(
				false,
				mustClosePopups,
				false,
				convertFormulasToValues,
				Web.Core.AppSettings.InlineMicrochartsExcelFixed,
				false,
				true))
			{
				// The book's original calculation mode is put back for the render; the workbook
				// set is switched to Manual again once the callback returns.
				if (Book.Workbook.WorkbookSet.Calculation != Book.OriginalCalculationMode) { Book.Workbook.WorkbookSet.Calculation = Book.OriginalCalculationMode; }
				IWorkbook PreparedWorkbook = Book.Workbook;

				// Create a new book with the selected sheets
				if (sheetNames != null && sheetNames.Count() > 0)
				{
					PreparedWorkbook = CreateBookWithSheets(sheetNames);
				}
				else if (Book.Permissions.IsAllowed[BookPermissions.SaveToExcelActiveSheetOnly] == PermissionAllowed.Allowed)
				{
					PreparedWorkbook = CreateBookWithActiveSheetOnly();
				}

				// If a helper returned null, the live workbook is rendered instead.
				if (PreparedWorkbook == null)
				{
					PreparedWorkbook = Book.Workbook;
				}

				Book.Calculate();

				T Result;

				// The callback runs only inside the WorkbookProtectionHandler scope, which is
				// disposed as soon as it returns.
				using (new WorkbookProtectionHandler(Book))
				{
					Result = render(PreparedWorkbook);
				}

				if (Book.Workbook.WorkbookSet.Calculation != Calculation.Manual) { Book.Workbook.WorkbookSet.Calculation = Calculation.Manual; }

				// Stays null when the book has no WebDownloadFilename.
				reportName = Book.WebDownloadFilename?.Value;

				return Result;
			}
		}

		/// <summary>
		/// Runs the same preparation and parameter check with the TreeMap render type, but renders
		/// nothing.
		/// </summary>
		public Boolean CheckReportParameters(string mustBeTrueParamName, string emailAddressesParamName, out string emailAddressesValue)
		{
			return PrepareAndCheckReportForRender(RangeRenderType.TreeMap, mustBeTrueParamName, emailAddressesParamName, out emailAddressesValue);
		}

		/// <summary>
		/// Captures the request's HttpContext so that ContextRequired requests raised during
		/// PrepareReport get it. The handler is removed in finally, even on the early false return.
		/// </summary>
		Boolean PrepareAndCheckReportForRender(
			RangeRenderType renderType,
			string mustBeTrueParamName,
			string emailAddressesParamName,
			out string emailAddressesValue)
		{
			HttpContext ctx = HttpContext.Current;
			EventHandler<EventArgsWithReturnValue<HttpContext>> onContextRequired = delegate (object sender, EventArgsWithReturnValue<HttpContext> e)
			{
				e.Value = ctx;
			};

			try
			{
				Book.ContextRequired += onContextRequired;

				// Prepare for rendering
				RenderType = renderType;
				PrepareReport(true);

				// Check mustbetrue var - must be true to run the report, email param to get the e-mail addresses
				emailAddressesValue = null;

				// Returns false only when the named parameter is a CellParameter holding a logical
				// false. A missing parameter, a different type or a non-logical value lets the
				// report run.
				if (mustBeTrueParamName != null)
				{
					if (Book.Parameters[mustBeTrueParamName] is CellParameter MustBeTrueVar
						&& MustBeTrueVar.Range.ValueType == CellValueTypes.Logical
						&& !(bool)MustBeTrueVar.Range.Value)
					{
						// Return with false as report does not 'need' to run
						return false;
					}
				}

				// emailAddressesValue stays null unless the parameter exists and its cell holds
				// text.
				if (emailAddressesParamName != null)
				{
					if (Book.Parameters[emailAddressesParamName] is CellParameter EmailParam
						&& EmailParam.Range.ValueType == CellValueTypes.Text)
					{
						emailAddressesValue = (string)EmailParam.Range.Value;
					}
				}

				return true;
			}
			finally
			{
				Book.ContextRequired -= onContextRequired;
			}
		}

		/// <summary>
		/// Clones the book and copies the active sheet's formats onto the clone's active worksheet.
		/// It then deletes every sheet whose name differs ordinally and case-sensitively from the
		/// active sheet's name.
		/// </summary>
		IWorkbook CreateBookWithActiveSheetOnly()
		{
			string activeSheetName = Book.Workbook.ActiveSheet.Name;
			IWorkbook ret = Book.CloneWorkbook(Context);

			if (ret.ActiveWorksheet != null)
			{
				Book.Workbook.ActiveWorksheet.Cells.Copy(ret.ActiveWorksheet.Cells, PasteType.Formats, PasteOperation.None, true, false);
			}

			// Walks backwards so each Delete shifts only sheets that were already checked.
			for (int i = ret.Sheets.Count - 1; i >= 0; i--)
			{
				if (ret.Sheets[i].Name != activeSheetName)
				{
					ret.Sheets[i].Delete();
				}
			}

			return ret;
		}

		/// <summary>
		/// Copies formats only for names found as worksheets in both the source and the clone;
		/// unknown names are skipped. Clone sheets whose names are not in the list are then
		/// deleted.
		/// </summary>
		IWorkbook CreateBookWithSheets(IEnumerable<string> sheetNames)
		{
			IWorkbook ret = Book.CloneWorkbook(Context);

			foreach (string sheetName in sheetNames)
			{
				SpreadsheetGear.IWorksheet SourceSheet = Book.Workbook.Sheets[sheetName] as SpreadsheetGear.IWorksheet;
				SpreadsheetGear.IWorksheet DestinationSheet = ret.Sheets[sheetName] as SpreadsheetGear.IWorksheet;

				if (SourceSheet != null && DestinationSheet != null)
				{
					SourceSheet.Cells.Copy(DestinationSheet.Cells, PasteType.Formats, PasteOperation.None, true, false);
				}
			}

			for (int i = ret.Sheets.Count - 1; i >= 0; i--)
			{
				// Matching here ignores case, so a request for "sales" keeps a sheet named
				// "Sales".
				if (!sheetNames.Contains(ret.Sheets[i].Name, StringComparer.OrdinalIgnoreCase))
				{
					ret.Sheets[i].Delete();
				}
			}

			return ret;
		}

		/// <summary>
		/// Always creates both lists, but adds images only when MicrochartsActive is false. The
		/// Excel colour table and the viewport source areas are built once and shared by every
		/// sheet.
		/// </summary>
		private void AddMicrochartImages(bool forPrinting, bool MicrochartsActive, out List<ReplacedFormula> MCFormulae, out List<IShape> Shapes, bool textIncellCharts, bool supportsNegativeInlineFont)
		{
			MCFormulae = new List<ReplacedFormula>();
			Shapes = new List<IShape>();
			int[] ExcelColours = MicroChartRenderer.GetExcelColours(Book.Workbook);

			if (!MicrochartsActive)
			{
				Dictionary<string, List<Rectangle>> viewportSourceAreas = GetViewportSourceAreas();

				foreach (WebSheet Sheet in Book.WebSheets)
				{
					AddMicrochartImages(forPrinting, Sheet, MCFormulae, Shapes, textIncellCharts, ExcelColours, supportsNegativeInlineFont, viewportSourceAreas);
				}
			}
		}

		/// <summary>
		/// For each visible web sheet, collects the ranges read by its plain, triggered,
		/// paged-nested and annotated viewports, keyed by sheet name without regard to case.
		/// </summary>
		private Dictionary<string, List<Rectangle>> GetViewportSourceAreas()
		{
			Dictionary<string, List<Rectangle>> areas = new Dictionary<string, List<Rectangle>>(StringComparer.OrdinalIgnoreCase);

			foreach (Worksheet Sheet in Book.WebSheets.Where(s => s.Visible == Worksheet.Visibility.Visible))
			{
				foreach (var viewport in Sheet.Viewports)
				{
					AddViewportSourceArea(areas, viewport);
				}

				foreach (var viewport in Sheet.ViewportsWithTrigger)
				{
					AddViewportSourceArea(areas, viewport.Viewport);
				}

				foreach (var viewport in Sheet.PagedViewports)
				{
					foreach (var nestedViewport in viewport.Viewports)
					{
						AddViewportSourceArea(areas, nestedViewport);
					}
				}

				foreach (var viewport in Sheet.AnnotatedViewports)
				{
					AddSourceArea(areas, viewport.Range);
				}
			}

			return areas;
		}

		/// <summary>
		/// Skips null viewports and viewports not based on a range.
		/// </summary>
		private static void AddViewportSourceArea(Dictionary<string, List<Rectangle>> areas, Viewport viewport)
		{
			if (viewport?.IsBasedOnRange != true)
			{
				return;
			}

			AddSourceArea(areas, viewport.Range);
		}

		/// <summary>
		/// Skips ranges with no sheet name and invalid ranges; one sheet can gather several areas.
		/// </summary>
		private static void AddSourceArea(Dictionary<string, List<Rectangle>> areas, Range range)
		{
			string sheetName = range?.Worksheet?.Name;
			if (String.IsNullOrEmpty(sheetName) || !range.IsValid)
			{
				return;
			}

			if (!areas.TryGetValue(sheetName, out List<Rectangle> sourceAreas))
			{
				sourceAreas = new List<Rectangle>();
				areas.Add(sheetName, sourceAreas);
			}

			// X is the column and Y the row, so CellGrid points can be tested directly. A 3-row by
			// 5-column range at row 4, column 2 becomes Rectangle(2,4,5,3), which holds columns
			// 2–6 and rows 4–6.
			sourceAreas.Add(new Rectangle(range.Column, range.Row, range.ColumnCount, range.RowCount));
		}

		/// <summary>
		/// A null list means the sheet has no source areas, so the result is false.
		/// </summary>
		private static Boolean IsInSourceArea(List<Rectangle> sourceAreas, Point cell)
		{
			if (sourceAreas == null)
			{
				return false;
			}

			foreach (var area in sourceAreas)
			{
				if (area.Contains(cell))
				{
					return true;
				}
			}

			return false;
		}

		private void AddMicrochartImages(bool forPrinting, WebSheet sheet, List<ReplacedFormula> MCFormulae, List<IShape> Shapes, bool textIncellCharts, int[] excelColours, bool supportsNegativeInlineFont, Dictionary<string, List<Rectangle>> viewportSourceAreas)
		{
			SpreadsheetGear.IWorksheet wSheet = Book.Workbook.Worksheets[sheet.Name];
			// Repeater sheets count as visible. On other hidden sheets, only cells inside a
			// viewport source area get images.
			Boolean visibleSheet = (wSheet.Visible == SheetVisibility.Visible || sheet.IsRepeater);
			List<Rectangle> sourceAreas = null;
			if (!visibleSheet)
			{
				viewportSourceAreas.TryGetValue(sheet.Name, out sourceAreas);
			}

			foreach (KeyValuePair<Point, CellInfo> infoKey in sheet.CellGrid)
			{
				WebCellInfo info = (WebCellInfo)infoKey.Value;

				if (info == null)
				{
					continue;
				}

				if ((info.CellContentType & WebCellInfo.CellContentTypes.MicrochartFormula) == WebCellInfo.CellContentTypes.MicrochartFormula ||
					(info.CellContentType & WebCellInfo.CellContentTypes.MicrochartImage) == WebCellInfo.CellContentTypes.MicrochartImage)
				{
					Boolean done = false;
					// CellGrid keys hold the column in X and the row in Y, while Cells is indexed
					// row first.
					IRange cell = wSheet.Cells[infoKey.Key.Y, infoKey.Key.X];

					// The original cell is recorded in ReplacedFormula before it is changed. This
					// happens for formula cells whether or not the sheet is visible.
					if ((info.CellContentType & WebCellInfo.CellContentTypes.MicrochartFormula) == WebCellInfo.CellContentTypes.MicrochartFormula && !done)
					{
						// Replace the formula string and remember its position - each call to RenderImage could lead to a different function
						MCFormulae.Add(new ReplacedFormula(cell, Book.FuncRuntime.ListSeparator));
						done = true;

						if (cell.ValueType == SpreadsheetGear.ValueType.Text)
						{
							// Text equal to the marker compared here is cleared; any other text is
							// kept as a literal through the leading apostrophe.
							if (((string)cell.Value) == "ᝬ")
							{
								// This prevents that stuff we change from being regular formulas
								cell.Value = null;
							}
							else
							{
								// Fallback to hard value
								// Since we cannot set the formula in a readable format, we make the string a hard value
								cell.Formula = "'" + (string)cell.Value;
							}
						}
						else
						{
							// Remove _XLFN version if set
							cell.Value = cell.Value;
						}
					}

					// Images are added only on visible sheets or in viewport source areas, and
					// cells in hidden rows or columns are skipped.
					if ((info.CellContentType & WebCellInfo.CellContentTypes.MicrochartImage) == WebCellInfo.CellContentTypes.MicrochartImage)
					{
						if (visibleSheet || IsInSourceArea(sourceAreas, infoKey.Key))
						{
							// Check column and row are visible (if DynamicRange has specified hiding)
							if (sheet.ColumnHidden(cell) || sheet.RowHidden(cell))
							{
								continue;
							}

							// Convert the cell content into a hardcoded value to keep it out of the way
							if (!done)
							{
								MCFormulae.Add(new ReplacedFormula(cell, Book.FuncRuntime.ListSeparator));
								done = true;
								cell.Value = null;
							}

							// Text mode writes the chart as formatted characters instead of a
							// picture, then skips the image path through continue.
							if (textIncellCharts)
							{
								InCellFormatterCollection InlineValue = Book.FuncRuntime.RenderForInlinePdf(sheet.Name, infoKey.Key.X, infoKey.Key.Y);
								// Without support for negative fonts, the no-negative-font variant
								// is preferred, then InlineFormats, then the collection itself.
								if (!supportsNegativeInlineFont)
								{
									InlineValue = InlineValue.InlineFormatsNoNegativeFont ?? InlineValue.InlineFormats ?? InlineValue;
								}
								else
								{
									InlineValue = InlineValue.InlineFormats ?? InlineValue;
								}

								cell.Value = InlineValue.Value;
								cell.Font.Name = InlineValue.FontName;
								cell.Font.Bold = false;
								cell.Font.Italic = false;

								foreach (InCellFormatter form in (List<InCellFormatter>)InlineValue)
								{
									// From is 1-based and GetCharacters is 0-based. From 3 with
									// Length 2 styles the third and fourth characters.
									var characters = cell.GetCharacters(form.From - 1, form.Length);
									characters.Font.Color = SpreadsheetGear.Color.FromArgb(
										InCellChartImageRenderer.GetColourFromExcelColor(form.Colour, excelColours).ToArgb());
									if (form.FontSize > 0)
									{
										characters.Font.Size = form.FontSize;
									}
									if (!String.IsNullOrEmpty(form.FontName))
									{
										characters.Font.Name = form.FontName;
									}
									if (form.Bold)
									{
										characters.Font.Bold = form.Bold;
									}
								}

								continue;
							}

							// Otherwise the chart is rendered as a bitmap into memory and added
							// borderless at the aligned position. An empty stream adds nothing.
							using (MemoryStream ms = new MemoryStream())
							{
								RectangleF Position = GetMicrochartImagePosition(wSheet, infoKey.Key, info, cell);
								Book.FuncRuntime.RenderImage(sheet.Name, infoKey.Key.X, infoKey.Key.Y, ms, ImageFormat.Bmp);

								if (ms != null && ms.Length > 0)
								{
									IShape shp = wSheet.Shapes.AddPicture(ms.ToArray(), Position.Left, Position.Top, Position.Width, Position.Height);
									shp.Line.Visible = false;
									Shapes.Add(shp);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Starts from the cell's top-left corner in points. The size is either the function's
		/// fixed size or the span of the merge area, and the image is then shifted according to the
		/// cell's alignment.
		/// </summary>
		private RectangleF GetMicrochartImagePosition(IWorksheet ws, Point p, WebCellInfo info, IRange cell)
		{
			float X, Y;
			float Width, Height;
			// adjust is one pixel expressed in points: with a ratio of 4/3 it is 0.75.
			float adjust = 1f / Book.WindowInfo.PointToPixelRatio;

			X = (float)ws.WindowInfo.ColumnToPoints(p.X);
			Y = (float)ws.WindowInfo.RowToPoints(p.Y);

			if (info.FunctionInfo.Size == SizeF.Empty)
			{
				// Width of the cell merge area in Excel points
				Width = (float)(ws.WindowInfo.ColumnToPoints(p.X + cell.MergeArea.ColumnCount) - X);
				// Height of the cell merge area in Excel points
				Height = (float)(ws.WindowInfo.RowToPoints(p.Y + cell.MergeArea.RowCount) - Y);
			}
			else
			{
				Width = info.FunctionInfo.Size.Width;
				Height = info.FunctionInfo.Size.Height;
			}

			switch (cell.HorizontalAlignment)
			{
				case HAlign.Center:
					// For a merge width of 60 and an image width of 40, X moves 10 to the right.
					X += (float)((cell.MergeArea.Width - Width) / 2);
					break;

				case HAlign.Right:
					X += (float)(cell.MergeArea.Width - Width - adjust);
					break;

				// Left and every other alignment leave a one-pixel inset.
				default:
					X += adjust;
					break;
			}

			switch (cell.VerticalAlignment)
			{
				case VAlign.Center:
					Y += (float)((cell.MergeArea.Height - Height) / 2);
					break;

				case VAlign.Top:
					Y += adjust;
					break;

				// Bottom and every other alignment place the image against the lower edge, less
				// one pixel.
				default:
					Y += (float)(cell.MergeArea.Height - Height - adjust);
					break;
			}

			return new RectangleF(
				X,
				Y,
				Width,
				Height);
		}

		/// <summary>
		/// When small multiples are active, Shapes is null and no images are added; dashboard
		/// sheets are skipped.
		/// </summary>
		private void AddSmallMultipleImages(bool forPrinting, bool SmallMultiplesActive, out List<IShape> Shapes)
		{
			if (SmallMultiplesActive)
			{
				Shapes = null;
				return;
			}

			Shapes = new List<IShape>();

			foreach (WebSheet Sheet in Book.WebSheets)
			{
				if (!Sheet.IsDashboard)
				{
					AddSmallMultipleImages(forPrinting, Sheet, Shapes);
				}
			}
		}

		private void AddSmallMultipleImages(bool forPrinting, WebSheet sheet, List<IShape> Shapes)
		{
			IWorksheet WorkingSheet = sheet.Worksheet;

			// Skips hidden charts, charts without PrintObject when printing, and charts the book
			// reports as requiring rendering. Images that give no bytes add nothing.
			foreach (TalmeVio.Model.SmallMultipleChart chart in sheet.SmallMultipleCharts)
			{
				if (((TalmeVio.Web.Mvc.Model.SmallMultipleChart)chart).Hidden) { continue; }
				if (forPrinting && !chart.PrintObject) { continue; }
				if (Book.SmallMultipleChartRequiresRendering((TalmeVio.Web.Mvc.Model.SmallMultipleChart)chart)) { continue; }

				ImageRenderer renderer = new ImageRenderer(DataEngine, Book, (TalmeVio.Web.Mvc.Model.SmallMultipleChart)chart);
				using (var img = renderer.Render())
				{
					if (img != null && TryGetBytes(img, out byte[] Bytes))
					{
						var Fixed = AdjustFloatingObjectForSSG(sheet, (TalmeVio.Web.Mvc.Model.SmallMultipleChart)chart);
						Shapes.Add(WorkingSheet.Shapes.AddPicture(Bytes, Fixed.Left, Fixed.Top, Fixed.Width, Fixed.Height));
					}
				}
			}
		}

		/// <summary>
		/// Works like the small-multiple path: null when active, dashboards skipped.
		/// </summary>
		private void AddTreemapImages(bool forPrinting, bool TreemapsActive, out List<IShape> Shapes)
		{
			if (TreemapsActive)
			{
				Shapes = null;
				return;
			}

			Shapes = new List<IShape>();

			foreach (WebSheet Sheet in Book.WebSheets)
			{
				if (!Sheet.IsDashboard)
				{
					AddTreemapImages(forPrinting, Sheet, Shapes);
				}
			}
		}

		private void AddTreemapImages(bool forPrinting, WebSheet sheet, List<IShape> Shapes)
		{
			IWorksheet WorkingSheet = sheet.Worksheet;

			// Uses the same skip rules as small multiples; the renderer gets the forPrinting flag.
			foreach (TalmeVio.Model.Treemap chart in sheet.Treemaps)
			{
				if (((TalmeVio.Web.Mvc.Model.Treemap)chart).Hidden) { continue; }
				if (forPrinting && !chart.PrintObject) { continue; }
				if (Book.TreemapRequiresRendering((TalmeVio.Web.Mvc.Model.Treemap)chart)) { continue; }

				TreemapImageWebRenderer renderer = new TreemapImageWebRenderer(Book, chart, forPrinting, false);
				using (var img = renderer.Render())
				{
					if (img != null && TryGetBytes(img, out byte[] Bytes))
					{
						var Fixed = AdjustFloatingObjectForSSG(sheet, (TalmeVio.Web.Mvc.Model.Treemap)chart);
						Shapes.Add(WorkingSheet.Shapes.AddPicture(Bytes, Fixed.Left, Fixed.Top, Fixed.Width, Fixed.Height));
					}
				}
			}
		}

		/// <summary>
		/// Matches each shape to a chart by exact name, else by the first chart whose name ends
		/// with the shape's name. Charts with no series are skipped. Returns the original shapes
		/// that were hidden, while Shapes receives the pictures added over them.
		/// </summary>
		private List<IShape> AddPatternChartImages(bool XL3ObjectsActive, out List<IShape> Shapes, Boolean staticCharts)
		{
			Shapes = new List<IShape>();
			List<IShape> Remove = new List<IShape>();

			foreach (WebSheet Sheet in Book.WebSheets)
			{
				foreach (IShape shp in Sheet.Worksheet.Shapes)
				{
					var chart = Sheet.Charts[shp.Name] ?? Sheet.Charts.FirstOrDefault(c => c.Name.EndsWith(shp.Name));

					if (chart == null || chart.SeriesCollection.Count <= 0) { continue; }

					var patternRenderer = new ChartPolyfillRenderer(Book, chart, shp);
					// Polyfills force an overlay image; staticCharts forces one for every matched
					// chart.
					if (patternRenderer.HasPolyfills || staticCharts)
					{
						if (AddPatternChartImage(Sheet, XL3ObjectsActive, shp, patternRenderer, Shapes))
						{
							Remove.Add(shp);
						}
					}
				}
			}

			return Remove;
		}

		private Boolean AddPatternChartImage(
			WebSheet destSheet, bool XL3ObjectsActive, IShape chartshape, ChartPolyfillRenderer patternRenderer, List<IShape> Shapes)
		{
			// Zoom 300 together with factor 3 renders the chart at triple scale. The zoom is put
			// back after RestoreChart.
			int oldPct = destSheet.Worksheet.WindowInfo.Zoom;
			destSheet.Worksheet.WindowInfo.Zoom = 300;

			try
			{
				patternRenderer.PrepareChart(3);

				SpreadsheetGear.Drawing.Image img = new SpreadsheetGear.Drawing.Image(chartshape);
				img.BackgroundBrush = Brushes.Transparent;
				Book.Calculate();

				// The PNG is placed at the chart's own position and size so that it covers the
				// chart exactly.
				using (Bitmap imgBmp = img.GetBitmap())
				using (Bitmap updated = patternRenderer.UpdateImage(imgBmp, 3))
				{
					// Copy to truly overlay the pic on the chart
					IShape addChart = destSheet.Worksheet.Shapes.AddPicture(
						updated.GetBytes(ImageFormat.Png), chartshape.Left, chartshape.Top, chartshape.Width, chartshape.Height);
					addChart.Line.Visible = false;
					Shapes.Add(addChart);
				}
			}
			finally
			{
				patternRenderer.RestoreChart();
			}

			destSheet.Worksheet.WindowInfo.Zoom = oldPct;

			// Returns true only when this call hid a visible chart shape. A chart that was already
			// hidden returns false and is not added to the removal list.
			Boolean mark = false;
			if (chartshape.Visible)
			{
				chartshape.Visible = false;
				mark = true;
			}

			return mark;
		}

		/// <summary>
		/// Puts every viewport of non-dashboard sheets on a work list. Hidden entries are popped
		/// here, and visible ones are handed to AddViewPortImage together with the whole list.
		/// </summary>
		private void AddViewPortImages(bool XL3ObjectsActive, bool forPrinting, out List<IShape> Shapes)
		{
			Shapes = new List<IShape>();
			List<WebViewport> remaingViewPorts = new List<WebViewport>();
			Book.WebSheets.Where(sh => !sh.IsDashboard).ForEach(sh => remaingViewPorts.AddRange(((WebSheet)sh).Viewports.Cast<WebViewport>()));
			var renderer = new ViewportImageRenderer(DataEngine, Book);

			// The loop ends only if AddViewPortImage removes at least the entry at index 0 on each
			// call.
			while (remaingViewPorts.Count > 0)
			{
				if (remaingViewPorts[0].Hidden == false)
				{
					renderer.AddViewPortImage(XL3ObjectsActive, remaingViewPorts[0], remaingViewPorts, Shapes, forPrinting);
				}
				else
				{
					remaingViewPorts.RemoveAt(0);
				}
			}
		}

		/// <summary>
		/// Keeps only paged viewports that are not hidden and, when printing, have PrintObject set.
		/// The renderer gets the Shapes list and adds to it.
		/// </summary>
		private void AddPagedViewPortImages(bool XL3ObjectsActive, bool forPrinting, out List<IShape> Shapes)
		{
			Shapes = new List<IShape>();

			var viewports = Book.WebSheets
				.Where(sheet => !sheet.IsDashboard)
				.SelectMany(sheet => sheet.PagedViewports.Cast<WebPagedViewport>(), (sheet, pvp) => new { sheet, pvp })
				.Where(a => !a.pvp.Hidden && (!forPrinting || a.pvp.PrintObject))
				.Select(a => a.pvp);

			var renderer = new PagedViewportImageRenderer(DataEngine, Book, Shapes);

			foreach (var viewport in viewports)
			{
				renderer.AddPagedViewPortImage(viewport);
			}
		}

		/// <summary>
		/// Unlike the other image paths, this one includes dashboard sheets.
		/// </summary>
		private void AddCommentFrameImages(bool forPrinting, bool XL3ObjectsActive, out List<IShape> Shapes)
		{
			Shapes = new List<IShape>();

			foreach (WebSheet sheet in Book.WebSheets)
			{
				foreach (TalmeVio.Model.CommentFrame frame in sheet.CommentFrames)
				{
					AddCommentFrameImage(forPrinting, sheet, frame, Shapes);
				}
			}
		}

		private void AddCommentFrameImage(bool forPrinting, WebSheet sheet, TalmeVio.Model.CommentFrame frame, List<IShape> Shapes)
		{
			if (((TalmeVio.Web.Mvc.Model.CommentFrame)frame).Hidden) { return; }
			if (forPrinting && !frame.PrintObject) { return; }
			IWorksheet WorkingSheet = sheet.Worksheet;
			// Printing uses the server's print DPI; otherwise the book window's DPI is used.
			int dpi = forPrinting ? ServerSettings.PrintDpi : this.Book.WindowInfo.Dpi;

			CommentFrameImageRenderer renderer = new CommentFrameImageRenderer(DataEngine, sheet.Workbook, frame, dpi, forPrinting);
			// The same adjusted rectangle sets both the rendered image size and where the picture
			// is placed.
			RectangleF Fixed = AdjustFloatingObjectForSSG(sheet, (TalmeVio.Web.Mvc.Model.CommentFrame)frame);
			IShape newShape = WorkingSheet.Shapes.AddPicture(renderer.GetImage(Fixed.Width, Fixed.Height), Fixed.Left, Fixed.Top, Fixed.Width, Fixed.Height);
			newShape.Line.Visible = false;
			Shapes.Add(newShape);
		}
	}
}
