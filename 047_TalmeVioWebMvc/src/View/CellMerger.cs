/*
 * Decides, for one range of a spreadsheet shown as HTML, which text cells overflow into
 * neighbouring empty columns, and records that overflow as shared MergeInfo objects in the sheet's
 * cell grid. The constructor first builds lookup lists of grid, table, table-column and trigger
 * rectangles; MergeWorkSheet then walks the range, measures each cell's content in pixels (through
 * a GDI display context when one can be created, otherwise System.Drawing) and compares it with
 * column widths. The left and right merge helpers walk outwards over empty, visible, unclaimed
 * columns, with hidden columns passed over. GDI font handles are cached for the object's lifetime
 * and freed on Dispose.
 */
using SpreadsheetGear;
using System.Drawing;
using System.Linq;
using TalmeVio.Controller;
using TalmeVio.Core;

namespace TalmeVio.Web.Mvc.View
{
	using TalmeVio.Collections;
	using TalmeVio.Core.Interop;
	using TalmeVio.Extensions;
	using IWorksheet = SpreadsheetGear.IWorksheet;
	using TalmeVio.Model;
    using TalmeVio.Web.Mvc.Model;
    using TalmeVio.Web.SpreadsheetFunctions.MicroChartFunctions;
    using System;
    using System.Collections.Generic;
    using ICharacters = SpreadsheetGear.ICharacters;
    using ValueType = SpreadsheetGear.ValueType;

	public class CellMerger : IDisposable
	{
		/// <summary>
		/// Set from the WebSheet passed to the constructor; the source of the cells that m_range is
		/// rebuilt from when merging widens it.
		/// </summary>
		private IWorksheet m_workSheet;
		private WebSheet m_webSheet;
		private WebBook m_book;
		private List<Grid> m_Grids;
		private List<Table> m_Tables;
		/// <summary>
		/// The range being merged; MergeWorkSheet can widen it to the right and returns the widened
		/// value.
		/// </summary>
		private IRange m_range;
		/// <summary>
		/// Upper bound on how far rightward walks may go: they stop once cell column plus offset
		/// reaches this value.
		/// </summary>
		private const int MaxColumns = 256;

		public List<GridArea> GridAreas { get; private set; }
		public List<TableArea> TableAreas { get; private set; }
		public List<TableColumn> TableColumns { get; private set; }
		public List<TriggerArea> TriggerAreas { get; private set; }

		/// <summary>
		/// Multiplies column widths and microchart sizes, both held in points, to give pixels; 4/3
		/// is the point-to-pixel factor at 96 dpi.
		/// </summary>
		private float m_pointToPixelRatio = 1.3333334f;
		/// <summary>
		/// Maps a font key to a GDI font handle created by Font.ToHfont; the handles belong to this
		/// object and are deleted in Dispose.
		/// </summary>
		private readonly Dictionary<string, IntPtr> _fontsCache = new Dictionary<string, IntPtr>();

		/// <summary>
		/// All four area lists are built once here from the sheet, so TableAreas and GridAreas are
		/// ready before MergeWorkSheet asks CellIsInUnmergeableArea about any cell.
		/// </summary>
		public CellMerger(WebBook Book, WebSheet webSheet, IRange range, List<Grid> grids, List<Table> tables)
		{
			m_book = Book;
			m_range = range;
			m_webSheet = webSheet;
			m_workSheet = webSheet.Worksheet;
			m_Grids = grids;
			m_Tables = tables;

			GridAreas = GetGridAreas(webSheet);
			TableAreas = GetTableAreas(webSheet);
			TableColumns = GetTableColumns(webSheet);
			TriggerAreas = GetTriggerAreas(webSheet);
		}

		public float PointToPixelRatio
		{
			get { return m_pointToPixelRatio; }
			set { m_pointToPixelRatio = value; }
		}

		/// <summary>
		/// Returns null both when the cell has no WebCellInfo and when it has one without a merge.
		/// </summary>
		public MergeInfo GetMergeInfo(IRange cell)
		{
			WebCellInfo Cell;
			if (CellGrid.TryGetValue(m_webSheet.CellGrid, cell.Row, cell.Column, out Cell))
				return Cell.MergeInfo;
			return null;
		}

		/// <summary>
		/// Clears the one shared MergeInfo from every cell it spans on its row, from Column to
		/// Column + ColSpan inclusive, because ColSpan counts only the extra columns; for Column 3
		/// and ColSpan 2 that is columns 3, 4 and 5.
		/// </summary>
		public void RemoveMergeInfofromCells(MergeInfo mergeInfo)
		{
			WebCellInfo Cell;
			for (int col = mergeInfo.Column; col <= mergeInfo.Column + mergeInfo.ColSpan; col++)
			{
				if (CellGrid.TryGetValue(m_webSheet.CellGrid, mergeInfo.Row, col, out Cell))
				{
					Cell.MergeInfo = null;
				}
			}
		}

		/// <summary>
		/// Clears every merge that touches a cell of m_range, including the parts of those merges
		/// that lie outside it.
		/// </summary>
		public void RemoveMerging()
		{
			WebCellInfo Cell;
			foreach (IRange cell in m_range)
			{
				if (CellGrid.TryGetValue(m_webSheet.CellGrid, cell.Row, cell.Column, out Cell))
				{
					if (Cell.MergeInfo != null)
					{
						RemoveMergeInfofromCells(Cell.MergeInfo);
					}
				}
			}
		}

