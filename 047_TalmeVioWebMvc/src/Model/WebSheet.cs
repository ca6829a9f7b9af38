/*
 * Adapts a SpreadsheetGear worksheet, held in Worksheet, to the model's sheet type and keeps
 * web-only state beside it: floating controls, charts and images, recorded row and column sizes,
 * per-cell styles and text runs, comments and microchart widths. Row, column and cell inserts and
 * deletes change the spreadsheet first, then bring CellGrid, RowInfo or ColumnInfo, merge
 * information, cell-anchored objects and point-positioned floating objects into line, measuring
 * sizes while the affected rows or columns still exist. Hiding, showing and outline toggles pass a
 * signed point offset to the same space routines. The extra state is saved through custom XML
 * hooks. WebImage, a placed picture, follows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml;
using TalmeVio.Collections;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using TalmeVio.Model.PowerBI;
using TalmeVio.Model.Shapes;
using TalmeVio.Web.Mvc.Model.Charting.Sparklines;
using TalmeVio.Web.Mvc.Model.Shapes;
using TalmeVio.Web.Mvc.Model.Widgets;
using TalmeVio.Web.SpreadsheetFunctions;
using TalmeVio.Web.SpreadsheetFunctions.MicroChartFunctions;
using TalmeVio.Xml;
using TalmeVio.Xml.Serialization;
using SpreadsheetGear;
using ICharacters = SpreadsheetGear.ICharacters;
using PasteType = SpreadsheetGear.PasteType;
using PasteOperation = SpreadsheetGear.PasteOperation;

namespace TalmeVio.Web.Mvc.Model
{
    /// <summary>
    /// Shows the sheet name in the debugger; the name itself is read from and written to the
    /// underlying spreadsheet worksheet.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("Name = {Name}")]
    public class WebSheet : Worksheet, ISerialisableObject
    {
        public const string DefaultSheetName = "Sheet1";

        /// <summary>
        /// Created in the constructor with the workbook's current culture; it hides the base Charts
        /// so callers get the web chart collection type.
        /// </summary>
        private WebChartCollection m_Charts;
        public new WebChartCollection Charts { get { return m_Charts; } }

        /// <summary>
        /// The constructor stores a QueryTableCollection in base.QueryTables, which is what lets
        /// this cast succeed.
        /// </summary>
        public new QueryTableCollection QueryTables { get { return (QueryTableCollection)base.QueryTables; } }

        /// <summary>
        /// X carries the number of split columns and Y the number of split rows, both read from the
        /// spreadsheet's window settings.
        /// </summary>
        public override Point GetSplitInfo()
        {
            return new Point(Worksheet.WindowInfo.SplitColumns, Worksheet.WindowInfo.SplitRows);
        }

        /// <summary>
        /// Written as the "bgimg" attribute only when it is neither null nor empty, and restored
        /// from that attribute on read.
        /// </summary>
        public string BackgroundImage { get; set; }

        private WebImageCollection m_Images;
        public WebImageCollection Images { get { return m_Images; } }

        private WebComboBoxCollection m_ComboBoxes;
        public WebComboBoxCollection ComboBoxes { get { return m_ComboBoxes; } }

        private WebButtonCollection m_Buttons;
        public WebButtonCollection Buttons { get { return m_Buttons; } }

        private WebCheckBoxCollection m_CheckBoxes;
        public WebCheckBoxCollection CheckBoxes { get { return m_CheckBoxes; } }

        /// <summary>
        /// Saved through its own WriteXml in WriteCustomElements and read back when a "pagesetup"
        /// element is met.
        /// </summary>
        public AdditionalPageSetupInfo AdditionalPageSetupInfo { get; private set;}

        private WebRadioButtonCollection m_RadioButtons;
        public WebRadioButtonCollection RadioButtons { get { return m_RadioButtons; } }

        private TextboxCollection m_Textboxes;
        public TextboxCollection Textboxes { get { return m_Textboxes; } }

        /// <summary>
        /// Sparklines, headers and footers, and functions are each written by their own WriteXml
        /// and read back under the "sparklines", "headerfooters" and "functions" elements.
        /// </summary>
        public SparklineGroupCollection Sparklines { get; private set; }

        public HeadersAndFooterCollection HeadersAndFooters { get; private set; }

        public FunctionCollection Functions { get; private set; }

        /// <summary>
        /// Cell points kept for the sheet; unlike most collections here, the setter lets the whole
        /// list be replaced.
        /// </summary>
        private List<Point> m_FollowedLinks;
        public List<Point> FollowedLinks { get { return m_FollowedLinks; } set { m_FollowedLinks = value; } }

        /// <summary>
        /// Starts empty in the constructor; nothing in this class adds to it.
        /// </summary>
        public List<Rectangle> MergedAreas { get; private set; }

        /// <summary>
        /// Dirty flag. SetMicrochartWidth sets it and RecalcMicrochartColumnWidths clears it, so
        /// repeated recalcs with no new widths return at once.
        /// </summary>
        private bool m_MicrochartColumnWidthsChanged;
        /// <summary>
        /// The outer key is the column index, the inner key the row index, and the value the width
        /// a microchart needs in that cell. Concurrent dictionaries let SetMicrochartWidth run from
        /// several threads at once.
        /// </summary>
        private ConcurrentDictionary<int, ConcurrentDictionary<int, float>> m_MicrochartWidths;
        /// <summary>
        /// Per-column result of RecalcMicrochartColumnWidths: the largest width seen in that
        /// column. Recalc only adds or overwrites entries here.
        /// </summary>
        private Dictionary<int, float> m_MicrochartColumnWidths;
        public Dictionary<int, float> MicrochartColumnWidths { get { return m_MicrochartColumnWidths; } }

        /// <summary>
        /// Folds the per-cell widths into one width per column by taking the maximum over that
        /// column's rows. For example, a column whose rows need 30 and 45.5 gets 45.5.
        /// </summary>
        public void RecalcMicrochartColumnWidths()
        {
            if (!m_MicrochartColumnWidthsChanged)
            {
                return;
            }

            foreach (var microchartWidths in m_MicrochartWidths)
            {
                var Column = microchartWidths.Key;
                // float.MinValue marks "nothing seen yet". An inner dictionary with no rows leaves
                // it unchanged, and the guard below then skips that column.
                var Width = float.MinValue;
                foreach (var Row in microchartWidths.Value.Values)
                {
                    if (Row > Width) { Width = Row; }
                }

                if (Width > float.MinValue)
                {
                    m_MicrochartColumnWidths[Column] = Width;
                }
            }

            // Reset so the next call returns at once unless SetMicrochartWidth runs again.
            m_MicrochartColumnWidthsChanged = false;
        }

        /// <summary>
        /// Creates the column's row dictionary on first use, overwrites any earlier width for the
        /// same cell and flags the column widths for recalculation. The dictionary handed to
        /// GetOrAdd is built on every call, but it is only kept when the column has none yet.
        /// </summary>
        public void SetMicrochartWidth(int Column, int Row, float Width)
        {
            m_MicrochartWidths.GetOrAdd(Column, new ConcurrentDictionary<int, float>())[Row] = Width;
            m_MicrochartColumnWidthsChanged = true;
        }

        /// <summary>
        /// The exported controls and other floating objects of type T; a web sheet has no OLE
        /// objects of its own.
        /// </summary>
        public override IEnumerable<T> GetOleObjects<T>()
        {
            // Filters FloatingWebObjects, so results come in that property's order, and
            // GetOleObject returns the first match in that order.
            return FloatingWebObjects.OfType<T>();
        }

        /// <summary>
        /// Returns default(T), which is null for reference types, when no object satisfies the
        /// predicate.
        /// </summary>
        public override T GetOleObject<T>(Predicate<T> predicate)
        {
            return GetOleObjects<T>().FirstOrDefault(o => predicate(o));
        }

        /// <summary>
        /// Lazily yields every floating object of the sheet in a fixed order: charts, combo boxes,
        /// buttons, check boxes, radio buttons, text boxes, images, then those base FloatingObjects
        /// that implement IFloatingWebObject. The space-insertion routines walk this sequence to
        /// move, resize, hide or show the objects.
        /// </summary>
        public IEnumerable<IFloatingWebObject> FloatingWebObjects
        {
            get
            {
                foreach (var c in Charts) { yield return c; }
                foreach (var c in ComboBoxes) { yield return c; }
                foreach (var c in Buttons) { yield return c; }
                foreach (var c in CheckBoxes) { yield return c; }
                foreach (var c in RadioButtons) { yield return c; }
                foreach (var c in Textboxes) { yield return c; }
                foreach (var c in Images) { yield return c; }
                foreach (var c in FloatingObjects.OfType<IFloatingWebObject>()) { yield return c; }
            }
        }

        /// <summary>
        /// Both lists stay null until the first auto-fit request. ClearAutoFitCollections resets
        /// them to null, and the AutoFit helpers recreate them on demand.
        /// </summary>
        private List<int> _columnsToAutoFit;
        private List<int> _rowsToAutoFit;

        // this gets cleared after every recalc. it holds auto fit requests for columns.
        // if N is a column index, then columns N -> N + width - 1 need to be auto fitted
        internal List<int> ColumnsToAutoFit
        {
            // Null when no column has been queued since the last clear, so callers must allow for
            // null.
            get
            {
                return _columnsToAutoFit;
            }
        }

        /// <summary>
        /// Row counterpart of ColumnsToAutoFit: null until a row is queued, and it holds each row
        /// index at most once.
        /// </summary>
        internal List<int> RowsToAutoFit
        {
            get
            {
                return _rowsToAutoFit;
            }
        }

        /// <summary>
        /// Drops all queued auto-fit requests; the next AutoFitColumns or AutoFitRows call starts a
        /// fresh list.
        /// </summary>
        internal void ClearAutoFitCollections()
        {
            // creating these on demand
            _columnsToAutoFit = null;
            _rowsToAutoFit = null;
        }

        /// <summary>
        /// Queues the Width columns starting at Column. For example, Column 3 and Width 2 queue
        /// columns 3 and 4.
        /// </summary>
        public override void AutoFitColumns(int Column, int Width)
        {
            AutoFit(ref _columnsToAutoFit, Column, Width);
        }

        /// <summary>
        /// Queues the listed column indexes. A null or empty list leaves the queue untouched and
        /// does not create it.
        /// </summary>
        public override void AutoFitColumns(params int[] Columns)
        {
            AutoFit(ref _columnsToAutoFit, Columns);
        }

        /// <summary>
        /// Queues the Height rows starting at Row, the same way AutoFitColumns does for columns.
        /// </summary>
        public override void AutoFitRows(int Row, int Height)
        {
            AutoFit(ref _rowsToAutoFit, Row, Height);
        }

        public override void AutoFitRows(params int[] Rows)
        {
            AutoFit(ref _rowsToAutoFit, Rows);
        }

        /// <summary>
        /// Adds from, from + 1, ..., from + size - 1, skipping indexes already queued so each
        /// appears once. The list is created even when size is zero or negative, in which case
        /// nothing is added. The ref parameter lets a null field be replaced by the new list.
        /// </summary>
        private static void AutoFit(ref List<int> coll, int from, int size)
        {
            if (coll == null)
            {
                coll = new List<int>();
            }
            for (var i = 0; i < size; i++)
            {
                if (!coll.Contains(from + i))
                {
                    coll.Add(from + i);
                }
            }
        }

        /// <summary>
        /// Unlike the range overload, this returns before creating the list when nothing is passed,
        /// so an empty call leaves a null field null.
        /// </summary>
        private static void AutoFit(ref List<int> coll, params int[] indexes)
        {
            if (indexes == null || indexes.Length == 0)
            {
                return;
            }
            if (coll == null)
            {
                coll = new List<int>();
            }
            foreach (int indexToFit in indexes)
            {
                if (!coll.Contains(indexToFit))
                {
                    coll.Add(indexToFit);
                }
            }
        }

        /// <summary>
        /// Copies the underlying spreadsheet worksheet in front of ws's spreadsheet worksheet and
        /// names the copy. ws must be a WebSheet, or the cast throws InvalidCastException.
        /// </summary>
        protected override void CopyWorksheetBefore(Worksheet ws, string newName, bool copyTalmeVioObjects)
        {
            this.Worksheet.CopyBefore(((WebSheet)ws).Worksheet).Name = newName;
        }

        /// <summary>
        /// Same as CopyWorksheetBefore, but the copy is placed after ws.
        /// </summary>
        protected override void CopyWorksheetAfter(Worksheet ws, string newName, bool copyTalmeVioObjects)
        {
            this.Worksheet.CopyAfter(((WebSheet)ws).Worksheet).Name = newName;
        }

        /// <summary>
        /// The index is read before the spreadsheet sheet is deleted. The wrapper at that index is
        /// then removed from the workbook's list, which keeps both lists in step.
        /// </summary>
        public override void Delete()
        {
            int index = Workbook.Worksheets.IndexOf(this);
            Worksheet.Delete();
            Workbook.Worksheets.RemoveAt(index);
        }

        /// <summary>
        /// Maps the spreadsheet's visibility to the model's; any value other than Hidden or
        /// VeryHidden reads as Visible.
        /// </summary>
        public override Visibility Visible
        {
            get
            {
                switch (Worksheet.Visible)
                {
                    case SheetVisibility.Hidden:
                        return Visibility.Hidden;

                    case SheetVisibility.VeryHidden:
                        return Visibility.VeryHidden;

                    case SheetVisibility.Visible:
                    default:
                        return Visibility.Visible;
                }
            }

            // Reverse mapping; any value other than Hidden or VeryHidden makes the spreadsheet
            // sheet visible.
            set
            {
                switch (value)
                {
                    case Visibility.Hidden:
                        Worksheet.Visible = SheetVisibility.Hidden;
                        break;

                    case Visibility.VeryHidden:
                        Worksheet.Visible = SheetVisibility.VeryHidden;
                        break;

                    case Visibility.Visible:
                    default:
                        Worksheet.Visible = SheetVisibility.Visible;
                        break;
                }
            }
        }

        /// <summary>
        /// MovingRange is used when rows, columns or cells are inserted or deleted, so objects only
        /// shift or resize. ChangingVisibility is used by hide, show and outline toggles; it also
        /// lets Move-placed objects that lie wholly within the affected span be hidden or shown
        /// instead of moved.
        /// </summary>
        internal enum SpaceInsertionMode
        {
            MovingRange,
            ChangingVisibility
        }

        #region Floating Objects
        /// <summary>
        /// Converts a row span to a vertical band in points: HeightFrom is the top of RowFrom and
        /// HeightTo the bottom of RowTo. For example, with rows 0 to 3 each 15 points high, rows 2
        /// to 3 give 30 to 60. A -1 for either row means no limit, expressed as float.MinValue to
        /// float.MaxValue. Hidden rows count as zero height.
        /// </summary>
        private void GetHorizontalInsertHeight(int RowFrom, int RowTo, out float HeightFrom, out float HeightTo)
        {
            if (RowFrom == -1 || RowTo == -1)
            {
                HeightFrom = float.MinValue;
                HeightTo = float.MaxValue;
            }
            else
            {
                HeightFrom = 0.0f;
                for (int r = 0; r < RowFrom; r++)
                {
                    HeightFrom += RowHeight(Worksheet.Cells[r, 0]);
                }
                HeightTo = HeightFrom;
                for (int r = RowFrom; r <= RowTo; r++)
                {
                    HeightTo += RowHeight(Worksheet.Cells[r, 0]);
                }
            }
        }

        /// <summary>
        /// Sums the widths of all columns left of InsertAtColumn, giving that column's left edge in
        /// points. With 48-point columns, column 2 starts at 96. Hidden columns add nothing.
        /// </summary>
        private float GetHorizontalInsertAt(int InsertAtColumn)
        {
            float InsertAt = 0.0f;
            for (int c = 0; c < InsertAtColumn; c++)
            {
                InsertAt += ColumnWidth(Worksheet.Cells[0, c]);
            }
            return InsertAt;
        }

        /// <summary>
        /// Full-height form: no row range is given, so objects at any vertical position qualify.
        /// </summary>
        private void InsertHorizontalSpace(int InsertAtColumn, int ColumnCount, SpaceInsertionMode mode)
        {
            InsertHorizontalSpace(InsertAtColumn, ColumnCount, -1, -1, mode);
        }

        /// <summary>
        /// Turns a column count into a point offset. A positive count sums the widths of the
        /// columns now at InsertAtColumn, so it must run after they are inserted. A negative count
        /// sums the widths of the columns about to go, makes the total negative and moves InsertAt
        /// to the right edge of the removed block, so it must run before deletion. Deleting two
        /// 48-point columns at column 1 gives InsertAt 48 + 96 = 144 and Size -96.
        /// </summary>
        private void InsertHorizontalSpace(int InsertAtColumn, int ColumnCount, int RowFrom, int RowTo, SpaceInsertionMode mode)
        {
            float InsertAt = GetHorizontalInsertAt(InsertAtColumn);
            float Size;
            if (ColumnCount > 0)
            {
                Size = 0.0f;
                for (int c = 0; c < ColumnCount; c++)
                {
                    Size += ColumnWidth(Worksheet.Cells[0, InsertAtColumn + c]);
                }
            }
            else
            {
                Size = 0.0f;
                for (int c = 0; c < Math.Abs(ColumnCount); c++)
                {
                    Size -= ColumnWidth(Worksheet.Cells[0, InsertAtColumn + c]);
                }
                InsertAt += Math.Abs(Size);
            }
            float HeightFrom, HeightTo;
            GetHorizontalInsertHeight(RowFrom, RowTo, out HeightFrom, out HeightTo);
            InsertHorizontalSpace(InsertAt, Size, HeightFrom, HeightTo, mode);
        }

        /// <summary>
        /// Same as the count overload, but the size is already in points. A zero or negative Size
        /// moves InsertAt past the removed span, matching the deletion convention.
        /// </summary>
        internal void InsertHorizontalSpace(int InsertAtColumn, float Size, int RowFrom, int RowTo, SpaceInsertionMode mode)
        {
            float InsertAt = GetHorizontalInsertAt(InsertAtColumn);
            if (!(Size > 0.0f))
            {
                InsertAt += Math.Abs(Size);
            }
            float HeightFrom, HeightTo;
            GetHorizontalInsertHeight(RowFrom, RowTo, out HeightFrom, out HeightTo);

            InsertHorizontalSpace(InsertAt, Size, HeightFrom, HeightTo, mode);
        }

        /// <summary>
        /// Full-height form that takes the position and size in points directly, as the visibility
        /// routines supply them.
        /// </summary>
        internal void InsertHorizontalSpace(float InsertAt, float Size, SpaceInsertionMode mode)
        {
            InsertHorizontalSpace(InsertAt, Size, float.MinValue, float.MaxValue, mode);
        }

        /// <summary>
        /// Core horizontal move for floating objects. InsertAt is an x position in points and Size
        /// the signed distance to shift; when Size is negative, InsertAt is the right edge of the
        /// removed span. HeightFrom to HeightTo limits which objects qualify by vertical position.
        /// FreeFloating objects never change, but every object's bounding rectangle is refreshed.
        /// </summary>
        internal void InsertHorizontalSpace(float InsertAt, float Size, float HeightFrom, float HeightTo, SpaceInsertionMode mode)
        {
            foreach (IFloatingWebObject o in FloatingWebObjects)
            {
                switch (o.Placement)
                {
                    case FloatingObjectPlacement.NotPlacedInExcel:
                        // Objects not placed in Excel qualify on their top edge alone and only
                        // ever shift, never resize. Math.Max keeps the new left edge from going
                        // below zero.
                        if (o.Left >= InsertAt && o.Top >= HeightFrom && o.Top <= HeightTo)
                        {
                            o.Left = Math.Max(o.Left + Size, 0.0f);
                        }
                        break;
                    case FloatingObjectPlacement.Move:
                        // Move-placed objects qualify only when their whole height lies within the
                        // band, not just their top edge.
                        if (o.Top >= HeightFrom && o.Top + o.Height <= HeightTo)
                        {
                            bool bVisibilityChange = false;
                            if (mode == SpaceInsertionMode.ChangingVisibility)
                            {
                                if (Size < 0.0f)
                                {
                                    // Hiding: an object is hidden when it lies wholly within the
                                    // removed span, from InsertAt + Size to InsertAt. For example,
                                    // hiding a column from 48 to 96 gives InsertAt 96 and Size
                                    // -48, so an object spanning 50 to 90 is hidden rather than
                                    // moved.
                                    if (!o.Hidden && InsertAt + Size <= o.Left && InsertAt >= o.Left + o.Width)
                                    {
                                        o.Hidden = true;
                                        bVisibilityChange = true;
                                    }
                                }
                                else
                                {
                                    // Showing: a hidden object that lies wholly within the span
                                    // being opened, from InsertAt to InsertAt + Size, is made
                                    // visible again.
                                    if (o.Hidden && InsertAt <= o.Left && InsertAt + Size >= o.Left + o.Width)
                                    {
                                        o.Hidden = false;
                                        bVisibilityChange = true;
                                    }
                                }
                            }
                            // An object whose visibility was just changed is not also moved. The
                            // rest are affected only when their right edge reaches InsertAt.
                            if (!bVisibilityChange && o.Left + o.Width >= InsertAt)
                            {
                                // Objects starting at or after InsertAt shift. In the hide example
                                // above, an object at 100 moves to 52.
                                if (o.Left >= InsertAt)
                                {
                                    o.Left = Math.Max(o.Left + Size, 0.0f);
                                }
                                else
                                {
                                    // An object that starts before InsertAt but reaches it
                                    // straddles the change, so it is widened or narrowed instead
                                    // of moved. In the hide example, an object spanning 20 to 120
                                    // ends up 52 wide. The width never goes below zero.
                                    o.Width = Math.Max(o.Width + Size, 0.0f);
                                }
                            }
                        }
                        break;
                    case FloatingObjectPlacement.FreeFloating:
                        break;
                }
                // Runs for every object, moved or not, so the bounding rectangle always matches
                // the current position and size.
                o.UpdateBoundingRectangle();
            }
        }

        /// <summary>
        /// Column counterpart of GetHorizontalInsertHeight: WidthFrom is the left edge of
        /// ColumnFrom and WidthTo the right edge of ColumnTo, in points. The band is unlimited when
        /// either column is -1.
        /// </summary>
        private void GetVerticalInsertWidth(int ColumnFrom, int ColumnTo, out float WidthFrom, out float WidthTo)
        {
            if (ColumnFrom == -1 || ColumnTo == -1)
            {
                WidthFrom = float.MinValue;
                WidthTo = float.MaxValue;
            }
            else
            {
                WidthFrom = 0.0f;
                for (int c = 0; c < ColumnFrom; c++)
                {
                    WidthFrom += ColumnWidth(Worksheet.Cells[0, c]);
                }
                WidthTo = WidthFrom;
                for (int c = ColumnFrom; c <= ColumnTo; c++)
                {
                    WidthTo += ColumnWidth(Worksheet.Cells[0, c]);
                }
            }
        }

        /// <summary>
        /// Top edge of InsertAtRow in points, found by summing the heights of the rows above it;
        /// hidden rows add nothing.
        /// </summary>
        private float GetVerticalInsertAt(int InsertAtRow)
        {
            float InsertAt = 0.0f;
            for (int r = 0; r < InsertAtRow; r++)
            {
                InsertAt += RowHeight(Worksheet.Cells[r, 0]);
            }
            return InsertAt;
        }

        /// <summary>
        /// Full-width form: objects at any horizontal position qualify.
        /// </summary>
        private void InsertVerticalSpace(int InsertAtRow, int RowCount, SpaceInsertionMode mode)
        {
            InsertVerticalSpace(InsertAtRow, RowCount, -1, -1, mode);
        }

        /// <summary>
        /// Row counterpart of the column-count overload. A positive count measures rows already
        /// inserted at InsertAtRow; a negative count measures rows still present and moves InsertAt
        /// to the bottom of the block. Deleting three 15-point rows at row 2 gives InsertAt 30 + 45
        /// = 75 and Size -45.
        /// </summary>
        private void InsertVerticalSpace(int InsertAtRow, int RowCount, int ColumnFrom, int ColumnTo, SpaceInsertionMode mode)
        {
            float InsertAt = GetVerticalInsertAt(InsertAtRow);
            float Size;
            if (RowCount > 0)
            {
                Size = 0.0f;
                for (int r = 0; r < RowCount; r++)
                {
                    Size += RowHeight(Worksheet.Cells[InsertAtRow + r, 0]);
                }
            }
            else
            {
                Size = 0.0f;
                for (int r = 0; r < Math.Abs(RowCount); r++)
                {
                    Size -= RowHeight(Worksheet.Cells[InsertAtRow + r, 0]);
                }
                InsertAt += Math.Abs(Size);
            }
            float WidthFrom, WidthTo;
            GetVerticalInsertWidth(ColumnFrom, ColumnTo, out WidthFrom, out WidthTo);
            InsertVerticalSpace(InsertAt, Size, WidthFrom, WidthTo, mode);
        }

        /// <summary>
        /// Size is already in points; a zero or negative Size moves InsertAt below the removed
        /// span.
        /// </summary>
        internal void InsertVerticalSpace(int InsertAtRow, float Size, int ColumnFrom, int ColumnTo, SpaceInsertionMode mode)
        {
            float InsertAt = GetVerticalInsertAt(InsertAtRow);
            if (!(Size > 0.0f))
            {
                InsertAt += Math.Abs(Size);
            }
            float WidthFrom, WidthTo;
            GetVerticalInsertWidth(ColumnFrom, ColumnTo, out WidthFrom, out WidthTo);

            InsertVerticalSpace(InsertAt, Size, WidthFrom, WidthTo, mode);
        }

        /// <summary>
        /// Full-width form used by the row visibility routines.
        /// </summary>
        internal void InsertVerticalSpace(float InsertAt, float Size, SpaceInsertionMode mode)
        {
            InsertVerticalSpace(InsertAt, Size, float.MinValue, float.MaxValue, mode);
        }

        /// <summary>
        /// Vertical counterpart of the horizontal core. The same rules apply with tops and heights
        /// in place of lefts and widths, and WidthFrom to WidthTo limits which objects qualify by
        /// horizontal position.
        /// </summary>
        internal void InsertVerticalSpace(float InsertAt, float Size, float WidthFrom, float WidthTo, SpaceInsertionMode mode)
        {
            foreach (IFloatingWebObject o in FloatingWebObjects)
            {
                switch (o.Placement)
                {
                    case FloatingObjectPlacement.NotPlacedInExcel:
                        // Objects not placed in Excel qualify on their left edge alone and only
                        // shift, with the top clamped at zero.
                        if (o.Top >= InsertAt && o.Left >= WidthFrom && o.Left <= WidthTo)
                        {
                            o.Top = Math.Max(o.Top + Size, 0.0f);
                        }
                        break;

                    case FloatingObjectPlacement.Move:
                        if (o.Left >= WidthFrom && o.Left + o.Width <= WidthTo)
                        {
                            bool bVisibilityChange = false;
                            if (mode == SpaceInsertionMode.ChangingVisibility)
                            {
                                if (Size < 0.0f)
                                {
                                    // Hiding: an object lying wholly between InsertAt + Size and
                                    // InsertAt is hidden rather than moved.
                                    if (!o.Hidden && InsertAt + Size <= o.Top && InsertAt >= o.Top + o.Height)
                                    {
                                        o.Hidden = true;
                                        bVisibilityChange = true;
                                    }
                                }
                                else
                                {
                                    // Showing: a hidden object lying wholly inside the reopened
                                    // span becomes visible again.
                                    if (o.Hidden && InsertAt <= o.Top && InsertAt + Size >= o.Top + o.Height)
                                    {
                                        o.Hidden = false;
                                        bVisibilityChange = true;
                                    }
                                }
                            }
                            // Objects starting at or below InsertAt shift. Objects that start
                            // above it but reach it have their height changed instead, clamped at
                            // zero.
                            if (!bVisibilityChange && o.Top + o.Height >= InsertAt)
                            {
                                if (o.Top >= InsertAt)
                                {
                                    o.Top = Math.Max(o.Top + Size, 0.0f);
                                }
                                else
                                {
                                    o.Height = Math.Max(o.Height + Size, 0.0f);
                                }
                            }
                        }
                        break;

                    case FloatingObjectPlacement.FreeFloating:
                        break;
                }
                o.UpdateBoundingRectangle();
            }
        }

        /// <summary>
        /// Moves embedded objects, which are anchored by cell index rather than by point position;
        /// Size is a count of columns, and every row is covered.
        /// </summary>
        public void ShiftEmbeddedObjectsHorizontal(int InsertAt, int Size)
        {
            ShiftEmbeddedObjectsHorizontal(InsertAt, Size, int.MinValue, int.MaxValue);
        }

        /// <summary>
        /// An object qualifies when its column is at or right of InsertAt and its row lies between
        /// HeightFrom and HeightTo inclusive. Its Position moves by Size columns, and its Location
        /// is re-pointed to the cell at the new position, with X as the column and Y as the row.
        /// For example, inserting 2 columns at column 3 moves an object at (5, 1) to (7, 1).
        /// </summary>
        public void ShiftEmbeddedObjectsHorizontal(int InsertAt, int Size, int HeightFrom, int HeightTo)
        {
            foreach (IEmbeddedObject o in EmbeddedObjects)
            {
                if (o.Position.X >= InsertAt && o.Position.Y >= HeightFrom && o.Position.Y <= HeightTo)
                {
                    Point p = new Point(o.Position.X + Size, o.Position.Y);
                    o.Location = Cells[p];
                    o.Position = p;

                    //
                    // Thiss is needed as cell * positions won't otherwise update when visibility changes
                    //
                    Grid grid = o as Grid;
                    if (grid != null)
                    {
                        if (grid.GridAreasStored)
                        {
                            grid.StoreGridAreas();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Vertical form covering every column; Size is a count of rows.
        /// </summary>
        public void ShiftEmbeddedObjectsVertical(int InsertAt, int Size)
        {
            ShiftEmbeddedObjectsVertical(InsertAt, Size, int.MinValue, int.MaxValue);
        }

        /// <summary>
        /// An object qualifies when its row is at or below InsertAt and its column lies between
        /// WidthFrom and WidthTo inclusive; it then moves by Size rows.
        /// </summary>
        public void ShiftEmbeddedObjectsVertical(int InsertAt, int Size, int WidthFrom, int WidthTo)
        {
            foreach (IEmbeddedObject o in EmbeddedObjects)
            {
                if (o.Position.Y >= InsertAt && o.Position.X >= WidthFrom && o.Position.X <= WidthTo)
                {
                    Point p = new Point(o.Position.X, o.Position.Y + Size);
                    o.Location = Cells[p];
                    o.Position = p;

                    //
                    // Thiss is needed as cell * positions won't otherwise update when visibility changes
                    //                    
                    Grid grid = o as Grid;
                    if (grid != null)
                    {
                        if (grid.GridAreasStored)
                        {
                            grid.StoreGridAreas();
                        }
                    }
                }
            }
        }

        #endregion Floating Objects

        /// <summary>
        /// Holds sheet-wide settings. Its Style is read from a stylepos entry at (-1, -1) and
        /// written back the same way.
        /// </summary>
        private SheetInfo m_SheetInfo;
        public SheetInfo SheetInfo { get { return m_SheetInfo; } }

        /// <summary>
        /// Only a sheet with its own style reports a background colour, taken from the whole-sheet
        /// range; otherwise the result is Color.Empty.
        /// </summary>
        public System.Drawing.Color BackColor
        {
            get
            {
                if (!string.IsNullOrEmpty(SheetInfo.Style))
                {
                    return Cells.BackColor;
                }

                return System.Drawing.Color.Empty;
            }
        }

        /// <summary>
        /// The spreadsheet worksheet that nearly every member reads or writes. The one-argument
        /// constructor leaves it unset, so it must be assigned before those members are used.
        /// </summary>
        public IWorksheet Worksheet { get; internal set; }

        /// <summary>
        /// Narrows the base Workbook to WebBook; the cast throws if the base holds another type.
        /// </summary>
        public new WebBook Workbook
        {
            get
            {
                return (WebBook)base.Workbook;
            }
            protected set
            {
                base.Workbook = value;
            }
        }

        /// <summary>
        /// Runs the full initialisation of the one-argument constructor, then attaches the
        /// spreadsheet worksheet.
        /// </summary>
        public WebSheet(WebBook book, IWorksheet sheet)
            : this(book)
        {
            this.Worksheet = sheet;
        }

        /// <summary>
        /// Column width in points, used when there is no usable recorded width; saved as the
        /// "standardwidth" attribute.
        /// </summary>
        private float m_StandardWidth = 48f;
        public float StandardWidth { get { return m_StandardWidth; } set { m_StandardWidth = value; } }

        /// <summary>
        /// Row height in points, used when there is no usable recorded height; saved as the
        /// "standardheight" attribute.
        /// </summary>
        private float m_StandardHeight = (float)12.75;
        public float StandardHeight { get { return m_StandardHeight; } set { m_StandardHeight = value; } }

        /// <summary>
        /// Recorded column information keyed by column index. It is passed wherever a
        /// SortedList&lt;int, RowColumnInfo&gt; is expected, and it is shifted by its Insert and
        /// Delete methods when columns are inserted or deleted.
        /// </summary>
        private ShiftableList<RowColumnInfo> m_ColumnInfo;
        public ShiftableList<RowColumnInfo> ColumnInfo { get { return m_ColumnInfo; } }

        /// <summary>
        /// Row counterpart of ColumnInfo, keyed by row index.
        /// </summary>
        private ShiftableList<RowColumnInfo> m_RowInfo;
        public ShiftableList<RowColumnInfo> RowInfo { get { return m_RowInfo; } }

        /// <summary>
        /// Creates every collection and list so that none of the properties is null. Workbook is
        /// assigned first because the chart collection reads the workbook's current culture.
        /// </summary>
        public WebSheet(WebBook book)
            : base(book)
        {
            this.Workbook = book;
            m_Charts = new WebChartCollection(Workbook.CurrentCulture);
            base.QueryTables = new QueryTableCollection();
            m_Images = new WebImageCollection();
            m_ComboBoxes = new WebComboBoxCollection();
            m_Buttons = new WebButtonCollection();
            m_CheckBoxes = new WebCheckBoxCollection();
            m_RadioButtons = new WebRadioButtonCollection();
            m_Textboxes = new TextboxCollection();
            SmallMultipleCharts = new SmallMultipleChartCollection();
            BusinessCharts = new BusinessChartCollection();
            Treemaps = new TreemapCollection();
            Maps = new MapCollection();
            DimensionSlicers = new DimensionSlicerCollection();
            DimensionSlicerLists = new DimensionSlicerListCollection();
            Viewports = new WebViewportCollection();
            PagedViewports = new WebPagedViewportCollection();
            Pagers = new PagerCollection();
            PictureLinks = new PictureLinkCollection();
            ViewportsWithTrigger = new WebViewportWithTriggerCollection();
            GroupedShapes = new GroupedShapeCollection();
            Repeaters = new WebRepeaterCollection();
            CommentFrames = new CommentFrameCollection();
            WidgetContainers = new WidgetContainerCollection();
            AnnotatedViewports = new WebAnnotatedViewportCollection();
            AdditionalPageSetupInfo = new AdditionalPageSetupInfo();
            PowerBIReports = new PowerBI.ReportCollection();
            PowerBIDashboards = new PowerBI.DashboardCollection();
            PowerBITiles = new TalmeVio.Model.PowerBI.TileCollection();
            Sparklines = new SparklineGroupCollection();
            HeadersAndFooters = new HeadersAndFooterCollection();
            Functions = new FunctionCollection();
            m_ColumnInfo = new ShiftableList<RowColumnInfo>();
            m_RowInfo = new ShiftableList<RowColumnInfo>();
            m_SheetInfo = new SheetInfo();
            MergedAreas = new List<Rectangle>();
            m_FollowedLinks = new List<Point>();
            m_MicrochartWidths = new ConcurrentDictionary<int, ConcurrentDictionary<int, float>>();
            m_MicrochartColumnWidths = new Dictionary<int, float>();
        }

        /// <summary>
        /// One lock is shared by SetColumnVisibility and SetRowVisibility, so a row change and a
        /// column change never run at the same time either.
        /// </summary>
        private object _columnOrRowVisibilityLock = new object();

        /// <summary>
        /// Records an explicit width for the cell's column and removes that column from the pending
        /// auto-fit list, so a later auto-fit does not override it.
        /// </summary>
        public void SetColumnWidth(IRange cell, float Width)
        {
            SetRowColumnSize(ColumnInfo, cell.Column, Width, ColumnsToAutoFit);
        }

        public void SetRowHeight(IRange cell, float Height)
        {
            SetRowColumnSize(RowInfo, cell.Row, Height, RowsToAutoFit);
        }

        /// <summary>
        /// Updates the Size of an existing entry, keeping its style and visibility flag, or adds a
        /// new entry whose visibility flag is false. autoFits is null when nothing has been queued,
        /// and then there is nothing to remove.
        /// </summary>
        private static void SetRowColumnSize(SortedList<int, RowColumnInfo> dict, int Index, float Size, List<int> autoFits)
        {
            RowColumnInfo info;
            if (dict.TryGetValue(Index, out info))
            {
                info.Size = Size;
            }
            else
            {
                dict.Add(Index, new RowColumnInfo(Size, false));
            }
            if (autoFits != null)
            {
                autoFits.Remove(Index);
            }
        }

        public void SetColumnVisibility(RangeHiddenEventArgs e)
        {
            SetColumnVisibility(e.Index, e.Count, e.Hidden);
        }

        /// <summary>
        /// Hides or shows Count columns from Index and moves floating objects to match. Count must
        /// be at least one for the range to be valid. Nothing happens when the range's Hidden
        /// already equals the request.
        /// </summary>
        public void SetColumnVisibility(int Index, int Count, bool Hidden)
        {
            lock (_columnOrRowVisibilityLock)
            {
                IRange EntireColumn = Worksheet.Cells[0, Index, 0, Index + Count - 1].EntireColumn;
                if (EntireColumn.Hidden != Hidden)
                {
                    float ChangedColumnWidth, InsertAt;
                    if (Hidden)
                    {
                        // When hiding, widths are measured before the columns are hidden, because
                        // hidden columns measure zero.
                        MeasureColumnVisibilityChange(Index, Count, out ChangedColumnWidth, out InsertAt);
                        EntireColumn.Hidden = Hidden;
                        SetRowColumnVisibilitySet(ColumnInfo, Index, Count, true);
                    }
                    else
                    {
                        EntireColumn.Hidden = Hidden;
                        // When showing, the columns are unhidden and marked as visibility-set
                        // before they are measured, so new entries report the cell's own width
                        // rather than StandardWidth.
                        SetRowColumnVisibilitySet(ColumnInfo, Index, Count, true);
                        MeasureColumnVisibilityChange(Index, Count, out ChangedColumnWidth, out InsertAt);
                    }
                    // For hiding, the position moves to the right edge of the span and the width
                    // turns negative, the removal convention of InsertHorizontalSpace. Hiding
                    // columns 2 and 3 of 48 points each gives InsertAt 96 + 96 = 192 and a size of
                    // -96.
                    if (Hidden)
                    {
                        InsertAt += ChangedColumnWidth;
                        ChangedColumnWidth *= -1;
                    }
                    InsertHorizontalSpace(InsertAt, ChangedColumnWidth, SpaceInsertionMode.ChangingVisibility);
                }
            }
        }

        public void SetRowVisibility(RangeHiddenEventArgs e)
        {
            SetRowVisibility(e.Index, e.Count, e.Hidden);
        }

        /// <summary>
        /// Row counterpart of SetColumnVisibility, with the same order: measure before hiding,
        /// measure after showing.
        /// </summary>
        public void SetRowVisibility(int Index, int Count, bool Hidden)
        {
            lock (_columnOrRowVisibilityLock)
            {
                IRange EntireRow = Worksheet.Cells[Index, 0, Index + Count - 1, 0].EntireRow;
                if (EntireRow.Hidden != Hidden)
                {
                    float ChangedRowHeight, InsertAt;
                    if (Hidden)
                    {
                        MeasureRowVisibilityChange(Index, Count, out ChangedRowHeight, out InsertAt);
                        EntireRow.Hidden = Hidden;
                        SetRowColumnVisibilitySet(RowInfo, Index, Count, true);
                    }
                    else
                    {
                        EntireRow.Hidden = Hidden;
                        SetRowColumnVisibilitySet(RowInfo, Index, Count, true);
                        MeasureRowVisibilityChange(Index, Count, out ChangedRowHeight, out InsertAt);
                    }
                    // Hiding three 15-point rows from row 2 gives InsertAt 30 + 45 = 75 and a
                    // height of -45.
                    if (Hidden)
                    {
                        InsertAt += ChangedRowHeight;
                        ChangedRowHeight *= -1;
                    }
                    InsertVerticalSpace(InsertAt, ChangedRowHeight, SpaceInsertionMode.ChangingVisibility);
                }
            }
        }

        /// <summary>
        /// Toggles the column outline group whose summary column is Index; the detail columns lie
        /// to its left. The toggle records which columns changed hidden state, then moves floating
        /// objects once for each run of changed columns.
        /// </summary>
        public void ToggleColumnGroupingVisibility(int Index)
        {
            IRange rng = Worksheet.Cells[0, Index].EntireColumn;
            bool[] washidden, nowhidden;
            bool Hiding;
            float[] CellSizes;
            int FirstCellIndex;
            ToggleGroupingVisibility(true, Index, rng, ColumnInfo, out FirstCellIndex, out washidden, out nowhidden, out Hiding, out CellSizes, MeasureColumnWidths);
            SetRangeGroupVisibility(Index, FirstCellIndex, washidden, nowhidden, Hiding, CellSizes, MeasureColumnInsert, InsertHorizontalSpace);
        }

        /// <summary>
        /// Row form: the detail rows lie above the summary row Index.
        /// </summary>
        public void ToggleRowGroupingVisibility(int Index)
        {
            IRange rng = Worksheet.Cells[Index, 0].EntireRow;
            bool[] washidden, nowhidden;
            bool Hiding;
            float[] CellSizes;
            int FirstCellIndex;
            ToggleGroupingVisibility(false, Index, rng, RowInfo, out FirstCellIndex, out washidden, out nowhidden, out Hiding, out CellSizes, MeasureRowHeights);
            SetRangeGroupVisibility(Index, FirstCellIndex, washidden, nowhidden, Hiding, CellSizes, MeasureRowInsert, InsertVerticalSpace);
        }

        /// <summary>
        /// Flips ShowDetail on rng and reports what changed. washidden and nowhidden hold the
        /// hidden state before and after, nearest detail first, so entry 0 is Index - 1.
        /// FirstCellIndex is Index minus the number of details. ChangedCellSizes is measured before
        /// hiding or after showing, and it is ordered upwards from FirstCellIndex, the reverse of
        /// the flag arrays.
        /// </summary>
        public void ToggleGroupingVisibility(bool IsCols, int Index, IRange rng, ShiftableList<RowColumnInfo> Infos, out int FirstCellIndex, out bool[] washidden, out bool[] nowhidden, out bool Hiding, out float[] ChangedCellSizes, Func<int, int, float[]> MeasureCellSizes)
        {
            //
            // Calculate how much the sheet will need to be shifted vertically or horizontally
            //
            washidden = GetRangeHiddenStatus(IsCols, rng);
            int OutlineCount = washidden.Length;
            FirstCellIndex = Index - OutlineCount;

            // ShowDetail true means the details are currently shown, so this toggle hides them.
            Hiding = rng.ShowDetail;
            ChangedCellSizes = new float[washidden.Length];
            if (Hiding)
            {
                ChangedCellSizes = MeasureCellSizes(FirstCellIndex, OutlineCount);
                rng.ShowDetail = !Hiding;
                SetRowColumnVisibilitySet(Infos, FirstCellIndex, OutlineCount, true);
            }
            else
            {
                rng.ShowDetail = !Hiding;
                SetRowColumnVisibilitySet(Infos, FirstCellIndex, OutlineCount, true);
                ChangedCellSizes = MeasureCellSizes(FirstCellIndex, OutlineCount);
            }

            //
            // Get the new hide status for all rows or columns in this outline area
            //
            nowhidden = GetRangeHiddenStatus(IsCols, rng);
        }

        /// <summary>
        /// Walks the before and after flags. For each run of neighbouring details whose hidden
        /// state changed the same way, it makes one InsertSpace call sized by that run. For
        /// example, with Index 5, FirstCellIndex 2, washidden [false, false, true] and nowhidden
        /// [true, true, true], entries 0 and 1 form one run covering indexes 4 and 3, while index 2
        /// was already hidden and is skipped.
        /// </summary>
        private void SetRangeGroupVisibility(int Index, int FirstCellIndex, bool[] washidden, bool[] nowhidden, bool Hiding, float[] CellSizes, Func<int, float> GetInsertPos, Action<float, float, SpaceInsertionMode> InsertSpace)
        {
            int LastCellIndex = Index - 1;

            for (int i = 0; i < washidden.Length; i++)
            {
                bool WasHiddenNow = washidden[i];
                bool IsHiddenNow = nowhidden[i];
                if (WasHiddenNow != IsHiddenNow)
                {
                    // Offset is the highest index of the run. The loop below extends the run while
                    // the next entry changed the same way, and NextIndex ends as the run's lowest
                    // index; in the example, Offset is 4, val is 2 and NextIndex is 3.
                    int Offset = LastCellIndex - i;
                    int val = 1;
                    while (i < washidden.Length - 1 && washidden[i + 1] == WasHiddenNow && nowhidden[i + 1] == IsHiddenNow)
                    {
                        i++;
                        val++;
                    }
                    int NextIndex = Offset - (val - 1);
                    // The start position is measured with the sizes in effect after the toggle.
                    // The run's size is the sum of its CellSizes entries, offset by
                    // FirstCellIndex; in the example, CellSizes[1] + CellSizes[2].
                    float InsertAt = GetInsertPos(NextIndex);
                    float ChangedAmount = 0.0f;
                    for (int j = NextIndex; j <= Offset; j++)
                    {
                        ChangedAmount += CellSizes[j - FirstCellIndex];
                    }
                    // Same removal convention as SetColumnVisibility: the position moves to the
                    // end of the run and the size turns negative.
                    if (Hiding)
                    {
                        InsertAt += ChangedAmount;
                        ChangedAmount *= -1;
                    }
                    InsertSpace(InsertAt, ChangedAmount, SpaceInsertionMode.ChangingVisibility);
                }
            }
        }

        /// <summary>
        /// Collects the hidden flags of the details before rng, nearest first. The walk starts one
        /// step toward index 0 and takes that neighbour's outline level as the group level. It
        /// continues while levels stay at or above that level, so deeper nested groups are
        /// included, and it stops after column 0 for columns or row 0 for rows. The array always
        /// holds at least one entry.
        /// </summary>
        private static bool[] GetRangeHiddenStatus(bool IsCols, IRange rng)
        {
            List<bool> hideall = new List<bool>();
            Directions dir = IsCols ? Directions.Vertical : Directions.Horizontal;
            var offsetrange = rng.Offset(-1, dir);
            var outlineLevel = offsetrange.OutlineLevel;
            while (offsetrange.OutlineLevel >= outlineLevel)
            {
                hideall.Add(offsetrange.Hidden);
                if ((dir == Directions.Vertical && offsetrange.Column == 0) || (dir == Directions.Horizontal && offsetrange.Row == 0))
                {
                    break;
                }
                else offsetrange = offsetrange.Offset(-1, dir);
            }
            return hideall.ToArray();
        }

        /// <summary>
        /// Marks Count entries from Index as visibility-set, creating missing ones with size 0 so
        /// that GetSize falls back to the cell's own size. It also sets the workbook's
        /// RowOrColumnVisibilityChanged flag, even when Count is zero.
        /// </summary>
        private void SetRowColumnVisibilitySet(SortedList<int, RowColumnInfo> dict, int Index, int Count, bool IsSet)
        {
            for (var i = Index; i < Index + Count; i++)
            {
                RowColumnInfo info;
                if (dict.TryGetValue(i, out info))
                {
                    info.VisibilitySet = IsSet;
                }
                else
                {
                    dict.Add(i, new RowColumnInfo(0, IsSet));
                }
            }

            Workbook.RowOrColumnVisibilityChanged = true;
        }

        /// <summary>
        /// Widths of Count columns from Index, in ascending order; hidden columns measure zero.
        /// </summary>
        private float[] MeasureColumnWidths(int Index, int Count)
        {
            float[] Sizes = new float[Count];
            for (int c = 0; c < Count; c++)
            {
                Sizes[c] = ColumnWidth(Worksheet.Cells[0, Index + c]);
            }
            return Sizes;
        }

        /// <summary>
        /// Heights of Count rows from Index, in ascending order; hidden rows measure zero.
        /// </summary>
        private float[] MeasureRowHeights(int Index, int Count)
        {
            float[] Sizes = new float[Count];
            for (int r = 0; r < Count; r++)
            {
                Sizes[r] = RowHeight(Worksheet.Cells[Index + r, 0]);
            }
            return Sizes;
        }

        /// <summary>
        /// Total width of Count columns from Index, plus the left edge of Index, both in points.
        /// </summary>
        private void MeasureColumnVisibilityChange(int Index, int Count, out float ChangedColumnWidth, out float InsertAt)
        {
            ChangedColumnWidth = 0.0f;
            for (int c = 0; c < Count; c++)
            {
                ChangedColumnWidth += ColumnWidth(Worksheet.Cells[0, Index + c]);
            }
            InsertAt = MeasureColumnInsert(Index);
        }

        /// <summary>
        /// Left edge of column Index in points. It is the same sum as GetHorizontalInsertAt and
        /// serves as the start-position callback for column grouping.
        /// </summary>
        private float MeasureColumnInsert(int Index)
        {
            float InsertAt = 0.0f;
            for (int c = 0; c < Index; c++)
            {
                InsertAt += ColumnWidth(Worksheet.Cells[0, c]);
            }
            return InsertAt;
        }

        /// <summary>
        /// Total height of Count rows from Index, plus the top edge of Index.
        /// </summary>
        private void MeasureRowVisibilityChange(int Index, int Count, out float ChangedRowHeight, out float InsertAt)
        {
            ChangedRowHeight = 0.0f;
            for (int r = 0; r < Count; r++)
            {
                ChangedRowHeight += RowHeight(Worksheet.Cells[Index + r, 0]);
            }
            InsertAt = MeasureRowInsert(Index);
        }

        /// <summary>
        /// Top edge of row Index in points; serves as the start-position callback for row grouping.
        /// </summary>
        private float MeasureRowInsert(int Index)
        {
            float InsertAt = 0.0f;
            for (int r = 0; r < Index; r++)
            {
                InsertAt += RowHeight(Worksheet.Cells[r, 0]);
            }
            return InsertAt;
        }

        /// <summary>
        /// Backup any recorded column widths before we potentially update every cell in the column,
        /// so we can restore them afterwards.
        /// Return value is a dictionary of keys = column index, values = the previous column widths.
        /// </summary>
        public Dictionary<int, double> SetCorrectColumnWidths()
        {
            // Only columns that have a ColumnInfo entry are touched.
            Dictionary<int, double> widths = new Dictionary<int, double>();
            foreach (var columnInfoEntry in ColumnInfo)
            {
                var cell = Worksheet.Cells[0, columnInfoEntry.Key];
                // The width this class renders, in points: zero for a hidden column, otherwise the
                // value from GetSize.
                float baseWidth = ColumnWidth(cell);
                double cellWidth, widthConversionFactor;
                if (baseWidth > 0 && cell.ColumnWidth == 0)
                {
                    // There was probably an error in cell initialisation, so just take a guess at the un-normalised width.
                    widthConversionFactor = 0.15;
                    cellWidth = (double)(baseWidth * widthConversionFactor);
                }
                else
                {
                    // We retain X normalising factors in case the column is hidden (which could also use up the recorded columns).
                    widthConversionFactor = cell.ColumnWidth / cell.Width;
                    cellWidth = cell.ColumnWidth;
                }

                // The spreadsheet's own width is rewritten from the rendered point width using the
                // units-per-point ratio. For example, a column reporting 8.43 units over 48 points
                // gives a ratio of about 0.1756, so a rendered width of 60 points becomes about
                // 10.54 units, and 8.43 is returned as the previous width. In the fallback case,
                // 60 points become 9 units, and 9 is also what is returned.
                cell.ColumnWidth = (double)(baseWidth * widthConversionFactor);
                // Add would throw on a duplicate key, but ColumnInfo keys are distinct column
                // indexes.
                widths.Add(columnInfoEntry.Key, cellWidth);
            }

            return widths;
        }

        /// <summary>
        /// Looks up the spreadsheet cell at the same row and column and measures that cell.
        /// </summary>
        public float ColumnWidth(TalmeVio.Model.Range cell)
        {
            return ColumnWidth(Worksheet.Cells[cell.Row, cell.Column]);
        }

        /// <summary>
        /// Rendered column width in points: zero when hidden, otherwise the recorded width as
        /// resolved by GetSize.
        /// </summary>
        public float ColumnWidth(IRange cell)
        {
            if (ColumnHidden(cell))
            {
                return 0.0f;
            }
            return GetSize(ColumnInfo, cell.Column, (float)cell.Width, StandardWidth);
        }

        public float RowHeight(TalmeVio.Model.Range cell)
        {
            return RowHeight(Worksheet.Cells[cell.Row, cell.Column]);
        }

        /// <summary>
        /// Rendered row height in points: zero when hidden, otherwise the recorded height as
        /// resolved by GetSize.
        /// </summary>
        public float RowHeight(IRange cell)
        {
            if (RowHidden(cell))
            {
                return 0.0f;
            }
            return GetSize(RowInfo, cell.Row, (float)cell.Height, StandardHeight);
        }

        /// <summary>
        /// Resolves a recorded size. No entry or a NaN size gives StandardSize, and a positive size
        /// is used as is. A zero or negative size gives the cell's own size when the entry was
        /// marked by a visibility change, and StandardSize otherwise. So a size-0 entry marked that
        /// way on a 64-point column gives 64, while a size-0 entry read from XML, whose flag starts
        /// false, gives the standard size.
        /// </summary>
        private static float GetSize(SortedList<int, RowColumnInfo> Infos, int Index, float CellSize, float StandardSize)
        {
            RowColumnInfo info;
            if (!Infos.TryGetValue(Index, out info) || float.IsNaN(info.Size))
            {
                return StandardSize;
            }
            if (info.Size <= 0.0f)
            {
                if (!info.VisibilitySet)
                {
                    return StandardSize;
                }
                return CellSize;
            }
            return info.Size;
        }

        /// <summary>
        /// A column counts as hidden when it is flagged hidden or when the spreadsheet reports zero
        /// width.
        /// </summary>
        public bool ColumnHidden(IRange cell)
        {
            return cell.EntireColumn.Hidden || cell.Width == 0;
        }

        /// <summary>
        /// Row counterpart: hidden flag or zero height.
        /// </summary>
        public bool RowHidden(IRange cell)
        {
            return cell.EntireRow.Hidden || cell.Height == 0;
        }

        /// <summary>
        /// Each read builds a new wrapper around the spreadsheet's cells.
        /// </summary>
        public override TalmeVio.Model.Range Cells
        {
            get
            {
                return new TalmeVio.Web.Mvc.Model.Range(Workbook, this, Worksheet.Cells);
            }
        }

        /// <summary>
        /// Also a new wrapper per read, here around the spreadsheet's used range.
        /// </summary>
        public override TalmeVio.Model.Range UsedRange
        {
            get
            {
                return new TalmeVio.Web.Mvc.Model.Range(Workbook, this, Worksheet.UsedRange);
            }
        }

        /// <summary>
        /// A null or empty formula gives null. The formula is localized before evaluation, and the
        /// result is wrapped with the WebSheet named after the range's own worksheet, which may be
        /// another sheet of the book.
        /// </summary>
        public override TalmeVio.Model.Range EvaluateRange(string Formula)
        {
            if (string.IsNullOrEmpty(Formula))
                return null;
            Formula = LocalizeFormula(Formula);

            var r = Worksheet.EvaluateRange(Formula);

            if (r == null)
                return null;

            return new TalmeVio.Web.Mvc.Model.Range(Workbook, Workbook.WebSheets[r.Worksheet.Name], r);
        }

        /// <summary>
        /// Same handling as EvaluateRange, but it returns the spreadsheet's raw value.
        /// </summary>
        public override object EvaluateValue(string Formula)
        {
            if (string.IsNullOrEmpty(Formula))
                return null;

            Formula = LocalizeFormula(Formula);

            return Worksheet.EvaluateValue(Formula);
        }

        /// <summary>
        /// The localizer is given a formula with a leading '=', so one is added for the call and
        /// removed afterwards: "SUM(A1:A2)" goes in as "=SUM(A1:A2)" and comes back without the
        /// '='. Formula[0] needs a non-empty string, which both callers check first.
        /// </summary>
        private string LocalizeFormula(string Formula)
        {
            bool needEquals = Formula[0] != '=';
            if (needEquals)
            {
                Formula = "=" + Formula;
            }
            Formula = Workbook.FuncRuntime.LocalizeFormula(Formula);
            if (needEquals)
            {
                Formula = Formula.Substring(1);
            }
            return Formula;
        }

        /// <summary>
        /// The limits come from the spreadsheet's workbook set and are shared by every sheet in it.
        /// </summary>
        public override int MaxColumns { get { return Worksheet.WorkbookSet.MaxColumns; } }
        public override int MaxRows { get { return Worksheet.WorkbookSet.MaxRows; } }

        /// <summary>
        /// Stored only on the spreadsheet worksheet; a "name" attribute in saved XML is ignored on
        /// read.
        /// </summary>
        public override string Name
        {
            get { return Worksheet.Name; }
            set { Worksheet.Name = value; }
        }

        /// <summary>
        /// Returns a new wrapper around the spreadsheet sheet's names on each read.
        /// </summary>
        public override INameCollection Names { get { return new WebNameCollection(this, Worksheet.Names); } }

        /// <summary>
        /// Created on first read, then reused for the life of the sheet.
        /// </summary>
        private IShapeCollection _shapes;
        public override IShapeCollection Shapes
        {
            get
            {
                if (_shapes == null)
                {
                    _shapes = new Web.Mvc.Model.Shapes.ShapeCollection(this);
                }

                return _shapes;
            }
        }

        /// <summary>
        /// Always the shared NoChartObjects instance.
        /// </summary>
        public override IChartObjectCollection ChartObjects
        {
            get { return NoChartObjects.Instance; }
        }

        /// <summary>
        /// Serialises this instance.
        /// </summary>
        /// <param name="writer">The writer.</param>

        // serialisation being done in a bespoke fashion here as many render time only properties do not need saving (height + width for example)
        protected override void WriteCustomAttributes(XmlWriter writer)
        {
            // The invariant culture keeps the decimal point fixed, so 12.75 is written as "12.75"
            // on any server locale and parses back in ReadCustomAttribute.
            writer.WriteAttributeString("standardwidth", StandardWidth.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("standardheight", StandardHeight.ToString(CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(BackgroundImage))
            {
                writer.WriteAttributeString("bgimg", BackgroundImage);
            }

            // The base attributes follow this sheet's own.
            base.WriteCustomAttributes(writer);
        }

        /// <summary>
        /// Writes the web-only content before the base elements. Reading dispatches on element
        /// names, so this order only fixes the file layout. The stylepos, charformats, columns and
        /// rows wrappers are always written, while comments appear only when there are any.
        /// </summary>
        protected override void WriteCustomElements(XmlWriter writer)
        {
            Charts.WriteXml(writer);
            WriteStyleCells(writer);
            WriteRangeInfo(writer, ColumnInfo, "columns", "column", "width");
            WriteRangeInfo(writer, RowInfo, "rows", "row", "height");
            WriteFormattedCharacters(writer);
            Images.WriteXml(writer);
            ComboBoxes.WriteXml(writer);
            Buttons.WriteXml(writer);
            CheckBoxes.WriteXml(writer);
            RadioButtons.WriteXml(writer);
            Textboxes.WriteXml(writer);
            GroupedShapes.WriteXml(writer);
            Sparklines.WriteXml(writer);
            HeadersAndFooters.WriteXml(writer);
            Functions.WriteXml(writer);
            AdditionalPageSetupInfo.WriteXml(writer);
            WriteComments(writer);

            base.WriteCustomElements(writer);
        }

        /// <summary>
        /// Attribute names not handled here go to the base class.
        /// </summary>
        protected override void ReadCustomAttribute(XmlReader reader)
        {
            switch (reader.Name)
            {
                case "standardwidth":
                    StandardWidth = System.Convert.ToSingle(reader.Value, CultureInfo.InvariantCulture);
                    break;
                case "standardheight":
                    StandardHeight = System.Convert.ToSingle(reader.Value, CultureInfo.InvariantCulture);
                    break;
                case "bgimg":
                    BackgroundImage = reader.Value;
                    break;
                case "name":
                    // ignored
                    break;
                default:
                    base.ReadCustomAttribute(reader);
                    break;
            }
        }

        /// <summary>
        /// Every helper called from this switch must leave the reader past its element so the
        /// caller's loop can go on.
        /// </summary>
        protected override void ReadCustomElement(XmlReader reader)
        {
            switch (reader.LocalName)
            {
                case "stylepos":
                    ReadStyleCells(reader);
                    break;

                case "columns":
                    ReadRangeInfo(reader, m_ColumnInfo, "width");
                    break;

                case "rows":
                    ReadRangeInfo(reader, m_RowInfo, "height");
                    break;

                case "charformats":
                    ReadFormattedCharacters(reader);
                    break;

                case "images":
                    Images.ReadXml(reader);
                    break;

                case "charts":
                    Charts.ReadXml(reader);
                    break;

                case "Querytables":
                    QueryTables.ReadXml(reader);
                    break;

                case "comboboxes":
                    ComboBoxes.ReadXml(reader);
                    break;

                case "buttons":
                    Buttons.ReadXml(reader);
                    break;

                case "checkboxes":
                    CheckBoxes.ReadXml(reader);
                    break;

                case "pagesetup":
                    AdditionalPageSetupInfo.ReadXml(reader);
                    break;

                case "radiobuttons":
                    RadioButtons.ReadXml(reader);
                    break;

                case "textboxes":
                    Textboxes.ReadXml(reader);
                    break;

                case "groupedshapes":
                    GroupedShapes.ReadXml(reader);
                    break;

                case "sparklines":
                    Sparklines.ReadXml(reader);
                    break;

                case "headerfooters":
                    HeadersAndFooters.ReadXml(reader);
                    break;

                case "functions":
                    Functions.ReadXml(reader);
                    break;

                case "comments":
                    // Comments are put onto the spreadsheet cells as soon as they are read.
                    ReadComments(reader);
                    ApplyReadComments();
                    break;

                default:
                    base.ReadCustomElement(reader);
                    break;
            }
        }

        public GroupedShapeCollection GroupedShapes { get; private set; }

        /// <summary>
        /// Walks down column JSPoint.Y from row 0, counting one for each cell or a merged cell's
        /// column count, until the count reaches JSPoint.X. It returns the number of rows stepped
        /// as X, with JSPoint.Y unchanged. For JSPoint (3, 2), row 0 unmerged counts 1 and row 1
        /// merged over two columns brings the count to 3, so the result is (1, 2). A count that
        /// jumps past JSPoint.X ends the loop one row step later.
        /// </summary>
        public Point JSPointToSheetPoint(Point JSPoint)
        {
            // Javascript doesn't know about hidden columns, so we need to move any column positions around before
            // we use them.
            int X = 0;
            int Y = 0;

            while (X < JSPoint.X)
            {
                var cell = Worksheet.Cells[Y, JSPoint.Y];
                if (cell.MergeCells)
                {
                    X += cell.MergeArea.ColumnCount;
                }
                else
                {
                    X++;
                }

                if (X == JSPoint.X)
                {
                    break;
                }

                Y++;
            }

            return new Point(Y, JSPoint.Y);
        }

        /// <summary>
        /// Check whether this chart is linked to a grid, and if so, return true plus the grid and gridchart object.
        /// </summary>
        /// <param name="wc">WebChart object</param>
        /// <returns></returns>
        public bool ChartIsGridChart(WebChart wc, out Grid grid, out GridChart gridchart)
        {
            grid = null;
            gridchart = null;
            // Grids are searched in order, and the first grid chart whose ChartName equals the
            // chart's Name wins; both out values stay null when there is no match.
            foreach (Grid g in Grids)
            {
                foreach (GridChart gc in g.Charts)
                {
                    if (gc.ChartName == wc.Name)
                    {
                        grid = g;
                        gridchart = gc;
                        return true;
                    }
                }
            }
            return false;
        }

        #region Microcharts
        public override void AddSparkHorizon(IList<string> parameters, MicroLineArguments arguments, int[] Colours, int[] ColourNegatives, int ScaleFactor, bool UseMin, double MinVal, bool UseMax, double MaxVal, int missingValueHandling, bool blnFlipped)
        {
            // Each microchart method forwards to the workbook's function runtime together with the
            // spreadsheet worksheet; the parameters list is not passed on.
            Workbook.FuncRuntime.AddSparkHorizon(Worksheet, arguments, Colours, ColourNegatives, ScaleFactor, UseMin, MinVal, UseMax, MaxVal, missingValueHandling, blnFlipped);
        }

        public override void AddLolliPlot(IList<string> parameters, MicroLolliplotArguments Arguments, int ColourBar, int ColourPop, int ColourNegBar, int ColourNegPop, float Width, double min, double max, int ColourRef, bool blnSquare, InCellBarLabelType dataLabelAlignment, int datalabelcolor, string formatstring, string oFontName, float fontsize, InCellInLineAxisType inlineaxistype)
        {
            Workbook.FuncRuntime.AddLolliplot(Worksheet, Arguments, ColourBar, ColourPop, ColourNegBar, ColourNegPop, Width, min, max, ColourRef, blnSquare, dataLabelAlignment, datalabelcolor, formatstring, oFontName, fontsize, inlineaxistype, default(MicroChartsFunctionSource));
        }

        public override void AddSparkLine(IList<string> parameters, MicroLineArguments arguments, int ColourLine, int ColourPoint, int ColourPeriod, int PeriodLength, int LineType, int ScaleFactor, int ColourOpen, int ColourClose, int ColourLow, int ColourHigh, int ColourNmlBand, bool UseStdDevForLower, double[][] lowerBounds, bool UseStdDevForUpper, double[][] upperBounds, double StdDevFactor, int ColourRefValue, bool useAverageForReference, double[][] RefVals, bool UseMin, double MinVal, bool UseMax, double MaxVal, int missingValueHandling, int ColourArea, int ColourNegPoint, InCellBandType bandingType, double?[][] bandingValues, int[] bandingColours, double[][] percentiles)
        {
            // Forwards to the overload that takes a source, passing the source's default value.
            AddSparkLine(parameters, arguments, ColourLine, ColourPoint, ColourPeriod, PeriodLength, LineType, ScaleFactor, ColourOpen, ColourClose, ColourLow, ColourHigh, ColourNmlBand, UseStdDevForLower, lowerBounds, UseStdDevForUpper, upperBounds, StdDevFactor, ColourRefValue, useAverageForReference, RefVals, UseMin, MinVal, UseMax, MaxVal, missingValueHandling, ColourArea, default(MicroChartsFunctionSource), ColourNegPoint, bandingType, bandingValues, bandingColours, percentiles);
        }

        public void AddSparkLine(IList<string> parameters, MicroLineArguments arguments, int ColourLine, int ColourPoint, int ColourPeriod, int PeriodLength, int LineType, int ScaleFactor, int ColourOpen, int ColourClose, int ColourLow, int ColourHigh, int ColourNmlBand, bool UseStdDevForLower, double[][] lowerBounds, bool UseStdDevForUpper, double[][] upperBounds, double StdDevFactor, int ColourRefValue, bool useAverageForReference, double[][] RefVals, bool UseMin, double MinVal, bool UseMax, double MaxVal, int missingValueHandling, int ColourArea, MicroChartsFunctionSource source, int ColourNegPoint, InCellBandType bandingType, double?[][] bandingValues, int[] bandingColours, double[][] percentiles)
        {
            Workbook.FuncRuntime.AddSparkLine(Worksheet, arguments, ColourLine, ColourPoint, ColourPeriod, PeriodLength, LineType, ScaleFactor, ColourOpen, ColourClose, ColourLow, ColourHigh, ColourNmlBand, UseStdDevForLower, lowerBounds, UseStdDevForUpper, upperBounds, StdDevFactor, ColourRefValue, useAverageForReference, RefVals, UseMin, MinVal, UseMax, MaxVal, missingValueHandling, ColourArea, source, ColourNegPoint, bandingType, bandingValues, bandingColours, percentiles);
        }

        /// <summary>
        /// Writes a formatted text comment into the cell at outputpt, with X as the column and Y as
        /// the row. A null comment clears the cell's value and its recorded run lengths.
        /// </summary>
        public override void AddFormattedComment(Point outputpt, CubeComment comment)
        {
            IRange cell = Worksheet.Cells[outputpt.Y, outputpt.X];
            if (comment == null)
            {
                if (cell.Value != null)
                {
                    cell.Value = null;
                }
                CellInfo info;
                if (CellGrid.TryGetValue(outputpt, out info))
                {
                    ((WebCellInfo)info).FormattedCharacters = null;
                }
            }
            else
            {
                // The value is written only when the cell does not already hold the same text,
                // which avoids needless changes.
                if (cell.ValueType != SpreadsheetGear.ValueType.Text || (string)cell.Value != comment.Text)
                {
                    cell.Value = comment.Text;
                }
                WebCellInfo webInfo = CellGrid.GetOrAdd<WebCellInfo>(outputpt);
                List<int> Lengths = new List<int>();
                foreach (CubeCommentFormat format in comment.Formats)
                {
                    // Each format covers Length characters from Start; only runs for which the
                    // cell returns characters are styled and recorded.
                    ICharacters chars = cell.GetCharacters(format.Start, format.Length);
                    if (chars != null)
                    {
                        Lengths.Add(format.Length);
                        // Each font flag is tested separately in the FontStyle bit mask. For
                        // example, Bold | Underline sets bold and single underline and clears
                        // italic and strikethrough.
                        chars.Font.Bold = (format.FontStyle & System.Drawing.FontStyle.Bold) == System.Drawing.FontStyle.Bold;
                        chars.Font.Italic = (format.FontStyle & System.Drawing.FontStyle.Italic) == System.Drawing.FontStyle.Italic;
                        chars.Font.Strikethrough = (format.FontStyle & System.Drawing.FontStyle.Strikeout) == System.Drawing.FontStyle.Strikeout;
                        chars.Font.Underline = (format.FontStyle & System.Drawing.FontStyle.Underline) == System.Drawing.FontStyle.Underline ? UnderlineStyle.Single : UnderlineStyle.None;
                        chars.Font.Name = format.FontName;
                        chars.Font.Size = (double)format.FontSize;
                        // The colour is carried across by its ARGB value.
                        chars.Font.Color = SpreadsheetGear.Color.FromArgb(format.Colour.ToArgb());
                    }
                }
                // Only the lengths of the applied runs are kept, in order; they are saved under
                // "charformats".
                webInfo.FormattedCharacters = Lengths.ToArray();
            }
        }

        public override void AddMicroColumn(IList<string> parameters, MicroColumnArguments arguments, int ColourBar, int ColourBarNegative, int ColourPeriod, int ColourPeriodNegative, int PeriodLength, int ColourOpen, int ColourClose, int ColourLow, int ColourHigh, int ColourRefValue, bool useAverageForReference, double[] referenceValues, bool UseMin, double MinVal, bool UseMax, double MaxVal, int columWidth)
        {
            // Forwards to the overload with a source, passing the default source.
            AddMicroColumn(parameters, arguments, ColourBar, ColourBarNegative, ColourPeriod, ColourPeriodNegative, PeriodLength, ColourOpen, ColourClose, ColourLow, ColourHigh, ColourRefValue, useAverageForReference, referenceValues, UseMin, MinVal, UseMax, MaxVal, default(MicroChartsFunctionSource), columWidth);
        }

        public void AddMicroColumn(IList<string> parameters, MicroColumnArguments arguments, int ColourBar, int ColourBarNegative, int ColourPeriod, int ColourPeriodNegative, int PeriodLength, int ColourOpen, int ColourClose, int ColourLow, int ColourHigh, int ColourRefValue, bool useAverageForReference, double[] referenceValues, bool UseMin, double MinVal, bool UseMax, double MaxVal, MicroChartsFunctionSource source, int columWidth)
        {
            Workbook.FuncRuntime.AddMicroColumn(Worksheet, arguments, ColourBar, ColourBarNegative, ColourPeriod, ColourPeriodNegative, PeriodLength, ColourOpen, ColourClose, ColourLow, ColourHigh, ColourRefValue, useAverageForReference, referenceValues, UseMin, MinVal, UseMax, MaxVal, source, columWidth);
        }

        public override void AddMicroWinLoseChart(IList<string> parameters, MicroWinLoseArguments arguments, int ColourWin, int ColourLose, int ColourDraw)
        {
            // Forwards to the overload with a source, passing the default source.
            AddMicroWinLoseChart(parameters, arguments, ColourWin, ColourLose, ColourDraw, default(MicroChartsFunctionSource));
        }

        public void AddMicroWinLoseChart(IList<string> parameters, MicroWinLoseArguments arguments, int ColourWin, int ColourLose, int ColourDraw, MicroChartsFunctionSource source)
        {
            Workbook.FuncRuntime.AddMicroWinLoseChart(Worksheet, arguments, ColourWin, ColourLose, ColourDraw, source);
        }

        public override void AddMicroAxisChart(List<Point> list, ref double min, ref double max, double units, long LongestBarLength, int axisType, bool blnAutoRoundMinMax, bool blnHasUnits, int numberTickmarks, string numberFormatTickmarkLabel, string label)
        {
            // min and max are passed by reference, so any change the runtime makes to them reaches
            // the caller.
            Workbook.FuncRuntime.AddMicroAxisChart(Worksheet, list, ref min, ref max, units, LongestBarLength, axisType, blnAutoRoundMinMax, blnHasUnits, numberTickmarks, numberFormatTickmarkLabel, label);
        }

        public override void AddSparkDotPlot(IList<string> parameters, MicroDotArguments Arguments, long Length, int plotType, int stackType, int stackValueType, double?[][] stackValues, int Colour1, int Colour2, int Colour3, int Colour4, int Colour5, int Colour6, int Colour7, int Colour8, double min, double max, double ymin, double ymax)
        {
            Workbook.FuncRuntime.AddSparkDotChart(Worksheet, Arguments, Length, plotType, stackType, stackValueType, stackValues, Colour1, Colour2, Colour3, Colour4, Colour5, Colour6, Colour7, Colour8, min, max, ymin, ymax);
        }

        public override void AddMicroBoxChart(IList<string> parameters, MicroBoxArguments Arguments, long Length, int Colour1, int Colour2, int Colour3, int Colour4, int Colour5, int Colour6, int Colour7, int Colour8, double[][] Percentiles, double? min, double? max, InCellBoxValType whiskerType, InCellBoxValType dotType, double?[][] vals1, int colorVals1, double?[][] vals2, int colorVals2, InCellBoxMarkerType oVal1Type, InCellBoxMarkerType oVal2Type)
        {
            Workbook.FuncRuntime.AddMicroBoxChart(Worksheet, Arguments, Length, Colour1, Colour2, Colour3, Colour4, Colour5, Colour6, Colour7, Colour8, Percentiles, min, max, whiskerType, dotType, vals1, colorVals1, vals2, colorVals2, oVal1Type, oVal2Type);
        }

        public override void AddMicroBarChart(IList<string> parameters, MicroBarArguments Arguments, long LongestBarLength, int Colour1, int Colour2, int Colour3, int Colour4, int Colour5, int Colour6, int Colour7, int Colour8, int DataLabelAlign, int ColourDataLabel, string FormatString, string FontName, float FontSize, bool IsStacked, bool ShowZeroBars, double min, double max, InCellInLineAxisType inlineAxisType)
        {
            Workbook.FuncRuntime.AddMicroBarChart(Worksheet, Arguments, LongestBarLength, Colour1, Colour2, Colour3, Colour4, Colour5, Colour6, Colour7, Colour8, DataLabelAlign, ColourDataLabel, FormatString, FontName, FontSize, IsStacked, ShowZeroBars, min, max, inlineAxisType);
        }

        public override void AddMicroPieChart(IList<string> parameters, MicroPieArguments Arguments, int Colour1, int Colour2, int Colour3, int Colour4, int Colour5, int Colour6, int Colour7, int Colour8, string label)
        {
            Workbook.FuncRuntime.AddMicroPie(Worksheet, Arguments, Colour1, Colour2, Colour3, Colour4, Colour5, Colour6, Colour7, Colour8);
        }

        public override void AddBulletGraphChart(IList<string> parameters, MicroBulletArguments Arguments, int ColourPerformance, int Colour1, int Colour2, int Colour3, int Colour4, int Colour5, int bulletGraphType, float Width, int ColourReference, double referenceValue, int ColourProjection, double projectionValue, int ColourReference2, double reference2Value, double[] rangeOrder, double[] QualativeRanges)
        {
            Workbook.FuncRuntime.AddMicroBulletChart(Worksheet, Arguments, ColourPerformance, Colour1, Colour2, Colour3, Colour4, Colour5, bulletGraphType, Width, ColourReference, referenceValue, ColourProjection, projectionValue, ColourReference2, reference2Value, rangeOrder, QualativeRanges);
        }

        public override void AddMicroIconChart(IList<string> parameters, MicroIconArguments Arguments, string iconSet, string operatorSet, int rangeCount, double Border1, double Border2, double Border3, double Border4, int Colour1, int Colour2, int Colour3, int Colour4, int Colour5, int RangeOrder, string label, int colourCount, string colourOperatorSet, double colourBorder1, double colourBorder2, double colourBorder3, double colourBorder4, int colourOrder)
        {
            Workbook.FuncRuntime.AddMicroIconChart(Worksheet, Arguments, iconSet, operatorSet, rangeCount, Border1, Border2, Border3, Border4, Colour1, Colour2, Colour3, Colour4, Colour5, RangeOrder, label, colourCount, colourOperatorSet, colourBorder1, colourBorder2, colourBorder3, colourBorder4, colourOrder);
        }

        public override void AddHeatMapChart(IList<string> parameters, MicroHeatmapArguments Arguments, string label)
        {
            Workbook.FuncRuntime.AddHeatMapChart(Worksheet, Arguments, label);
        }
        public override void AddSparkCandle(IList<string> parameters, SparkCandleArguments Arguments, long Length, int Colour1, int Colour2, int Colour3, double? min, double? max)
        {
            Workbook.FuncRuntime.AddSparkCandle(Worksheet, Arguments, Length, Colour1, Colour2, Colour3, min, max);
        }

        public override void AddMicroWaterfallChart(IList<string> parameters, MicroWaterfallArguments Arguments, int length, int ColourPos, int ColourNeg, int ColourPosTotal, int ColourNegTotal, int DataLabelAlign, int ColourDataLabel, string FormatString, string FontName, float FontSize, double min, double max, int inlineAxisType)
        {
            Workbook.FuncRuntime.AddMicroWaterfallChart(Worksheet, Arguments, length, ColourPos, ColourNeg, ColourPosTotal, ColourNegTotal, DataLabelAlign, ColourDataLabel, FormatString, FontName, FontSize, min, max, inlineAxisType);
        }

        public override void AddCompareChart(IList<string> parameters, MicroCompareChartArguments Arguments, int ColourVal1, int ColourVal2, int ColourNegVal1, int ColourNegVal2, float Width, double min, double max)
        {
            Workbook.FuncRuntime.AddCompareChart(Worksheet, Arguments, ColourVal1, ColourVal2, ColourNegVal1, ColourNegVal2, Width, min, max);
        }
        #endregion Microcharts

        /// <summary>
        /// Reads the spreadsheet's content-protection flag; setting it protects or unprotects the
        /// sheet with ProtectionPassword.
        /// </summary>
        public override bool IsProtected
        {
            get
            {
                return Worksheet.ProtectContents;
            }
            set
            {
                if (value)
                {
                    Worksheet.Protect(ProtectionPassword);
                }
                else
                {
                    Worksheet.Unprotect(ProtectionPassword);
                }
            }
        }

        /// <summary>
        /// Created on first read around the spreadsheet sheet's tab, then reused.
        /// </summary>
        private WebSheetTab _tab;
        public override WorksheetTab Tab
        {
            get
            {
                if (_tab == null)
                {
                    _tab = new WebSheetTab(Worksheet.Tab);
                }

                return _tab;
            }
        }

        #region Comments
        // comments are created in the fn runtime, but this runtime is recreated each query recalc.
        // it's safer therefore to store the information here (so any query refresh doesn't lose the information)
        // then write it out as needed to the evaluated ISheet instance
        private class Comment
        {
            /// <summary>
            /// X is the column and Y the row, as in SetComment's arguments and the saved "col" and
            /// "row" attributes.
            /// </summary>
            internal Point Location { get; private set; }
            internal string Text { get; set; }

            internal Comment(Point loc, string text)
            {
                Location = loc;
                Text = text;
            }
        }

        /// <summary>
        /// Null until the first SetComment or the reading of a non-empty "comments" element;
        /// WriteComments treats null and empty alike.
        /// </summary>
        private List<Comment> m_Comments;

        /// <summary>
        /// Keeps one comment per cell: empty text removes it, otherwise the comment is added or its
        /// text replaced. Workbooks in the Excel8 format get no comments here, and
        /// ApplyReadComments skips them the same way.
        /// </summary>
        public void SetComment(int x, int y, string text)
        {
            if (Workbook.Workbook.FileFormat == SpreadsheetGear.FileFormat.Excel8)
            {
                return;
            }

            if (m_Comments == null)
            {
                m_Comments = new List<Comment>();
            }
            int Pos = m_Comments.FindIndex(c => c.Location.X == x && c.Location.Y == y);
            if (string.IsNullOrEmpty(text))
            {
                if (Pos != -1)
                {
                    m_Comments.RemoveAt(Pos);
                }
            }
            else
            {
                if (Pos == -1)
                {
                    m_Comments.Add(new Comment(new Point(x, y), text));
                }
                else
                {
                    m_Comments[Pos].Text = text;
                }
            }
        }

        /// <summary>
        /// Expects to be on the "comments" start element and throws on anything else. The list is
        /// replaced, not merged, by what is read, and the loop ends on the closing "comments" tag,
        /// stepping past it.
        /// </summary>
        private void ReadComments(XmlReader reader)
        {
            if (reader.LocalName != "comments")
            {
                throw new Exception("Unexpected Node");
            }

            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();

            m_Comments = new List<Comment>();

            while (true)
            {
                switch (reader.LocalName)
                {
                    case "comments":
                        reader.Read();
                        return;

                    case "comment":
                        int X = 0;
                        int Y = 0;
                        // Attributes may come in any order; a missing col or row stays 0.
                        while (reader.MoveToNextAttribute())
                        {
                            switch (reader.Name)
                            {
                                case "col":
                                    X = int.Parse(reader.Value, CultureInfo.InvariantCulture);
                                    break;

                                case "row":
                                    Y = int.Parse(reader.Value, CultureInfo.InvariantCulture);
                                    break;
                            }
                        }

                        // Moves back from the attributes to the element so its text can be read;
                        // reading the content also steps past the end tag.
                        reader.MoveToContent();
                        string Content = reader.ReadElementContentAsString();
                        m_Comments.Add(new Comment(new Point(X, Y), Content));
                        break;

                    default:
                        // Any other node, including whitespace, is stepped over.
                        reader.Skip();
                        break;
                }
            }
        }

        /// <summary>
        /// A sheet without comments writes no element at all.
        /// </summary>
        private void WriteComments(XmlWriter writer)
        {
            if (m_Comments == null || m_Comments.Count == 0)
            {
                return;
            }

            writer.WriteStartElement("comments");
            foreach (Comment c in m_Comments)
            {
                writer.WriteStartElement("comment");
                writer.WriteAttributeString("col", c.Location.X.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("row", c.Location.Y.ToString(CultureInfo.InvariantCulture));
                writer.WriteString(c.Text);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Puts the stored comments onto the spreadsheet, adding only where a cell has none, so
        /// existing comments are kept.
        /// </summary>
        private void ApplyReadComments()
        {
            SpreadsheetGear.FileFormat ff = Workbook.Workbook.FileFormat;
            if (m_Comments == null || m_Comments.Count == 0 || ff == SpreadsheetGear.FileFormat.Excel8)
            {
                return;
            }

            foreach (Comment c in m_Comments)
            {
                IRange rng = Worksheet.Cells[c.Location.Y, c.Location.X];
                if (rng.Comment == null)
                {
                    rng.AddComment(c.Text);
                }
            }
        }
        #endregion Comments

        #region Styles
        /// <summary>
        /// Reads a "stylepos" block: each "style" element names a style through its first
        /// attribute, and each following "pos" element places that style. A pos of (-1, -1) sets
        /// the sheet style, x -1 styles row y, y -1 styles column x, and any other pair styles that
        /// cell. For example, x -1 and y 4 set the style of row 4.
        /// </summary>
        private void ReadStyleCells(XmlReader reader)
        {
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            string StyleName = null;
            while (reader.Read())
            {
                // The switch tests the node name, so end tags match too; the closing "stylepos"
                // ends the read.
                switch (reader.Name)
                {
                    case "stylepos":
                        reader.Read();
                        return;

                    case "style":
                        reader.MoveToFirstAttribute();
                        StyleName = reader.Value;
                        // don't read the element as it will be empty (values are in the stylepos attribute rather than a child element)
                        break;

                    case "pos":
                        // A missing attribute converts to 0.
                        int X = Convert.ToInt32(reader.GetAttribute("x"));
                        int Y = Convert.ToInt32(reader.GetAttribute("y"));

                        //
                        // Row or Column Style
                        //
                        if (X == -1 || Y == -1)
                        {
                            if (X == -1 && Y == -1)
                            {
                                SheetInfo.Style = StyleName;
                            }
                            else
                            {
                                SortedList<int, RowColumnInfo> Infos;
                                RowColumnInfo Info;
                                int ii;
                                if (X == -1)
                                {
                                    ii = Y;
                                    Infos = RowInfo;
                                }
                                else
                                {
                                    ii = X;
                                    Infos = ColumnInfo;
                                }

                                if (Infos.TryGetValue(ii, out Info))
                                {
                                    Info.Style = StyleName;
                                }
                                else
                                {
                                    // A row or column with no entry yet gets one built from the
                                    // style name alone.
                                    Info = new RowColumnInfo(StyleName);
                                    Infos.Add(ii, Info);
                                }
                            }
                        }
                        else
                        {
                            SetCellStyle(new Point(X, Y), StyleName);
                        }

                        // don't read the element as it will be empty (values are in the attributes)
                        break;
                }
            }
        }

        /// <summary>
        /// Groups every styled position by style name, so each style is written once with all of
        /// its positions. Cells come first, then the sheet as (-1, -1), then columns as (x, -1) and
        /// rows as (-1, y), the encoding ReadStyleCells expects. The "stylepos" element is written
        /// even when nothing is styled.
        /// </summary>
        private void WriteStyleCells(XmlWriter writer)
        {
            Dictionary<string, List<Point>> StylePositions = new Dictionary<string, List<Point>>();
            List<Point> Positions;
            foreach (KeyValuePair<Point, CellInfo> p in CellGrid)
            {
                if (((WebCellInfo)p.Value).Style != null)
                {
                    if (!StylePositions.TryGetValue(((WebCellInfo)p.Value).Style, out Positions))
                    {
                        Positions = new List<Point>();
                        StylePositions.Add(((WebCellInfo)p.Value).Style, Positions);
                    }
                    Positions.Add(p.Key);
                }
            }

            if (SheetInfo.Style != null)
            {
                if (!StylePositions.TryGetValue(SheetInfo.Style, out Positions))
                {
                    Positions = new List<Point>();
                    StylePositions.Add(SheetInfo.Style, Positions);
                }
                Positions.Add(new Point(-1, -1));
            }

            foreach (KeyValuePair<int, RowColumnInfo> p in ColumnInfo)
            {
                if (p.Value.Style != null)
                {
                    if (!StylePositions.TryGetValue(p.Value.Style, out Positions))
                    {
                        Positions = new List<Point>();
                        StylePositions.Add(p.Value.Style, Positions);
                    }
                    Positions.Add(new Point(p.Key, -1));
                }
            }

            foreach (KeyValuePair<int, RowColumnInfo> p in RowInfo)
            {
                if (p.Value.Style != null)
                {
                    if (!StylePositions.TryGetValue(p.Value.Style, out Positions))
                    {
                        Positions = new List<Point>();
                        StylePositions.Add(p.Value.Style, Positions);
                    }
                    Positions.Add(new Point(-1, p.Key));
                }
            }

            writer.WriteStartElement("stylepos");
            foreach (KeyValuePair<string, List<Point>> kvp in StylePositions)
            {
                writer.WriteStartElement("style");
                writer.WriteAttributeString("name", kvp.Key);
                foreach (Point p in kvp.Value)
                {
                    writer.WriteStartElement("pos");
                    writer.WriteAttributeString("x", p.X.ToString());
                    writer.WriteAttributeString("y", p.Y.ToString());
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
        #endregion

        #region Formatted Characters
        /// <summary>
        /// Reads "charformat" elements, each holding the x and y of a cell and the lengths of its
        /// formatted runs. A charformat with x 2 and y 5 holding lengths 3 and 4 gives cell (2, 5)
        /// the lengths [3, 4]. Empty charformat elements are skipped.
        /// </summary>
        private void ReadFormattedCharacters(XmlReader reader)
        {
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            while (reader.Read())
            {
                switch (reader.Name)
                {
                    case "charformats":
                        reader.Read();
                        return;

                    case "charformat":
                        if (reader.IsEmptyElement)
                        {
                            reader.Read();
                            break;
                        }
                        Point p = new Point(Convert.ToInt32(reader.GetAttribute("x")), Convert.ToInt32(reader.GetAttribute("y")));
                        List<int> Lengths = new List<int>();
                        reader.Read();
                        // Collects the len attribute of each node up to the closing "charformat"
                        // tag.
                        while (reader.LocalName != "charformat")
                        {
                            Lengths.Add(Convert.ToInt32(reader.GetAttribute("len")));
                            reader.Read();
                        }
                        SetCellFormattedCharacters(p, Lengths.ToArray());
                        break;
                }
            }
        }

        /// <summary>
        /// Writes the run lengths recorded by AddFormattedComment or read earlier, only for cells
        /// that have them, inside a "charformats" element that is always present.
        /// </summary>
        private void WriteFormattedCharacters(XmlWriter writer)
        {
            writer.WriteStartElement("charformats");
            foreach (KeyValuePair<Point, CellInfo> p in CellGrid)
            {
                int[] FChars = ((WebCellInfo)p.Value).FormattedCharacters;
                if (FChars != null)
                {
                    writer.WriteStartElement("charformat");
                    writer.WriteAttributeString("x", p.Key.X.ToString());
                    writer.WriteAttributeString("y", p.Key.Y.ToString());
                    foreach (int i in FChars)
                    {
                        writer.WriteStartElement("chars");
                        writer.WriteAttributeString("len", i.ToString());
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
            }
            writer.WriteEndElement();
        }
        #endregion

        #region Column and Row Info
        /// <summary>
        /// Reads one "columns" or "rows" block. Each child gives an index and a size, parsed with
        /// the invariant culture, which updates an existing entry or adds one whose visibility flag
        /// is false. The read stops on the end tag that carries the block's own name.
        /// </summary>
        private void ReadRangeInfo(XmlReader reader, SortedList<int, RowColumnInfo> infos, string SizeAttrName)
        {
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            string root = reader.Name;
            while (reader.Read())
            {
                if (reader.Name == root)
                {
                    reader.Read(); // go past end node
                    return;
                }

                RowColumnInfo info;
                // don't need to read anything inside these elements
                int Index = Convert.ToInt32(reader.GetAttribute("index"));
                float Size = Convert.ToSingle(reader.GetAttribute(SizeAttrName), CultureInfo.InvariantCulture);
                if (infos.TryGetValue(Index, out info))
                {
                    info.Size = Size;
                }
                else
                {
                    infos.Add(Index, new RowColumnInfo(Size, false));
                }
            }
        }

        /// <summary>
        /// Writes only each entry's index and size; styles are saved in "stylepos", and the
        /// visibility flag is not saved.
        /// </summary>
        private void WriteRangeInfo(XmlWriter writer, SortedList<int, RowColumnInfo> info, string CollectionNodeName, string ItemNodeName, string SizeAttrName)
        {
            writer.WriteStartElement(CollectionNodeName);
            foreach (KeyValuePair<int, RowColumnInfo> kvp in info)
            {
                writer.WriteStartElement(ItemNodeName);
                writer.WriteAttributeString("index", kvp.Key.ToString());
                writer.WriteAttributeString(SizeAttrName, kvp.Value.Size.ToString(CultureInfo.InvariantCulture));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
        #endregion

        #region Cell Info Helpers
        /// <summary>
        /// Creates the cell's info on first use and sets its style; a null style leaves the cell
        /// out of the next save's stylepos.
        /// </summary>
        public void SetCellStyle(Point p, string Style)
        {
            WebCellInfo info;
            if (!CellGrid.TryGetValue(p, out info))
            {
                info = new WebCellInfo();
                CellGrid.Add(p, info);
            }
            info.Style = Style;
        }

        /// <summary>
        /// Replaces the cell's recorded run lengths, creating its info if needed.
        /// </summary>
        public void SetCellFormattedCharacters(Point p, int[] FormattedCharacters)
        {
            WebCellInfo info = CellGrid.GetOrAdd<WebCellInfo>(p);
            info.FormattedCharacters = FormattedCharacters;
        }

        public void SetCellContentType(Point p, WebCellInfo.CellContentTypes FormulaType)
        {
            SetCellContentType(p, FormulaType, true);
        }

        public void SetCellContentType(Point p, WebCellInfo.CellContentTypes FormulaType, bool TurnOn)
        {
            WebCellInfo info = CellGrid.GetOrAdd<WebCellInfo>(p);
            SetCellContentType(info, FormulaType, TurnOn);
        }

        public static void SetCellContentType(WebCellInfo info, WebCellInfo.CellContentTypes FormulaType)
        {
            SetCellContentType(info, FormulaType, true);
        }

        /// <summary>
        /// Content types are bit flags: turning one on ORs it in, turning one off masks it out, and
        /// the other flags are kept. Turning MicrochartImage on, for example, adds just that bit.
        /// </summary>
        public static void SetCellContentType(WebCellInfo info, WebCellInfo.CellContentTypes FormulaType, bool TurnOn)
        {
            if (TurnOn)
            {
                info.CellContentType |= FormulaType;
            }
            else
            {
                info.CellContentType = info.CellContentType & ~FormulaType;
            }
        }

        /// <summary>
        /// Marks the cell as holding a microchart image and keeps the function info used to draw
        /// it.
        /// </summary>
        public void SetCellMicrochart(Point p, MicroChartsFunctionInfo functionInfo)
        {
            WebCellInfo info = CellGrid.GetOrAdd<WebCellInfo>(p);
            SetCellContentType(info, WebCellInfo.CellContentTypes.MicrochartImage);
            info.FunctionInfo = functionInfo;
        }

        /// <summary>
        /// Rectangle X is the column and Y the row, while Width and Height are counts. A zero-size
        /// area, or one starting beyond the sheet limits, gives null, and the far edge is clamped
        /// to the last row and column. For example, X 2, Y 3, Width 4 and Height 2 give rows 3 to 4
        /// and columns 2 to 5.
        /// </summary>
        public static IRange RectToRange(IWorksheet sheet, Rectangle area)
        {
            // This shouldn't happen but if it does, there are cases where we end up with zero or -ve size areas.
            if (area.Width == 0 || area.Height == 0 || area.X >= sheet.WorkbookSet.MaxColumns || area.Y >= sheet.WorkbookSet.MaxRows) { return null; }

            return sheet.Cells[
                area.Y,
                area.X,
                Math.Min(area.Y + area.Height - 1, sheet.WorkbookSet.MaxRows - 1),
                Math.Min(area.X + area.Width - 1, sheet.WorkbookSet.MaxColumns - 1)];
        }

        /// <summary>
        /// Builds the rectangle from inclusive corners; rows 1 to 3 of column 0 become X 0, Y 1,
        /// width 1 and height 3.
        /// </summary>
        public static IRange RectToRange(IWorksheet sheet, int row1Offset, int column1Offset, int row2Offset, int column2Offset)
        {
            return RectToRange(sheet, new Rectangle(column1Offset, row1Offset, column2Offset - column1Offset + 1, row2Offset - row1Offset + 1));
        }
        #endregion

        /// <summary>
        /// Shifts by RowCount the row of the merge information held by cells at or below RowFrom.
        /// Several cells share one MergeInfo, and the dictionary makes sure each is shifted only
        /// once. After inserting two rows at row 3, a merge at row 5 sits in cells from row 7, and
        /// its row goes from 5 to 7 once, not once per cell.
        /// </summary>
        private void UpdateCellGridPositionsVertically(int RowFrom, int RowCount)
        {
            Dictionary<MergeInfo, bool> Infos = new Dictionary<MergeInfo, bool>();
            int MaxRow, MaxCol;
            CellGrid.GetExtents(out MaxRow, out MaxCol);
            for (int r = RowFrom; r <= MaxRow; r++)
            {
                for (int c = 0; c <= MaxCol; c++)
                {
                    WebCellInfo info;
                    if (CellGrid.TryGetValue(r, c, out info))
                    {
                        if (info.MergeInfo != null && !Infos.ContainsKey(info.MergeInfo))
                        {
                            info.MergeInfo.Row += RowCount;
                            Infos.Add(info.MergeInfo, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same shift, limited to columns column1Offset to column2Offset, for when only part of the
        /// sheet moves.
        /// </summary>
        private void UpdateCellGridPositionsVertically(int RowFrom, int column1Offset, int column2Offset, int RowCount)
        {
            Dictionary<MergeInfo, bool> Infos = new Dictionary<MergeInfo, bool>();
            int MaxRow, MaxCol;
            CellGrid.GetExtents(out MaxRow, out MaxCol);
            for (int r = RowFrom; r <= MaxRow; r++)
            {
                for (int c = column1Offset; c <= column2Offset; c++)
                {
                    WebCellInfo info;
                    if (CellGrid.TryGetValue(r, c, out info))
                    {
                        if (info.MergeInfo != null && !Infos.ContainsKey(info.MergeInfo))
                        {
                            info.MergeInfo.Row += RowCount;
                            Infos.Add(info.MergeInfo, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shifts by ColumnCount the column of the merge information for cells at or right of
        /// ColumnFrom, once per shared MergeInfo.
        /// </summary>
        private void UpdateCellGridPositionsHorizontally(int ColumnFrom, int ColumnCount)
        {
            Dictionary<MergeInfo, bool> Infos = new Dictionary<MergeInfo, bool>();
            int MaxRow, MaxCol;
            CellGrid.GetExtents(out MaxRow, out MaxCol);
            for (int r = 0; r <= MaxRow; r++)
            {
                for (int c = ColumnFrom; c <= MaxCol; c++)
                {
                    WebCellInfo info;
                    if (CellGrid.TryGetValue(r, c, out info))
                    {
                        if (info.MergeInfo != null && !Infos.ContainsKey(info.MergeInfo))
                        {
                            info.MergeInfo.Column += ColumnCount;
                            Infos.Add(info.MergeInfo, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same shift, limited to rows row1Offset to row2Offset.
        /// </summary>
        private void UpdateCellGridPositionsHorizontally(int ColumnFrom, int row1Offset, int row2Offset, int ColumnCount)
        {
            Dictionary<MergeInfo, bool> Infos = new Dictionary<MergeInfo, bool>();
            int MaxRow, MaxCol;
            CellGrid.GetExtents(out MaxRow, out MaxCol);
            for (int r = row1Offset; r <= row2Offset; r++)
            {
                for (int c = ColumnFrom; c <= MaxCol; c++)
                {
                    WebCellInfo info;
                    if (CellGrid.TryGetValue(r, c, out info))
                    {
                        if (info.MergeInfo != null && !Infos.ContainsKey(info.MergeInfo))
                        {
                            info.MergeInfo.Column += ColumnCount;
                            Infos.Add(info.MergeInfo, true);
                        }
                    }
                }
            }
        }

        #region Base Overrides
        /// <summary>
        /// Keeps every layer in step after rows are inserted. The spreadsheet rows go in first,
        /// then CellGrid and RowInfo shift, merge information below the new block is updated and
        /// cell-anchored objects move. Floating objects move last, by the height of the new rows,
        /// which can only be measured once those rows exist. Inserting rows 2 to 4 gives a size of
        /// 3.
        /// </summary>
        public override void InsertRows(int row1Offset, int row2Offset, InsertedValueHandling valueHandling)
        {
            Worksheet.Cells[row1Offset, 0, row2Offset, 0].EntireRow.Insert();
            CellGrid.InsertRows(row1Offset, row2Offset, valueHandling);
            RowInfo.Insert(row1Offset, row2Offset, valueHandling);
            int Size = row2Offset - row1Offset + 1;
            UpdateCellGridPositionsVertically(row1Offset + Size, Size);
            ShiftEmbeddedObjectsVertical(row1Offset, Size);
            InsertVerticalSpace(row1Offset, Size, SpaceInsertionMode.MovingRange);
        }

        /// <summary>
        /// Floating objects are moved before anything is deleted, because the heights of the rows
        /// being removed must still be measurable. The other layers follow the spreadsheet deletion
        /// with a negative size.
        /// </summary>
        public override void DeleteRows(int row1Offset, int row2Offset)
        {
            int Size = -(row2Offset - row1Offset + 1);
            InsertVerticalSpace(row1Offset, Size, SpaceInsertionMode.MovingRange);
            Worksheet.Cells[row1Offset, 0, row2Offset, 0].EntireRow.Delete();
            CellGrid.DeleteRows(row1Offset, row2Offset);
            RowInfo.Delete(row1Offset, row2Offset);
            UpdateCellGridPositionsVertically(row1Offset, Size);
            ShiftEmbeddedObjectsVertical(row1Offset, Size);
        }

        /// <summary>
        /// Column counterpart of InsertRows, in the same order.
        /// </summary>
        public override void InsertColumns(int column1Offset, int column2Offset, InsertedValueHandling valueHandling)
        {
            Worksheet.Cells[0, column1Offset, 0, column2Offset].EntireColumn.Insert();
            CellGrid.InsertColumns(column1Offset, column2Offset, valueHandling);
            ColumnInfo.Insert(column1Offset, column2Offset, valueHandling);
            int Size = column2Offset - column1Offset + 1;
            UpdateCellGridPositionsHorizontally(column1Offset + Size, Size);
            ShiftEmbeddedObjectsHorizontal(column1Offset, Size);
            InsertHorizontalSpace(column1Offset, Size, SpaceInsertionMode.MovingRange);
        }

        /// <summary>
        /// Column counterpart of DeleteRows: floating objects move first, while the columns can
        /// still be measured.
        /// </summary>
        public override void DeleteColumns(int column1Offset, int column2Offset)
        {
            int Size = -(column2Offset - column1Offset + 1);
            InsertHorizontalSpace(column1Offset, Size, SpaceInsertionMode.MovingRange);
            Worksheet.Cells[0, column1Offset, 0, column2Offset].EntireColumn.Delete();
            CellGrid.DeleteColumns(column1Offset, column2Offset);
            ColumnInfo.Delete(column1Offset, column2Offset);
            UpdateCellGridPositionsHorizontally(column1Offset, Size);
            ShiftEmbeddedObjectsHorizontal(column1Offset, Size);
        }

        public override void InsertCells(int row1Offset, int column1Offset, int row2Offset, int column2Offset, TalmeVio.Collections.InsertShiftDirection direction, InsertedValueHandling valueHandling)
        {
            IRange Area = Worksheet.Cells[row1Offset, column1Offset, row2Offset, column2Offset];
            // A shift-down request maps to a down shift in the spreadsheet and anything else to a
            // right shift, the same way the cell grid and the branches below shift.
            SpreadsheetGear.InsertShiftDirection ssInsertDirection = direction == TalmeVio.Collections.InsertShiftDirection.Down ? SpreadsheetGear.InsertShiftDirection.Down : SpreadsheetGear.InsertShiftDirection.Right;
            Area.Insert(ssInsertDirection);
            // CellGrid is shifted in the same direction as the spreadsheet.
            CellGrid.InsertCells(row1Offset, column1Offset, row2Offset, column2Offset, direction, valueHandling);

            // Only the columns of the inserted block (for a down shift) or its rows (for a right
            // shift) are affected, so every follow-up step is limited to that span.
            if (direction == TalmeVio.Collections.InsertShiftDirection.Down)
            {
                int Size = row2Offset - row1Offset + 1;
                UpdateCellGridPositionsVertically(row1Offset + Size, column1Offset, column2Offset, Size);
                ShiftEmbeddedObjectsVertical(row1Offset, Size, column1Offset, column2Offset);
                InsertVerticalSpace(row1Offset, Size, column1Offset, column2Offset, SpaceInsertionMode.MovingRange);
            }
            else
            {
                int Size = column2Offset - column1Offset + 1;
                UpdateCellGridPositionsHorizontally(column1Offset + Size, row1Offset, row2Offset, Size);
                ShiftEmbeddedObjectsHorizontal(column1Offset, Size, row1Offset, row2Offset);
                InsertHorizontalSpace(column1Offset, Size, row1Offset, row2Offset, SpaceInsertionMode.MovingRange);
            }

        }

        /// <summary>
        /// Floating objects move first, limited to the block's columns or rows, while the removed
        /// cells can still be measured. Then the spreadsheet and CellGrid delete, and merge
        /// information and embedded objects shift. Up maps to an up shift; anything else maps to a
        /// left shift.
        /// </summary>
        public override void DeleteCells(int row1Offset, int column1Offset, int row2Offset, int column2Offset, TalmeVio.Collections.DeleteShiftDirection direction)
        {
            if (direction == TalmeVio.Collections.DeleteShiftDirection.Up)
            {
                int Size = -(row2Offset - row1Offset + 1);
                InsertVerticalSpace(row1Offset, Size, column1Offset, column2Offset, SpaceInsertionMode.MovingRange);
            }
            else
            {
                int Size = -(column2Offset - column1Offset + 1);
                InsertHorizontalSpace(column1Offset, Size, row1Offset, row2Offset, SpaceInsertionMode.MovingRange);
            }
            IRange Area = Worksheet.Cells[row1Offset, column1Offset, row2Offset, column2Offset];
            SpreadsheetGear.DeleteShiftDirection ssDeleteDirection = direction == TalmeVio.Collections.DeleteShiftDirection.Up ? SpreadsheetGear.DeleteShiftDirection.Up : SpreadsheetGear.DeleteShiftDirection.Left;
            Area.Delete(ssDeleteDirection);
            CellGrid.DeleteCells(row1Offset, column1Offset, row2Offset, column2Offset, direction);
            if (direction == TalmeVio.Collections.DeleteShiftDirection.Up)
            {
                int Size = -(row2Offset - row1Offset + 1);
                UpdateCellGridPositionsVertically(row1Offset, column1Offset, column2Offset, Size);
                ShiftEmbeddedObjectsVertical(row1Offset, Size, column1Offset, column2Offset);
            }
            else
            {
                int Size = -(column2Offset - column1Offset + 1);
                UpdateCellGridPositionsHorizontally(column1Offset, row1Offset, row2Offset, Size);
                ShiftEmbeddedObjectsHorizontal(column1Offset, Size, row1Offset, row2Offset);
            }
        }

        /// <summary>
        /// Copies everything through the spreadsheet, then copies the cell styles recorded in
        /// CellGrid.
        /// </summary>
        public override void CopyCells(int row1OffsetFrom, int column1OffsetFrom, int row2OffsetFrom, int column2OffsetFrom, int row1OffsetTo, int column1OffsetTo, int row2OffsetTo, int column2OffsetTo)
        {
            IRange SourceArea = Worksheet.Cells[row1OffsetFrom, column1OffsetFrom, row2OffsetFrom, column2OffsetFrom];
            IRange TargetArea = Worksheet.Cells[row1OffsetTo, column1OffsetTo, row2OffsetTo, column2OffsetTo];
            SourceArea.Copy(TargetArea);
            CopyCellInfo(row1OffsetFrom, column1OffsetFrom, row2OffsetFrom, column2OffsetFrom, row1OffsetTo, column1OffsetTo, row2OffsetTo, column2OffsetTo);
        }

        /// <summary>
        /// Copies with the given paste options. Styles in CellGrid follow only for All,
        /// AllExceptBorders and Formats; the other listed types copy through the spreadsheet only,
        /// and any unlisted type returns right after the copy.
        /// </summary>
        public void CopyCells(int row1OffsetFrom, int column1OffsetFrom, int row2OffsetFrom, int column2OffsetFrom, int row1OffsetTo, int column1OffsetTo, int row2OffsetTo, int column2OffsetTo, PasteType pasteType, PasteOperation pasteOperation, bool skipBlanks, bool transpose)
        {
            IRange SourceArea = Worksheet.Cells[row1OffsetFrom, column1OffsetFrom, row2OffsetFrom, column2OffsetFrom];
            IRange TargetArea = Worksheet.Cells[row1OffsetTo, column1OffsetTo, row2OffsetTo, column2OffsetTo];
            var ret = false;
            SourceArea.Copy(TargetArea, pasteType, pasteOperation, skipBlanks, transpose);
            switch (pasteType)
            {
                case PasteType.All:
                case PasteType.AllExceptBorders:
                case PasteType.Formats:
                    ret = true;
                    break;
                case PasteType.ColumnWidths:
                case PasteType.Comments:
                case PasteType.Formulas:
                case PasteType.FormulasAndNumberFormats:
                case PasteType.Validation:
                case PasteType.Values:
                case PasteType.ValuesAndNumberFormats:
                    break;
                default:
                    return;
            }

            if (ret)
            {
                CopyCellInfo(row1OffsetFrom, column1OffsetFrom, row2OffsetFrom, column2OffsetFrom, row1OffsetTo, column1OffsetTo, row2OffsetTo, column2OffsetTo);
            }
        }

        /// <summary>
        /// Copies styles from the source block to the target block, tiling the source when the
        /// target is larger; a two-row source pasted onto four rows reads rows r, r+1, r, r+1. Only
        /// the style is copied, and target cells whose source has no info keep their own.
        /// </summary>
        internal void CopyCellInfo(int row1OffsetFrom, int column1OffsetFrom, int row2OffsetFrom, int column2OffsetFrom, int row1OffsetTo, int column1OffsetTo, int row2OffsetTo, int column2OffsetTo)
        {
            // Copy all formatting of the cells
            int r1 = row1OffsetFrom;
            for (int r2 = row1OffsetTo; r2 <= row2OffsetTo; r2++)
            {
                int c1 = column1OffsetFrom;
                for (int c2 = column1OffsetTo; c2 <= column2OffsetTo; c2++)
                {
                    WebCellInfo info1;
                    if (CellGrid.TryGetValue(r1, c1, out info1))
                    {
                        WebCellInfo info2;
                        if (!CellGrid.TryGetValue(r2, c2, out info2))
                        {
                            info2 = new WebCellInfo();
                            CellGrid.Add(r2, c2, info2);
                        }
                        info2.Style = info1.Style;
                    }
                    c1++;
                    if (c1 > column2OffsetFrom)
                    {
                        c1 = column1OffsetFrom;
                    }
                }
                r1++;
                if (r1 > row2OffsetFrom)
                {
                    r1 = row1OffsetFrom;
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Picture on a web sheet. The picture itself is a file named by FileName (or an internet
    /// address); this object holds its placement, crop, rotation and hyperlink.
    /// </summary>
    public class WebImage : SerialisableObject, IFloatingWebObject, IFloatingObject, IShape
    {
        /// <summary>
        /// Pictures are printable by default.
        /// </summary>
        public WebImage()
        {
            PrintObject = true;
        }

        public string Name { get; set; }

        /// <summary>
        /// Name the picture had in the published workbook.
        /// </summary>
        public string OriginalName { get; set; }

        public string AlternativeText { get; set; }

        /// <summary>
        /// File name of the picture in the book's files, or an absolute http(s) address.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Whether the picture is shown at its own size rather than the placed size.
        /// </summary>
        public bool AutoSize { get; set; }

        /// <summary>
        /// Set when a calculation gave the picture a new FileName that has not been loaded yet.
        /// Not saved.
        /// </summary>
        public bool IsUpdatedDynamicPicture { get; set; }

        /// <summary>
        /// Hyperlink address of the picture; empty when it has none.
        /// </summary>
        public string LinkAddress { get; set; }

        /// <summary>
        /// Cell reference the hyperlink goes to within the workbook.
        /// </summary>
        public string LinkRange { get; set; }

        /// <summary>
        /// Clockwise rotation in degrees.
        /// </summary>
        public float Rotation { get; set; }

        /// <summary>
        /// Crops in points from each edge of the picture.
        /// </summary>
        public float CropTop { get; set; }
        public float CropBottom { get; set; }
        public float CropLeft { get; set; }
        public float CropRight { get; set; }

        #region IFloatingObject Members

        public float Left { get; set; }

        public float Top { get; set; }

        public float Width { get; set; }

        public float Height { get; set; }

        public FloatingObjectPlacement Placement { get; set; }

        public bool PrintObject { get; set; }

        /// <summary>
        /// Saved through WriteAssociatedRectangle and read from an "associatedrange" child element.
        /// </summary>
        public Rectangle AssociatedRectangle { get; set; }

        public bool Hidden { get; set; }

        public string AssociatedShapeName { get; set; }

        public int ZIndex { get; set; }

        /// <summary>
        /// Not written by WriteXml.
        /// </summary>
        public RectangleF BoundingRectangle { get; set; }

        #endregion

        #region IShape Members

        /// <summary>
        /// The inverse of Hidden, which is the value that gets saved.
        /// </summary>
        public bool Visible
        {
            get { return !Hidden; }
            set { Hidden = !value; }
        }

        public TalmeVio.Model.Shapes.Types Type
        {
            // Always reports Image.
            get { return TalmeVio.Model.Shapes.Types.Image; }
        }

        /// <summary>
        /// Cell based positions are not supported on a web image and throw when used.
        /// </summary>
        public TalmeVio.Model.Range TopLeftCell
        {
            get { throw new NotSupportedException(); }
        }

        public TalmeVio.Model.Range BottomRightCell
        {
            get { throw new NotSupportedException(); }
        }

        public TalmeVio.Model.Range AssociatedRange
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Deleting through the shape interface always throws.
        /// </summary>
        public void Delete()
        {
            throw new NotSupportedException();
        }

        #endregion

        /// <summary>
        /// Writes every setting as an attribute of one "image" element, with numbers in the
        /// invariant culture and Placement as its integer value, then the associated rectangle.
        /// IsUpdatedDynamicPicture and BoundingRectangle are not written.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("image");
            writer.WriteAttributeString("name", Name);
            writer.WriteAttributeString("originalname", OriginalName);
            writer.WriteAttributeString("alttext", AlternativeText);
            writer.WriteAttributeString("filename", FileName);
            writer.WriteAttributeString("autosize", BoolToString(AutoSize));
            writer.WriteAttributeString("linkaddress", LinkAddress);
            writer.WriteAttributeString("linkrange", LinkRange);
            writer.WriteAttributeString("rotation", Rotation.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("croptop", CropTop.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("cropbottom", CropBottom.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("cropleft", CropLeft.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("cropright", CropRight.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("left", Left.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("top", Top.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("width", Width.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("height", Height.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("zindex", ZIndex.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("placement", System.Convert.ToInt32(Placement).ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("print", BoolToString(PrintObject));
            writer.WriteAttributeString("hidden", BoolToString(Hidden));
            writer.WriteAttributeString("shapename", AssociatedShapeName);
            this.WriteAssociatedRectangle(writer);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Expects to be on an "image" start element. Unknown attributes are ignored, and missing
        /// ones keep their current values.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "image")
            {
                throw new Exception("Unexpected Node");
            }

            // Recorded before moving onto the attributes, after which IsEmptyElement no longer
            // describes the element.
            bool empty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "name": Name = reader.Value; break;
                    case "originalname": OriginalName = reader.Value; break;
                    case "alttext": AlternativeText = reader.Value; break;
                    case "filename": FileName = reader.Value; break;
                    case "autosize": AutoSize = IsTrue(reader.Value); break;
                    case "linkaddress": LinkAddress = reader.Value; break;
                    case "linkrange": LinkRange = reader.Value; break;
                    case "rotation": Rotation = System.Convert.ToSingle(reader.Value, System.Globalization.CultureInfo.InvariantCulture); break;
                    case "croptop": CropTop = System.Convert.ToSingle(reader.Value, System.Globalization.CultureInfo.InvariantCulture); break;
                    case "cropbottom": CropBottom = System.Convert.ToSingle(reader.Value, System.Globalization.CultureInfo.InvariantCulture); break;
                    case "cropleft": CropLeft = System.Convert.ToSingle(reader.Value, System.Globalization.CultureInfo.InvariantCulture); break;
                    case "cropright": CropRight = System.Convert.ToSingle(reader.Value, System.Globalization.CultureInfo.InvariantCulture); break;
                    case "left": Left = System.Convert.ToSingle(reader.Value, System.Globalization.CultureInfo.InvariantCulture); break;
                    case "top": Top = System.Convert.ToSingle(reader.Value, System.Globalization.CultureInfo.InvariantCulture); break;
                    case "width": Width = System.Convert.ToSingle(reader.Value, System.Globalization.CultureInfo.InvariantCulture); break;
                    case "height": Height = System.Convert.ToSingle(reader.Value, System.Globalization.CultureInfo.InvariantCulture); break;
                    case "zindex": ZIndex = System.Convert.ToInt32(reader.Value, System.Globalization.CultureInfo.InvariantCulture); break;
                    case "placement": Placement = (FloatingObjectPlacement)System.Convert.ToInt32(reader.Value, System.Globalization.CultureInfo.InvariantCulture); break;
                    case "print": PrintObject = IsTrue(reader.Value); break;
                    case "hidden": Hidden = IsTrue(reader.Value); break;
                    case "shapename": AssociatedShapeName = reader.Value; break;
                }
            }

            // Moves past the start tag; for an empty element, that is the whole image.
            reader.Read();
            if (empty)
            {
                return;
            }

            // Child elements other than the associated range are stepped over.
            while (reader.LocalName != "image")
            {
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "associatedrange")
                {
                    this.ReadAssociatedRectangle(reader);
                }
                else
                {
                    reader.Skip();
                }
            }
            // Moves past the closing "image" tag.
            reader.Read();
        }
    }

    /// <summary>
    /// The name "images" passed to the base is the element name that ReadCustomElement dispatches
    /// on.
    /// </summary>
    public class WebImageCollection : SerialisableObjectCollection<WebImage>
    {
        public WebImageCollection()
            : base("images")
        {
        }
    }
}
