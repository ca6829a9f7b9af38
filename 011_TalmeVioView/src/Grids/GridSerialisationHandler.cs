/*
 * Writes a query result into a worksheet as a grid, driven by reader callbacks. OnBegin records
 * state from the layout still on the sheet. OnAxes and OnAfterAxes collect the column and row
 * members, move existing cells and write member captions. OnBeforeCells through OnAfterCells
 * stream data cells through a cursor that steps over inserted calculated strips and redirects
 * removed members. OnEnd restores user formulae, inserts calculated and adjoining formulae, and
 * paints the number formats that were only recorded in FormatInfo while cells streamed. Subclasses
 * do the actual cell writes through the abstract Set methods.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Formatting;
using static TalmeVio.Data.Properties;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.View.Grids.ExternalMemberResolution;
using TalmeVio.Extensions;
using Member = TalmeVio.Data.Formatting.Member;
using Dimension = TalmeVio.Data.ReportDefinition.Dimension;

namespace TalmeVio.View.Grids
{
	/// <summary>
	/// Handler for serialising query data into an XL Worksheet.
	/// </summary>
	public abstract class GridSerialisationHandler : GridMemberHandler
	{
        /// <summary>
        /// Excel number format with sections for positive, negative and zero. A positive value
        /// shows the ticked box, zero shows the empty box, and the empty middle section shows
        /// nothing for negatives. Booleans rendered as 1 or 0 use it. SetDataNumberFormat keeps it
        /// from becoming the grid default, and ApplyDataNumberFormat also centres any cell that
        /// gets it.
        /// </summary>
        private const string TickCrossNumberFormat = "\"☑\";;\"☐\"";
        /// <summary>
        /// ApplyDataNumberFormat uses this when a recorded column, row or cell format is null, so
        /// those ranges are reset rather than left with an older format.
        /// </summary>
        private const string GeneralNumberFormat = "General";

        /// <summary>
        /// Holds two entries, the column tuple count and then the row tuple count.
        /// CalculateAxisSizes sets them, and they are used to turn a flat cell index into column
        /// and row coordinates.
        /// </summary>
        private int[] m_AxesSizes;

        /// <summary>
        /// Text to write for empty cells when the grid has a custom empty value; null means empty
        /// cells get no replacement. The number below holds the same value when it parses as a
        /// double, so it can be written as a number instead of text.
        /// </summary>
        private readonly string m_NullReplacement;
        private readonly double? m_NullReplacementNumber;

        /// <summary>
        /// Cursor over the incoming cells. CellIndex is the flat index expected next, and
        /// CellColumn and CellRow are its position in query terms. GridColumn and GridRow are
        /// offsets from the data origin on the sheet; they run ahead of the query position wherever
        /// inserted calculated columns or rows are stepped over.
        /// </summary>
        private int m_CurrentCellIndex;
        private int m_CurrentCellColumn;
        private int m_CurrentCellRow;
        private int m_CurrentGridColumn;
        private int m_CurrentGridRow;
        /// <summary>
        /// Set when the cursor's sheet column or row is at or beyond the sheet limit. While either
        /// is set, DataCellIsOK is false and no cell value is written.
        /// </summary>
        private bool m_WrappedColumn;
        private bool m_WrappedRow;
        // the position of the top left corner of the data area:
        protected Point m_DataOrigin;
        // Row related to the current data row
        private Point m_DataRow;
        // Cell related to the current data point
        private Point m_DataCell;
        /// <summary>
        /// Top-left cells of the column and row member areas, taken from the grid in
        /// OnAfterAxesInfo. The two Cell fields below start there and mark where member captions
        /// begin.
        /// </summary>
        protected Point m_ColMemberOrigin;
        protected Point m_RowMemberOrigin;
        private Point m_ColumnMemberCell;
        private Point m_RowMemberCell;
        /// <summary>
        /// Number of tuples reported on each axis by OnAxes, counted on each tuple's first
        /// dimension. The counts include tuples beyond the sheet edge, so they size the whole flat
        /// cell index space.
        /// </summary>
        private int m_ColumnMemberCount;
        private int m_RowMemberCount;
        /// <summary>
        /// Sheet limits copied at construction. Positions are zero-based, so the last usable column
        /// is m_MaxColumns - 1 and the last usable row is m_MaxRows - 1.
        /// </summary>
        internal int m_MaxColumns;
        internal int m_MaxRows;
        // Tracks Writeback members
        private HashSet<int> m_WriteableCols;
        /// <summary>
        /// Tuple positions, zero-based from the data origin, whose members on every dimension are
        /// flagged writeable. CheckAxisWriteable fills both sets, and each data cell's offset from
        /// the origin is tested against them.
        /// </summary>
        private HashSet<int> m_WriteableRows;

        /// <summary>
        /// Mirrors whether DefaultFormatString is non-null. OnCell uses that format as its second
        /// choice, after a cell's own format string.
        /// </summary>
        private bool m_HasDefaultFormatString;
        private string m_DefaultFormatString;

        private Rectangle m_PreviousDataArea; // Used to calc capture and remove old user formulas

        /// <summary>
        /// True until the first call to SetDataNumberFormat in a pass; the format seen in that
        /// first call becomes the grid's default number format.
        /// </summary>
        private bool _isFirstNumberFormat;
        /// <summary>
        /// User formulae captured as a rows-by-columns array, from the previous data area or, on a
        /// first draw, from the new one. _userFormulaeArea gives the top-left corner, and
        /// RestoreUserFormulae writes the array back in OnEnd.
        /// </summary>
        private string[,] _userFormulae;
        private Rectangle _userFormulaeArea;
        /// <summary>
        /// True when formulae were captured from the new layout because no earlier data area
        /// existed. In that case the calc strips to blank come from the resolver's current inserts
        /// instead of the positions recorded at OnBegin.
        /// </summary>
        private bool _userFormulaeAreNewLayout;
        /// <summary>
        /// Axis positions where formula-owning members stood before this redraw, gathered by
        /// CapturePreviousCalcPositions and cleared by InitReaderFields.
        /// </summary>
        private readonly List<int> _previousCalcColumns = new List<int>();
        private readonly List<int> _previousCalcRows = new List<int>();

        /// <summary>
        /// Counts of adjoining formula columns to the right of the grid and formula rows below it,
        /// measured in OnBegin. The first cell of each run serves as the template that
        /// FillFormulaeNextToGrid copies along the new data extent.
        /// </summary>
        private int m_FormulaeNextToColumns;
        private int m_FormulaeNextToRows;
        /// <summary>
        /// _applyGridFormat lets OnEnd paint the recorded number formats. m_blnUpdateNumbersOnly
        /// skips member writing and area clearing, and sends values through CompareAndFormatValues,
        /// which highlights cells whose value changed.
        /// </summary>
        private readonly bool _applyGridFormat;
        protected readonly bool m_blnUpdateNumbersOnly;

        /// <summary>
        /// One entry per dimension of the axis. Each holds a map from original level number to
        /// display level, and the set of member unique names whose property values differ. Both are
        /// built once in the constructor by SerialiserBase.
        /// </summary>
        private readonly Tuple<int[], HashSet<string>>[] m_ColFmtInfo;
        private readonly Tuple<int[], HashSet<string>>[] m_RowFmtInfo;

        /// <summary>
        /// Writers implemented by subclasses. Member cells take text, typed values or formulae per
        /// axis, and data cells take numbers, text or booleans. This class passes a null string for
        /// empty values and for value types it does not handle.
        /// </summary>
        protected abstract void SetMemberText(Axes axis, Point p, string text);

        protected abstract void SetMemberValue(Axes axis, Point p, object value);

        protected abstract void SetMemberFormula(Axes axis, Point p, string formula);

        protected abstract void SetDataValue(Point p, double value);

        protected abstract void SetDataValue(Point p, string value);

        protected abstract void SetDataValue(Point p, bool bln);

        protected abstract void SetDataFormula(Point p, string formula);

        /// <summary>
        /// Setting it also updates m_HasDefaultFormatString. The value is used as given, without
        /// the OLAP-to-Excel conversion that OnCell applies to each cell's own format string.
        /// </summary>
        public string DefaultFormatString
        {
            get { return m_DefaultFormatString; }
            set
            {
                m_DefaultFormatString = value;
                m_HasDefaultFormatString = m_DefaultFormatString != null;
            }
        }

        public Member MemberFormatter { get; private set; }

        /// <summary>
        /// Bit mask tested against the integer UPDATEABLE cell property; any bit they share marks
        /// that writeable data cell for highlight.
        /// </summary>
        public int UpdateableHoldMask { get; set; }

        /// <summary>
        /// Holds the formats gathered during a pass: number formats by default, column, row and
        /// cell, plus row indents, member property types and cube formats. InitReaderFields
        /// replaces it at each OnBegin.
        /// </summary>
        internal Grid.FormatInformation FormatInfo { get; private set; }

        /// <summary>
        /// Result of moving existing sheet cells to fit the new grid size, set by ShiftCells once
        /// the axes have been read.
        /// </summary>
        internal SerialiserBase.ShiftCellsResult Shifting { get; private set; }

        /// <summary>
        /// Creates a new serialisation handler.
        /// </summary>
        public GridSerialisationHandler(DataEngine de, Grid grd, Workbook book, Worksheet sheet, bool ApplyGridFormat, bool UpdateNumbersOnly) : base(de, book, sheet, grd)
        {
            // The formatting caches and the previous data area are taken here, before any reading,
            // so they reflect the report definition and the layout still on the sheet. Parsing
            // uses the current culture. For example, a custom empty value of "0" parses, so empty
            // cells get the number 0, while "n/a" does not, so empty cells get that text.
            this.MemberFormatter = new Member();
            m_ColFmtInfo = this.CalculateAxisFormattingInfo(grd.Report.Axes[Axes.Columns]);
            m_RowFmtInfo = this.CalculateAxisFormattingInfo(grd.Report.Axes[Axes.Rows]);
            m_MaxColumns = sheet.MaxColumns;
            m_MaxRows = sheet.MaxRows;
            _applyGridFormat = ApplyGridFormat;
            m_blnUpdateNumbersOnly = UpdateNumbersOnly;

            m_PreviousDataArea = grd.GetDataArea();
            if (grd.UseCustomEmptyCell && !string.IsNullOrEmpty(grd.CustomEmptyCellValue))
            {
                m_NullReplacement = grd.CustomEmptyCellValue;
                double replacementNum;
                if (double.TryParse(m_NullReplacement, out replacementNum))
                {
                    m_NullReplacementNumber = replacementNum;
                }
                else
                {
                    m_NullReplacementNumber = null;
                }
            }
            else
            {
                m_NullReplacement = null;
                m_NullReplacementNumber = null;
            }
        }

        /// <summary>
        /// Resets per-pass reading state before a new result is read: the cursor, the writeable
        /// sets, the captured formulae and calc positions, and FormatInfo. This lets a reused
        /// handler start again from the first cell.
        /// </summary>
        private void InitReaderFields()
        {
            m_ColumnMemberCount = 0;
            m_CurrentCellIndex = 0;
            m_CurrentCellColumn = 0;
            m_CurrentCellRow = 0;
            m_CurrentGridColumn = 0;
            m_CurrentGridRow = 0;
            m_WrappedColumn = false;
            m_WrappedRow = false;
            m_WriteableCols = new HashSet<int>();
            m_WriteableRows = new HashSet<int>();
            _userFormulae = null;
            _userFormulaeArea = Rectangle.Empty;
            _userFormulaeAreNewLayout = false;
            _previousCalcColumns.Clear();
            _previousCalcRows.Clear();
            _isFirstNumberFormat = true;
            FormatInfo = new Grid.FormatInformation();
        }

        /// <summary>
        /// Builds up a cache of all distinct property values for each level of a particular axis.
        /// </summary>
        /// <param name="ax">The axis</param>
        /// <returns>
        /// An array of tuples that pairs mappings of original hierarchy levels to series of numbers, each element containing all the distinct
        /// property values declared for that level. This will pair element-wise with the DimensionCollection of the axis.
        /// </returns>
        /// <remarks>
        /// The tuple-mapped level number sequence is an array where the index is the
        /// original level number and the value is the new level number. This is then used to
        /// map on the MemberInfos returned from the query.
        /// </remarks>
        private Tuple<int[], HashSet<string>>[] CalculateAxisFormattingInfo(Axis ax)
        {
            return SerialiserBase.CalculateAxisFormattingInfo(m_DataEngine, m_Grid.Report.Connection, ax, m_Grid.Report.DrillMode);
        }

        /// <summary>
        /// Prepare for reading from the new result set
		/// </summary>
        public override void OnBegin()
        {
            // The order matters. Fields are reset first. Calc positions and user formulae are then
            // captured while the sheet still shows the previous result. Only after that are the
            // fill-formula regions cleared.
            this.InitReaderFields();

            this.CapturePreviousCalcPositions();
            this.CaptureUserFormulae();

            // Fill Formulae Next To Grid
            if (m_Grid.FillFormulaeNextToGrid)
            {
                Point oColEndPosition = Point.Empty;
                Point oRowEndPosition = Point.Empty;

                m_Grid.GetFillFormulaeOrigins(out oColEndPosition, out oRowEndPosition);

                // Count formula columns
                m_FormulaeNextToColumns = 0;
                m_FormulaeNextToRows = 0;
                var oCell = m_Sheet.Cells[oColEndPosition.Y, oColEndPosition.X];
                while (oCell.HasFormula)
                {
                    m_FormulaeNextToColumns++;
                    oCell = oCell.Offset(0, 1);
                }

                // Count formula rows
                oCell = m_Sheet.Cells[oRowEndPosition.Y, oRowEndPosition.X];
                while (oCell.HasFormula)
                {
                    m_FormulaeNextToRows++;
                    oCell = oCell.Offset(1, 0);
                }

                // Determine the range of cells to be cleared
                Range clearColRange = null;
                Range clearRowRange = null;

                // We must just clear the values of the calculations that we have a place to expand into
                // Expecting the *same* number of grid formulae as data rows
                if (m_FormulaeNextToColumns > 0 && m_PreviousDataArea.Height > 1)
                {
                    clearColRange = m_Sheet.Cells[
                        oColEndPosition.Y + 1, oColEndPosition.X,
                        oColEndPosition.Y + m_PreviousDataArea.Height - 1, oColEndPosition.X + m_FormulaeNextToColumns - 1];
                }
                if (m_FormulaeNextToRows > 0 && m_PreviousDataArea.Width > 1)
                {
                    clearRowRange = m_Sheet.Cells[
                        oRowEndPosition.Y, oRowEndPosition.X + 1,
                        oRowEndPosition.Y + m_FormulaeNextToRows - 1, oRowEndPosition.X + m_PreviousDataArea.Width - 1];
                }

                // Clear old contents
                if (clearColRange != null)
                {
                    // With LeaveUserFormatting only the contents are removed, so the user's
                    // formats survive; otherwise the formats are cleared as well.
                    if (m_Grid.LeaveUserFormatting)
                    {
                        clearColRange.ClearContents();
                    }
                    else
                    {
                        clearColRange.Clear();
                    }
                }

                if (clearRowRange != null)
                {
                    if (m_Grid.LeaveUserFormatting)
                    {
                        clearRowRange.ClearContents();
                    }
                    else
                    {
                        clearRowRange.Clear();
                    }
                }
            }

            base.OnBegin();
        }

        /// <summary>
        /// Needed only when user formulae are kept. It records where each calculated member,
        /// micro-chart link or subtotal was last found, split by axis. Members with no recorded
        /// positions add nothing.
        /// </summary>
        private void CapturePreviousCalcPositions()
        {
            if (!m_Grid.LeaveUserFormulae)
            {
                return;
            }

            // Capture the positions of Calcs on columns and rows
            foreach (var calc in this.GetFormulaOwningMembers())
            {
                if (calc.FoundAtPositions == null || calc.FoundAtPositions.Count == 0)
                {
                    continue;
                }

                if (calc.FoundOnAxis == Axes.Columns)
                {
                    _previousCalcColumns.AddRange(calc.FoundAtPositions);
                }
                else if (calc.FoundOnAxis == Axes.Rows)
                {
                    _previousCalcRows.AddRange(calc.FoundAtPositions);
                }
            }
        }

        /// <summary>
        /// Lazily yields client calculated members, then micro-chart linked members, then the
        /// subtotal of each column and row dimension whose aggregate function is not None. OfType
        /// drops list entries that are not IExternalMember.
        /// </summary>
        private IEnumerable<IExternalMember> GetFormulaOwningMembers()
        {
            foreach (var calcMemb in m_Grid.Report.ClientCalculatedMembers.OfType<IExternalMember>())
            {
                yield return calcMemb;
            }
            foreach (var chartMemb in m_Grid.Report.MicroChartLinkedMembers.OfType<IExternalMember>())
            {
                yield return chartMemb;
            }
            foreach (var axis in new [] { Axes.Columns, Axes.Rows })
            {
                foreach (var dim in m_Grid.Report.Axes[axis].Dimensions)
                {
                    if (dim.Subtotal != null && dim.Subtotal.AggregateFunction != AggregateTypes.None)
                    {
                        yield return dim.Subtotal;
                    }
                }
            }
        }

        /// <summary>
        /// Skipped when formulae are not kept or the data area is hidden. An empty previous area,
        /// with width or height 0, captures nothing here; RemoveClientCalcsFromUserFormulae then
        /// captures from the new area instead.
        /// </summary>
        private void CaptureUserFormulae()
        {
            if (!m_Grid.LeaveUserFormulae || m_Grid.HideDataArea)
            {
                return;
            }
            // Capture any formulas outside of the grid data area.
            // We store the formulas and re-apply them after the data area has been drawn.
            if (m_PreviousDataArea.Width > 0 && m_PreviousDataArea.Height > 0)
            {
                _userFormulaeArea = m_PreviousDataArea;
                _userFormulae = UserFormulaePreservation.Capture(m_Sheet, _userFormulaeArea);
            }
        }

        /// <summary>
        /// Cell data is read only while the serialisation has not been cancelled.
        /// </summary>
        public override bool ReadCellData { get { return !Cancelled; } }

        /// <summary>
        /// Read Axis Columns
        ///   MONIKER = String;"[Geography].[Geography].[Continent]"
        ///   CAPTION = String;"[Geography].[Geography].[Continent].&[Europe]"
        ///   LNAME = String;"[Geography].[Geography].[Continent]"
        ///   LNUM = Integer;0
        /// </summary>
        public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
        {
            // Check the boundry... have we reached the max we can fit?
            if (CheckAxisPosition(Axis, DimensionIndex))
            {
                base.OnAxes(Axis, DimensionIndex, UniqueName, Caption, LevelName, LevelNumber, DisplayInfo, Properties);
            }
        }

        /// <summary>
        /// Returns false for members that would fall past the sheet edge, and OnAxes then drops
        /// them. For example, a member cell at column 5 with m_MaxColumns 10 accepts tuples 1 to 5
        /// (5 + 5 = 10 is not greater) and rejects the sixth. Axis 0 is columns; any other axis
        /// value is treated as rows.
        /// </summary>
        private bool CheckAxisPosition(int Axis, int DimensionIndex)
        {
            // Axis 0 == Columns, Axis 1 == Rows
            if (Axis == 0)
            {
                if (DimensionIndex == 0)
                {
                    m_ColumnMemberCount++;
                }

                // Column end
                if ((m_ColumnMemberCell.X + m_ColumnMemberCount) > (m_MaxColumns))
                {
                    return false;
                }
                return true;
            }

            // Row end
            if (DimensionIndex == 0)
            {
                m_RowMemberCount++;
            }

            if ((m_RowMemberCell.Y + m_RowMemberCount) > (m_MaxRows))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Raised before the axes are serialised; setting Cancel stops the serialisation.
        /// </summary>
        public event CancelEventHandler BeforeSerialise;
        /// <summary>
        /// Raises BeforeSerialise with the caller's args so a handler can set Cancel. Nothing
        /// happens when no handler is attached.
        /// </summary>
        protected void OnBeforeSerialise(CancelEventArgs args)
        {
            if (BeforeSerialise != null)
            {
                BeforeSerialise(this, args);
            }
        }
        /// <summary>
        /// Inside the using block, the origins are computed with the dimension counts actually read
        /// from the query. The data cursor and both member cells start at these origins.
        /// </summary>
        public override void OnAfterAxesInfo()
        {
            base.OnAfterAxesInfo();

            using (m_Grid.OverrideDimensionCounts(m_ColumnDimesions.Count, m_RowDimensions.Count))
            {
                // Fix up multi-axes pos.
                m_DataOrigin = m_Grid.GetDataOrigin();
                m_DataCell = m_DataRow = m_DataOrigin;
                m_ColMemberOrigin = m_Grid.GetColumnsMemberOrigin();
                m_RowMemberOrigin = m_Grid.GetRowsMemberOrigin();
                m_ColumnMemberCell = m_ColMemberOrigin;
                m_RowMemberCell = m_RowMemberOrigin;
            }
        }

        /// <summary>
        /// The member lists are saved before base.OnAfterAxes so they can be put back if a
        /// BeforeSerialise handler cancels. Cancelled also makes ReadCellData false, so no cells
        /// are read. Otherwise the steps run in order: writeable tuples, axis sizes, shifting
        /// existing cells, pruning the captured formulae, then, unless only numbers are updated,
        /// writing members.
        /// </summary>
        public override void OnAfterAxes()
        {
            List<MemberInfoList> oldcols = m_Grid.MembersOnColumns;
            List<MemberInfoList> oldrows = m_Grid.MembersOnRows;
            base.OnAfterAxes();

            var args = new CancelEventArgs();
            OnBeforeSerialise(args);
            Cancelled = args.Cancel;
            if (Cancelled)
            {
                // Restore
                m_Grid.MembersOnColumns = oldcols;
                m_Grid.MembersOnRows = oldrows;
                return;
            }

            if (m_Grid.WritebackOptions.AllowWriteback)
            {
                CheckAxisWriteable(m_MemsOnColumns, m_WriteableCols);
                CheckAxisWriteable(m_MemsOnRows, m_WriteableRows);
            }

            this.CalculateAxisSizes();

            this.ShiftCells();

            this.RemoveClientCalcsFromUserFormulae();

            if (!m_blnUpdateNumbersOnly)
            {
                OnBeforeSerialiseAxes();

                SerialiseAxes();

                OnAfterSerialiseAxes();
            }
        }

        /// <summary>
        /// Empty hooks around SerialiseAxes for subclasses to override. They run only when members
        /// are written, never in update-numbers-only mode.
        /// </summary>
        protected virtual void OnBeforeSerialiseAxes()
        {
        }

        protected virtual void OnAfterSerialiseAxes()
        {
        }

        /// <summary>
        /// The column area has one row per column dimension, plus separate property rows, and one
        /// column per tuple; the row area is its mirror. A compact axis collapses to one line. For
        /// example, 2 column dimensions with 12 tuples and 1 separate property give height 3 and
        /// width 12; if the origin sits 5 columns from the sheet limit, the width is cut to 5.
        /// </summary>
        protected void CalculateMemberAreas(out int columnAreaHeight, out int columnAreaWidth, out int rowAreaWidth, out int rowAreaHeight)
        {
            // Calculate the new member areas
            columnAreaHeight = m_Grid.MembersOnColumns.Count;
            columnAreaWidth = m_Grid.MembersOnColumns.Count == 0 ? 0 : m_Grid.MembersOnColumns[0].Count;
            if (m_Grid.MemberPropertyInSeperateCell)
            {
                columnAreaHeight += GetManualMdxPropCount(Axes.Columns);
            }

            rowAreaWidth = m_Grid.MembersOnRows.Count;
            rowAreaHeight = m_Grid.MembersOnRows.Count == 0 ? 0 : m_Grid.MembersOnRows[0].Count;
            if (m_Grid.MemberPropertyInSeperateCell)
            {
                rowAreaWidth += GetManualMdxPropCount(Axes.Rows);
            }

            if (m_Grid.Layout == MultidimensionalLayouts.Compact)
            {
                if (m_Grid.CompactAxes.Contains(Axes.Columns))
                {
                    columnAreaHeight = 1;
                }
                if (m_Grid.CompactAxes.Contains(Axes.Rows))
                {
                    rowAreaWidth = 1;
                }
            }

            // Check the height
            columnAreaHeight = Math.Min(columnAreaHeight, m_Sheet.MaxRows - m_ColMemberOrigin.Y);
            columnAreaWidth = Math.Min(columnAreaWidth, m_Sheet.MaxColumns - m_ColMemberOrigin.X);

            rowAreaHeight = Math.Min(rowAreaHeight, m_Sheet.MaxRows - m_RowMemberOrigin.Y);
            rowAreaWidth = Math.Min(rowAreaWidth, m_Sheet.MaxColumns - m_RowMemberOrigin.X);
        }


        /// <summary>
        /// The data area takes its width from the column tuples and its height from the row tuples.
        /// With no row dimensions there is still one data row, so 6 column tuples and 0 row tuples
        /// give an area 1 high and 6 wide.
        /// </summary>
        protected void CalculateDataArea(int rowAreaHeight, int columnAreaWidth, out int dataAreaHeight, out int dataAreaWidth)
        {
            dataAreaHeight = rowAreaHeight;
            dataAreaWidth = columnAreaWidth;
            if (dataAreaWidth > 0 && dataAreaHeight == 0 && m_Grid.NoRowDimensions)
            {
                dataAreaHeight += 1;
            }
        }

        /// <summary>
        /// A tuple position is writeable only if every dimension's member at that position carries
        /// IsWriteable. For example, with two dimensions, a position writeable on the first but not
        /// the second is left out. An axis with no dimensions or no tuples adds nothing.
        /// </summary>
        private void CheckAxisWriteable(List<MemberInfoList> oAxisMems, HashSet<int> oSaveList)
        {
            if (oAxisMems.Count == 0 || oAxisMems[0].Count == 0)
            {
                return;
            }
            for (int i = 0; i < oAxisMems[0].Count; i++)
            {
                bool blnWriteable = true;
                for (int j = 0; j < oAxisMems.Count; j++)
                {
                    if (!MemberDisplay.IsFlagSet(oAxisMems[j][i].DisplayInfo, MemberDisplayInfo.IsWriteable))
                    {
                        blnWriteable = false;
                        break;
                    }
                }
                if (blnWriteable)
                {
                    oSaveList.Add(i);
                }
            }
        }

        /// <summary>
        /// Work out the sizes of the major axes lists (columns and rows).
        /// </summary>
        private void CalculateAxisSizes()
        {
            // Columns use the tuple count from OnAxes, including any tuples past the sheet edge,
            // because incoming cell indices cover them too. Rows use the tuple count of the first
            // row dimension, or 0 when there are no row dimensions.
            m_AxesSizes = new int[]
                              {
                                  m_ColumnMemberCount, m_MemsOnRows.Count == 0 ? 0 : m_MemsOnRows[0].Count
                              };
        }

        /// <summary>
        /// Shifts the existing cell data before the new cell data is drawn onto the sheet.
        /// </summary>
        protected virtual void ShiftCells()
        {
            // Calculate the new member areas
            Point colMemOrigin = m_Grid.GetColumnsMemberOrigin();
            Point rowMemOrigin = m_Grid.GetRowsMemberOrigin();
            Rectangle dataArea = m_Grid.GetDataArea();
            Rectangle newDataArea = new Rectangle(rowMemOrigin.X, colMemOrigin.Y, dataArea.Right - rowMemOrigin.X, dataArea.Bottom - colMemOrigin.Y);
            Rectangle prevDataArea = new Rectangle(rowMemOrigin.X, colMemOrigin.Y, m_PreviousDataArea.Right - rowMemOrigin.X, m_PreviousDataArea.Bottom - colMemOrigin.Y);

            Shifting = SerialiserBase.ShiftCells(m_Sheet, m_Grid, prevDataArea, newDataArea, m_FormulaeNextToColumns, m_FormulaeNextToRows);
        }

        /// <summary>
        /// Runs after ShiftCells, so a first-draw capture reads the new layout. When there was no
        /// previous area, formulae are captured from the new data area, and the calc strips come
        /// from the resolver's current column and row inserts, or none when those are null.
        /// Otherwise the positions recorded at OnBegin are used.
        /// </summary>
        private void RemoveClientCalcsFromUserFormulae()
        {
            if (!m_Grid.LeaveUserFormulae || m_Grid.HideDataArea)
            {
                return;
            }

            if (m_PreviousDataArea.Width <= 0 || m_PreviousDataArea.Height <= 0)
            {
                _userFormulaeArea = new Rectangle(m_DataOrigin, m_Grid.GetDataArea().Size);
                _userFormulae = UserFormulaePreservation.Capture(m_Sheet, _userFormulaeArea);
                _userFormulaeAreNewLayout = true;
            }

            var colRows = !_userFormulaeAreNewLayout
                ? _previousCalcColumns
                : (IEnumerable<int>)m_resolver.ColumnInserts ?? Enumerable.Empty<int>();

            var rowRows = !_userFormulaeAreNewLayout
                ? _previousCalcRows
                : (IEnumerable<int>)m_resolver.RowInserts ?? Enumerable.Empty<int>();

            UserFormulaePreservation.BlankCalcStrips(_userFormulae, colRows, rowRows);
        }

        /// <summary>
        /// Called from OnEnd after the user formulae are restored, so where both cover a cell,
        /// these formulae are written last. Nothing is inserted when the visible grid has no width
        /// or no height.
        /// </summary>
        protected void InsertFormulae()
        {
            if (m_Grid.VisibleHeight == 0 || m_Grid.VisibleWidth == 0)
            {
                return;
            }

            // Add External Insertions
            if (m_resolver.Resolvers.Count > 0)
            {
                this.InsertUdsFormulae();
            }

            // Fill Formulae
            if (m_Grid.FillFormulaeNextToGrid && (m_FormulaeNextToColumns > 0 || m_FormulaeNextToRows > 0))
            {
                this.FillFormulaeNextToGrid();
            }
        }

        /// <summary>
        /// Each resolver insertion fills a strip across the data area. A column insertion is one
        /// column wide, at InsertPosition from the data origin, and spans the visible height; a row
        /// insertion is the reverse. Formulae are set in R1C1 notation so one relative formula
        /// suits every cell of a strip. Empty cell sets, and resolvers without formula insertions,
        /// are skipped.
        /// </summary>
        protected void InsertUdsFormulae()
        {
            if (m_Grid.EmptyCellset)
            {
                return;
            }

            // Add the formulae in by walking each UDS... they can be added in in isolation.
            // No impact on the underlying data area, meaning all the saves are still valid.
            Point topLeft = m_Grid.GetDataOrigin();
            int colDims = m_Grid.ColumnDimensionCount;
            int rowDims = m_Grid.RowDimensionCount;
            foreach (ExternalMemberResolver res in m_resolver.Resolvers)
            {
                if (!res.InsertionsHaveFormulae || res.Insertions == null || res.Insertions.Count == 0)
                {
                    continue;
                }

                if (res.Axis == Axes.Columns)
                {
                    foreach (ExternalMemberResolver.ExternalMemberInsertion insertion in res.Insertions)
                    {
                        Point insertLocation = new Point(topLeft.X + insertion.InsertPosition, topLeft.Y);
                        Rectangle inPosition = new Rectangle(insertLocation.X, insertLocation.Y, 1, m_Grid.VisibleHeight);
                        Range insertTarget = m_Sheet.RangeFromRectangle(inPosition);
                        if (insertTarget != null)
                        {
                            try
                            {
                                var independentInsertion = insertion as ClientCalculatedMemberResolver.ClientCalculatedMemberInsertion;
                                // Independent insertions carry one formula per cell, and only as
                                // many are written as both the strip and the array allow. For
                                // example, a visible height of 10 with 8 formulae writes strip
                                // cells 0 to 7 and leaves the rest untouched.
                                if (independentInsertion != null && independentInsertion.IsIndependentFormulas && independentInsertion.Formulas != null)
                                {
                                    for (int i = 0; i < inPosition.Height && i < independentInsertion.Formulas.Length; i++)
                                    {
                                        insertTarget[i, 0].FormulaR1C1 = independentInsertion.Formulas[i];
                                    }
                                }
                                else
                                {
                                    insertTarget.FormulaR1C1 = insertion.Formula;
                                }
                            }
                            catch
                            {
                                insertTarget.Value = "#REF!";
                            }
                        }
                    }
                }
                else if (res.Axis == Axes.Rows)
                {
                    foreach (ExternalMemberResolver.ExternalMemberInsertion insertion in res.Insertions)
                    {
                        Point insertLocation = new Point(topLeft.X, topLeft.Y + insertion.InsertPosition);
                        Rectangle inPosition = new Rectangle(insertLocation.X, insertLocation.Y, m_Grid.VisibleWidth, 1);
                        Range insertTarget = m_Sheet.RangeFromRectangle(inPosition);
                        if (insertTarget != null)
                        {
                            try
                            {
                                var independentInsertion = insertion as ClientCalculatedMemberResolver.ClientCalculatedMemberInsertion;
                                if (independentInsertion != null && independentInsertion.IsIndependentFormulas && independentInsertion.Formulas != null)
                                {
                                    for (int i = 0; i < inPosition.Width && i < independentInsertion.Formulas.Length; i++)
                                    {
                                        insertTarget[0, i].FormulaR1C1 = independentInsertion.Formulas[i];
                                    }
                                }
                                else
                                {
                                    insertTarget.FormulaR1C1 = insertion.Formula;
                                }
                            }
                            catch
                            {
                                insertTarget.Value = "#REF!";
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each counted formula column, the first-row cell is filled down over the visible
        /// height and its local number format is copied to the new cells. Formula rows are filled
        /// right over the visible width in the same way. A visible extent of 1 needs no copies, so
        /// that case is skipped.
        /// </summary>
        protected void FillFormulaeNextToGrid()
        {
            Point oColEndPosition = Point.Empty;
            Point oRowEndPosition = Point.Empty;

            m_Grid.GetFillFormulaeOrigins(out oColEndPosition, out oRowEndPosition);

            // Expecting the *same* number of grid formulae as data rows, but with possible inserts and removals
            if (m_FormulaeNextToColumns > 0 && m_Grid.VisibleHeight > 1)
            {
                for (int c = 0; c < m_FormulaeNextToColumns; c++)
                {
                    var firstRowRng = m_Sheet.Cells[oColEndPosition.Y, oColEndPosition.X + c];
                    var remainingRowsRng =
                        m_Sheet.Cells[
                            oColEndPosition.Y + 1, oColEndPosition.X + c,
                            oColEndPosition.Y + m_Grid.VisibleHeight - 1, oColEndPosition.X + c];

                    var combinedRng = firstRowRng.Union(remainingRowsRng);
                    combinedRng.FillDown();
                    remainingRowsRng.NumberFormatLocal = firstRowRng.NumberFormatLocal;
                }
            }

            if (m_FormulaeNextToRows > 0 && m_Grid.VisibleWidth > 1)
            {
                for (int r = 0; r < m_FormulaeNextToRows; r++)
                {
                    var firstColRng = m_Sheet.Cells[oRowEndPosition.Y + r, oRowEndPosition.X];
                    var remainingColRng =
                        m_Sheet.Cells[
                            oRowEndPosition.Y + r, oRowEndPosition.X + 1,
                            oRowEndPosition.Y + r, oRowEndPosition.X + m_Grid.VisibleWidth - 1];

                    var combinedRng = firstColRng.Union(remainingColRng);
                    combinedRng.FillRight();
                    remainingColRng.NumberFormatLocal = firstColRng.NumberFormatLocal;
                }
            }
        }

		/// <summary>
		/// Serialise the worksheet memebers for the new Result Set
		/// </summary>
		public void SerialiseAxes()
        {
            // When indentation uses cell indents, a level table indexed by row dimension and
            // member is allocated first. GetMemberCaptionString fills it while row captions are
            // built, and it stays in FormatInfo. Columns are written before rows.
            if (m_Grid.IndentDrilledMembers && m_Grid.IndentUsingCellIndent)
            {
                FormatInfo.RowIndents = new int[m_MemsOnRows.Count][];
                for (int i = 0; i < FormatInfo.RowIndents.Length; i++)
                {
                    FormatInfo.RowIndents[i] = new int[m_MemsOnRows[i].Count];
                }
            }
			SerialiseAxes_Columns();
			SerialiseAxes_Rows();
		}

        /// <summary>
        /// Returns the property values in collection order. It returns null when there are none,
        /// which callers treat as a caption with no properties.
        /// </summary>
        private ICollection<string> ConvertMemberPropertiesTexts(MemberInfo info)
        {
            if (info.Props == null || info.Props.Count == 0)
            {
                return null;
            }
            return info.Props.Values;
        }

        /// <summary>
        /// Same as the text version, but reads each value by position so its type is kept for typed
        /// property cells.
        /// </summary>
        private ICollection<object> ConvertMemberPropertiesValues(MemberInfo info)
        {
            if (info.Props == null || info.Props.Count == 0)
            {
                return null;
            }
            List<object> memProps = new List<object>();
            for (int i = 0; i < info.Props.Count; i++)
            {
                memProps.Add(info.Props.GetValue(i));
            }
            return memProps;
        }

        private ICollection<string> ConvertNamedMemberPropertiesTexts(Dimension dim, List<string> names, MemberInfo info)
        {
            return ConvertNamedMemberProperties(dim, names, info, GetPropStr);
        }

        private static string GetPropStr(PropertyCollection props, string key)
        {
            string val;
            props.TryGetValue(key, out val);
            return val;
        }

        private ICollection<object> ConvertNamedMemberPropertiesValues(Dimension dim, List<string> names, MemberInfo info)
        {
            return ConvertNamedMemberProperties(dim, names, info, GetPropObj);
        }

        private static object GetPropObj(PropertyCollection props, string key)
        {
            object val;
            props.TryGetValue(key, out val);
            return val;
        }

        /// <summary>
        /// Produces exactly one entry per requested name, so positions line up across members. The
        /// first choice is a matching report property on the dimension, looked up by its qualified
        /// attribute name and taken only when non-null. The second is the first key ending in
        /// .[name]. Otherwise the entry is null. For example, the name Colour matches a key such as
        /// [Product].[Item].[Colour]. Empty Props yield null rather than a list.
        /// </summary>
        private ICollection<T> ConvertNamedMemberProperties<T>(Dimension dim, List<string> names, MemberInfo info, Func<PropertyCollection, string, T> getter) where T:class
        {
            if (info.Props == null || info.Props.Count == 0)
            {
                return null;
            }
            var memProps = new List<T>();
            foreach (string name in names)
            {
                bool hasFoundPropertyValue = false;
                if (dim != null)
                {
                    foreach (TalmeVio.Data.ReportDefinition.MemberProperty prop in dim.MemberProperties)
                    {
                        if (prop.Name == name)
                        {
                            string qualifiedName = m_DataEngine.FixAttributeName(m_Grid.Report.Connection, prop.Name, prop.LevelUniqueName);
                            var result = getter(info.Props, qualifiedName);
                            if (result != null)
                            {
                                memProps.Add(result);
                                hasFoundPropertyValue = true;
                                break;
                            }
                        }
                    }
                }
                if (!hasFoundPropertyValue)
                {
                    var prop = info.Props.FirstOrDefault(x => x.Key.EndsWith(".["+name+"]"));
                    if (prop.Key != null)
                    {
                        var result = getter(info.Props, prop.Key);
                        memProps.Add(result);
                        hasFoundPropertyValue = true;
                    }
                }
                if (!hasFoundPropertyValue)
                {
                    memProps.Add(null);
                }
            }
            return memProps;
        }

		/// <summary>
		/// Serialise Columns
		/// </summary>
		private void SerialiseAxes_Columns()
		{
            // Hidden column members write nothing. The compact writer is used only when the layout
            // is compact and the columns axis is listed among the compact axes.
            if (m_Grid.HideColumnMembers)
            {
                return;
            }

            if (m_Grid.Layout == MultidimensionalLayouts.Compact && m_Grid.CompactAxes.Contains(Axes.Columns))
            {
                SerialiseCompactAxis(Axes.Columns);
            }
            else
            {
                SerialiseStandardAxis(Axes.Columns);
            }
		}

		/// <summary>
		/// Serialise Rows
		/// </summary>
		private void SerialiseAxes_Rows()
		{
            if (m_Grid.HideRowMembers)
            {
                return;
            }

            if (m_Grid.Layout == MultidimensionalLayouts.Compact && m_Grid.CompactAxes.Contains(Axes.Rows))
            {
                SerialiseCompactAxis(Axes.Rows);
            }
            else
            {
                SerialiseStandardAxis(Axes.Rows);
            }
        }

        /// <summary>
        /// Writes one line per dimension: on columns each dimension is a row of captions running
        /// right, and on rows each is a column running down. After each line the target moves past
        /// the member and its property cells. Without a report dimension (custom MDX, or more
        /// result dimensions than the report has), property names and counts come from the result
        /// instead.
        /// </summary>
        private void SerialiseStandardAxis(Axes axis)
        {
            var report = m_Grid.Report;
            var dimsOnAxis = report.Axes[axis].Dimensions;

            var targetCell = axis == Axes.Columns ? m_ColumnMemberCell : m_RowMemberCell;
            var axisDimensions = axis == Axes.Columns ? m_MemsOnColumns : m_MemsOnRows;

            var format = this.GetHighlightFormat();

            var restrictLowestLevel = GetLevelRestrications(axis);

            for (int dim = 0; dim < axisDimensions.Count; dim++)
            {
                Dimension fromDim;
                if (m_Grid.HasCustomMdx || dim >= dimsOnAxis.Count)
                {
                    fromDim = null;
                }
                else
                {
                    fromDim = dimsOnAxis[dim];
                }
                var members = axisDimensions[dim];

                Point position = targetCell;
                List<string> propNames = m_Grid.MemberPropertyGroupByName && fromDim != null
                    ? Grid.GetMemberPropertiesGroupedByName(fromDim)
                    : GetMemberPropertiesGroupedByName(axis, members.UniqueName);
                int propSpace = m_Grid.MemberPropertyInSeperateCell
                    ? fromDim == null
                        ? GetManualMdxPropCount(axis, dim)
                        : m_Grid.GetMemberPropertiesCellCount(fromDim)
                    : 0;

                // With reversed indentation, the lowest and highest level numbers among this
                // dimension's members are found first, so that deeper members are indented least.
                var memberLevels = (minLevel: 0, maxLevel: 0);
                if (m_Grid.IndentReversed)
                {
                    int minLevel = int.MaxValue;
                    int maxLevel = int.MinValue;
                    for (int mem = 0; mem < members.Count; mem++)
                    {
                        int level = members[mem].LevelNumber;
                        minLevel = Math.Min(minLevel, level);
                        maxLevel = Math.Max(maxLevel, level);
                    }
                    memberLevels = (minLevel, maxLevel);
                }

                for (int mem = 0; mem < members.Count; mem++)
                {
                    var member = members[mem];
                    // Cube formatting is recorded before properties are read, because a successful
                    // match removes the formatting keys from the member's properties and so keeps
                    // them out of the property texts built next.
                    CheckAndApplyCubeMemberFormatting(member.Props, position);

                    ICollection<string> propTexts = null;
                    ICollection<object> propValues = null;
                    // Typed values are used only when properties go into separate cells and are
                    // typed. Otherwise properties travel as text, which is also the form captions
                    // need.
                    if (m_Grid.MemberPropertyInSeperateCell && m_Grid.MemberPropertyTyped)
                    {
                        propValues = m_Grid.MemberPropertyGroupByName
                            ? ConvertNamedMemberPropertiesValues(fromDim, propNames, member)
                            : ConvertMemberPropertiesValues(member);
                    }
                    else
                    {
                        propTexts = m_Grid.MemberPropertyGroupByName
                            ? ConvertNamedMemberPropertiesTexts(fromDim, propNames, member)
                            : ConvertMemberPropertiesTexts(member);
                    }
                    string value = this.GetMemberCaptionString(axis, dim, mem, member, propTexts, restrictLowestLevel[dim], memberLevels);
                    // Without property cells, a caption beginning with = is written as a formula
                    // and anything else as text.
                    if (propSpace == 0)
                    {
                        if (value.StartsWith("="))
                        {
                            this.SetMemberFormula(axis, position, value);
                        }
                        else
                        {
                            this.SetMemberText(axis, position, value);
                        }
                    }
                    else
                    {
                        this.WriteMemberWithProperties(axis, position, propSpace, member, propValues, propTexts, value);
                    }
                    if (axis == Axes.Columns)
                    {
                        // Writing stops at the last sheet column or row. Positions are zero-based,
                        // so that is m_MaxColumns - 1 or m_MaxRows - 1; later members of the
                        // dimension are not written.
                        if (position.X == m_MaxColumns - 1)
                            break;
                        position.Offset(1, 0);
                    }
                    else
                    {
                        if (position.Y == m_MaxRows - 1)
                            break;
                        position.Offset(0, 1);
                    }
                }

                // The line advances by the property cells plus one for the member itself, except
                // in Property style, where the first property takes the member's cell. For
                // example, Member_Property with 2 properties moves 3 lines, while Property with 2
                // moves 2.
                int blankLine = (propSpace > 0 && m_Grid.MemberPropertyDisplayStyle == Grid.MemberPropertyDisplayStyles.Property) ? 0 : 1;
                if (axis == Axes.Columns)
                    targetCell.Offset(0, blankLine + propSpace);
                else
                    targetCell.Offset(blankLine + propSpace, 0);
            }
        }

        /// <summary>
        /// Returns the names of properties declared on the axis whose level unique name starts with
        /// the dimension's unique name, each name once, in first-seen order.
        /// </summary>
        private List<string> GetMemberPropertiesGroupedByName(Axes axis, string uniqueName)
        {
            return m_Grid.Report.Axes[axis].MemberProperties
                .Where(mp => mp.LevelUniqueName.StartsWith(uniqueName))
                .Select(mp => mp.Name)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Puts all dimensions of the axis on one line. For each tuple, MemberToWriteByTuple picks
        /// the one dimension whose member is shown, and nesting is shown by leading spaces rather
        /// than extra columns. Properties are always joined into the caption as text.
        /// </summary>
        private void SerialiseCompactAxis(Axes axis)
        {
            var report = m_Grid.Report;
            var dimsOnAxis = report.Axes[axis].Dimensions;

            var targetCell = axis == Axes.Columns ? m_ColumnMemberCell : m_RowMemberCell;
            var axisDimensions = axis == Axes.Columns ? m_MemsOnColumns : m_MemsOnRows;

            var format = this.GetHighlightFormat();

            var restrictLowestLevel = GetLevelRestrications(axis);

            // Compact axes specifics
            bool isAxisUsingPaths = IsAxisUsingDrillableAttributePaths(axis);

            CompactLayoutInformation axisInfo = m_Grid.CompactLayoutInfo[axis];

            // Calculate the columns widths
            var levelColumns = new int[axisDimensions.Count];
            // Each dimension's indent starts after the previous one's, reserving at least one step
            // per dimension. For example, LowestLevelByHierarchy values of 2, 0 and 3 for three
            // dimensions give starts of 0, 2 and 3.
            for (int i = 1; i < levelColumns.Length; i++)
            {
                levelColumns[i] = levelColumns[i - 1] + Math.Max(axisInfo.LowestLevelByHierarchy[i - 1], 1);
            }
            // calculate drill points on the axis
            bool[] dimIsAttrDrillableInPath = null;
            IDrillable[] drillableElements = null;
            // With drillable attribute paths, each dimension's drillability and report dimension
            // are looked up once here rather than once per tuple.
            if (isAxisUsingPaths)
            {
                var microCube = new ReportController(m_DataEngine, m_Grid);
                dimIsAttrDrillableInPath = new bool[axisDimensions.Count];
                drillableElements = new IDrillable[axisDimensions.Count];
                for (int i = 0; i < dimIsAttrDrillableInPath.Length; i++)
                {
                    var dimUid = axisDimensions[i].UniqueName;
                    dimIsAttrDrillableInPath[i] = microCube.IsAttributeDrillableInPath(dimUid);
                    drillableElements[i] = m_Grid.Report.FindDimension(dimUid);
                }
            }

            // Calculate the properties for each axis dimension
            var fromDims = new Dimension[axisDimensions.Count];
            var propNames = new List<string>[axisDimensions.Count];
            for (int dim = 0; dim < propNames.Length; dim++)
            {
                Dimension fromDim;
                if (m_Grid.HasCustomMdx || dim >= dimsOnAxis.Count)
                {
                    fromDim = null;
                }
                else
                {
                    fromDim = dimsOnAxis[dim];
                }
                fromDims[dim] = fromDim;
                propNames[dim] = m_Grid.MemberPropertyGroupByName && fromDim != null
                    ? Grid.GetMemberPropertiesGroupedByName(fromDim)
                    : GetMemberPropertiesGroupedByName(axis, axisDimensions[dim].UniqueName);
            }

            // Write each axis as a single row
            if (axisDimensions.Count > 0)
            {
                int count = axisDimensions[0].Count;
                for (int tuple = 0; tuple < count; tuple++)
                {
                    int dim = axisInfo.MemberToWriteByTuple[tuple];
                    var member = axisDimensions[dim][tuple];

                    string value = member.Caption;

                    // Build the mdx series
                    var fullMdx = new List<string>();
                    for (int i = 0; i <= dim; i++)
                    {
                        fullMdx.Add(axisDimensions[i][tuple].UniqueName);
                    }

                    // Levels count from 1 for indentation, and level 0 or a negative level gives
                    // 0. For example, a dimension start of 3 and level 2 give indent column 4;
                    // with IndentSpaces of 2 that is 8 spaces. Without IndentDrilledMembers no
                    // spaces are added.
                    int linesLevel = Math.Max(member.LevelNumber, 0);
                    if (linesLevel > 0) linesLevel--;

                    // Work out where to place the text - always in the first cell it appears for a compact member
                    int col = m_Grid.IndentDrilledMembers ? levelColumns[dim] + linesLevel : 0;

                    // Apply user member properties to caption
                    ICollection<string> propTexts = m_Grid.MemberPropertyGroupByName ? ConvertNamedMemberPropertiesTexts(fromDims[dim], propNames[dim], member) : ConvertMemberPropertiesTexts(member);
                    if (propTexts != null)
                    {
                        value = AddProperties(value, propTexts);
                    }

                    // Calculate drill state
                    var dispInfo = member.DisplayInfo;
                    // A dimension drillable in the path always shows children. It shows as drilled
                    // when the member itself is drilled or, in Expand mode, when the next
                    // dimension is drilled asymmetrically under this path.
                    if (isAxisUsingPaths && dimIsAttrDrillableInPath[dim])
                    {
                        dispInfo |= MemberDisplayInfo.HasChildren;
                        if (drillableElements[dim].IsDrilled(m_Grid.Report.DrillMode, member.UniqueName) ||
                            (m_Grid.Report.DrillMode == DrillModes.Expand &&
                             dim < drillableElements.Length - 1 &&
                             drillableElements[dim + 1].IsDrilledAsymetrically(fullMdx)))
                        {
                            dispInfo |= MemberDisplayInfo.IsDrilled;
                        }
                    }

                    value = GetDrillIndicator(member, dispInfo, restrictLowestLevel[dim]) + StringExtensions.Repeat(" ", col * m_Grid.IndentSpaces) + value;

                    SetMemberText(axis, targetCell, value);

                    if (axis == Axes.Columns)
                    {
                        targetCell.Offset(1, 0);
                    }
                    else
                    {
                        targetCell.Offset(0, 1);
                    }
                }
            }
        }
        /// <summary>
        /// Returns one drill level limit per dimension on the axis, matched by unique name. The
        /// value is -1, meaning no restriction, when the report has no such dimension.
        /// </summary>
        private int[] GetLevelRestrications(Axes axis)
        {
            var dims = m_Grid.MembersOnAxis(axis);
            var rstrct = new int[dims.Count];
            for (var i = 0; i < dims.Count; i++)
            {
                Dimension dim;
                var haveDim = m_Grid.Report.TryFindDimension(dims[i].UniqueName, out dim);
                // drillLevelLimit = -1 => no restriction
                rstrct[i] = dim?.DrillLevelLimit ?? -1;
            }
            return rstrct;
        }
		/// <summary>
		/// Paths apply only when the report enables them and the axis is compact.
		/// </summary>
		private bool IsAxisUsingDrillableAttributePaths(Axes axis)
		{
			return m_Grid.Report.UseDrillableAttributePaths && m_Grid.CompactAxes.Contains(axis);
		}

        /// <summary>
        /// Get the number of manual mdx properties defined on the member dimensions
        /// </summary>
        /// <param name="axis"></param>
        /// <returns></returns>
        protected int GetManualMdxPropCount(Axes axis)
        {
            // Adds up the property counts of every dimension read on the axis; a dimension with no
            // property list counts as 0, and a missing list of dimensions gives 0.
            var dims = axis == Axes.Columns ? m_ColumnDimesions : m_RowDimensions;
            return dims == null ? 0 : dims.Sum(h => h.Item2?.Count ?? 0);
        }

        /// <summary>
        /// Get the number of manual mdx properties defined on a specified member dimension
        /// </summary>
        /// <param name="axis"></param>
        /// <returns></returns>
        protected int GetManualMdxPropCount(Axes axis, int dim)
        {
            // A dimension index past the end, or a dimension without a property list, counts as 0
            // properties rather than failing.
            var dims = axis == Axes.Columns ? m_ColumnDimesions : m_RowDimensions;
            if (dims == null || dim >= dims.Count)
            {
                return 0;
            }
            return dims[dim].Item2?.Count ?? 0;
        }

        /// <summary>
        /// Places the caption and its property cells according to the display style. For example,
        /// on rows with Property_Member and 2 properties at column 3, row 10, the properties go to
        /// columns 3 and 4 and the member to column 5. Member_Property puts the member first and
        /// the properties after it. Property writes the properties in the member's place, or the
        /// caption when there are none.
        /// </summary>
        private void WriteMemberWithProperties(Axes axis, Point currentMemberCell, int PropCount, MemberInfo info, ICollection<object> propValues, ICollection<string> propTexts, string MemCaption)
        {
            bool isColumns = axis == Axes.Columns;
            // On columns, properties stack downward from the member cell; on rows, they run to the
            // right. Exactly one of the two steps is 1.
            int MoveLeft = isColumns ? 0 : 1;
            int MoveDown = isColumns ? 1 : 0;
            switch (m_Grid.MemberPropertyDisplayStyle)
            {
                case Grid.MemberPropertyDisplayStyles.Property_Member:
                     {
                         if ((propValues != null || propTexts != null))
                        {
                            Point cell = currentMemberCell;
                            WriteProps(axis, cell, MoveLeft, MoveDown, propValues, propTexts);
                        }
                         Point cell1 = currentMemberCell;
                        cell1.Offset(MoveLeft * PropCount, MoveDown * PropCount);
                        SetMemberText(axis, cell1, MemCaption);
                    }
                    break;
                case Grid.MemberPropertyDisplayStyles.Member_Property:
                    {
                        SetMemberText(axis, currentMemberCell, MemCaption);

					    if ((propValues != null || propTexts != null))
                        {
                            Point cell = currentMemberCell;
                            cell.Offset(MoveLeft, MoveDown);
                            WriteProps(axis, cell, MoveLeft, MoveDown, propValues, propTexts);
                        }
                    }
                    break;
                case Grid.MemberPropertyDisplayStyles.Property:
                    {
					    if ((propValues != null || propTexts != null))
                        {
                            Point cell = currentMemberCell;
                            WriteProps(axis, cell, MoveLeft, MoveDown, propValues, propTexts);
                        }
                        else
                        {
                            SetMemberText(axis, currentMemberCell, MemCaption);
                        }
                    }
                    break;
                case Grid.MemberPropertyDisplayStyles.Member:
                    {
					    SetMemberText(axis, currentMemberCell, MemCaption);
                    }
                    break;
				default:
					{
						throw new NotImplementedException("Unknown MemberPropertyDisplayStyles");
					}
            }
        }

        /// <summary>
        /// Typed values win when both lists are given, and each value goes one step further along
        /// the axis than the last.
        /// </summary>
        private void WriteProps(Axes axis, Point currentPropCell, int MoveLeft, int MoveDown, ICollection<object> propValues, ICollection<string> propTexts)
        {
            if (propValues != null)
            {
                foreach (object propValue in propValues)
                {
                    this.SetMemberValue(axis, currentPropCell, propValue);
                    currentPropCell.Offset(MoveLeft, MoveDown);
                }
            }
            else if (propTexts != null)
            {
                foreach (string propText in propTexts)
                {
                    this.SetMemberText(axis, currentPropCell, propText);
                    currentPropCell.Offset(MoveLeft, MoveDown);
                }
            }
        }

        /// <summary>
        /// Clear old data values.
        /// </summary>
        public override void OnBeforeCells()
        {
            // Fresh format maps are made for each pass before any cell arrives. The cursor then
            // moves past inserted rows and columns at the start and wrap is checked, so a grid
            // whose first column is an inserted calc strip starts writing at the next one.
            FormatInfo.DefaultColumnNumberFormats = new Dictionary<int, string>();
            FormatInfo.DefaultRowNumberFormats = new Dictionary<int, string>();
            FormatInfo.CellNumberFormats = new Dictionary<Point, string>();
            FormatInfo.MemberPropertyTypes = new List<(Axes, Point, DataTypes)>();

            if (!m_blnUpdateNumbersOnly && !m_Grid.HideDataArea)
            {
                this.ClearDataArea();
            }

            // Put the cursor at the next line
            SkipGridRows();
            m_DataCell = m_DataRow;
            SkipGridColumns();
            CheckWrapColumn();
            CheckWrapRow();
        }

		/// <summary>
		/// Clear data area
		/// </summary>
		private void ClearDataArea()
		{
			// Nothing is cleared when both rows and columns shift, when there are no column
			// tuples, or when there are no row tuples while row dimensions exist. The corners are
			// clamped to the sheet. For example, a data cell at row 4, column 2 with 5 row and 3
			// column tuples clears rows 4 to 8 and columns 2 to 4, contents only.
			if (m_Grid.ShiftRows != TalmeVio.Model.ShiftCells.NoShift && m_Grid.ShiftColumns != TalmeVio.Model.ShiftCells.NoShift)
				return;

			if (m_ColumnMemberCount == 0 || (m_RowMemberCount == 0 && !m_Grid.NoRowDimensions))
                return;

                int height = m_RowMemberCount == 0 ? 1 : m_RowMemberCount;
                int width = m_ColumnMemberCount == 0 ? 1 : m_ColumnMemberCount;

			// NB: Some report definitions cause the dataArea to go off the edge of a sheet:
			int tlRow = m_DataCell.Y;
			int tlClm = m_DataCell.X;
			int brRow = m_DataCell.Y + height - 1;
			int brClm = m_DataCell.X + width - 1;
			tlRow = Math.Min(tlRow, m_Sheet.MaxRows - 1);
			tlClm = Math.Min(tlClm, m_Sheet.MaxColumns - 1);
			brRow = Math.Min(brRow, m_Sheet.MaxRows - 1);
			brClm = Math.Min(brClm, m_Sheet.MaxColumns - 1);
			var oRange = m_Sheet.Cells[tlRow, tlClm, brRow, brClm];
			oRange.ClearContents();
		}

        /// <summary>
        /// Writeback flags are touched only when the grid allows writeback.
        /// </summary>
        private void CheckForWriteableCell(OrderedDictionary<string, string> Properties)
        {
            if (!m_Grid.WritebackOptions.AllowWriteback)
            {
                return;
			}

			CheckForWriteableCellExec(Properties);
		}

		/// <summary>
		/// A cell is writeable only if UPDATEABLE says updatable and both its column and row
		/// offsets are writeable tuples. Highlight is set when the parsed UPDATEABLE number shares
		/// a bit with UpdateableHoldMask. All three flags are written every time, so flags from a
		/// previous value are overwritten; null properties clear all three.
		/// </summary>
		private void CheckForWriteableCellExec(OrderedDictionary<string, string> Properties)
		{
		    bool isWritable1 = false;
			bool isHighlight = false;
			bool isPickList = false;

			if (Properties != null)
			{
			    if (Properties.TryGetValue("UPDATEABLE", out string val))
			    {
			        if (CellProperties.UpdateableValues.Updatable(val))
			        {
			            int nCol = m_DataCell.X - m_DataOrigin.X;
			            int nRow = m_DataCell.Y - m_DataOrigin.Y;
			            isWritable1 = m_WriteableCols.Contains(nCol) && m_WriteableRows.Contains(nRow);
			            isHighlight = (int.Parse(val, CultureInfo.InvariantCulture) & UpdateableHoldMask) != 0;
			        }
                }

			    if (Properties.TryGetValue("HASPICKLIST", out val))
			    {
                    if (DataEngine.SchemaStringToBool(val))
			        {
			            isPickList = true;
			        }
                }
            }
			SetCellFlag(m_DataCell, CellInfo.InfoFlags.IsWriteable, isWritable1);
			SetCellFlag(m_DataCell, CellInfo.InfoFlags.Highlight, isHighlight);
			SetCellFlag(m_DataCell, CellInfo.InfoFlags.HasPicklist, isPickList);
	    }

        /// <summary>
        /// Used while walking over missing cells. Writeability comes from the axes alone, highlight
        /// is cleared, and the picklist flag is left as it was.
        /// </summary>
        private void CheckForWriteableCellExec()
        {
            int nCol = m_DataCell.X - m_DataOrigin.X;
            int nRow = m_DataCell.Y - m_DataOrigin.Y;

            bool isWritable1 = m_WriteableCols.Contains(nCol) && m_WriteableRows.Contains(nRow);

            this.SetCellFlag(m_DataCell, CellInfo.InfoFlags.IsWriteable, isWritable1);
            this.SetCellFlag(m_DataCell, CellInfo.InfoFlags.Highlight, false);
        }

        protected virtual void SetCellFlag(Point p, CellInfo.InfoFlags flag, bool isSet)
        {
            m_Sheet.Cells[p].SetCellFlag(flag, isSet);
        }

        /// <summary>
        /// Write a Value object to a cell
        /// </summary>
        /// <param name="p">Data cell co-ordinates</param>
        /// <param name="value">Value to write into the data cell</param>
        private void SetDataValue(Point p, object value)
        {
            // Dispatches on the runtime type. Nullable and plain doubles, longs and ints are
            // written as numbers, and strings stay text. Null, and any other type, is written as a
            // null string.
            if (value is double?)
            {
                double? dblValue = (double?)value;
                if (!dblValue.HasValue)
                {
                    this.SetDataValue(p, (string)null);
                }
                else
                {
                    this.SetDataValue(p, dblValue.Value);
                }
            }
            else if (value is double)
            {
                this.SetDataValue(p, (double)value);
            }
            else if (value is string)
            {
                this.SetDataValue(p, (string)value);
            }
            else if (value is long)
            {
                this.SetDataValue(p, (double)(long)value);
            }
            else if (value is int)
            {
                this.SetDataValue(p, (double)(int)value);
            }
            else
            {
                this.SetDataValue(p, (string)null);
            }
        }

        /// <summary>
        /// In update-numbers-only mode, values go through CompareAndFormatValues, which marks
        /// changed cells; otherwise they go straight to the subclass writers.
        /// </summary>
        private void SetCellValue(Point p, double oVal)
        {
            if (m_blnUpdateNumbersOnly)
            {
                CompareAndFormatValues(p, oVal);
            }
            else
            {
                this.SetDataValue(p, oVal);
            }
        }

        private void SetCellValue(Point p, string oVal)
        {
            if (m_blnUpdateNumbersOnly)
            {
                CompareAndFormatValues(p, oVal);
            }
            else
            {
                this.SetDataValue(p, oVal);
            }
        }

        private void SetCellValue(Point p, bool oVal)
        {
            if (m_blnUpdateNumbersOnly)
            {
                CompareAndFormatValues(p, oVal);
            }
            else
            {
                this.SetDataValue(p, oVal);
            }
        }

        /// <summary>
        /// Empty cells are written only in update-numbers-only mode, where the old value is
        /// replaced with nothing; a full redraw writes nothing here.
        /// </summary>
        private void SetCellValue(Point p)
        {
            if (m_blnUpdateNumbersOnly)
            {
                CompareAndFormatValues(p, null);
            }
        }

        /// <summary>
        /// Cells listed in the grid's WrittenCells get the UpdatedSelf format. Otherwise, if the
        /// text of the shown value differs from the new value's, the cell gets Data format when not
        /// writeable, or UpdatedOther when writeable. Written cells were handled first, so this
        /// branch never gets UpdatedSelf. Non-empty strings are stored with a leading apostrophe so
        /// the sheet keeps them as text.
        /// </summary>
        private void CompareAndFormatValues(Point p, object oVal)
        {
            Range oCell = m_Sheet.Cells[p];
            if (m_Grid.WrittenCells.Contains(p))
            {
                CellFormat oHighlight = m_Book.GridFormats.GetCellFormat(GridFormatType.UpdatedSelf);
                if (oHighlight != null)
                    CellFormat.Apply(oHighlight, oCell);
            }
            else if (oCell.Value?.ToString() != (oVal?.ToString()))
            {
                var formatType = GetWrittenFormat(p, oCell);
                CellFormat oWritten = formatType == null ? null : m_Book.GridFormats.GetCellFormat(formatType.Value);
                if (oWritten != null)
                    CellFormat.Apply(oWritten, oCell);
            }
            if (oVal is string str && !str.IsNullOrEmpty())
            {
                oVal = '\'' + str;
            }
            oCell.Value = oVal;

            UpdateLastReadData(p, oVal);
        }

        private GridFormatType? GetWrittenFormat(Point p, Range oCell)
		{
            if (!oCell.IsWriteable)
            {
                return GridFormatType.Data;
            }
			return m_Grid.WrittenCells.Contains(p) ? GridFormatType.UpdatedSelf : (GridFormatType?)GridFormatType.UpdatedOther;
		}

        /// <summary>
        /// Hook for subclasses, called after each update-numbers-only write with the stored value,
        /// apostrophe included for text.
        /// </summary>
        protected virtual void UpdateLastReadData(Point p, object oVal)
        {
        }

        /// <summary>
        /// Set the value in a data cell with a value and number format.
        /// </summary>
        /// <param name="CellIndex">Index of the cell</param>
        /// <param name="Value">The value to set</param>
        /// <param name="FormatString">The format mask to set</param>
        public override void OnCell(int CellIndex, double? Value, string FormatString, OrderedDictionary<string, string> Properties)
        {
            // Each cell handler follows the same order. A removed cell is redirected and returns
            // early, and a gap in indices is filled. The value and formats are written only while
            // the cursor is on the sheet, and the cursor then advances.
            if (CheckForRemovedCell(CellIndex, Value))
	        {
                return;
            }

            CheckForMissingCellIndex(CellIndex);

            if (DataCellIsOK())
            {
                CheckForWriteableCell(Properties);

                if (Value != null)
                {
                    this.SetCellValue(m_DataCell, Value.Value);
                }
                else if (m_NullReplacement != null)
                {
                    // Empty values use the custom empty value, written as a number when it parsed
                    // as one.
                    if (!m_NullReplacementNumber.HasValue)
                    {
                        this.SetCellValue(m_DataCell, m_NullReplacement);
                    }
                    else
                    {
                        this.SetCellValue(m_DataCell, m_NullReplacementNumber.Value);
                    }
                }
                else
                {
                    this.SetCellValue(m_DataCell);
                }

                // Number formats are recorded only when user formatting is not kept, and only for
                // cells with a value or when custom empty values are on. The order of choice is
                // the cell's own format converted to Excel notation, then DefaultFormatString,
                // then null, which is recorded only when the result brought no measure formats.
                if (!m_Grid.LeaveUserFormatting &&
                    (Value != null || m_Grid.UseCustomEmptyCell)) // Don't override non-existant cell number format
                {
                    // Check to see if we have a different format string for this cell
                    if (FormatString != null)
                    {
                        SetDataNumberFormat(m_DataCell, NumberFormatConvertor.ConvertOlapFormatStringToExcel(FormatString, m_Book.CurrentCulture));
                    }
                    else if (m_HasDefaultFormatString)
                    {
                        SetDataNumberFormat(m_DataCell, this.DefaultFormatString);
                    }
                    else
                    {
                        if (!FormatInfo.HasMeasureFormatInfo)
                        {
                            SetDataNumberFormat(m_DataCell, null);
                        }
                    }
                }
                CheckAndApplyCubeDataFormatting(Properties);
            }

			// Runs even when the cursor is off the sheet, so the index stays in step with the
			// query.
			MoveToNextCellIndex();
		}

		/// <summary>
		/// Sets a text value.
		/// </summary>
        /// <param name="CellIndex">Index of the cell</param>
		/// <param name="Text">Text value</param>
        public override void OnCell(int CellIndex, string Text, OrderedDictionary<string, string> Properties)
		{
            if (CheckForRemovedCell(CellIndex, Text))
			{
                return;
            }

            CheckForMissingCellIndex(CellIndex);

            if (DataCellIsOK())
            {
                CheckForWriteableCell(Properties);

                this.SetCellValue(m_DataCell, Text);

                CheckAndApplyCubeDataFormatting(Properties);
            }

            MoveToNextCellIndex();
		}

        /// <summary>
        /// Sets a boolean value.
        /// </summary>
        /// <param name="CellIndex">Index of the cell</param>
        /// <param name="Bool">Boolean value</param>
        public override void OnCell(int CellIndex, bool? Bool, OrderedDictionary<string, string> Properties)
		{
            // Render types not listed return without writing or advancing; the next cell's index
            // check then moves the cursor past this one.
            switch (m_Grid.BooleanRenderType)
			{
            default:
                return;
            case Grid.BooleanRenderTypes.IntWithCheckboxFormat:
            case Grid.BooleanRenderTypes.Int:
                // The tick-box type passes the tick/box format; the number type passes no format
                // string. Either way, true is sent as 1 and false as 0.
                OnCell(CellIndex,
                            Bool.HasValue ? (Bool.Value ? 1 : 0) : (double?)null,
                            m_Grid.BooleanRenderType == Grid.BooleanRenderTypes.IntWithCheckboxFormat ? TickCrossNumberFormat : null,
                            Properties);
                break;
            case Grid.BooleanRenderTypes.Text:
                {
                    // bool.ToString gives True or False; an empty value passes null text.
                    string value = Bool.HasValue ? (Bool.Value.ToString()) : null;
                    OnCell(CellIndex, value, Properties);
                }
                break;
            case Grid.BooleanRenderTypes.Boolean:
                OnBoolCell(CellIndex, Bool, Properties);
                break;
			}
		}

        /// <summary>
        /// Writes native booleans. An empty value is written only in update-numbers-only mode, and
        /// no number format is recorded for boolean cells.
        /// </summary>
        private void OnBoolCell(int CellIndex, bool? Bool, OrderedDictionary<string, string> Properties)
        {
            if (CheckForRemovedCell(CellIndex, Bool))
            {
                return;
            }

            CheckForMissingCellIndex(CellIndex);

            if (DataCellIsOK())
            {
                CheckForWriteableCell(Properties);

                if (Bool != null)
                {
                    this.SetCellValue(m_DataCell, Bool.Value);
                }
                else
                {
                    this.SetCellValue(m_DataCell);
                }

                CheckAndApplyCubeDataFormatting(Properties);
            }

            MoveToNextCellIndex();
        }

        public override void OnCell(int CellIndex, long ErrorNumber, string ErrorDescription, OrderedDictionary<string, string> Properties)
        {
            if (CheckForRemovedCell(CellIndex, ErrorNumber))
            {
                return;
            }
            
            CheckForMissingCellIndex(CellIndex);

            if (DataCellIsOK())
            {
                CheckForWriteableCell(Properties);

                // The specific error number is not shown, only the description or a generic marker
                this.SetCellValue(m_DataCell, m_Grid.DisplayCellErrorDescription ? ErrorDescription : "#Err");

                CheckAndApplyCubeDataFormatting(Properties);
            }

            MoveToNextCellIndex();
        }

        /// <summary>
        /// Consulted only when the resolver removes members on some axis. A true result makes
        /// OnCell return before MoveToNextCellIndex, so the cursor does not advance, and the next
        /// cell's index mismatch repositions it.
        /// </summary>
        private bool CheckForRemovedCell(int CellIndex, object Value)
        {
            return (m_resolver.HasRemovalsOnColumns || m_resolver.HasRemovalsOnRows) &&
                   SetRemovedCellLink(CellIndex, Value);
        }

	    /// <summary>
	    /// Maps the flat index to column and row coordinates. A removed column's value is written
	    /// into the current data row at the resolver's mapped column, and a removed row's value at
	    /// the mapped row in the query column. Columns are checked first. A mapped position of -1
	    /// drops the value, and either way the cell counts as handled.
	    /// </summary>
	    private bool SetRemovedCellLink(int CellIndex, object Value)
        {
            var coords = QueryReaderHandler.GetCoordinatesFromAxisSizes(m_AxesSizes, CellIndex);

            ExternalMemberResolver res;
            if (m_resolver.HasRemovalsOnColumns && m_resolver.ColumnRemovals.TryGetValue(coords[0], out res))
            {
                int revisedPosition = res.GetRemovalMappedPosition(coords[0], m_Grid);
                if (revisedPosition > -1)
                {
                    Point newCell = m_DataRow;
                    newCell.Offset(revisedPosition, 0);
                    this.SetDataValue(newCell, Value);
                }
                return true;
            }
            else if (m_resolver.HasRemovalsOnRows && m_resolver.RowRemovals.TryGetValue(coords[1], out res))
            {
                int revisedPosition = res.GetRemovalMappedPosition(coords[1], m_Grid);
                if (revisedPosition > -1)
                {
                    Point newCell = m_DataOrigin;
                    newCell.Offset(coords[0], revisedPosition);
                    this.SetDataValue(newCell, Value);
                }
                return true;
            }
            return false;
        }

		/// <summary>
		/// Fill in the rest of the grid if the previous index was too low
		/// </summary>
		public override void OnAfterCells()
		{
			// Brings the cursor to one past the last cell. With custom empty values or writeback,
			// this gives the trailing cells the empty value and their writeback flags. For
			// example, 4 column and 3 row tuples give 12; if the last cell read was 8, the walk
			// covers 9, 10 and 11.
			int nLastIndex = m_ColumnMemberCount * m_RowMemberCount;
            this.CheckForMissingCellIndex(nLastIndex);
		}

		/// <summary>
		/// Check to see if the current data cell position is within the bounds
		/// of the sheet data area
		/// </summary>
        /// <returns>TRUE if data cell is within the bounds of the sheet data area</returns>
        private bool DataCellIsOK()
        {
            return !m_WrappedRow && !m_WrappedColumn;
        }

		/// <summary>
		/// Fill the sheet with NULL values up to the curren position
		/// </summary>
		/// <param name="CellIndex"></param>
		private void CheckForMissingCellIndex(int CellIndex)
		{
			if (CellIndex != m_CurrentCellIndex)
			{
				this.FixupForMissingCellIndex(CellIndex);
			}
		}

		/// <summary>
		/// Move from the current cell position to the specified cell position.
		/// </summary>
		/// <param name="CellIndex">New cell position</param>
		private void FixupForMissingCellIndex(int CellIndex)
        {
            // With custom empty values or writeback, the gap is walked cell by cell so each
            // skipped cell gets the empty value and its writeback flags. Otherwise the cursor
            // jumps straight to the target coordinates.
            if (m_NullReplacement != null || m_Grid.WritebackOptions.AllowWriteback)
            {
                while (m_CurrentCellIndex < CellIndex)
                {
                    if (m_NullReplacement != null)
                    {
                        if (!m_NullReplacementNumber.HasValue)
                        {
                            this.SetDataValue(m_DataCell, m_NullReplacement);
                        }
                        else
                        {
                            this.SetDataValue(m_DataCell, m_NullReplacementNumber.Value);
                        }
                    }
                    if (m_Grid.WritebackOptions.AllowWriteback)
                    {
                        this.CheckForWriteableCellExec();
                    }
                    this.MoveToNextCellIndex();
                }
            }
            else
            {
                // The problem here is that when leaftotals etc switched on, there OUGHT to be more
                // members to output than has been returned. Therefore, we have to work out how that
                // affects the column and row indexes. We do this by looping rather than being clever.
                int[] oCoords = QueryReaderHandler.GetCoordinatesFromAxisSizes(m_AxesSizes, CellIndex);
                // The grid offsets move by the same delta as the query coordinates, and inserted
                // strips crossed on the way push them further. For example, with an insert at grid
                // row 3, an old row of 1 and a new row of 3 give grid row 3; the loop, whose bound
                // rises as it goes, finds 3 and ends at 4.
                int nNewCol = oCoords[0], nNewRow = oCoords[1];
                int nOldRow = m_CurrentCellRow;
                int nOldCol = m_CurrentCellColumn;
                int nOldGridRow = m_CurrentGridRow;
                int nOldGridCol = m_CurrentGridColumn;
                m_CurrentCellIndex = CellIndex;
                m_CurrentCellRow = nNewRow;
                m_CurrentCellColumn = nNewCol;
                // Move on to avoid inserted rows, if necessary
                m_CurrentGridRow += nNewRow - nOldRow;
                m_CurrentGridColumn += nNewCol - nOldCol;
                if (m_resolver.HasInsertsOnRows && (nNewRow != nOldRow))
                {
                    for (int i = nOldGridRow + 1; i <= m_CurrentGridRow; i++)
                    {
                        if (m_resolver.RowInserts.Contains(i))
                        {
                            m_CurrentGridRow++;
                        }
                    }
                }
                // Move on to avoid inserted columns, if necessary
                if (m_resolver.HasInsertsOnColumns && (nNewCol != nOldCol))
                {
                    // The column can move backwards when the jump starts a new row. Inserts
                    // crossed going left then pull the grid column back, one step per insert
                    // found.
                    if (nNewCol > nOldCol)
                    {
                        for (int i = nOldGridCol + 1; i <= m_CurrentGridColumn; i++)
                        {
                            if (m_resolver.ColumnInserts.Contains(i))
                            {
                                m_CurrentGridColumn++;
                            }
                        }
                    }
                    else
                    {
                        for (int i = nOldGridCol - 1; i >= m_CurrentGridColumn; i--)
                        {
                            if (m_resolver.ColumnInserts.Contains(i))
                            {
                                m_CurrentGridColumn--;
                            }
                        }
                    }
                }
                // Finish by mapping this back to the grid.
                this.CheckWrapColumn();
                this.CheckWrapRow();
                // An off-sheet target leaves the data cell in column 0 of the target row.
                // DataCellIsOK stays false, so nothing is written there.
                if (this.DataCellIsOK())
                {
                    m_DataRow = m_DataOrigin;
                    m_DataRow.Offset(0, m_CurrentGridRow);
                    m_DataCell = m_DataRow;
                    m_DataCell.Offset(m_CurrentGridColumn, 0);
                }
                else
                {
                    m_DataRow = m_DataOrigin;
                    m_DataRow.Offset(0, m_CurrentGridRow);
                    m_DataCell = m_DataRow;
                    // Push the XFROM out of range, to prevent writes - better than writing over some existing data!
                    m_DataCell.Offset(-m_DataRow.X, 0);
                }
            }
        }

		/// <summary>
		/// Move from the current cell position to the next cell position.
		/// </summary>
		private void MoveToNextCellIndex()
        {
            // After the last column tuple, the cursor starts the next row. The column counters
            // reset, the row counters and data row advance, inserted rows and then inserted
            // columns at the row start are skipped, and both wraps are rechecked. For example,
            // with 3 column tuples, indices 0, 1 and 2 fill one row and index 3 starts the next.
            // Otherwise the cell moves right, skipping inserted columns.
            if (m_CurrentCellColumn == m_ColumnMemberCount - 1)
            {
                // Next row
                m_CurrentCellColumn = 0;
                m_CurrentGridColumn = 0;
                m_CurrentCellRow++;
                m_CurrentGridRow++;
                m_DataRow.Offset(0, 1);
                this.CheckWrapRow();
                // A new row starts at column 0, so any column wrap left over from the previous row
                // no longer applies.
                m_WrappedColumn = false;
                this.SkipGridRows();
                this.CheckWrapRow();
                m_DataCell = m_DataRow;
                this.SkipGridColumns();
                this.CheckWrapColumn();
            }
            else
            {
                // Next column
                m_CurrentCellColumn++;
                m_CurrentGridColumn++;
                this.CheckWrapColumn();
                // When the column is already off the sheet, the data cell is not moved.
                if (this.DataCellIsOK())
                {
                    m_DataCell.Offset(1, 0);
                    if (this.SkipGridColumns()) // is true when inserted columns were skipped
                    {
                        this.CheckWrapColumn();
                    }
                }
            }
            m_CurrentCellIndex++;
        }

        /// <summary>
        /// For example, a data origin at column 5 with m_MaxColumns 10 wraps once the grid column
        /// reaches 5, since 5 + 5 is not below 10.
        /// </summary>
        private void CheckWrapColumn()
        {
            m_WrappedColumn = (m_DataOrigin.X + m_CurrentGridColumn) >= (m_MaxColumns);
        }

        private void CheckWrapRow()
        {
            m_WrappedRow = (m_DataOrigin.Y + m_CurrentGridRow) >= (m_MaxRows);
        }

        /// <summary>
        /// Steps over consecutive inserted rows, moving the data row together with the counter.
        /// Inserted columns are handled the same way below, and that method also reports whether
        /// anything moved.
        /// </summary>
        private void SkipGridRows()
        {
            if (m_resolver.HasInsertsOnRows)
            {
                while (m_resolver.RowInserts.Contains(m_CurrentGridRow))
                {
                    m_CurrentGridRow++;
                    m_DataRow.Offset(0, 1);
                }
            }
        }

        private bool SkipGridColumns()
        {
            bool isMoved = false;
            if (m_resolver.HasInsertsOnColumns)
            {
                while (m_resolver.ColumnInserts.Contains(m_CurrentGridColumn))
                {
                    m_CurrentGridColumn++;
                    m_DataCell.Offset(1, 0);
                    isMoved = true;
                }
            }
            return isMoved;
        }

        /// <summary>
        /// Assemble the Grid member caption, inserting properties as per Grid constraints.
        /// </summary>
        /// <param name="info">MemberInfo value from the MEMBER_GROUP_ARR or MEMBER_CAPTION column</param>
        /// <param name="propTexts">The properties for this member, sorted in the order that they are to be displayed</param>
        /// <returns>The member text with concatenated properties (if requested by Grid)</returns>
        private string GetMemberCaptionString(Axes Axis, int dimIdx, int memIdx, MemberInfo info, IEnumerable<string> propTexts, int lowestLevel, (int minLevel, int maxLevel) memberLevels)
        {
            // Only ordinary members get drill indicators, indentation and properties; other member
            // types return their caption unchanged. The level is first mapped through the axis
            // formatting info when a map exists, then reversed if asked. For example, with levels
            // 1 to 3, reversal turns 3 into 0 and 1 into 2.
            if (info.MemberType == MemberInfo.MemberTypes.Member)
            {
                var idxsTuple = Axis == Axes.Columns
                    ? this.m_ColFmtInfo?[dimIdx]
                    : this.m_RowFmtInfo?[dimIdx];

                int dispLevel = idxsTuple?.Item1?[info.LevelNumber] ?? info.LevelNumber;

                if (m_Grid.IndentReversed)
                {
                    dispLevel = memberLevels.maxLevel - dispLevel;
                }

                var distinctProps = idxsTuple?.Item2;

                // Text indentation is used only on rows, with IndentDrilledMembers on and
                // IndentUsingCellIndent off. With cell indent, the level goes into
                // FormatInfo.RowIndents instead.
                string indentStr = Axis == Axes.Rows && m_Grid.IndentDrilledMembers && !m_Grid.IndentUsingCellIndent
                       ? this.MemberFormatter.GetIndentation(dispLevel, m_Grid.IndentSpaces)
                       : null;

                if (Axis == Axes.Rows && FormatInfo.RowIndents != null)
                {
                    FormatInfo.RowIndents[dimIdx][memIdx] = dispLevel;
                }

                // SameEntityDifferentProperties is set for members in the dimension's set of
                // differing-property names and cleared for the others. Without that set, the flags
                // pass through unchanged.
                MemberDisplayInfo dispInfo = distinctProps == null
                    ? info.DisplayInfo
                    : distinctProps.Contains(info.UniqueName)
                        ? info.DisplayInfo | MemberDisplayInfo.SameEntityDifferentProperties
                        : info.DisplayInfo & ~MemberDisplayInfo.SameEntityDifferentProperties;
                string indicator = this.GetDrillIndicator(info, dispInfo, lowestLevel);
                string caption = info.Caption;
                // Properties join the caption only when they do not have cells of their own.
                if (!m_Grid.MemberPropertyInSeperateCell && propTexts != null)
                {
                    caption = AddProperties(caption, propTexts);
                }

                return indicator + indentStr + caption;
            }

            return info.Caption;
        }

        /// <summary>
        /// Uses the member's own display flags.
        /// </summary>
        private string GetDrillIndicator(MemberInfo info, int lowestLevel)
        {
            return GetDrillIndicator(info, info.DisplayInfo, lowestLevel);
        }

        /// <summary>
        /// No indicator is given when the report has a View, when indicators are off, or when the
        /// member is at or below the dimension's drill limit. For example, a limit of 2 hides
        /// indicators on levels 2 and 3; -1 means no limit.
        /// </summary>
        private string GetDrillIndicator(MemberInfo info, MemberDisplayInfo dispInfo, int lowestLevel)
        {
            if (m_Grid.Report.View != null || !this.m_Grid.ShowDrillIndicator || (lowestLevel != -1 && info.LevelNumber >= lowestLevel))
            {
                return null;
            }

            return this.MemberFormatter.GetDrillDownChar(dispInfo);
        }

        /// <summary>
        /// Adds a list of properties to a string, delimited by spaces and hyphens.
        /// </summary>
        /// <param name="DisplayCap">The string you want to add the properties to.</param>
        /// <param name="propTexts">The properties to join together and join to the end of the caption.</param>
        /// <returns>The new string, including both input strings and spacing characters.</returns>
        private string AddProperties(string DisplayCap, IEnumerable<string> propTexts)
        {
            // Properties are joined with " - " and placed according to the display style. For
            // example, caption North with properties A and B gives North - A - B for
            // Member_Property, A - B - North for Property_Member and A - B for Property; Member
            // leaves the caption as it is.
            if (m_Grid.MemberPropertyRemoveEmptyValues)
            {
                propTexts = propTexts.Where(s => !s.IsNullOrEmpty());
            }
            string props = "";
            string sep = "";
            foreach (string prop in propTexts)
            {
                props += sep;
                props += prop;
                sep = " - ";
            }
            switch (m_Grid.MemberPropertyDisplayStyle)
            {
                case Grid.MemberPropertyDisplayStyles.Member_Property:
                    DisplayCap += " - " + props;
                    break;
                case Grid.MemberPropertyDisplayStyles.Property_Member:
                    DisplayCap = props + " - " + DisplayCap;
                    break;
                case Grid.MemberPropertyDisplayStyles.Property:
                    DisplayCap = props;
                    break;
                case Grid.MemberPropertyDisplayStyles.Member:
                    break;
				default:
					{
						throw new NotImplementedException("Unknown MemberPropertyDisplayStyles");
					}
            }
            return DisplayCap;
        }

        private CellFormat GetHighlightFormat()
        {
            // A cell format carrying only the writeback highlight colour as its background.
            Color oBC = m_Grid.WritebackOptions.HighlightColour;
            var format = new CellFormat() { BackColor = oBC };
            return format;
        }

        /// <summary>
        /// Cleanup after the last cell has gone into the grid.
        /// </summary>
        public override void OnEnd()
        {
            // User formulae are restored before calculated formulae are inserted. Number formats
            // are painted last, and only when grid formatting is asked for and this is not an
            // update-numbers-only pass.
            this.RestoreUserFormulae();

            this.InsertFormulae();

            if (_applyGridFormat && !m_blnUpdateNumbersOnly)
            {
                ApplyDataNumberFormat();
            }

            base.OnEnd();
        }

        private void RestoreUserFormulae()
        {
            if (_userFormulae == null) return;

            // The array is rows by columns, so dimension 1 gives the width and dimension 0 the
            // height. It is cleared after writing so a second OnEnd does not restore it again.
            var fillRect = new Rectangle(_userFormulaeArea.Location, new Size(_userFormulae.GetLength(1), _userFormulae.GetLength(0)));
            UserFormulaePreservation.Restore(m_Sheet, fillRect, _userFormulae);

            _userFormulae = null;
        }

        /// <summary>
        /// Marks that the result carries measure formats, which stops OnCell from recording a null
        /// format for cells without one. The default and each measure format are converted to Excel
        /// notation with the workbook's culture, and a null measure map stays null.
        /// </summary>
        public override void OnFormatInfo(string defaultFormat, Dictionary<string, string> measureFormats)
        {
            FormatInfo.HasMeasureFormatInfo = true;

            string convDefltFmt = NumberFormatConvertor.ConvertOlapFormatStringToExcel(defaultFormat, m_Book.CurrentCulture);
            Dictionary<string, string> convMeasFmts = measureFormats == null ? null : new Dictionary<string, string>();
            if (measureFormats != null)
            {
                foreach (var kvp in measureFormats)
                {
                    convMeasFmts.Add(kvp.Key, NumberFormatConvertor.ConvertOlapFormatStringToExcel(kvp.Value, m_Book.CurrentCulture));
                }
            }

            FormatInfo.DefaultNumberFormat = convDefltFmt;
            FormatInfo.MeasureNumberFormats = convMeasFmts;
        }

        /// <summary>
        /// The first format seen in a pass becomes the default, unless it is the tick-box format. A
        /// first-row cell whose format differs from the default sets its column's format, and a
        /// first-column cell sets its row's. Other cells take the column format and then the row
        /// format, with the row winning. Only a cell that still differs gets its own entry. For
        /// example, with default 0.00, a first-row 0% cell in column 7 sets that column, and a
        /// later 0.00 cell there gets an override.
        /// </summary>
        private void SetDataNumberFormat(Point p, string format)
        {
            if (_isFirstNumberFormat)
            {
                if (format != TickCrossNumberFormat)
                {
                    FormatInfo.DefaultNumberFormat = format;
                }
                _isFirstNumberFormat = false;
            }

            string fmtStr = FormatInfo.DefaultNumberFormat;
            if (p.Y == m_DataOrigin.Y)
            {
                // first row, catch numbers formatted per column
                if (format != FormatInfo.DefaultNumberFormat)
                {
                    FormatInfo.DefaultColumnNumberFormats[p.X] = format;
                    fmtStr = format;
                }
            }
            else
            {
                // not first row, apply per column defaults
                if (FormatInfo.DefaultColumnNumberFormats.TryGetValue(p.X, out string columnFmt))
                {
                    fmtStr = columnFmt;
                }
            }

            if (p.X == m_DataOrigin.X)
            {
                // first column, catch numbers formatted per row
                if (format != FormatInfo.DefaultNumberFormat)
                {
                    FormatInfo.DefaultRowNumberFormats[p.Y] = format;
                    fmtStr = format;
                }
            }
            else
            {
                // not first column, apply per row defaults
                if (FormatInfo.DefaultRowNumberFormats.TryGetValue(p.Y, out string rowFmt))
                {
                    fmtStr = rowFmt;
                }
            }

            // apply per cell overrides if still required
            if (fmtStr != format)
            {
                FormatInfo.CellNumberFormats[p] = format;
            }
        }

        private void ApplyDataNumberFormat()
        {
            ApplyDataNumberFormat(m_Sheet, m_Grid, FormatInfo, m_DataOrigin);
        }

        /// <summary>
        /// Paints in layers so later ones win: the default over the visible data area, then each
        /// column default, then each row default, then single-cell overrides. This matches the
        /// row-over-column choice made in SetDataNumberFormat. Missing info falls back to the
        /// grid's own, sizes are clamped to the sheet, and any range that still fails is skipped.
        /// Null formats become General.
        /// </summary>
        public static void ApplyDataNumberFormat(Worksheet sheet, Grid grid, Grid.FormatInformation fmtinfo = null, Point? dataOriginPt = null)
        {
            // Cells given the tick-box format are also centred so the box sits in the middle.
            void SetNumFmt(Range rng, string fmt)
            {
                rng.NumberFormat = fmt;
                if (fmt == TickCrossNumberFormat)
                {
                    rng.TextAlignment = CellFormat.HorizontalAlignments.Center;
                }
            }

            if (fmtinfo == null)
            {
                fmtinfo = grid.FormatInfo;
            }
            if (dataOriginPt == null)
            {
                dataOriginPt = grid.GetDataOrigin();
            }
            if (fmtinfo == null || dataOriginPt == null)
            {
                return;
            }

            Point dtorg = dataOriginPt.Value;

            int vwidth = grid.VisibleWidth;
            int vheight = grid.VisibleHeight;
            vwidth = Math.Min(vwidth, sheet.MaxColumns - dtorg.X);
            vheight = Math.Min(vheight, sheet.MaxRows - dtorg.Y);

            if (fmtinfo.DefaultNumberFormat != null)
            {
                try
                {
                    Range fullRng = sheet.Cells[new Rectangle(dtorg, new Size(vwidth, vheight))];
                    if (fullRng != null)
                    {
                        SetNumFmt(fullRng, fmtinfo.DefaultNumberFormat);
                    }
                }
                catch
                {
                    // Do nothing - trying to paint outside sheet.
                }
            }

            if (fmtinfo.DefaultColumnNumberFormats != null && fmtinfo.DefaultColumnNumberFormats.Count > 0)
            {
                foreach (var colFmt in fmtinfo.DefaultColumnNumberFormats)
                {
                    string fmt = colFmt.Value ?? GeneralNumberFormat;
                    Point pt = new Point(colFmt.Key, dtorg.Y);
                    try
                    {
                        Range colRng = sheet.Cells[new Rectangle(pt, new Size(1, vheight))];
                        SetNumFmt(colRng, fmt);
                    }
                    catch
                    {
                        // Do nothing - trying to paint outside sheet.
                    }
                }
            }

            if (fmtinfo.DefaultRowNumberFormats != null && fmtinfo.DefaultRowNumberFormats.Count > 0)
            {
                foreach (var rowFmt in fmtinfo.DefaultRowNumberFormats)
                {
                    string fmt = rowFmt.Value ?? GeneralNumberFormat;
                    Point pt = new Point(dtorg.X, rowFmt.Key);
                    try
                    {
                        Range rowRng = sheet.Cells[new Rectangle(pt, new Size(vwidth, 1))];
                        SetNumFmt(rowRng, fmt);
                    }
                    catch
                    {
                        // Do nothing - trying to paint outside sheet.
                    }
                }
            }

            if (fmtinfo.CellNumberFormats != null && fmtinfo.CellNumberFormats.Count > 0)
            {
                foreach (var cellFmt in fmtinfo.CellNumberFormats)
                {
                    string fmt = cellFmt.Value ?? GeneralNumberFormat;
                    try
                    {
                        Range cellRng = sheet.Cells[cellFmt.Key];
                        SetNumFmt(cellRng, fmt);
                    }
                    catch
                    {
                        // Do nothing - trying to paint outside sheet.
                    }
                }
            }

        }

        /// <summary>
        /// Cube formatting from cell properties is recorded only when user formatting is not kept
        /// and the grid applies cube formatting.
        /// </summary>
        private void CheckAndApplyCubeDataFormatting(OrderedDictionary<string, string> Properties)
        {
            if (!m_Grid.LeaveUserFormatting && m_Grid.ApplyCubeFormatting && Properties != null)
            {
                ApplyCubeFormatting(Properties, m_DataCell);
            }
        }

        /// <summary>
        /// The formatting keys are removed only when something was recorded, and the removal acts
        /// on the member's own property collection.
        /// </summary>
        private void CheckAndApplyCubeMemberFormatting(PropertyCollection Properties, Point cell)
        {
            if (!m_Grid.LeaveUserFormatting && m_Grid.ApplyCubeFormatting && Properties != null && ApplyCubeFormatting(Properties, cell))
            {
                // Remove Cube properties that aren't readable later - these
                // are overriden by the member formatting
                Properties.Remove("FORE_COLOR");
                Properties.Remove("BACK_COLOR");
                Properties.Remove("FONT_FLAGS");
                Properties.Remove("FONT_NAME");
                Properties.Remove("FONT_SIZE");
                Properties.Remove("INDENT");
            }
        }

        /// <summary>
        /// The non-short-circuit | makes every TryGetValue run, so every out variable is assigned;
        /// the result is true if any key was present. Absent or empty values become -1, or 0 for
        /// indent, and present values are parsed as invariant integers. Cells with equal CubeFormat
        /// values, by CubeFormat's own equality, are gathered under one key in
        /// FormatInfo.CubeFormats.
        /// </summary>
        private bool ApplyCubeFormatting(IDictionary<string, string> Properties, Point cell)
        {
            bool returnedValues =
                Properties.TryGetValue("FORE_COLOR", out string foreColour) |
                Properties.TryGetValue("BACK_COLOR", out string backColour) |
                Properties.TryGetValue("FONT_FLAGS", out string fontFlags) |
                Properties.TryGetValue("FONT_NAME", out string fontName) |
                Properties.TryGetValue("FONT_SIZE", out string fontSize) |
                Properties.TryGetValue("INDENT", out string indent);
            if (returnedValues)
            {
                // Looked up something in properties
                if (FormatInfo.CubeFormats == null)
                {
                    // Store of CubeFormats such as indents which can't be currently stored in Excel cellstyles
                    FormatInfo.CubeFormats = new Dictionary<CubeFormat, List<Point>>();
                }
                int foreColourInt = String.IsNullOrEmpty(foreColour) ? -1 : int.Parse(foreColour, CultureInfo.InvariantCulture);
                int backColourInt = String.IsNullOrEmpty(backColour) ? -1 : int.Parse(backColour, CultureInfo.InvariantCulture);
                int fontFlagsInt = String.IsNullOrEmpty(fontFlags) ? -1 : int.Parse(fontFlags, CultureInfo.InvariantCulture);
                int fontSizeInt = String.IsNullOrEmpty(fontSize) ? -1 : int.Parse(fontSize, CultureInfo.InvariantCulture);
                int indentInt = String.IsNullOrEmpty(indent) ? 0 : int.Parse(indent, CultureInfo.InvariantCulture);

                CubeFormat newFormat = new CubeFormat(
                                    foreColourInt,
                                    backColourInt,
                                    fontFlagsInt,
                                    fontName,
                                    fontSizeInt,
                                    indentInt
                                    );

                // lookup existing grid styles, remember the results to loop around next time:
                List<Point> info;
                if (!FormatInfo.CubeFormats.TryGetValue(newFormat, out info))
                {
                    info = new List<Point>();
                    FormatInfo.CubeFormats.Add(newFormat, info);
                }
                info.Add(cell);
            }

            return returnedValues;
        }

    }
}