		/// <summary>
		/// Runs the overflow pass over m_range and returns the range to render, widened on the
		/// right when a merge spills past its last column. The widened rectangle is also recorded
		/// in the sheet's MergedAreas, which a later call tests to decide whether stale merges must
		/// be cleared first.
		/// </summary>
		public IRange MergeWorkSheet()
		{
			// Rectangle X and Y hold the column and row, so Contains and IntersectsWith below take
			// (column, row) order.
			Rectangle rangeRect = new Rectangle(m_range.Column, m_range.Row, m_range.ColumnCount, m_range.RowCount);
			float textWidth, cellWidth;
			bool mergingComplete;
			int offsetLeft, offsetRight, htmlMergeCountLeft, htmlMergeCountRight;
			Rectangle extendedRange = rangeRect;

			// Old MergeInfo must go first: CheckCellNeedsMerging and the neighbour checks refuse
			// any cell that still has one, so without this a second pass over the same area would
			// merge nothing.
			if (m_webSheet.MergedAreas.Any(r => rangeRect.IntersectsWith(r)))
			{
				// Remove merging from the range if there are intersections
				RemoveMerging();
			}

			// Stays zero when no display context can be made; MeasureTextWidth treats zero as the
			// signal to measure with System.Drawing instead.
			IntPtr hDC = IntPtr.Zero;

			try
			{
				// MeasureCellTextWidth .NET method likes to be running with a display, so we give it one here
				try
				{
					hDC = DllImports.CreateDC("DISPLAY", null, null, IntPtr.Zero);
				}
				// Where gdi32 is missing (off Windows) there is no device context: MeasureTextWidth measures through System.Drawing.
				catch (DllNotFoundException) { }
				catch (EntryPointNotFoundException) { }
				// The foreach reads m_range once, so columns added when m_range is widened below
				// are not visited in this pass.
				foreach (IRange cell in m_range)
				{
					// Don't merge text if the column or row is hidden.
					if (m_webSheet.ColumnHidden(cell) || m_webSheet.RowHidden(cell))
						continue;

					WebCellInfo cellInfo;
					bool hasCellInfo = CellGrid.TryGetValue(m_webSheet.CellGrid, cell.Row, cell.Column, out cellInfo);
					if (m_webSheet.MergedAreas.Any(r => r.Contains(cell.Column, cell.Row)) && !cell.HasFormula)
					{
						CellHasContent(hasCellInfo, cellInfo, WebCellInfo.CellContentTypes.MicrochartImage);
					}

					// Reset per cell; with no offsets and mergingComplete true no MergeInfo is
					// written for the cell.
					mergingComplete = true;
					offsetLeft = 0;
					offsetRight = 0;
					htmlMergeCountLeft = 0;
					htmlMergeCountRight = 0;

					// For the merge across selection, just merge across right
					if (cell.HorizontalAlignment == HAlign.CenterAcrossSelection)
					{
						if (string.IsNullOrEmpty(cell.Text))
							continue;

						// For centre-across-selection the span comes from neighbouring empty cells
						// that share that alignment, not from the text width; the width test
						// afterwards only decides whether the merge is complete.
						offsetRight = MergeRightAcrossSelection(cell, out htmlMergeCountRight);
						textWidth = GetCellContentWidth(cell, hasCellInfo, cellInfo, hDC);

						cellWidth = 0;
						// Sums the widths of the cell and every spanned column, leaving hidden
						// ones out, for comparison with the text width.
						for (int i = 0; i < offsetRight + 1; i++)
						{
							IRange range = cell.Offset(0, i);
							if (!m_webSheet.ColumnHidden(range))
								cellWidth += GetColumnWidth(cell.Offset(0, i));
						}

						// Wrapped text is treated as complete because it can grow downwards
						// instead of needing more columns.
						mergingComplete = (cellWidth >= textWidth) || cell.WrapText;
					}
					else if (CheckCellNeedsMerging(cell, m_webSheet))
					{
						textWidth = GetCellContentWidth(cell, hasCellInfo, cellInfo, hDC);
						cellWidth = GetColumnWidth(cell);

						if (cellWidth >= textWidth) // text fits in the cell, no need for merging
							continue;

						// A cell inside a grid or table area that forbids overflow gets no span
						// but is still flagged incomplete, so a single-cell MergeInfo with
						// MergeComplete false is written for it.
						if (CellIsInUnmergeableArea(cell))
						{
							mergingComplete = false;
						}
						else
						{
							// Work out cells to merge with and connect cells where possible
							switch (cell.HorizontalAlignment)
							{
								case HAlign.General:
								case HAlign.Left:
									// General and Left text overflows rightwards only.
									mergingComplete = MergeRightRange(cell, textWidth, cellWidth, out offsetRight, out htmlMergeCountRight);
									break;

								case HAlign.Right:
									mergingComplete = MergeLeftRange(cell, textWidth, cellWidth, out offsetLeft, out htmlMergeCountLeft);
									break;

								// Centred text needs half its overflow on each side: for text 200
								// px wide in a 64 px column, each side must grow from 32 px to 100
								// px, and both sides must succeed for the merge to be complete.
								case HAlign.Center:
									var rightMergeComplete = MergeRightRange(cell, textWidth / 2, cellWidth / 2, out offsetRight, out htmlMergeCountRight);
									var leftMergeComplete = MergeLeftRange(cell, textWidth / 2, cellWidth / 2, out offsetLeft, out htmlMergeCountLeft);
									mergingComplete = rightMergeComplete && leftMergeComplete;
									break;

								// Any other alignment leaves both offsets at zero and
								// mergingComplete true, so no MergeInfo is made for the cell.
								default:
									break;
							}

							// Wrapping turns a short merge into a complete one, matching the
							// centre-across-selection case above.
							mergingComplete = mergingComplete || cell.WrapText;
						}
					}

					if (offsetLeft > 0 || offsetRight > 0 || !mergingComplete)
					{
						// Create WebCellInfo for the merged cells if there isn't one already
						var mergeInfo = new MergeInfo();
						// ColSpan and HtmlColSpan differ when hidden columns are spanned: ColSpan
						// counts every sheet column covered, HtmlColSpan only the visible ones
						// that will become table cells.
						mergeInfo.CellToWrite = cell;
						mergeInfo.ColSpan = offsetRight + offsetLeft;
						mergeInfo.RowSpan = 1;
						mergeInfo.HtmlColSpan = htmlMergeCountRight + htmlMergeCountLeft;
						mergeInfo.HtmlRowSpan = 1;
						mergeInfo.Row = cell.Row;
						// Column is the leftmost covered column, so RemoveMergeInfofromCells can
						// walk rightwards from it.
						mergeInfo.Column = cell.Column - offsetLeft;
						mergeInfo.MergeComplete = mergingComplete;

						// Every covered cell, from offsetLeft columns left to offsetRight columns
						// right, gets the same MergeInfo instance, so clearing it through any one
						// of them clears the whole merge.
						for (int i = -offsetLeft; i <= offsetRight; i++)
						{
							if (CellGrid.TryGetValue(m_webSheet.CellGrid, cell.Row, cell.Column + i, out cellInfo))
							{
								cellInfo.MergeInfo = mergeInfo;
							}
							else
							{
								cellInfo = new WebCellInfo();
								cellInfo.MergeInfo = mergeInfo;

								// Empty neighbour cells may have no WebCellInfo yet; one is
								// created so the merge can be found through GetMergeInfo.
								m_webSheet.CellGrid[cell.Row, cell.Column + i] = cellInfo;
							}
						}

						// If out of range, extend range to include column
						if (cell.Column + offsetRight >= m_range.Column + m_range.ColumnCount)
						{
							extendedRange = new Rectangle(extendedRange.Left, extendedRange.Top, (cell.Column + offsetRight + 1 - extendedRange.Left), extendedRange.Height);
							// Only the right edge can move, because left merges stop at
							// m_range.Column.
							m_range = m_workSheet.Cells[extendedRange.Top, extendedRange.Left, extendedRange.Top + extendedRange.Height - 1, cell.Column + offsetRight];
						}
					}
				}
			}
			finally
			{
				// Clean Up....
				if (hDC != IntPtr.Zero)
					DllImports.DeleteDC(hDC);
			}

			// Applies the widened rectangle when m_range is still narrower than it after the loop.
			if (m_range.Column + m_range.ColumnCount < extendedRange.Left + extendedRange.Width)
				m_range = m_workSheet.Cells[extendedRange.Top, extendedRange.Left, extendedRange.Top + extendedRange.Height - 1, extendedRange.Left + extendedRange.Width];

			// Recorded so that the next MergeWorkSheet over an overlapping range will clear these
			// merges before merging again.
			if (!m_webSheet.MergedAreas.Contains(extendedRange))
				m_webSheet.MergedAreas.Add(extendedRange);

			return m_range;
		}

