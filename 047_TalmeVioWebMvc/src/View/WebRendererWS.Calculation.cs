/*
 * Refreshes the report objects of a web workbook and keeps the spreadsheet's calculation in step
 * with them. It renders query generators, freestyle reports and query tables, and picks a table
 * serialiser from the type of each table's query. It copies cell values into cell parameters and
 * autofits flagged rows and columns, shifting later content by the size change. It decides whether
 * an embedded object is needed by a set of sheets, and whether a workbook calculation must run
 * before a range is read. The fields m_DependenciesCalculated, m_DependencyItemsRunSinceCalculate
 * and m_RowColumnVisibleChangedDuringCalculate are shared between NeedToRunCalculate, Calculate
 * and OnCalculateDuringDependencies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SpreadsheetGear;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.PivotDefinition;
using TalmeVio.Data.Relational;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Extensions;
using IWorksheet = SpreadsheetGear.IWorksheet;
using TalmeVio.Model;
using TalmeVio.Model.Freestyle;
using TalmeVio.View;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View.Tabular;
using QueryTable = TalmeVio.Web.Mvc.Model.QueryTable;
using CellParameter = TalmeVio.Web.Mvc.Model.CellParameter;
using Subtotal = TalmeVio.Web.Mvc.Model.Subtotal;

namespace TalmeVio.Web.Mvc.View;

public partial class WebRendererWS : IRendererWS
{
	/// <summary>
	/// Serialises the generator inside a metrics scope and a timer, then tells the book it was
	/// rendered; the result is the serialiser's Changed flag.
	/// </summary>
	private bool RenderQueryGenerator(QueryGenerator gen)
	{
		using (WebReportMetrics.ReportObjectRefresh(_logger, ("object_type", "query_generator")))
		{
			using (_logger.InformationTimer("RefreshQueryGenerator {name} {guid}", gen.Caption, gen.Guid).WithCallerName())
			{
				QueryGeneratorSerialiser queryGeneratorSerialiser = new QueryGeneratorSerialiser(DataEngine, Book, gen);
				queryGeneratorSerialiser.Serialise();
				Book.QueryGeneratorRendered(gen);
				return queryGeneratorSerialiser.Changed;
			}
		}
	}

	/// <summary>
	/// Serialises only the report's data origin and returns true whatever the serialiser did.
	/// </summary>
	private bool RenderFreestyleReport(FreestyleReport freeRep)
	{
		new FreestyleReportSerialiser(DataEngine).Serialise(freeRep.DataOrigin);
		Book.FreestyleReportRendered(freeRep);
		return true;
	}

	/// <summary>
	/// Looks up the pager bound to the object on one axis and writes its cells when one is found;
	/// with no pager nothing happens.
	/// </summary>
	private void RefreshPager(IGuidObject obj, Data.ReportDefinition.Axes axis)
	{
		TalmeVio.Web.Mvc.Model.Pager webPager = (TalmeVio.Web.Mvc.Model.Pager)Book.FindPagerForReport(obj, axis);
		webPager?.OutputCells();
	}

	public TalmeVio.View.Tabular.TableSerialiser GetTableSerialiser(TalmeVio.Model.Table tbl)
	{
		return GetTableSerialiser(tbl, DataEngine, Book);
	}

	/// <summary>
	/// Tests the query's runtime type in a fixed order and returns the serialiser for the first
	/// type that matches. A query type not listed here throws NotImplementedException.
	/// </summary>
	public static TalmeVio.View.Tabular.TableSerialiser GetTableSerialiser(TalmeVio.Model.Table tbl, DataEngine de, WebBook book)
	{
		var worksheet = tbl.Location.Worksheet;
		if (tbl.Query is ODataQuery)
		{
			return new WebODataSerialiser(de, book, worksheet, tbl);
		}
		if (tbl.Query is RestQuery)
		{
			return new WebRestSerialiser(de, book, worksheet, tbl);
		}
		if (tbl.Query is Data.ReportDefinition.Report)
		{
			return new WebOlapTableSerialiser(de, book, worksheet, tbl);
		}
		if (tbl.Query is TabularReport)
		{
			return new WebTabularReportSerialiser(de, book, worksheet, tbl);
		}
		if (tbl.Query is SqlQuery)
		{
			return new WebSQLSerialiser(de, book, worksheet, tbl);
		}
		if (tbl.Query is JoinedQuery)
		{
			return new WebJoinedQuerySerialiser(de, book, worksheet, tbl);
		}
		if (tbl.Query is RangeTable)
		{
			return new WebRangeQuerySerialiser(de, book, worksheet, tbl);
		}
		if (tbl.Query is QueryStoredInDataSource)
		{
			return new WebQueryStoredInDataSourceSerialiser(de, book, worksheet, tbl);
		}
		throw new NotImplementedException();
	}

	/// <summary>
	/// Pushes the current cell values into every cell parameter whose range is usable; all other
	/// parameters are left alone.
	/// </summary>
	private void UpdateParameters()
	{
		foreach (TalmeVio.Model.Parameter parameter in Book.Parameters)
		{
			if (parameter is CellParameter cellParameter && cellParameter.RangeIsOK)
			{
				// Clipping to the used range avoids reading empty cells beyond it; with no overlap
				// the parameter gets a one-element array holding null.
				TalmeVio.Model.Range range = cellParameter.Range.Intersect(cellParameter.Range.Worksheet.UsedRange);
				object[] value;
				if (range == null)
				{
					value = new object[1];
				}
				else
				{
					object rangeValue = range.Value;
					if (rangeValue is object[,] cellValues)
					{
						List<object> values = new List<object>(cellValues.Length);
						int lastNonNullIndex = 0;
						int index = 0;
						// A two-dimensional array is enumerated row by row, so the flattened list
						// keeps reading order across the range.
						foreach (object item in cellValues)
						{
							values.Add(item);
							if (item != null)
							{
								lastNonNullIndex = index;
							}
							index++;
						}
						// Trailing nulls are trimmed. Example: [a, null, b, null, null] gives
						// lastNonNullIndex 2, so two items are removed, leaving [a, null, b]. If
						// every cell is null the index stays 0 and a single null is kept.
						if (lastNonNullIndex < values.Count - 1)
						{
							values.RemoveRange(lastNonNullIndex + 1, values.Count - 1 - lastNonNullIndex);
						}
						value = values.ToArray();
					}
					else
					{
						value = new object[1] { rangeValue };
					}
				}
				cellParameter.UpdateCurrentValue(value);
			}
		}
	}

	/// <summary>
	/// The base renderer names no grids; derived renderers can override this to return some.
	/// </summary>
	protected virtual List<Grid> GetGridsWithMembersRequired()
	{
		return new List<Grid>();
	}

	/// <summary>
	/// Runs each dirty query table on every sheet and appends the ones that ran to the caller's
	/// list. Then it renders the tables flagged by RunSql and does a single book calculation if
	/// anything refreshed.
	/// </summary>
	private void PrepareQueryTables(TalmeVio.Model.Pager.PagerRenderTypes pagerRenderType, List<QueryTable> QueriesRan)
	{
		bool refreshed = false;
		foreach (WebSheet worksheet in Book.Worksheets)
		{
			IWorksheet workbookSheet = Book.Workbook.Worksheets[worksheet.Name];
			foreach (QueryTable queryTable in worksheet.QueryTables)
			{
				if (RunQueryTable(worksheet, workbookSheet, queryTable))
				{
					refreshed = true;
					QueriesRan.Add(queryTable);
				}
			}
		}
		TalmeVio.Model.Table[] tablesRefreshedByRunSql = Book.GetTablesRefreshedByRunSql();
		if (tablesRefreshedByRunSql.Length != 0)
		{
			foreach (TalmeVio.Model.Table tbl in tablesRefreshedByRunSql)
			{
				RenderTable(tbl, pagerRenderType);
				refreshed = true;
			}
		}
		// The RunSql set is cleared even when it was empty, so the next pass starts with nothing
		// pending.
		Book.ClearTablesRefreshedByRunSql();
		if (refreshed)
		{
			Book.Calculate();
		}
		// Dirty flags are reset only after the calculation, and for every entry in the list,
		// including entries that were in it before this call.
		foreach (QueryTable item in QueriesRan)
		{
			item.IsDirty = false;
		}
	}

	private bool RunQueryTable(WebSheet ws, IWorksheet worksheet, QueryTable qt)
	{
		// Parameter reference values are read from the sheet before the dirty test, so they are
		// refreshed even when the table is not rerun.
		qt.Parameters.GetReferenceValues(worksheet);
		if (!qt.IsDirty)
		{
			return false;
		}
		using (WebReportMetrics.ReportObjectRefresh(_logger, ("object_type", "query_table")))
		{
			using (_logger.InformationTimer("RefreshQueryTable {name}", qt.Name).WithCallerName())
			{
				qt.SerializeToWorksheet(worksheet, Requery: true, ws);
				QueryTableRendered(qt, worksheet);
				return true;
			}
		}
	}

	/// <summary>
	/// Refreshes the row and column pagers, builds the grid's charts, then notifies the book and
	/// applies result links. The grid is recorded in m_GridsRenderedInPrepare only while that list
	/// exists.
	/// </summary>
	protected void GridRendered(Grid grd)
	{
		RefreshPager(grd, Data.ReportDefinition.Axes.Rows);
		RefreshPager(grd, Data.ReportDefinition.Axes.Columns);
		CreateGridCharts(grd);
		Book.GridRendered(grd);
		Book.ApplyResultLinks(grd);
		m_GridsRenderedInPrepare?.Add(grd);
	}

	protected void QueryTableRendered(QueryTable qt, IWorksheet worksheet)
	{
		if (qt.AdjustColumnWidth)
		{
			// The autofit starts at the first column of the table's named range and spans the
			// table's column count.
			IRange refersToRange = qt.GetNamedRange(worksheet).RefersToRange;
			Book.Worksheets[worksheet.Name].AutoFitColumns(refersToRange.Column, qt.Columns);
		}
	}

	/// <summary>
	/// Autofits the flagged columns and then the flagged rows of every sheet. Each size change also
	/// moves later content by the same amount, so objects placed after the resized column or row
	/// stay aligned.
	/// </summary>
	protected void AutoFit()
	{
		foreach (WebSheet worksheet in Book.Worksheets)
		{
			worksheet.RecalcMicrochartColumnWidths();
			if (worksheet.ColumnsToAutoFit != null && worksheet.ColumnsToAutoFit.Count > 0)
			{
				int[] columnIndexes = worksheet.ColumnsToAutoFit.ToArray();
				foreach (int column in columnIndexes)
				{
					// Indexes beyond the workbook's column limit are skipped rather than
					// addressed.
					if (column >= Book.Workbook.WorkbookSet.MaxColumns)
					{
						continue;
					}
					IWorksheet workbookSheet = Book.Workbook.Worksheets[worksheet.Name];
					IRange entireColumn = workbookSheet.Cells[0, column].EntireColumn;
					float oldWidth = worksheet.ColumnWidth(entireColumn);
					// Hidden columns keep their width.
					if (worksheet.ColumnHidden(entireColumn))
					{
						continue;
					}
					entireColumn.AutoFit();
					float newWidth = (float)entireColumn.Width;
					if (worksheet.ColumnInfo.TryGetValue(column, out var columnInfo) && columnInfo.MaxIndentLevel > 0)
					{
						// Indentation is not covered by the spreadsheet autofit, so the pixels for
						// the deepest indent are converted to points and added.
						newWidth += Book.WindowInfo.PixelToPoint(CssWriter.GetIndentPixels(columnInfo.MaxIndentLevel));
					}
					if (worksheet.MicrochartColumnWidths.TryGetValue(column, out var microchartWidth))
					{
						// The microchart width plus the cell's horizontal padding, converted from
						// pixels to points, wins if it is wider than the fitted text.
						microchartWidth += ((BoxModelElement)DefaultCssCellPadding).Width / Book.WindowInfo.PointToPixelRatio;
						if (microchartWidth > newWidth)
						{
							newWidth = microchartWidth;
						}
					}
					if (Math.Abs(newWidth - oldWidth) > 0.001)
					{
						worksheet.SetColumnWidth(entireColumn, newWidth);
						// The offset is the old width plus the widths of all columns to the left,
						// which is the point where the column's right edge used to be. Example:
						// columns 0 and 1 at 50 points each and column 2 going from 40 to 60 give
						// an offset of 140, and 20 points are inserted there. Columns resized
						// earlier in this loop count at their new width.
						float offset = oldWidth;
						for (int j = 0; j < column; j++)
						{
							offset += worksheet.ColumnWidth(workbookSheet.Cells[0, j]);
						}
						worksheet.InsertHorizontalSpace(offset, newWidth - oldWidth, WebSheet.SpaceInsertionMode.MovingRange);
					}
				}
			}
			if (worksheet.RowsToAutoFit != null && worksheet.RowsToAutoFit.Count > 0)
			{
				// The column widths returned here are written back after each row, because the row
				// autofit can change them.
				Dictionary<int, double> correctColumnWidths = worksheet.SetCorrectColumnWidths();
				int[] rowIndexes = worksheet.RowsToAutoFit.ToArray();
				foreach (int row in rowIndexes)
				{
					if (row >= Book.Workbook.WorkbookSet.MaxRows)
					{
						continue;
					}
					IWorksheet workbookSheet = Book.Workbook.Worksheets[worksheet.Name];
					IRange entireRow = workbookSheet.Cells[row, 0].EntireRow;
					float oldHeight = worksheet.RowHeight(entireRow);
					if (!worksheet.RowHidden(entireRow))
					{
						entireRow.AutoFit();
						// Heights are rounded up and then padded by a tenth, less one, with
						// integer division. Example: 25 becomes 25 + 2 - 1 = 26, 15 stays 15, and
						// 8 becomes 7.
						float newHeight = (float)Math.Ceiling(entireRow.Height);
						if (Math.Abs(newHeight - oldHeight) > 0.1)
						{
							newHeight += (int)newHeight / 10 - 1;
							worksheet.SetRowHeight(entireRow, newHeight);
							float offset = oldHeight;
							for (int l = 0; l < row; l++)
							{
								offset += worksheet.RowHeight(workbookSheet.Cells[l, 0]);
							}
							worksheet.InsertVerticalSpace(offset, newHeight - oldHeight, WebSheet.SpaceInsertionMode.MovingRange);
						}
					}
					foreach (KeyValuePair<int, double> item in correctColumnWidths)
					{
						worksheet.Worksheet.Cells[0, item.Key].ColumnWidth = item.Value;
					}
				}
			}
			// Emptying the collections means a later AutoFit call only handles columns and rows
			// flagged after this one.
			worksheet.ClearAutoFitCollections();
		}
	}

	private bool IsGridRequired(HashSet<string> sheets, Grid grd)
	{
		// The four Is...Required wrappers differ only in the selectors they pass: the sheet's
		// require-all flag for that kind of object, the sheet's list of those objects, and its set
		// of required Guids.
		return IsEmbeddedObjectRequired(sheets, grd, (WebSheet s) => s.RequiredObjects.AllGrids, (WebSheet s) => s.Grids, (WebSheet s) => s.RequiredObjects.Objects);
	}

	private bool IsTableRequired(HashSet<string> sheets, TalmeVio.Model.Table tbl)
	{
		return IsEmbeddedObjectRequired(sheets, tbl, (WebSheet s) => s.RequiredObjects.AllTables, (WebSheet s) => s.Tables, (WebSheet s) => s.RequiredObjects.Objects);
	}

	private bool IsQueryGeneratorRequired(HashSet<string> sheets, QueryGenerator gen)
	{
		return IsEmbeddedObjectRequired(sheets, gen, (WebSheet s) => s.RequiredObjects.AllQueryGenerators, (WebSheet s) => s.QueryGenerators, (WebSheet s) => s.RequiredObjects.Objects);
	}

	private bool IsFreestyleReportRequired(HashSet<string> sheets, FreestyleReport freeRep)
	{
		return IsEmbeddedObjectRequired(sheets, freeRep, (WebSheet s) => s.RequiredObjects.AllFreestyleReports, (WebSheet s) => s.FreestyleReports, (WebSheet s) => s.RequiredObjects.Objects);
	}

	/// <summary>
	/// Returns true as soon as any listed sheet needs the object: by requiring all objects of the
	/// kind, by naming its Guid, or through a valid viewport that shows it. An empty sheet set
	/// gives false. The require-all flag is checked only on the listed sheets, not on the sheets
	/// reached through viewports.
	/// </summary>
	private bool IsEmbeddedObjectRequired<T>(HashSet<string> sheets, T obj, Func<WebSheet, bool> getRequiresAll, Func<WebSheet, IList<T>> getSheetObjects, Func<WebSheet, HashSet<Guid>> getRequirements) where T : IGuidObject, IEmbeddedObject
	{
		foreach (string sheet in sheets)
		{
			WebSheet webSheet = Book.WebSheets[sheet];
			if (getRequiresAll(webSheet))
			{
				return true;
			}
			if (getRequirements(webSheet).Contains(obj.Guid))
			{
				return true;
			}
			foreach (WebViewport viewport in webSheet.AllViewports)
			{
				if (!viewport.IsValid)
				{
					continue;
				}
				if (viewport.Type == TalmeVio.Model.Viewport.Types.Floating)
				{
					// A floating viewport counts if its source sheet holds the object or lists the
					// object's Guid.
					WebSheet floatingSheet = Book.WebSheets[viewport.FloatingObjectSheetName];
					if (getSheetObjects(floatingSheet).Contains(obj) || getRequirements(floatingSheet).Contains(obj.Guid))
					{
						return true;
					}
				}
				else if (viewport.Range != null)
				{
					if (viewport.Range.IsValid)
					{
						WebSheet rangeSheet = (WebSheet)viewport.Range.Worksheet;
						if (getSheetObjects(rangeSheet).Contains(obj) || getRequirements(rangeSheet).Contains(obj.Guid))
						{
							return true;
						}
					}
					else if (!string.IsNullOrEmpty(viewport.Range.Name) && obj.NamedRanges.Any((ILinkedNamedRange onr) => onr.Scope == viewport.Range.NameScope && onr.Name == viewport.Range.Name))
					{
						return true;
					}
				}
			}
		}
		return false;
	}

	private List<string> GatherStrings(DependentItem item, ISheet sheet, string range, bool UseValueForBlanks)
	{
		// Drops any sheet prefix before '!'. With no '!' IndexOf returns -1, so the whole string
		// is used.
		string refersTo = range.Substring(range.IndexOf('!') + 1);
		if (sheet.Workbook.Names[refersTo] != null)
		{
			CalculateIfRequired(item, ReportInputTypes.DrivenRange);
		}
		IRange cells = sheet.EvaluateRange(range);
		if (cells == null)
		{
			return null;
		}
		if (!cells.HasFormulaDefined || cells.HasFormula)
		{
			// A calculation is asked for here too, unless the range has a defined formula with no
			// formula in it. NeedToRunCalculate stops a second calculation when nothing has run
			// since the first.
			CalculateIfRequired(item, ReportInputTypes.DrivenRange);
		}
		List<string> strings = new List<string>();
		foreach (IRange cell in cells)
		{
			string text = cell.Text;
			// When the flag is set, a cell whose text is empty but whose value is not null
			// contributes its value's string form. Empty results are dropped.
			if (string.IsNullOrEmpty(text) && UseValueForBlanks && cell.Value != null)
			{
				text = cell.Value.ToString();
			}
			if (!string.IsNullOrEmpty(text))
			{
				strings.Add(text);
			}
		}
		return strings;
	}

	/// <summary>
	/// A null item never triggers a calculation.
	/// </summary>
	protected void CalculateIfRequired(DependentItem item, ReportInputTypes inputTypes)
	{
		if (item != null && NeedToRunCalculate(item, inputTypes))
		{
			Calculate();
		}
	}

	/// <summary>
	/// Recalculates the book, then runs the queued post-calculate actions; if any of them returns
	/// true, the book is calculated again. The compound OR still calls every action.
	/// </summary>
	private void Calculate()
	{
		_logger.Debug("Calculate for {ReportPath} began", Book.ReportPath ?? Book.FilePath);
		using (_logger.InformationTimer("Calculate for {ReportPath}", Book.ReportPath ?? Book.FilePath).WithCallerName())
		{
			using (WebReportMetrics.Calculate(_logger))
			{
				m_RowColumnVisibleChangedDuringCalculate = false;
				bool calculateAgain = true;
				while (calculateAgain)
				{
					Book.Calculate();
					calculateAgain = false;
					if (Book.PostCalculateActions.Count <= 0)
					{
						continue;
					}
					try
					{
						Book.PostCalculateActions.Executing = true;
						foreach (Func<bool> postCalculateAction in Book.PostCalculateActions)
						{
							calculateAgain |= postCalculateAction();
						}
						continue;
					}
					finally
					{
						// The queue is cleared and the Executing flag reset in finally, so an
						// action that throws does not leave actions queued for the next pass.
						Book.PostCalculateActions.Clear();
						Book.PostCalculateActions.Executing = false;
					}
				}
				OnCalculateDuringDependencies();
			}
		}
	}

	private bool BookHasSubtotalsThatIgnoreHiddenValues
	{
		get
		{
			// Computed once from the Subtotal functions on every sheet and cached in the nullable
			// field; later changes to the sheets are not seen by this getter.
			if (!_bookHasSubtotalsThatIgnoreHiddenValues.HasValue)
			{
				_bookHasSubtotalsThatIgnoreHiddenValues = Book.Worksheets.Cast<WebSheet>().SelectMany((WebSheet ws) => ws.Functions.OfType<Subtotal>(), (WebSheet ws, Subtotal func) => new { ws, func }).Where(a => a.func.IgnoreHiddenValues)
					.Select(a => a.func)
					.Any();
			}
			return _bookHasSubtotalsThatIgnoreHiddenValues.Value;
		}
	}

	/// <summary>
	/// For driven ranges a calculation is needed before the first dependency calculation, and never
	/// when no dependent item has run since. When the dependency tree has no loaded ancestors or is
	/// manual, any item run forces a calculation; otherwise only a run item that is one of this
	/// item's ancestors does. SetProperty inputs only force the first calculation.
	/// </summary>
	private bool NeedToRunCalculate(DependentItem item, ReportInputTypes inputType)
	{
		if (inputType.HasFlag(ReportInputTypes.DrivenRange))
		{
			if (!m_DependenciesCalculated)
			{
				return true;
			}
			if (m_DependencyItemsRunSinceCalculate.Count == 0)
			{
				return false;
			}
			if (!Book.DependencyTree.HasLoadedAncestors || Book.DependencyTree.IsManual)
			{
				return true;
			}
			foreach (DependentItem.DependentItemAncestor ancestor in item.Ancestors)
			{
				// Ancestors are matched to run items by item type and ID together.
				int runIndex = m_DependencyItemsRunSinceCalculate.FindIndex((DependentItem runItem) => runItem.ItemType == ancestor.ItemType && runItem.ID == ancestor.ID);
				if (runIndex > -1)
				{
					return true;
				}
			}
		}
		else if (inputType.HasFlag(ReportInputTypes.SetProperty) && !m_DependenciesCalculated)
		{
			return true;
		}
		return false;
	}

	private void OnCalculateDuringDependencies()
	{
		m_DependenciesCalculated = true;
		m_DependencyItemsRunSinceCalculate?.Clear();
		// The visibility change is OR-ed into the field, so it survives repeated calculations
		// until that field is reset at the start of the next Calculate.
		m_RowColumnVisibleChangedDuringCalculate |= Book.RowOrColumnVisibilityChanged;
		Book.RowOrColumnVisibilityChanged = false;
		// Business rules are updated only when cells changed and the rule manager has a formula;
		// the CellsChanged flag is cleared either way.
		if (Book.CellsChanged)
		{
			if (Book.BusinessRuleManager.HasFormula)
			{
				Book.BusinessRuleManager.UpdateRules(Book.GetBusinessRuleSheet());
			}
			Book.CellsChanged = false;
		}
	}

	/// <summary>
	/// Each HasInputs overload returns flags that are combined with bitwise OR; a pager counts as
	/// range-driven when it has at least one driving range.
	/// </summary>
	protected ReportInputTypes HasInputs(TalmeVio.Model.Pager pager)
	{
		ReportInputTypes reportInputTypes = ReportInputTypes.None;
		if (pager.GetDrivingRanges().Count > 0)
		{
			reportInputTypes |= ReportInputTypes.DrivenRange;
		}
		return reportInputTypes;
	}

	protected ReportInputTypes HasInputs(Grid grd)
	{
		// A set property on any of the grid's pagers gives SetProperty; the result also merges the
		// report's filter, row and column axes with the grid's non-query inputs.
		return (Book.FindPagersForReport(grd).Any((TalmeVio.Model.Pager pgr) => HasXL3SetProperty("pager", pgr.Name)) ? ReportInputTypes.SetProperty : ReportInputTypes.None) | HasInputs(grd.Report, "grid", grd.Name, Data.ReportDefinition.Axes.Filters, Data.ReportDefinition.Axes.Rows, Data.ReportDefinition.Axes.Columns) | HasNonQueryInputs(grd);
	}

	protected ReportInputTypes HasInputs(TalmeVio.Model.Table tbl)
	{
		ReportInputTypes reportInputTypes = (Book.FindPagersForReport(tbl).Any((TalmeVio.Model.Pager pgr) => HasXL3SetProperty("pager", pgr.Name)) ? ReportInputTypes.SetProperty : ReportInputTypes.None) | HasInputs(tbl.Query, "table", tbl.Title);
		// A business table template with driving ranges makes the table range-driven on top of its
		// query's inputs.
		if (tbl.HasBusinessTableTemplate && tbl.GetBusinessTableTemplateDrivingRanges().Any())
		{
			reportInputTypes |= ReportInputTypes.DrivenRange;
		}
		return reportInputTypes;
	}

	protected ReportInputTypes HasInputs(QueryGenerator gen)
	{
		return HasInputs(gen.Report, "querygenerator", gen.Caption, Data.ReportDefinition.Axes.Filters, Data.ReportDefinition.Axes.Rows, Data.ReportDefinition.Axes.Columns);
	}

	protected ReportInputTypes HasInputs(FreestyleReport freeRep)
	{
		ReportInputTypes reportInputTypes = ReportInputTypes.None;
		if (freeRep.GetDrivingRanges().Count > 0)
		{
			reportInputTypes |= ReportInputTypes.DrivenRange;
		}
		return reportInputTypes;
	}

	/// <summary>
	/// A query source is examined as a query, a range source is always range-driven, and any other
	/// source has no inputs.
	/// </summary>
	protected ReportInputTypes HasInputs(Data.PivotDefinition.Database db)
	{
		if (db.DataSource is ITableQuery query)
		{
			return HasInputs(query, "pivotdatabase", db.Name);
		}
		if (db.DataSource is TalmeVio.Model.Range)
		{
			return ReportInputTypes.DrivenRange;
		}
		return ReportInputTypes.None;
	}

	protected ReportInputTypes HasInputs(ITableQuery query, string ObjectType, string ObjectID)
	{
		// Reports are examined on their filter, row and column axes; every other query type goes
		// to ITableQueryHasInputs.
		if (query is Data.ReportDefinition.Report report)
		{
			return HasInputs(report, ObjectType, ObjectID, Data.ReportDefinition.Axes.Filters, Data.ReportDefinition.Axes.Rows, Data.ReportDefinition.Axes.Columns);
		}
		return ITableQueryHasInputs(query, ObjectType, ObjectID);
	}
}
