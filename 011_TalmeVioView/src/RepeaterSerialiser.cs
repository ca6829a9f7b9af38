using TalmeVio.Model.Shapes;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Logging;
using TalmeVio.Model;
using TalmeVio.View.DataView;
using TalmeVio.View.Tabular;
using TalmeVio.View.Reports;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.View
{
	/// <summary>
	/// Common methods for serialisers which can render repeaters, used by <see cref="RepeaterProcessor"/>
	/// </summary>
	public abstract class RepeaterSerialiser
	{
		const int GapBetweenRenders = 1;
		const double SpacerHeight = 15;

		/// <summary>
		/// Spreadsheet common used for parsing formulae
		/// </summary>
		protected SpreadsheetCommon _ssc;

		private class ShapeInfo
		{
			internal IShape Shape;
			internal SizeF Offset;

			internal ShapeInfo(IShape shp, SizeF os)
			{
				Shape = shp;
				Offset = os;
			}
		}

		/// <summary>
		/// When conditional formats are modified as part of repeating, it is the derived class's responsibility to update the cell reference
		/// </summary>
		/// <param name="newAppliesTo">Range the modified conditional formats now apply to</param>
		/// <param name="modifyAtIndex">Index of the format currently being modified</param>
		/// <param name="formats">Conditional formats of the range</param>
		protected abstract void OnConditionalFormatsModified(TalmeVio.Model.Range newAppliesTo, ref int modifyAtIndex, ref IList<ConditionalFormat> formats);

		/// <summary>
		/// Finds and records conditional formats <see cref="ConditionalFormat.References"/> for the worksheet
		/// </summary>
		/// <returns>A list of tuples, corresponding to cell ranges with conditional formatting and with a list of lists of <see cref="TalmeVio.Model.Range"/> references in each formats <see cref="ConditionalFormat.References"/></returns>
		protected abstract List<Tuple<TalmeVio.Model.Range, List<List<TalmeVio.Model.Range>>>> FindFormatConditionReferences();

		/// <summary>
		/// Horizontal points to pixels ratio
		/// </summary>
		public abstract float PtToPxX { get; }

		/// <summary>
		/// Vertical points to pixels ratio
		/// </summary>
		public abstract float PtToPxY { get; }

		/// <summary>
		/// Remove floating objects from the output worksheet
		/// </summary>
		protected abstract void ClearFloatingObjects();

		/// <summary>
		/// Copy a shape into the output worksheet
		/// </summary>
		/// <param name="shape">Shape to copy</param>
		/// <param name="sheet">Output worksheet</param>
		/// <param name="totalOffset">Total cell offset of the current copy</param>
		/// <param name="location">Location of the copied shape</param>
		/// <param name="index">Input index</param>
		/// <param name="shapeIndex">Index of the shape</param>
		protected abstract void CopyShape(IShape shape, Worksheet sheet, Point totalOffset, PointF location, int index, int shapeIndex);

		/// <summary>
		/// Data engine
		/// </summary>
		public DataEngine DataEngine { get; private set; }

		/// <summary>
		/// Workbook to serialise into
		/// </summary>
		public Workbook Workbook { get; private set; }

		/// <summary>
		/// Repeater to serialise
		/// </summary>
		public Repeater Repeater { get; private set; }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="de">Data engine</param>
		/// <param name="book">Workbook to serialise into</param>
		/// <param name="repeater">Repeater to serialise</param>
		public RepeaterSerialiser(DataEngine de, Workbook book, Repeater repeater)
		{
			DataEngine = de;
			Workbook = book;
			Repeater = repeater;
			_ssc = new SpreadsheetCommon(Workbook.CurrentCulture);
		}

		/// <summary>
		/// Name of worksheet which will be output into
		/// </summary>
		public string WorksheetName
		{
			get { return Repeater.GetWorksheetName(); }
		}

		/// <summary>
		/// Returns the worksheet which will be output to
		/// </summary>
		/// <param name="createIfMissing">Create the worksheet if it does not exist</param>
		/// <returns>Output worksheet</returns>
		protected Worksheet GetWorksheet(bool createIfMissing)
		{
			Worksheet sheet = Workbook.Worksheets[WorksheetName];
			if (sheet == null && createIfMissing)
			{
				sheet = CreateWorksheet();
			}

			if (sheet != null)
			{
				// re-add, for GetWorksheetName
				sheet.IsRepeater = true;
			}

			return sheet;
		}

		/// <summary>
		/// Create the worksheet to serialise into
		/// </summary>
		/// <returns>Created worksheet</returns>
		protected virtual Worksheet CreateWorksheet()
		{
			Worksheet sheet = Workbook.Worksheets.Add(WorksheetName);
			sheet.Visible = Worksheet.Visibility.VeryHidden;
			return sheet;
		}

		/// <summary>
		/// Get the offset of the repeater's first render location in the worksheet
		/// </summary>
		public Point FirstDestinationCell
		{
			get { return new Point(0, 0); }
		}

		/// <summary>
		/// Whether the repeat range, render range and all data source output ranges are valid
		/// </summary>
		public bool IsValid
		{
			get
			{
				return
					Repeater.RepeatRange?.IsValid == true &&
					Repeater.RenderRange?.IsValid == true &&
					!Repeater.DataSources.Any(ds => ds.OutputRange?.IsValid != true);
			}
		}

		/// <summary>
		/// Offset of a range relative to the repeater
		/// </summary>
		/// <param name="rng">Range to offset</param>
		/// <returns>Offset from repeater to the given range</returns>
		protected Point GetOffset(TalmeVio.Model.Range rng)
		{
			return GetOffset(rng, Repeater.RepeatRange);
		}

		/// <summary>
		/// Offset between range 1 and range 2
		/// </summary>
		/// <param name="rng1">Range 1</param>
		/// <param name="rng2">Range 2</param>
		/// <returns>Offset by subtracting range 2 from range 1</returns>
		protected Point GetOffset(TalmeVio.Model.Range rng1, TalmeVio.Model.Range rng2)
		{
			return new Point(rng1.Column - rng2.Column, rng1.Row - rng2.Row);
		}

		/// <summary>
		/// Serialise the repeater
		/// </summary>
		public virtual void Serialise()
		{
			Worksheet sheet = null;

			try
			{
				// Inputs are cleared before the validity check, so an invalid repeater ends with
				// no inputs and not with stale ones.
				Repeater.Inputs.Clear();
				if (!IsValid)
				{
					return;
				}

				// The output sheet is emptied of cells, embedded objects and floating objects, so
				// no output from an earlier run survives into this one.
				sheet = GetWorksheet(true);
				sheet.UsedRange.Clear();
				sheet.CellGrid.Clear();
				sheet.Grids.Clear();
				sheet.Tables.Clear();
				sheet.QueryGenerators.Clear();
				ClearFloatingObjects();

				// ------------------ Get all information needed ---------------------------------
				Rectangle[] dsInfo = GetDataSourceInfo();
				int repeatColCount = Repeater.RepeatRange.ColumnCount;
				int repeatRowCount = Repeater.RepeatRange.RowCount;
				TalmeVio.Model.Range topLeft = Repeater.RepeatRange[0, 0];

				TalmeVio.Model.Range firstCell = sheet.Cells[FirstDestinationCell];
				TalmeVio.Model.Range destCell = firstCell;

				/// ================= Find heights of rows and widths of columns in repeat area =================
				TalmeVio.Model.Range sourceRow = topLeft.EntireColumn;
				TalmeVio.Model.Range destCol = destCell.EntireColumn;

				for (int i = 0; i < repeatColCount; i++)
				{
					// The source column is copied only when the width differs, which avoids a
					// write that changes nothing.
					if (destCol.ColumnWidth != sourceRow.ColumnWidth)
					{
						destCol.ColumnWidth = sourceRow.ColumnWidth;
					}
					sourceRow = sourceRow.Offset(1, Directions.Horizontal);
					destCol = destCol.Offset(1, Directions.Horizontal);
				}

				double totalHeight = 0;
				// Row heights are read once from the template so that every copy can be given the
				// same heights in CopyContent.
				double[] heights = new double[repeatRowCount];
				TalmeVio.Model.Range sourceCol = Repeater.RepeatRange[0, 0].EntireRow;
				for (int i = 0; i < repeatRowCount; i++)
				{
					heights[i] = sourceCol.RowHeight;
					totalHeight += heights[i];
					sourceCol = sourceCol.Offset(1, Directions.Vertical);
				}

				// Shapes move down by the point height of one block plus the spacer, the same as
				// the row step in points. For example, rows of 15, 20 and 15 give 50 + 15 = 65
				// points per block.
				double totalRenderHeight = totalHeight + SpacerHeight;

				/// ============ Find conditional formats on the repeater to be updated ============
				List<Tuple<TalmeVio.Model.Range, List<List<TalmeVio.Model.Range>>>> originalFmts = FindFormatConditionReferences();

				/// ================ Find shapes present on the repeater to be moved ================
				List<ShapeInfo> originalShapes;
				FindShapes(sheet, out originalShapes);

				/// ================ Find presence of any embedded objects ================
				IList<Grid> originalGrids;
				IList<Table> originalTables;
				IList<QueryGenerator> originalQueryGenerators;
				FindEmbeddedObjects(sheet, firstCell, out originalGrids, out originalTables, out originalQueryGenerators);

				/// ================ Get the repeater inputs ================
				GetInputs();

				// ------------------ Do actual serialisation ------------------------
				Size szRepeat = new Size(repeatColCount, repeatRowCount);
				// One repeat block plus one spacer row. For example, a repeat range 4 rows tall
				// gives a step of 5, so blocks start at rows 0, 5, 10 and so on. GetRepeaterItems,
				// CheckGridVisible and GetInputValuesFromSheet all assume this same step.
				Size szRender = new Size(0, repeatRowCount + GapBetweenRenders);
				destCell = firstCell;
				Point totalOffset = GetOffset(firstCell);
				// Only the vertical position changes, because copies are always stacked downward
				// in a single column of blocks.
				SizeF shapeOffset = new SizeF(0, (float)totalRenderHeight);
				PointF shapeBaseLocation = new PointF((float)firstCell.Left, (float)firstCell.Top);
				TalmeVio.Model.Range runRenderRange = Repeater.RepeatRange;
				// Each input is copied twice in separate passes: this pass writes only template
				// values and layout, and the later pass fills in data. Merging the passes would
				// let outputs written for one input be copied into later copies as template
				// content.
				for (int serialiseCount = 0; serialiseCount < Repeater.Inputs.Count; serialiseCount++)
				{
					CopyContent(runRenderRange, destCell, heights);

					// Only the first copy is cleared, because later copies are taken from that
					// first copy (runRenderRange) and not from the source sheet. Clearing here
					// keeps the old output of embedded objects from being repeated into every
					// block.
					if (serialiseCount == 0)
					{
						// On the first time around
						// -> grids/tables should be cleared to avoid sync/save issues
						// -> re-calculate the range driving the render content 

						for (int i = 0; i < sheet.Grids.Count; i++)
						{
							// The list at index i is assumed to match sheet.Grids[i]:
							// FindEmbeddedObjects adds each template clone to originalGrids and
							// its placed copy to sheet.Grids in the same order. The same pairing
							// holds for tables and query generators below.
							ClearGrid(destCell, sheet.Grids[i], originalGrids[i], totalOffset);
						}

						for (int i = 0; i < sheet.Tables.Count; i++)
						{
							ClearTable(destCell, sheet.Tables[i], originalTables[i], totalOffset);
						}

						for (int i = 0; i < sheet.QueryGenerators.Count; i++)
						{
							ClearQueryGenerator(destCell, sheet.QueryGenerators[i], originalQueryGenerators[i], totalOffset);
						}

						// After the first copy, the source becomes the first rendered block on the
						// output sheet. Every later copy is a copy of that block, so changes made
						// to it in the clear step carry through to all blocks.
						runRenderRange = destCell.Worksheet.Cells[destCell.Row, destCell.Column, destCell.Row + Repeater.RepeatRange.RowCount - 1, destCell.Column + Repeater.RepeatRange.ColumnCount - 1];
					}

					destCell = destCell.Offset(szRender.Height, Directions.Vertical);
					totalOffset += szRender;
					shapeBaseLocation += shapeOffset;
				}

				// do serialise of input content after above, as it can overwrite source data
				// embedded objects must be serialised and THEN the source range set as rendering area, 
				// otherwise this causes problems if content to be rendered includes driving range as part of their source range
				destCell = firstCell;
				totalOffset = GetOffset(firstCell);
				shapeOffset = new SizeF(0, (float)totalRenderHeight);
				shapeBaseLocation = new PointF((float)firstCell.Left, (float)firstCell.Top);
				for (int serialiseCount = 0; serialiseCount < Repeater.Inputs.Count; serialiseCount++)
				{
					object[] row = Repeater.Inputs[serialiseCount];
					SetOutputs(sheet, dsInfo, totalOffset, row);

					for (int i = 0; i < sheet.Grids.Count; i++)
					{
						SerialiseGrid(szRepeat, destCell, szRender, sheet.Grids[i], originalGrids[i], totalOffset);
					}

					for (int i = 0; i < sheet.Tables.Count; i++)
					{
						SerialiseTable(szRepeat, destCell, szRender, sheet.Tables[i], originalTables[i], totalOffset);
					}

					for (int i = 0; i < sheet.QueryGenerators.Count; i++)
					{
						SerialiseQueryGenerator(szRepeat, destCell, szRender, sheet.QueryGenerators[i], originalQueryGenerators[i], totalOffset);
					}

					UpdateFormatConditions(sheet, repeatColCount, repeatRowCount, totalOffset, originalFmts);

					for (int shapeIdx = 0; shapeIdx < originalShapes.Count; shapeIdx++)
					{
						ShapeInfo info = originalShapes[shapeIdx];
						CopyShape(info.Shape, sheet, totalOffset, shapeBaseLocation + info.Offset, serialiseCount, shapeIdx);
					}

					destCell = destCell.Offset(szRender.Height, Directions.Vertical);
					totalOffset += szRender;
					shapeBaseLocation += shapeOffset;
				}
			}
			finally
			{
				if (sheet != null)
				{
					// remove embedded objects
					sheet.Grids.Clear();
					sheet.Tables.Clear();
					sheet.QueryGenerators.Clear();
				}
			}
		}

		/// <summary>
		/// Copies cell content to the destination range without copying formatting
		/// </summary>
		/// <param name="source">The source cell range</param>
		/// <param name="dest">The destination cell range</param>
		/// <param name="heights">Row heights for all rows between the copied range</param> 
		private void CopyContent(TalmeVio.Model.Range source, TalmeVio.Model.Range dest, double[] heights)
		{
			source.Copy(dest, PasteType.Values, PasteOperation.None, false, false);

			Rectangle sourceArea = source.GetAreas()[0];
			Rectangle destArea = new Rectangle(dest.Location, sourceArea.Size);
			// Values are pasted first and then cell info is copied over the same area. The area
			// size comes from the first area of the source only.
			dest.Worksheet.CellGrid.CopyFrom(source.Worksheet.CellGrid, sourceArea, destArea, CellInfoCopyFunc);

			TalmeVio.Model.Range destRow = dest.EntireRow;

			for (int i = 0; i < heights.Length; i++)
			{
				if (destRow.RowHeight != heights[i])
				{
					destRow.RowHeight = heights[i];
				}
				destRow = destRow.Offset(1, Directions.Vertical);
			}
			// The spacer rows between blocks are forced to SpacerHeight, so the point step of the
			// shapes matches the row step.
			for (int i = 0; i < GapBetweenRenders; i++)
			{
				if (destRow.RowHeight != SpacerHeight)
				{
					destRow.RowHeight = SpacerHeight;
				}
				destRow = destRow.Offset(1, Directions.Vertical);
			}
		}

		/// <summary>
		/// Hook to update cell info when values are copied from the 
		/// </summary>
		protected virtual Func<CellInfo, CellInfo> CellInfoCopyFunc
		{
			get { return null; }
		}

		/// <summary>
		/// Updates formats in the content which has been copied, so that their lookups are updated
		/// </summary>
		/// <param name="sheet">The sheet to which the content was output</param>
		/// <param name="colCount">Count of columns copied</param>
		/// <param name="rowCount">Count of rows copied</param>
		/// <param name="offset">Offset that the content serialisation started at</param>
		/// <param name="originalFmts">List of original formats with range offsets, from <see cref="FindFormatConditionReferences"/></param>
		void UpdateFormatConditions(Worksheet sheet, int colCount, int rowCount, Point offset, List<Tuple<TalmeVio.Model.Range, List<List<TalmeVio.Model.Range>>>> originalFmts)
		{
			if (originalFmts == null || originalFmts.Count == 0)
				return;

			UpdateFormatConditions(sheet, offset, originalFmts);
		}

		/// <summary>
		/// File type independent implementation of the above
		/// </summary>
		protected void UpdateFormatConditions(Worksheet worksheet, Point offset, List<Tuple<TalmeVio.Model.Range, List<List<TalmeVio.Model.Range>>>> originalFmts)
		{
			// Formats are found at the template address, moved by offset onto the current copy,
			// and then have their referenced addresses moved by the same offset.
			foreach (Tuple<TalmeVio.Model.Range, List<List<TalmeVio.Model.Range>>> founds in originalFmts)
			{
				TalmeVio.Model.Range conditionArea = founds.Item1;
				TalmeVio.Model.Range newConditionArea = worksheet.Cells[conditionArea.GetAddress(true, true, false)].Offset(offset);
				IList<ConditionalFormat> formats = newConditionArea.GetConditionalFormats();
				List<List<TalmeVio.Model.Range>> references = founds.Item2;

				// i indexes the saved reference lists and j indexes the live formats. Only
				// OnConditionalFormatsModified may move j when a modified format is used. Formats
				// without references just move j forward by one.
				int j = 0;
				for (int i = 0; i < formats.Count; i++)
				{
					List<TalmeVio.Model.Range> fmtReferences = references[i];
					ConditionalFormat fmt = formats[j];

					// if the format has no references, no need to modify it
					if (fmtReferences == null || fmtReferences.Count == 0)
					{
						j++;
						continue;
					}

					string formula = fmt.Formula1, formula2 = fmt.Formula2;

					foreach (TalmeVio.Model.Range r in fmtReferences)
					{
						// The address keeps the absolute or relative form of the original
						// reference, so the text matches what is in the formula.
						string from = r.GetAddress(r.RowAbsolute, r.ColumnAbsolute, false);
						string to = r.Offset(offset).GetAddress(r.RowAbsolute, r.ColumnAbsolute, false);

						// need to use replace even if value hasn't changed cause it still needs to be regenerated
						if (!formula.IsNullOrEmpty())
							formula = formula.Replace(from, to);
						if (!formula2.IsNullOrEmpty())
							formula2 = formula2.Replace(from, to);
					}

					fmt.Modify(fmt.Type, fmt.Operation, formula, formula2);

					OnConditionalFormatsModified(newConditionArea, ref j, ref formats);
				}
			}
		}

		/// <summary>
		/// Get the inputs to serialise out, the combined inputs of all data sources on the repeater
		/// </summary>
		public void GetInputs()
		{
			// At most MaxRepeatCount inputs are kept. Any extra rows from the query are dropped.
			Repeater.Inputs.AddRange(GetInputValues().Data.Take(Repeater.MaxRepeatCount));
		}

		private Rectangle[] GetDataSourceInfo()
		{
			Rectangle[] dsInfo = new Rectangle[Repeater.DataSources.Count];
			for (int i = 0; i < Repeater.DataSources.Count; i++)
			{
				// Only the first area of each output range is used. That area's size fixes where
				// that source's columns are written in every block.
				dsInfo[i] = Repeater.DataSources[i].OutputRange.GetAreas().First();
			}

			return dsInfo;
		}

		void SetOutputs(Worksheet sheet, Rectangle[] dsInfo, Point offset, object[] row)
		{
			// row is indexed by combined column position across all data sources, in data source
			// order, the same layout that the cross join produces.
			foreach (var cell in IterateCellsByColumn(sheet, dsInfo, offset))
			{
				cell.Item2.Value = row[cell.Item1];
			}
		}

		private void FindShapes(Worksheet sheet, out List<ShapeInfo> originalShapes)
		{
			originalShapes = new List<ShapeInfo>();
			// Shape offsets are measured from the repeat range origin, but shapes are selected by
			// whether they meet the render range.
			PointF baseLocation = new PointF((float)Repeater.RepeatRange.Left, (float)Repeater.RepeatRange.Top);

			// find repeated shapes within a rectangle
			RectangleF renderArea = Repeater.RenderRange.Rectange;
			foreach (IShape renderShape in Repeater.RenderRange.Worksheet.Shapes.Where(RepeatShape))
			{
				RectangleF rect = renderShape.GetRectangle();
				if (renderArea.IntersectsWith(rect))
				{
					SizeF offset = new SizeF(rect.X - baseLocation.X, rect.Y - baseLocation.Y);
					originalShapes.Add(new ShapeInfo(renderShape, offset));
				}
			}
		}

		private static bool RepeatShape(IShape s)
		{
			// Only lines and images are repeated. Other shape types are left out of the copies.
			return s.Type == Types.Line || s.Type == Types.Image;
		}

		/// <summary>
		/// Update grid within repeater, ensuring target is non-recurring
		/// </summary>
		/// <param name="cell">Destination cell</param>
		/// <param name="grid">Grid which will be serialised after the clearing</param>
		/// <param name="originalGrid">Clone of the grid before the source data is cleared</param>
		/// <param name="offset">Total offset between the original repeater and the current copy of it, to clear from the correct place</param>
		private void ClearGrid(TalmeVio.Model.Range cell, Grid grid, Grid originalGrid, Point offset)
		{
			GridSerialiser.ClearGridArea(originalGrid, cell.Worksheet, offset, false, null);
		}

		/// <summary>
		/// Update grid within repeater
		/// </summary>
		/// <param name="repeatSz">Size of one repeated rectangle</param>
		/// <param name="cell">Output cell</param>
		/// <param name="sz">Size of full repeated output, this copy</param>
		/// <param name="grid">Grid to serialise</param>
		/// <param name="originalGrid">Clone of the grid before the source data is cleared</param>
		/// <param name="offset">Total offset between the original repeater and the current copy of it</param>
		private void SerialiseGrid(Size repeatSz, TalmeVio.Model.Range cell, Size sz, Grid grid, Grid originalGrid, Point offset)
		{
			var gs = ServiceProvider.Current.GetInstance<GridSerialiser>(new ServiceProvider.Parameter[]
			{
				new ServiceProvider.TypedParameter(typeof(Workbook), Workbook),
				new ServiceProvider.TypedParameter(typeof(Worksheet), cell.Worksheet),
				new ServiceProvider.TypedParameter(typeof(Grid), grid),
				new ServiceProvider.TypedParameter(typeof(Grid.RefreshMode), Grid.RefreshMode.ReplaceAll)
			});
			// The serialiser stops at the end of this block, so the output cannot run into the
			// next block's rows.
			gs.MaxRow = cell.Row + repeatSz.Height;
			gs.Serialise();
			// Location and driving ranges move down one block step after each serialise, so the
			// next input renders into the next block. Because of this, each pass must be run
			// exactly once per input.
			grid.Location = grid.Location.Offset(sz.Height, Directions.Vertical);
			grid.Report.UpdateDrivingRanges(cell.Worksheet.Name, sz, false);
		}

		/// <summary>
		/// Update table within repeater, ensuring target is non-recurring
		/// </summary>
		/// <param name="cell">Destination cell</param>
		/// <param name="tbl">Table which will be serialised after the clearing</param>
		/// <param name="originalTable">Clone of the table before the source data is cleared</param>
		/// <param name="offset">Total offset between the original repeater and the current copy of it, to clear from the correct place</param>
		private void ClearTable(TalmeVio.Model.Range cell, Table tbl, Table originalTable, Point offset)
		{
			TableSerialiser.ClearTableArea(originalTable, cell.Worksheet, offset, null);
		}

		/// <summary>
		/// Update table within repeater
		/// </summary>
		/// <param name="repeatSz">Size of one repeated rectangle</param>
		/// <param name="cell">Output cell</param>
		/// <param name="sz">Size of full repeated output, this copy</param>
		/// <param name="tbl">Table to serialise</param>
		/// <param name="originalTable">Clone of the table before the source data is cleared</param>
		/// <param name="offset">Total offset between the original repeater and the current copy of it</param>
		private void SerialiseTable(Size repeatSz, TalmeVio.Model.Range cell, Size sz, Table tbl, Table originalTable, Point offset)
		{
			var ts = ServiceProvider.Current.GetInstance<TableSerialiser.CreateInstance>().Invoke(cell.Worksheet, tbl);
			ts.MaxRow = cell.Row + repeatSz.Height;
			ts.Serialise();
			tbl.Location = tbl.Location.Offset(sz.Height, Directions.Vertical);
			tbl.Query.UpdateDrivingRanges(cell.Worksheet.Name, sz);
		}

		/// <summary>
		/// Update query generator within repeater, ensuring target is non-recurring
		/// </summary>
		/// <param name="cell">Destination cell</param>
		/// <param name="gen">Query to serialise after the clearing</param>
		/// <param name="originalGen">Clone of the query before the source data is cleared</param>
		/// <param name="offset">Total offset between the original repeater and the current copy of it, to clear from the correct place</param>
		void ClearQueryGenerator(TalmeVio.Model.Range cell, QueryGenerator gen, QueryGenerator originalGen, Point offset)
		{
			QueryGeneratorSerialiser.Clear(originalGen, cell.Worksheet, offset);
		}

		/// <summary>
		/// Update query generator within repeater
		/// </summary>
		/// <param name="repeatSz">Size of one repeated rectangle</param>
		/// <param name="cell">Output cell</param>
		/// <param name="sz">Size of full repeated output, this copy</param>
		/// <param name="gen">Query to serialise</param>
		/// <param name="originalQueryGenerator">Clone of the query before the source data is cleared</param>
		/// <param name="offset">Total offset between the original repeater and the current copy of it</param>
		void SerialiseQueryGenerator(Size repeatSz, TalmeVio.Model.Range cell, Size sz, QueryGenerator gen, QueryGenerator originalQueryGenerator, Point offset)
		{
			// Unlike grids and tables, no MaxRow limit is set here, so query output is not capped
			// at the block height.
			var gs = new QueryGeneratorSerialiser(DataEngine, Workbook, gen);
			gs.Serialise();
			gen.Location = gen.Location.Offset(sz.Height, Directions.Vertical);
			gen.Query.UpdateDrivingRanges(cell.Worksheet.Name, sz);
		}

		static void ClearCharts(Grid grd)
		{
			grd.Charts.Clear();
		}

		static void ClearCharts(Table tbl)
		{
			tbl.Charts.Clear();
		}

		static void ClearFormatting(Grid grd)
		{
			// User formatting is kept, but merging is turned off on the copied object. The
			// template's own merged formatting, copied as cell content, is left as it is.
			grd.LeaveUserFormatting = true;
			// for the main grid view we don't want to keep formats in case they were left behind from a previous state
			// however for the result grid we want to allow formatting from the source since merging will most likely be required for repeating
			grd.MergeColumnCells = grd.MergeRowCells = false;
			grd.HideDimensionLabelIndicators = true;
		}

		static void ClearFormatting(Table tbl)
		{
			tbl.LeaveUserFormatting = true;
			// for the main table view we don't want to keep formats in case they were left behind from a previous state
			// however for the result table we want to allow formatting from the source since merging will most likely be required for repeating
			tbl.MergeCells = false;
		}

		/// <summary>
		/// Finds the grids, tables and query generators within the repeater's render area and prepares their copies in the output worksheet
		/// </summary>
		/// <param name="sheet">Output worksheet</param>
		/// <param name="destFirstCell">First destination cell in the output worksheet</param>
		/// <param name="originalGrids">Returns the grids of the output worksheet</param>
		/// <param name="originalTables">Returns the tables of the output worksheet</param>
		/// <param name="originalQueryGenerators">Returns the query generators of the output worksheet</param>
		private void FindEmbeddedObjects(Worksheet sheet, TalmeVio.Model.Range destFirstCell, out IList<Grid> originalGrids, out IList<Table> originalTables, out IList<QueryGenerator> originalQueryGenerators)
		{
			Rectangle srcRect = Repeater.RepeatRange.GetAreas()[0];
			Rectangle renderArea = Repeater.RenderRange.GetAreas()[0];

			originalGrids = FindEmbeddedObjects(destFirstCell, srcRect, renderArea, Repeater.RepeatRange.Worksheet.Grids, sheet.Grids, g => g.Clone(DataEngine, Workbook),
				ClearCharts,
				GridController.UpdateNewDuplicatedGrid,
				ClearFormatting);

			originalTables = FindEmbeddedObjects(destFirstCell, srcRect, renderArea, Repeater.RepeatRange.Worksheet.Tables, sheet.Tables, t => t.Clone(DataEngine, Workbook),
				ClearCharts,
				TableController.UpdateNewDuplicatedTable,
				ClearFormatting);

			originalQueryGenerators = FindEmbeddedObjects(destFirstCell, srcRect, renderArea, Repeater.RepeatRange.Worksheet.QueryGenerators, sheet.QueryGenerators, q => q.Clone(DataEngine, Workbook),
				null,
				QueryGeneratorController.UpdateNewDuplicatedQueryGenerator,
				null);
		}

		/// <summary>
		/// Updates an embedded grid to the correct output range
		/// </summary>
		/// <param name="destFirstCell">Destination worksheet of the grid</param>
		/// <param name="srcRect">Source rectangle of the repeater</param>
		/// <param name="renderArea">Render range area of the repeater</param>
		/// <param name="clone">Clones an object into this workbook</param>
		/// <param name="stripCharts">Optional delegate to strip charts</param>
		/// <param name="setUpFormatting">Optional delegate to change initial formatting to for clearer results</param>
		/// <returns>The cloned grid offset into the file</returns>
		private List<T> FindEmbeddedObjects<T>(TalmeVio.Model.Range destFirstCell, Rectangle srcRect, Rectangle renderArea, IEnumerable<T> objects, IList<T> destinationObjects, Func<T, T> clone,
			Action<T> stripCharts, Action<Workbook, T> setUpDuplicate, Action<T> setUpFormatting)
			where T : IEmbeddedObject, ISerialisableObject, IDataSourcedObject, new()
		{
			var result = new List<T>(destinationObjects);

			foreach (T obj in objects)
			{
				Table tbl = obj as Table;
				// skip if result set will be error
				if (tbl != null && tbl.ResultMode == Table.ResultModes.Error)
				{
					continue;
				}

				// Two copies are made once per object, however many of its areas fall in the render area:
				// copiedObject keeps the template's place and is used to clear the old output from each
				// block; placed is the copy on the output sheet at the object's place in the first block,
				// which is serialised and moved down block by block. Both lists grow in the same order.
				T copiedObject = default(T), placed = default(T);

				foreach (Rectangle rict in obj.Areas.Where(a => a.IntersectsWith(renderArea)))
				{
					int ofsRow = rict.Y - srcRect.Y;
					int ofsCol = rict.X - srcRect.X;

					if (copiedObject == null)
					{
						copiedObject = clone(obj);
						setUpDuplicate?.Invoke(Workbook, copiedObject);
						result.Add(copiedObject);

						placed = clone(obj);
						setUpDuplicate?.Invoke(Workbook, placed);
						placed.Location = destFirstCell.Worksheet.Cells[obj.Location.Offset(GetOffset(destFirstCell)).GetAreas()];
						stripCharts?.Invoke(placed);
						setUpFormatting?.Invoke(placed);
						destinationObjects.Add(placed);
					}

					copiedObject.HideIndicators = true;

					Grid grd = placed as Grid;
					if (grd != null)
					{
						// So for nested renders data must be expanded
						if (Repeater.GetParentRepeater() != null && Repeater.ResultRowsLayout == Repeater.ResultLayouts.One_Table)
						{
							if (Repeater.RenderLayout == Repeater.Layouts.Vertical) grd.Report.Option_ExpandRowMemberSet = Options.ExpandSet.Full;
							if (Repeater.RenderLayout == Repeater.Layouts.Horizontal) grd.Report.Option_ExpandColumnMemberSet = Options.ExpandSet.Full;
							if (Repeater.RenderLayout == Repeater.Layouts.Grid)
							{
								grd.Report.Option_ExpandColumnMemberSet = Options.ExpandSet.Full;
								grd.Report.Option_ExpandRowMemberSet = Options.ExpandSet.Full;
							}
						}
						// The grid's area is moved from the template onto the output sheet by the
						// area's offset within the repeat range. Driving ranges inside it are then
						// pointed at that moved range.
						var destRg = destFirstCell.Worksheet.Cells[destFirstCell.Location + new Size(ofsCol, ofsRow), rict.Size];

						grd.Report.UpdateDrivingRanges(Repeater.RepeatRange.Worksheet.Cells[rict], destRg);
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Whether pagers are ignored when reading the input values
		/// </summary>
		public bool IgnorePagers { get; set; }

		/// <summary>
		/// The render type of this serialisation
		/// </summary>
		public Pager.PagerRenderTypes RenderType { get; set; }

		/// <summary>
		/// Get the charts pager to restrict charts to
		/// </summary>
		/// <param name="axis">Axis to get the pager on</param>
		/// <param name="pager">Returns the pager</param>
		/// <returns>Whether a pager applies</returns>
		protected Boolean GetPagerInfo(Axes axis, out Pager pager)
		{
			// A pager counts only when pagers are not ignored, the pager is enabled, and the
			// current render type is not one it is set to ignore.
			pager = IgnorePagers ? null : Workbook.FindPagerForReport(Repeater, axis);
			if (pager != null && !pager.Enabled) pager = null;
			if (RenderType != Pager.PagerRenderTypes.None && pager != null && pager.IgnorePagerOnRenderType.HasFlag(RenderType)) pager = null;

			return pager != null;
		}

		/// <summary>
		/// Get the values which will be repeated in the report
		/// </summary>
		/// <returns>Data table of the repeater's values</returns>
		private Rowset GetInputValues()
		{
			if (Repeater.RenderLayout == Repeater.Layouts.Grid)
			{
				// In Down_Across layout, the first data source drives rows and the second drives
				// columns. Both must exist, or indexing throws.
				var rsDw = GetInputValues(new[] { Repeater.DataSources[0] }, Axes.Rows);
				var rsAcr = GetInputValues(new[] { Repeater.DataSources[1] }, Axes.Columns);
				// the grid size is now non zero, this will tell the table writer how we want it laid out
				Repeater.GridSize = new Size(rsAcr.Data.Count, rsDw.Data.Count);
				List<Rowset> sets = new List<Rowset>();
				sets.Add(rsDw);
				sets.Add(rsAcr);
				return CrossjoinRowsets(sets);
			}

			return GetInputValues(Repeater.DataSources, new[] { Axes.Columns, Axes.Rows });

		}

		private Rowset GetInputValues(IEnumerable<Repeater.DataSource> datasources, params Axes[] axes)
		{
			Pager pager = null;
			// The first axis that has an active pager is used, and the rest are not checked.
			foreach (var axis in axes)
			{
				if (GetPagerInfo(axis, out pager))
					break;
			}

			// Allows us to query from Repository after a second call without the database
			if (pager != null)
			{
				// The full result is queried and cached only once. Later calls replay the cache
				// through the pager, which restricts it to the current page.
				if (!pager.HasCachedData)
				{
					SetupCustomQuery();
					ExecuteQueryIntoCache(datasources, pager);
				}

				return ExecuteQueryFromCache(pager);
			}

			SetupCustomQuery();
			return ExecuteQuery(datasources);
		}

		private Rowset ExecuteQueryFromCache(Pager pager)
		{
			RowsetReader reader = new RowsetReader();

			new PagingCacheReplayer(reader, pager.CachedRowset) { Paging = pager }.ExecuteReader();
			return reader.Rowset;
		}

		private void ExecuteQueryIntoCache(IEnumerable<Repeater.DataSource> datasources, Pager pager)
		{
			Rowset results = ExecuteQuery(datasources);

			// -1 is passed straight to UpdateCache. How it is read is decided there.
			pager.UpdateCache(results, -1);
		}

		private Rowset ExecuteQuery(IEnumerable<Repeater.DataSource> datasources)
		{
			var rowSets = new List<Rowset>();
			foreach (var ds in datasources)
			{
				rowSets.Add(ExecuteQuery(ds));
			}

			// With no data sources the result is an empty rowset, so nothing is repeated.
			if (rowSets.Count == 0)
			{
				return new Rowset();
			}
			if (rowSets.Count == 1)
			{
				return rowSets[0];
			}
			// cross join all the resulting row set
			return CrossjoinRowsets(rowSets);
		}
		private Rowset ExecuteQuery(Repeater.DataSource ds)
		{
			Rowset rs;
			switch (ds.DataSourceType)
			{
				case DataSourceTypes.Children:
					// when outputting just the column member sets, only read axes 1 -> we don't want any values (since we wouldn't know what cell to apply it to)
					ColumnMemberRowsetReader cmReader = new ColumnMemberRowsetReader();

					using (ds.Report.WithNullMeasure(DataEngine, null))
					{
						DataEngine.ExecuteQueryReader(ds.Report, cmReader);
					}

					rs = cmReader.Rowset;
					break;

				case DataSourceTypes.PivotViewSource:

					RowsetReader prReader = new RowsetReader();
					DataEngine.ExecuteQueryReader(ds.Query, prReader);
					rs = prReader.Rowset;
					break;

				case DataSourceTypes.Range:

					// The data range is narrowed to the used range before reading, so unused rows
					// and columns are not read.
					ds.DataRange.Intersect(ds.DataRange.Worksheet.UsedRange);

					RowsetReader wsr = new RowsetReader();
					ExcelDataReader dv = new ExcelDataReader(ds, Workbook.CurrentCulture, wsr);

					dv.ReadAll();
					rs = wsr.Rowset;
					break;

				default:
					throw new NotImplementedException();
			}

			// ResultSize is kept and used later when reading back from the sheet. Rows read back
			// have as many columns as the sum of these widths.
			ds.ResultSize = new Size(rs.Columns.Count, rs.Data.Count);

			return rs;
		}

		/// <summary>
		/// The columns are all columns of each rowset in order, renumbered from 0. The row count is
		/// the product of the row counts. Any empty rowset gives no rows.
		/// </summary>
		private Rowset CrossjoinRowsets(List<Rowset> rowsets)
		{
			Rowset result = new Rowset();

			foreach (Rowset rowset in rowsets)
			{
				foreach (RowsetColumn column in rowset.Columns)
				{
					result.Columns.Add(column.CloneWithNewIndex(result.Columns.Count));
				}
			}
			AddCrossjoinRows(result, rowsets);
			return result;
		}

		private void AddCrossjoinRows(Rowset rs, List<Rowset> rowsets)
		{
			object[] row = new object[rs.Columns.Count];
			AddCrossjoinRows(rs, rowsets, row, 0, 0);
		}

		/// <summary>
		/// This works depth first. row holds the values chosen so far in the first columnCount
		/// slots, and a new array is made only at the last rowset. For example, 2 rows by 3 rows
		/// gives 6 rows, with the first rowset's values changing slowest.
		/// </summary>
		private void AddCrossjoinRows(Rowset rs, List<Rowset> rowsets, object[] row, int rowsetIdx, int columnCount)
		{
			Rowset rowset = rowsets[rowsetIdx];
			bool lastRowset = rowsetIdx == rowsets.Count - 1;

			foreach (object[] rowsetRow in rowset.Data)
			{
				if (lastRowset)
				{
					object[] newRow = new object[row.Length];
					// no need to directly copy -> we always add all already written values
					Array.Copy(row, 0, newRow, 0, columnCount);
					Array.Copy(rowsetRow, 0, newRow, columnCount, rowsetRow.Length);
					rs.Data.Add(newRow);
				}
				else
				{
					Array.Copy(rowsetRow, 0, row, columnCount, rowsetRow.Length);
					AddCrossjoinRows(rs, rowsets, row, rowsetIdx + 1, columnCount + rowsetRow.Length);
				}
			}
		}

		/// <summary>
		/// Applies the custom query text of each data source to its query
		/// </summary>
		private void SetupCustomQuery()
		{
			foreach (var ds in Repeater.DataSources)
			{
				SetupCustomQuery(ds);
			}
		}

		private void SetupCustomQuery(Repeater.DataSource ds)
		{
			if (ds.Query.SupportsCustomQueryText)
			{
				// A data source with no custom text passes null, which clears any custom text left
				// from a previous run.
				string customQueryText = ds.HasCustomQueryText ? ds.CustomQueryText.Value : null;

				ds.Query.SetCustomQueryText(customQueryText);
			}

		}

		private class ColumnMemberRowsetReader : QueryReaderHandler
		{
			private object[] row;

			public Rowset Rowset { get; private set; }

			public override bool ReadAxesInfo
			{
				get { return true; }
			}

			public override bool ReadAxes
			{
				get { return true; }
			}

			public override void OnBegin()
			{
				Rowset = new Rowset();
			}

			/// <summary>
			/// Only axis 0 is read. Each dimension on it becomes one column, named by its unique
			/// name.
			/// </summary>
			public override void OnAxesInfo(int Axis, string UniqueName, List<string> Properties)
			{
				if (Axis == 0)
				{
					Rowset.Columns.Add(new RowsetColumn(Rowset.Columns.Count, UniqueName, UniqueName, DataTypes.Other, 0));
				}
			}

			public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
			{
				if (Axis == 0)
				{
					// A new row begins when dimension 0 is seen, so the members of each tuple are
					// expected in dimension order, starting at 0.
					if (DimensionIndex == 0)
					{
						row = new object[Rowset.Columns.Count];
						Rowset.Data.Add(row);
					}

					row[DimensionIndex] = UniqueName;
				}
			}
		}

		public IEnumerable<Tuple<int, object[], TalmeVio.Model.Range>> GetRenderRanges()
		{
			return GetRepeaterItems(true, CreateTupleWithRange);
		}

		public IEnumerable<Tuple<int, object[], Rectangle>> GetRepeatRectangles()
		{
			return GetRepeaterItems(false, CreateTupleWithRectangle);
		}

		private static Tuple<int, object[], TalmeVio.Model.Range> CreateTupleWithRange(Worksheet sheet, int i, object[] objs, Rectangle rect)
		{
			TalmeVio.Model.Range area = sheet.Cells[rect];
			return System.Tuple.Create(i, objs, area);
		}

		private static Tuple<int, object[], Rectangle> CreateTupleWithRectangle(Worksheet sheet, int i, object[] objs, Rectangle rect)
		{
			return System.Tuple.Create(i, objs, rect);
		}

		/// <summary>
		/// Items are yielded lazily from the stored Inputs and the current contents of the output
		/// sheet. Hidden items still use up their row step, so the block positions stay fixed.
		/// </summary>
		private IEnumerable<T> GetRepeaterItems<T>(bool renderArea, Func<Worksheet, int, object[], Rectangle, T> onRepeatInstance)
		{
			if (!IsValid)
			{
				yield break;
			}

			Worksheet sheet = GetWorksheet(false);
			if (sheet == null)
			{
				yield break;
			}

			// find all row ranges
			int repeatHeight = Repeater.RepeatRange.RowCount;
			// Render rectangles are moved from the repeat origin to the render range. Repeat
			// rectangles start at the block origin.
			Point offset = renderArea ? GetOffset(Repeater.RenderRange) : new Point(0, 0);
			Size size = renderArea ?
				new Size(Repeater.RenderRange.ColumnCount, Repeater.RenderRange.RowCount) :
				new Size(Repeater.RepeatRange.ColumnCount, Repeater.RepeatRange.RowCount);

			Point? isVisoffset = Repeater.IsVisibleRange == null ? (Point?)null : GetOffset(Repeater.IsVisibleRange);
			// Get visibility for each grid if this is a matrix and we have an 'is visible' address
			bool[] gridColVisible;
			bool[] gridRowVisible;
			if (isVisoffset != null && Repeater.RenderLayout == Repeater.Layouts.Grid)
			{
				CheckGridVisible(sheet, repeatHeight, isVisoffset.Value, out gridColVisible, out gridRowVisible);
			}
			else
			{
				gridColVisible = gridRowVisible = null;
			}


			int row = FirstDestinationCell.Y;
			for (int i = 0; i < Repeater.Inputs.Count; i++)
			{
				bool include = true;

				// if this repeated section is marked visible
				if (isVisoffset != null)
				{
					if (Repeater.RenderLayout == Repeater.Layouts.Grid)
					{
						Point loc = Repeater.GetItemGridLocation(i);
						// In matrix layout, an item is shown only when both its grid column and
						// its grid row have at least one visible item.
						include = gridColVisible[loc.X] && gridRowVisible[loc.Y];
					}
					else
					{
						// Visibility is read from the cell in this block that matches
						// IsVisibleRange in the template.
						var rangeVariable = new BoolRangeVariable(sheet.Cells[row + isVisoffset.Value.Y, FirstDestinationCell.X + isVisoffset.Value.X]);
						include = rangeVariable.Value;
					}
				}

				if (include)
				{
					Rectangle rect = new Rectangle(FirstDestinationCell.X + offset.X, row + offset.Y, size.Width, size.Height);
					yield return onRepeatInstance(sheet, i, Repeater.Inputs[i], rect);
				}

				row += repeatHeight + GapBetweenRenders;
			}
		}

		/// <summary>
		/// Checks visibility of every grid
		/// </summary>
		private void CheckGridVisible(Worksheet sheet, int repeatHeight, Point isVisoffset, out bool[] gridColVisible, out bool[] gridRowVisible)
		{
			// one-to-one mapping between repeat index and grid location
			gridColVisible = new bool[Repeater.GridSize.Width];
			gridRowVisible = new bool[Repeater.GridSize.Height];

			int row = FirstDestinationCell.Y;
			for (int serialiseCount = 0; serialiseCount < Repeater.Inputs.Count; serialiseCount++)
			{
				Point gridLocation = Repeater.GetItemGridLocation(serialiseCount);

				// Cells are read only while the column or row is still unknown. Once either is set
				// true, it is never set back to false.
				if (!gridColVisible[gridLocation.X] || !gridRowVisible[gridLocation.Y])
				{
					var rangeVariable = new BoolRangeVariable(sheet.Cells[row + isVisoffset.Y, FirstDestinationCell.X + isVisoffset.X]);
					bool vis = rangeVariable.Value;

					// either col or row is now visible
					gridColVisible[gridLocation.X] |= vis;
					gridRowVisible[gridLocation.Y] |= vis;
				}

				row += repeatHeight + GapBetweenRenders;
			}
		}

		/// <summary>
		/// Read back the values in the output worksheet into the repeater
		/// </summary>
		public void RepopulateInputs()
		{
			Repeater.Inputs.Clear();
			if (!IsValid)
			{
				return;
			}

			Repeater.Inputs.AddRange(GetInputValuesFromSheet());
		}

		/// <summary>
		/// Get the input values from the repeater output worksheet
		/// </summary>
		/// <returns>Input values</returns>
		private IEnumerable<object[]> GetInputValuesFromSheet()
		{
			Worksheet sheet = GetWorksheet(false);
			if (sheet == null)
			{
				yield break;
			}

			// get source info
			Rectangle[] dsInfo = GetDataSourceInfo();
			int totalSize = Repeater.DataSources.Sum(ds => ds.ResultSize.Width);
			int repeatHeight = Repeater.RepeatRange.RowCount;

			TalmeVio.Model.Range firstCell = sheet.Cells[FirstDestinationCell];
			Point totalOffset = GetOffset(firstCell);
			bool allBlank = false;
			// Reading stops at the first block whose output cells are all null. A blank block in
			// the middle ends the read early.
			while (!allBlank)
			{
				object[] row = new object[totalSize];
				foreach (Tuple<int, TalmeVio.Model.Range> cell in IterateCellsByColumn(sheet, dsInfo, totalOffset))
				{
					row[cell.Item1] = cell.Item2.Value;
				}

				allBlank = row.All(x => x == null);
				if (!allBlank)
				{
					yield return row;
					// Point is a struct and totalOffset is a local, so Offset changes this copy in
					// place and moves on to the next block.
					totalOffset.Offset(0, repeatHeight + GapBetweenRenders);
				}
			}
		}

		/// <summary>
		/// Iterate the cells for an output set, one column at a time
		/// </summary>
		/// <param name="sheet">Output sheet</param>
		/// <param name="dsInfo">Data sources</param>
		/// <param name="offset">Offset the data sources</param>
		/// <returns>Cells, one column at a time</returns>
		private IEnumerable<Tuple<int, TalmeVio.Model.Range>> IterateCellsByColumn(Worksheet sheet, Rectangle[] dsInfo, Point offset)
		{
			int colIdx = 0;
			for (int dsIdx = 0; dsIdx < Repeater.DataSources.Count; dsIdx++)
			{
				Repeater.DataSource ds = Repeater.DataSources[dsIdx];

				Rectangle dsRect = dsInfo[dsIdx];
				dsRect.Offset(offset);
				TalmeVio.Model.Range dsRange = sheet.Cells[dsRect];
				int cellIdx = 0;

				// At most ResultSize.Width cells are taken from each source's range. Cells are
				// read in the range's own enumeration order.
				foreach (TalmeVio.Model.Range cell in dsRange)
				{
					yield return System.Tuple.Create(colIdx++, cell);

					if (++cellIdx == ds.ResultSize.Width)
						break;
				}

				// in the case of datasources returning less columns than other data sources,
				// increment to the right number of columns regardless
				colIdx += ds.ResultSize.Width - cellIdx;
			}
		}

		/// <summary>
		/// Delete the output worksheet, if it exists
		/// </summary>
		public void DeleteWorksheet()
		{
			GetWorksheet(false)?.Delete();
		}

		/// <summary>
		/// Find any repeater given worksheet and cell
		/// </summary>
		/// <param name="worksheet">Worksheet containing repeater</param>
		/// <param name="column">Cell column</param>
		/// <param name="row">Cell row</param>
		/// <returns>Input number, or -1 when none found</returns>
		public int GetInputNumber(string worksheet, int column, int row)
		{
			foreach (TalmeVio.Model.Repeater rep in Workbook.Worksheets.SelectMany(sheet => sheet.Repeaters, (sheet, rep) => rep))
			{
				if (rep.GetWorksheetName() == worksheet)
				{
					// This replaces the repeater used by this instance. Every later call works on
					// the repeater that was found.
					Repeater = rep;
					return GetInputNumber(column, row);
				}
			}

			return -1;
		}

		/// <summary>
		/// Get the input number for a given cell location within the repeated output
		/// </summary>
		/// <param name="column">Cell column</param>
		/// <param name="row">Cell row</param>
		/// <returns>Input number, or -1 if no rendered location is within the given location</returns>
		public int GetInputNumber(int column, int row)
		{
			Point testLocation = new Point(column, row);

			foreach (Tuple<int, object[], Rectangle> value in GetRepeatRectangles())
			{
				if (value.Item3.Contains(testLocation))
				{
					return value.Item1;
				}
			}

			return -1;
		}

		/// <summary>
		/// Update all offsets in formula applied
		/// </summary>
		/// <param name="formula">Formula with offsets</param>
		/// <param name="function">Function name</param>
		/// <param name="totalOffset">Total offset</param>
		/// <returns>Formula with updated offsets</returns>
		protected string UpdateFormula(string formula, string function, Point totalOffset)
		{
			string[] args = _ssc.ParseFormulaArguments(formula, function);

			List<string> foundArgs = new List<string>();
			foreach (string arg in args)
			{
				string found = UpdateRange(arg, totalOffset);
				foundArgs.Add(found);
			}

			return "=" + function + "(" + String.Join(",", foundArgs) + ")";
		}

		/// <summary>
		/// Update an address to be the offset if it references the current worksheet
		/// </summary>
		/// <param name="arg">Current address</param>
		/// <param name="totalOffset">Total offset</param>
		/// <returns>Offset address, if applied</returns>
		protected string UpdateRange(string arg, Point totalOffset)
		{
			string result = arg;

			// Any argument that cannot be parsed, such as a constant or a name, is returned
			// unchanged.
			try
			{
				string subSheetName;
				int col1, row1, col2, row2;
				SpreadsheetCommon.ParseRangeAddress(arg, out subSheetName, out col1, out row1, out col2, out row2);

				// Only addresses on other sheets are moved, and they are rewritten as absolute
				// addresses on the output sheet. Addresses already on the output sheet stay as
				// they are.
				if (col1 > -1 && row1 > -1 && subSheetName != WorksheetName)
				{
					col1 += totalOffset.X;
					row1 += totalOffset.Y;
					col2 += totalOffset.X;
					row2 += totalOffset.Y;

					result = SpreadsheetCommon.GetRangeAddress(WorksheetName, col1, row1, col2, row2, true, true);
				}
			}
			catch { }

			return result;
		}

		/// <summary>
		/// Returns the item suffix for extended properties within the output
		/// </summary>
		/// <param name="index">Input index</param>
		/// <returns>String to be added to extended property ids</returns>
		public static string GetItemSuffix(int index)
		{
			return "-xl3-rep-" + index;
		}
	}
}