		/// <summary>
		/// Width in pixels that the cell content needs. A cell whose content flags include a
		/// microchart image is sized from the chart's function info; other cells are measured as
		/// text, using stored formatted-run lengths when the cell has a WebCellInfo. An empty
		/// measurement stays 0 and gets no padding.
		/// </summary>
		private float GetCellContentWidth(IRange cell, bool hasCellInfo, WebCellInfo cellInfo, IntPtr hDC)
		{
			float textWidth = 0;
			if (hasCellInfo)
			{
				if (CellHasContent(hasCellInfo, cellInfo, WebCellInfo.CellContentTypes.MicrochartImage))
				{
					using (Font font = IFontToFont(cell.Font))
						textWidth = MeasureMicroChartWidth(cellInfo.FunctionInfo, font.Size);
				}
				else
					textWidth = MeasureCellTextWidth(cell, hDC, cellInfo.FormattedCharacters);
			}
			else
			{
				textWidth = MeasureCellTextWidth(cell, hDC, null);
			}

			if (textWidth > 0)
			{
				// We need to add 3 pixels to the textWidth as this is the correct offset to account for
				// the extra padding in the cell (1 pixel at left and 2 at right). We need to work
				// the textWidth out accurately so that when the text is stretched/shrunk the right
				// amount of space is allocated.
				textWidth += 3;

				// if indenting, add additional points for that
				if (hasCellInfo && cellInfo.OverrideFormat != null && cellInfo.OverrideFormat.IndentLevel > 0)
					textWidth += cellInfo.OverrideFormat.IndentLevel * 12;
			}

			return textWidth;
		}

		/// <summary>
		/// Hidden columns are screened out by the callers before this is used; the WebSheet width
		/// is converted to pixels.
		/// </summary>
		private float GetColumnWidth(IRange cell)
		{
			return (float)m_webSheet.ColumnWidth(cell) * PointToPixelRatio;
		}

		/// <summary>
		/// Grows leftwards from the cell until the gathered width reaches cellTextWidth, never past
		/// the first column of m_range. Returns true only when enough width was found; offset
		/// counts sheet columns moved over and HtmlMergeSize only the visible ones among them.
		/// </summary>
		private bool MergeLeftRange(IRange cell, float cellTextWidth, float cellWidth, out int offset, out int HtmlMergeSize)
		{
			float totalColWidth = cellWidth;
			offset = 0;
			HtmlMergeSize = 0;

			// Stopping at m_range.Column keeps every left merge inside the range being processed.
			while (totalColWidth < cellTextWidth && (cell.Column - offset) > m_range.Column)
			{
				// Offset for cell to the left
				offset++;

				// get width of of cell to the left (0 returned for cells that are hidden)
				float adjoiningCellWidth = CheckNeighbourCellWidth(cell.Offset(0, -offset), m_webSheet);
				// Zero means a hidden column: it is passed over, adding no width and no HTML cell.
				if (adjoiningCellWidth >= 0)
				{
					if (adjoiningCellWidth > 0)
					{
						++HtmlMergeSize;
						totalColWidth += adjoiningCellWidth;
					}
				}
				else
				{
					// can't merge this Cell, so merging is complete
					offset--;
					// The blocked column is given back, then any hidden columns at the end of the
					// walk are trimmed too.
					CheckOffset(cell, false, ref offset);
					return false;
				}
			}

			// No width gained at all, for example when only hidden columns were reachable, so the
			// walk is dropped entirely instead of spanning columns that add nothing.
			if (totalColWidth == cellWidth)
			{
				offset = HtmlMergeSize = 0;
				return false;
			}
			// The walk reached the edge still short of width; the partial span is kept, less any
			// trailing hidden columns, and reported as incomplete.
			if (totalColWidth < cellTextWidth)
			{
				// have run out of cells, and not enough width for the text
				CheckOffset(cell, false, ref offset);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Mirror of MergeLeftRange going rightwards, bounded by MaxColumns instead of the range
		/// edge. Example: cell 64 px, text 150 px, neighbours 64, hidden, 64: totals go 128, 128,
		/// 192, giving offset 3, HtmlMergeSize 2 and true.
		/// </summary>
		private bool MergeRightRange(IRange cell, float cellTextWidth, float cellWidth, out int offset, out int HtmlMergeSize)
		{
			float totalColWidth = cellWidth;
			offset = 0;
			HtmlMergeSize = 0;

			// Not limited by m_range, which is why MergeWorkSheet may have to widen the range
			// afterwards.
			while (totalColWidth < cellTextWidth && (cell.Column + offset) < MaxColumns)
			{
				// Offset for cell to the right
				offset++;

				// get width of of cell to the right (0 returned for cells that are hidden)
				float adjoiningCellWidth = CheckNeighbourCellWidth(cell.Offset(0, offset), m_webSheet);
				if (adjoiningCellWidth >= 0)
				{
					if (adjoiningCellWidth > 0)
					{
						++HtmlMergeSize;
						totalColWidth += adjoiningCellWidth;
					}
				}
				else
				{
					// can't merge this Cell, so merging is complete
					offset--;
					CheckOffset(cell, true, ref offset);
					return false;
				}
			}

			if (totalColWidth == cellWidth)
			{
				offset = HtmlMergeSize = 0;
				return false;
			}
			if (totalColWidth < cellTextWidth)
			{
				// have run out of cells, and not enough width for the text
				CheckOffset(cell, true, ref offset);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Pulls offset back while the outermost spanned column is hidden, so a merge never ends on
		/// hidden columns. Example: offset 3 with columns +3 and +2 hidden, walking right, ends at
		/// offset 1.
		/// </summary>
		private void CheckOffset(IRange cell, bool mergingRight, ref int offset)
		{
			// If either the last column or the last couple of columns are hidden, just move back to ignore them
			int modifier = mergingRight ? 1 : -1;
			while (offset > 0 && m_webSheet.ColumnHidden(cell.Offset(0, offset * modifier)))
				offset--;
		}

		/// <summary>
		/// Returns a width value:
		///		>=0		If the cell width was valid and not already merged (even if 0, e.g. hidden cell)
		///		-1      If the cell width was not valid, or already merged.
		/// </summary>
		/// <param name="cell"></param>
		/// <param name="ws"></param>
		/// <returns></returns>
		private float CheckNeighbourCellWidth(IRange cell, WebSheet ws)
		{
			// A hidden neighbour is reported as 0 so the walk goes past it without ending the
			// merge.
			if (ws.ColumnHidden(cell))
				return 0;

			// Check that the cell is empty and not merged
			if (cell.ValueType == ValueType.Empty && !cell.MergeCells && !CellIsInUnmergeableArea(cell) && GetMergeInfo(cell) == null)
				return GetColumnWidth(cell);

			return -1;
		}

		/// <summary>
		/// Walks leftwards down to m_range.Column over empty centre-across-selection cells and
		/// returns how many columns it passed; HtmlMergeSize counts the visible ones.
		/// </summary>
		private int MergeLeftAcrossSelection(IRange cell, out int HtmlMergeSize)
		{
			int offset = 0;
			HtmlMergeSize = 0;

			while (cell.Column - offset > m_range.Column)
			{
				offset++;

				// get width of of cell to the left (0 returned for cells that are hidden)
				float adjoiningCellWidth = CheckNeighbourAcrossSelection(cell.Offset(0, -offset), m_webSheet);
				if (adjoiningCellWidth >= 0)
				{
					if (adjoiningCellWidth > 0)
						++HtmlMergeSize;
				}
				else
				{
					// can't merge this Cell, so merging is complete
					offset--;
					CheckOffset(cell, false, ref offset);
					break;
				}
			}

			return offset;
		}

		/// <summary>
		/// Rightward form used by MergeWorkSheet: the span is set purely by how many following
		/// cells are empty and share the alignment, capped by MaxColumns.
		/// </summary>
		private int MergeRightAcrossSelection(IRange cell, out int HtmlMergeSize)
		{
			int offset = 0;
			HtmlMergeSize = 0;

			while (cell.Column + offset < MaxColumns)
			{
				offset++;

				// get width of of cell to the right (0 returned for cells that are hidden)
				float adjoiningCellWidth = CheckNeighbourAcrossSelection(cell.Offset(0, offset), m_webSheet);
				if (adjoiningCellWidth >= 0)
				{
					if (adjoiningCellWidth > 0)
						++HtmlMergeSize;
				}
				else
				{
					// can't merge this Cell, so merging is complete
					offset--;
					CheckOffset(cell, true, ref offset);
					break;
				}
			}

			return offset;
		}

		/// <summary>
		/// Like CheckNeighbourCellWidth but also requires the neighbour to be aligned
		/// centre-across-selection, so the selection ends at the first cell without that alignment.
		/// </summary>
		private float CheckNeighbourAcrossSelection(IRange cell, WebSheet ws)
		{
			if (ws.ColumnHidden(cell))
				return 0;

			// Check that the cell is empty, that the cell is center across selection and not merged
			if (cell.ValueType == ValueType.Empty
				&& cell.HorizontalAlignment == HAlign.CenterAcrossSelection
				&& !cell.MergeCells
				&& !CellIsInUnmergeableArea(cell)
				&& GetMergeInfo(cell) == null)
				return GetColumnWidth(cell);

			return -1;
		}

		/// <summary>
		/// Only visible, unmerged text cells with a defined, switched-off wrap setting and no
		/// existing MergeInfo are overflow candidates; numbers, formulas showing numbers and empty
		/// cells are not.
		/// </summary>
		private bool CheckCellNeedsMerging(IRange cell, WebSheet ws)
		{
			if (!ws.ColumnHidden(cell)
				&& cell.ValueType == ValueType.Text
				&& !cell.MergeCells
				&& cell.WrapTextDefined && !cell.WrapText
				&& GetMergeInfo(cell) == null)
				return true;

			return false;
		}

		/// <summary>
		/// Grid areas are checked before table areas, and only the first area containing the cell
		/// is used.
		/// </summary>
		private bool CellIsInUnmergeableArea(IRange cell)
		{
			Point p = new System.Drawing.Point(cell.Column, cell.Row);
			GridArea grdArea;
			if (TryGetArea(GridAreas, p, out grdArea))
			{
				// A grid that allows overflow, or its filter member area, never blocks merging;
				// every other grid area does.
				if (grdArea.Grid.AutomergeOverflowingText)
					return false;

				if (grdArea.Type == GridAreaTypes.FiltMem)
					return false;

				return true;
			}

			TableArea tblArea;
			if (TryGetArea(TableAreas, p, out tblArea))
			{
				if (tblArea.Table.AutomergeOverflowingText)
					return false;

				TableAreaTypes Type = tblArea.Type;
				if (Type == TableAreaTypes.Data)
				{
					if (tblArea.Table.ColumnDisplayInfo.Enabled && tblArea.Table.ColumnDisplayInfo.ColumnDisplayValues != null)
					{
						// Display values are keyed by the row's offset from the top of the data
						// area; a data row that has one may overflow.
						int row = cell.Row - tblArea.Area.Top;
						if (tblArea.Table.ColumnDisplayInfo.ColumnDisplayValues.ContainsKey(row))
							return false;
					}
				}

				if (Type == TableAreaTypes.WhereMem)
					return false;

				return true;
			}

			// Cells outside every grid and table can always merge.
			return false;
		}

		/// <summary>
		/// Returns the pixel width of text in the given font. With a device context it uses GDI
		/// text extents; without one it uses GDI+ MeasureString with typographic format on a 1×1
		/// bitmap, which measures at display resolution.
		/// </summary>
		public float MeasureTextWidth(string text, Font font, IntPtr hDC)
		{
			if (hDC == IntPtr.Zero)
			{
				// No gdi32 here: the same text in the same font, measured by System.Drawing on a display-resolution (96 dpi) surface.
				using (var image = new Bitmap(1, 1))
				using (var graphics = Graphics.FromImage(image))
					return graphics.MeasureString(text, font, PointF.Empty, StringFormat.GenericTypographic).Width;
			}
			// The cached handle is selected into the DC so GetTextExtentPoint32 measures in that
			// font.
			DllImports.SelectObject(hDC, GetCachedHFont(font));
			DllImports.SIZE size;
			DllImports.GetTextExtentPoint32(hDC, text, text.Length, out size);
			return size.cx;
		}

		private IntPtr GetCachedHFont(Font font)
		{
			// The key joins name, size and numeric style with invariant formatting, so separate
			// Font objects with equal values share one GDI handle.
			var cacheKey = font.Name + '|' + font.Size.ToString(System.Globalization.CultureInfo.InvariantCulture) + '|' + ((int)(font.Style)).ToString(System.Globalization.CultureInfo.InvariantCulture);
			if (!_fontsCache.TryGetValue(cacheKey, out IntPtr fontResult)) {
				_fontsCache[cacheKey] = fontResult = font.ToHfont();
			}

			return fontResult;
		}

		/// <summary>
		/// Bar charts are measured as their floored width minus 6 points, then converted: a width
		/// of 50.7 gives (50 - 6) × 4/3 ≈ 58.7 px; other chart types use the full width.
		/// </summary>
		private float MeasureMicroChartWidth(MicroChartsFunctionInfo functionInfo, float fontSize)
		{
			if (functionInfo.FunctionType == MicroChartsFunctionType.Bar)
			{
				// The live bar chart is drawn with a 12 pixel margin on the right, 
				// and because we draw the white padding we actually want to make the chart 
				// slighlty smaller so it's size minus 6 to allow for this.
				return ((float)Math.Floor(functionInfo.Size.Width) - 6) * PointToPixelRatio;
			}
			else
			{
				return (functionInfo.Size.Width * PointToPixelRatio);
			}
		}

		/// <summary>
		/// Only text values are measured; any other value type yields 0. Rich text is measured run
		/// by run in each run's own font and the widths summed.
		/// </summary>
		private float MeasureCellTextWidth(IRange cell, IntPtr hDC, int[] CharRangeLengths)
		{
			float textWidth = 0;
			if (cell.ValueType == ValueType.Text)
			{
				//Split Cell text into array of character ranges
				var range = GetCharacterRanges(cell, CharRangeLengths);
				if (range.Count > 0)
				{
					// A first run of zero length is taken to mean no rich formatting, and the
					// whole text is measured once in the cell's font.
					if (range[0].Count == 0)
					{		//No rich formatting count = 0
						using (Font font = IFontToFont(cell.Font))
							textWidth += MeasureTextWidth(cell.Text, font, hDC);
					}
					else
					{
						foreach (var item in range)
						{
							using (Font font = IFontToFont(item.Font))
								textWidth += MeasureTextWidth(item.Text, font, hDC);
						}
					}
				}
			}

			return textWidth;
		}


		/// <summary>
		/// Without run lengths the whole text becomes one run, or no run when the text is empty.
		/// With lengths, runs are taken back to back from index 0, and zero or negative lengths are
		/// skipped without moving the index.
		/// </summary>
		private List<ICharacters> GetCharacterRanges(IRange range, int[] CharRangeLengths)
		{
			List<ICharacters> ranges = new List<ICharacters>();
			int textLength = range.Text.Length;
			if (CharRangeLengths == null)
			{ //No rich formatting
				if (textLength > 0)
					ranges.Add(range.GetCharacters(0, textLength));
			}
			else
			{
				int index = 0;
				foreach (var length in CharRangeLengths)
				{
					if (length > 0)
					{
						ranges.Add(range.GetCharacters(index, length));
						index += length;
					}
				}
			}

			return ranges;
		}

		// Need so Create a Font that will measure the Width correctly For cells which contrain a Trigger ( Webbook Line 1076 onwards)
		// Only need the Bold, Italic, And Size Properties, Not Additional ones like Strikethrough, Subscript & Superscript
		private Font IFontToFont(IFont iFont)
		{
			FontStyle s = FontStyle.Regular;
			if (iFont.Italic)
				s |= FontStyle.Italic;

			if (iFont.Bold)
				s |= FontStyle.Bold;

			// Callers own the returned Font and dispose it after measuring.
			return new Font(iFont.Name, (float)iFont.Size, s);
		}

        private static bool CellHasContent(bool HasCellInfo, WebCellInfo info, WebCellInfo.CellContentTypes ContentType)
        {
            // True only when every bit of ContentType is set in the cell's content flags, and
            // false when the cell has no info.
            return HasCellInfo && (info.CellContentType & ContentType) == ContentType;
        }

		private static bool CellHasContent(bool HasCellInfo, WebCellInfo info, CellInfo.InfoFlags ContentType)
		{
			return HasCellInfo && (info.Flags & ContentType) == ContentType;
		}

		/// <summary>
		/// For each grid, the ID comes from AddOrFind on the shared grid list. Its sub-areas are
		/// added first and its whole Data rectangle last, so TryGetArea, which returns the first
		/// containing area, finds a specific area before the Data rectangle where they overlap.
		/// </summary>
		private List<GridArea> GetGridAreas(WebSheet ws)
		{
			var areas = new List<GridArea>();
			List<Rectangle> filtLabRects = null, filtMemRects = null, colLabRects = null, colMemRects = null, colPropLabRects = null, colPropRects = null, rowLabRects = null, rowMemRects = null, rowPropLabRects = null, rowPropRects = null;
			Rectangle whole = Rectangle.Empty;

			foreach (Grid grd in ws.Grids)
			{
				int GridID = m_Grids.AddOrFind(grd);

				grd.GetGridAreas(out filtLabRects, out filtMemRects, out colLabRects, out colMemRects, out colPropLabRects, out colPropRects, out rowLabRects, out rowMemRects, out rowPropLabRects, out rowPropRects, out whole);
				AddGridRects(filtLabRects, GridAreaTypes.FiltMemLabel, grd, GridID, areas);
				AddGridRects(filtMemRects, GridAreaTypes.FiltMem, grd, GridID, areas);
				AddGridRects(colLabRects, GridAreaTypes.ColMemLabel, grd, GridID, areas);
				AddGridRects(colMemRects, GridAreaTypes.ColMem, grd, GridID, areas);
				AddGridRects(colPropLabRects, GridAreaTypes.ColPropLabel, grd, GridID, areas);
				AddGridRects(colPropRects, GridAreaTypes.ColProp, grd, GridID, areas);
				AddGridRects(rowLabRects, GridAreaTypes.RowMemLabel, grd, GridID, areas);
				AddGridRects(rowMemRects, GridAreaTypes.RowMem, grd, GridID, areas);
				AddGridRects(rowPropLabRects, GridAreaTypes.RowPropLabel, grd, GridID, areas);
				AddGridRects(rowPropRects, GridAreaTypes.RowProp, grd, GridID, areas);
				areas.Add(CreateGridArea(whole, GridAreaTypes.Data, grd, GridID));
			}

			return areas;
		}

		private void AddGridRects(List<Rectangle> rects, GridAreaTypes type, Grid grd, int GridID, List<GridArea> areas)
		{
			foreach (Rectangle area in rects)
			{
				areas.Add(CreateGridArea(area, type, grd, GridID));
			}
		}

		private GridArea CreateGridArea(Rectangle rect, GridAreaTypes type, Grid grd, int GridID)
		{
			// CSS classes come from the book's custom areas, keyed by "grid", grid name and area
			// type name; with no custom areas defined, no lookup is made and the class is null.
			WebCustomArea sheetArea = m_book.GridFormats.WebCustomAreas.Count == 0 ? null : m_book.GridFormats.WebCustomAreas["grid", grd.Name, type.ToString()];
			string cssClass = sheetArea?.CssClass;

			string altCssClass = null;
			if (cssClass != null)
			{
				// Alternate-row classes are looked up, under the type name plus "alt", only for
				// Data and RowMem areas that already have a base class.
				if (type == GridAreaTypes.Data || type == GridAreaTypes.RowMem)
				{
					sheetArea = m_book.GridFormats.WebCustomAreas.Count == 0 ? null : m_book.GridFormats.WebCustomAreas["grid", grd.Name, type.ToString() + "alt"];
					altCssClass = sheetArea?.CssClass;
				}
			}

			return new GridArea(rect, type, grd, GridID, cssClass, altCssClass);
		}

		/// <summary>
		/// Linear search in list order; the first area whose rectangle contains the (column, row)
		/// point wins.
		/// </summary>
		public static bool TryGetArea(List<GridArea> areas, Point p, out GridArea area)
		{
			foreach (var grdArea in areas)
			{
				if (grdArea.Area.Contains(p))
				{
					area = grdArea;
					return true;
				}
			}

			area = null;
			return false;
		}

		/// <summary>
		/// Gives each spreadsheet column of each table a one-column rectangle from the table
		/// position down through header and data rows, marked drillable when the column has child
		/// rows or child properties.
		/// </summary>
		private List<TableColumn> GetTableColumns(WebSheet ws)
		{
			var cols = new List<TableColumn>();
			foreach (Table tbl in ws.Tables)
			{
				int TableID = m_Tables.AddOrFind(tbl);
				int x = tbl.TablePosition.X;
				int y = tbl.TablePosition.Y;
				int h = tbl.HeaderHeight + tbl.DataHeight;
				TableController TableController = new TableController(null, tbl);
				for (int i = 0; i < tbl.SpreadsheetColumns.Count; ++i)
				{
					(_, _, _, bool HasChildRows, bool HasChildProperties) = TableController.GetDrillInfo(i);
					Rectangle Area = new Rectangle(x + i, y, 1, h);

					cols.Add(new TableColumn(TableID, Area, HasChildRows || HasChildProperties));
				}
			}

			return cols;
		}

		/// <summary>
		/// Adds four areas per table, in where-label, where-member, header and data order, each
		/// tagged with the table's ID in the shared table list.
		/// </summary>
		private List<TableArea> GetTableAreas(WebSheet ws)
		{
			var areas = new List<TableArea>();

			foreach (Table tbl in ws.Tables)
			{
				int TableID = m_Tables.AddOrFind(tbl);
				areas.Add(CreateTableArea(tbl.WhereLabelArea, TableAreaTypes.WhereLabel, tbl, TableID));
				areas.Add(CreateTableArea(tbl.WhereMemberArea, TableAreaTypes.WhereMem, tbl, TableID));
				areas.Add(CreateTableArea(tbl.HeaderArea, TableAreaTypes.Header, tbl, TableID));
				areas.Add(CreateTableArea(tbl.DataArea, TableAreaTypes.Data, tbl, TableID));
			}

			return areas;
		}


		/// <summary>
		/// Same CSS lookup as CreateGridArea, keyed by "table" and the table title; only Data areas
		/// get an alternate class.
		/// </summary>
		private TableArea CreateTableArea(Rectangle rect, TableAreaTypes type, Table tbl, int TableID)
		{
			WebCustomArea sheetArea = m_book.GridFormats.WebCustomAreas.Count == 0 ? null : m_book.GridFormats.WebCustomAreas["table", tbl.Title, type.ToString()];
			string cssClass = sheetArea?.CssClass;

			string altCssClass = null;
			if (cssClass != null && type == TableAreaTypes.Data)
			{
				sheetArea = m_book.GridFormats.WebCustomAreas.Count == 0 ? null : m_book.GridFormats.WebCustomAreas["table", tbl.Title, type.ToString() + "alt"];
				altCssClass = sheetArea?.CssClass;
			}

			return new TableArea(rect, type, tbl, TableID, cssClass, altCssClass);
		}

		public static bool TryGetArea(List<TableArea> areas, Point p, out TableArea area)
		{
			foreach (var tblArea in areas)
			{
				if (tblArea.Area.Contains(p))
				{
					area = tblArea;
					return true;
				}
			}

			area = null;
			return false;
		}
		/// <summary>
		/// Returns the first table column whose rectangle contains the point, or null and false.
		/// </summary>
		public static bool TryGetColumn(List<TableColumn> cols, Point p, out TableColumn col)
		{
			foreach (var tblCol in cols)
			{
				if (tblCol.Area.Contains(p))
				{
					col = tblCol;
					return true;
				}
			}
			col = null;
			return false;
		}

		/// <summary>
		/// One TriggerArea per rectangle of each valid trigger range.
		/// </summary>
		private List<TriggerArea> GetTriggerAreas(WebSheet ws)
		{
			var areas = new List<TriggerArea>();

			int viewportId = 0;
			foreach (ViewportWithTrigger vp in ws.ViewportsWithTrigger)
			{
				if (vp.TriggerRange != null && vp.TriggerRange.IsValid)
				{
					foreach (Rectangle rect in vp.TriggerRange.GetAreas())
					{
						areas.Add(new TriggerArea(rect, vp, viewportId));
					}
				}

				// Incremented for every viewport, including ones skipped for a missing or invalid
				// trigger range, so Index stays the viewport's position in ViewportsWithTrigger.
				viewportId++;
			}

			return areas;
		}

		public static bool TryGetArea(List<TriggerArea> areas, Point p, out TriggerArea area)
		{
			foreach (var trigArea in areas)
			{
				if (trigArea.Area.Contains(p))
				{
					area = trigArea;
					return true;
				}
			}

			area = null;
			return false;
		}

		/// <summary>
		/// Rectangle of a sheet occupied by one part of an embedded grid or table, with its area
		/// type, owning object, that object's ID and optional CSS classes for rendering.
		/// </summary>
		public abstract class EmbeddedObjectArea<TAreaTypes,TEmbeddedObject>
		{
			private readonly Rectangle m_Area;
			private readonly TAreaTypes m_Type;
			private readonly TEmbeddedObject m_EmbeddedObject;
			private readonly int m_Index;
			private readonly string m_CssClass;
			private readonly string m_AltCssClass;

			public EmbeddedObjectArea(Rectangle Area, TAreaTypes Type, TEmbeddedObject Object, int Index, string CssClass, string AltCssClass)
			{
				m_Area = Area;
				m_Type = Type;
				m_EmbeddedObject = Object;
				m_Index = Index;
				m_CssClass = CssClass;
				m_AltCssClass = AltCssClass;
			}

			public Rectangle Area { get { return m_Area; } }

			public TAreaTypes Type { get { return m_Type; } }

			public TEmbeddedObject EmbeddedObject { get { return m_EmbeddedObject; } }

			public int Index { get { return m_Index; } }

			public string CssClass { get { return m_CssClass; } }

			public string AltCssClass { get { return m_AltCssClass; } }

			/// <summary>
			/// Returns null when no base class is set. For area types with an alternate class, rows
			/// at an odd offset from the area top use it: with Area.Top 5, row 6 gets AltCssClass
			/// and row 7 the base class.
			/// </summary>
			public string GetCssClass(Point p)
			{
				if (CssClass == null)
				{
					return null;
				}

				if (AreaTypeHasAlt(Type) && AltCssClass != null)
				{
					if (((p.Y - Area.Top) & 0x1) != 0)
					{
						return AltCssClass;
					}
					else
					{
						return CssClass;
					}
				}
				else
				{
					return CssClass;
				}
			}

			protected abstract bool AreaTypeHasAlt(TAreaTypes t);
		}

		public enum GridAreaTypes
		{
			FiltMemLabel = 0,
			FiltMem = 1,
			ColMemLabel = 2,
			ColPropLabel = 3,
			ColMem = 4,
			ColProp = 5,
			RowMemLabel = 6,
			RowPropLabel = 7,
			RowMem = 8,
			RowProp = 9,
			Data = 10
		};

		/// <summary>
		/// Grid areas alternate row styling only in Data and RowMem areas, matching where
		/// CreateGridArea looks up alternate classes.
		/// </summary>
		public class GridArea : EmbeddedObjectArea<GridAreaTypes, Grid>
		{
			public GridArea(Rectangle Area, GridAreaTypes Type, Grid Object, int Index, string CssClass, string AltCssClass) : base(Area, Type, Object, Index, CssClass, AltCssClass)
			{
			}

			public Grid Grid { get { return EmbeddedObject; } }

			protected override bool AreaTypeHasAlt(GridAreaTypes t)
			{
				return t == GridAreaTypes.Data || t == GridAreaTypes.RowMem;
			}
		}

		public enum TableAreaTypes
		{
			WhereLabel = 0,
			WhereMem = 1,
			Header = 2,
			Data = 3
		};

		/// <summary>
		/// Table areas alternate row styling only in the Data area.
		/// </summary>
		public class TableArea : EmbeddedObjectArea<TableAreaTypes, Table>
		{
			public TableArea(Rectangle Area, TableAreaTypes Type, Table Object, int Index, string CssClass, string AltCssClass) : base(Area, Type, Object, Index, CssClass, AltCssClass)
			{
			}

			public Table Table { get { return EmbeddedObject; } }

			protected override bool AreaTypeHasAlt(TableAreaTypes t)
			{
				return t == TableAreaTypes.Data;
			}
		}

		/// <summary>
		/// One spreadsheet column of a table: Index is the table's ID, not the column's position.
		/// </summary>
		public class TableColumn
		{
			public TableColumn(int index,Rectangle area,bool drillable)
			{
				Index = index;
				Area = area;
				Drillable = drillable;
			}

			public int Index { get;private set; }
			public Rectangle Area { get;private set; }
			public bool Drillable { get;private set; }
		}

		/// <summary>
		/// One rectangle of a viewport's trigger range; Index is the viewport's position in the
		/// sheet's list.
		/// </summary>
		public class TriggerArea
		{
			private readonly Rectangle m_Area;
			private readonly ViewportWithTrigger m_Viewport;
			private readonly int m_Index;

			public TriggerArea(Rectangle Area, ViewportWithTrigger Viewport, int Index)
			{
				m_Area = Area;
				m_Viewport = Viewport;
				m_Index = Index;
			}

			public Rectangle Area { get { return m_Area; } }

			public ViewportWithTrigger Viewport { get { return m_Viewport; } }

			public int Index { get { return m_Index; } }
		}

		/// <summary>
		/// Deletes every cached GDI font handle once; disposedValue stops a second call, including
		/// the finalizer after a missed Dispose, from deleting the handles again.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				foreach (var fontHandle in _fontsCache.Values) {
					DllImports.DeleteObject(fontHandle);
				}

				disposedValue = true;
			}
		}

		/// <summary>
		/// Frees the GDI font handles even when Dispose was never called.
		/// </summary>
		~CellMerger()
		{
			// Do not change this code. Put clean-up code in 'Dispose(bool disposing)' method
			Dispose(disposing: false);
		}

		public void Dispose()
		{
			// Do not change this code. Put clean-up code in 'Dispose(bool disposing)' method
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Set once the font handles have been deleted.
		/// </summary>
		private bool disposedValue;
	}
}
