// Stands in for SpreadsheetGear's IRange: a rectangle of cells on one worksheet (zero-based rows and columns).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SpreadsheetGear
{
    internal class Range : IRange, IAreas
    {
        internal readonly Worksheet Sheet;
        internal readonly int R1, C1, R2, C2;
        /// <summary>What foreach walks: 0 cells, 1 rows, 2 columns.</summary>
        private readonly int _walk;

        internal Range(Worksheet sheet, int r1, int c1, int r2, int c2, int walk = 0)
        {
            Sheet = sheet; R1 = Math.Min(r1, r2); C1 = Math.Min(c1, c2); R2 = Math.Max(r1, r2); C2 = Math.Max(c1, c2); _walk = walk;
        }

        private WorkbookSet Set => Sheet.Book.Set;
        private Cell First(bool create) => Sheet.GetCell(R1, C1, create);
        /// <summary>
        /// Style creates the top-left cell and hands back only that cell's style, so Borders, Font,
        /// Interior, IndentLevel and Orientation read and change the top-left cell alone in this
        /// stub, unlike SpreadsheetGear, which applies such formatting to every cell of the range.
        /// </summary>
        private Style Style => First(true).GetStyle();
        private Style StyleOrDefault => First(false)?.Style ?? Style.Default;

        private IEnumerable<Cell> AllCells(bool create)
        {
            if (!create)
                return Sheet.Cells_.Values.Where(c => c.Row >= R1 && c.Row <= R2 && c.Column >= C1 && c.Column <= C2).ToList();
            var list = new List<Cell>();
            for (int r = R1; r <= R2; r++)
                for (int c = C1; c <= C2; c++)
                    list.Add(Sheet.GetCell(r, c, true));
            return list;
        }

        public IRange this[int row, int column] => new Range(Sheet, R1 + row, C1 + column, R1 + row, C1 + column);
        public IRange this[int row1, int column1, int row2, int column2] => new Range(Sheet, R1 + row1, C1 + column1, R1 + row2, C1 + column2);

        public IRange this[string address]
        {
            get
            {
                var r = (Range)SpreadsheetGear.Formula.Evaluate(Sheet, address, 0, 0);
                return new Range(Sheet, R1 + r.R1, C1 + r.C1, R1 + r.R2, C1 + r.C2);
            }
        }

        public IEnumerator GetEnumerator()
        {
            if (_walk == 1)
                for (int r = R1; r <= R2; r++) yield return new Range(Sheet, r, C1, r, C2);
            else if (_walk == 2)
                for (int c = C1; c <= C2; c++) yield return new Range(Sheet, R1, c, R2, c);
            else
                for (int r = R1; r <= R2; r++)
                    for (int c = C1; c <= C2; c++) yield return new Range(Sheet, r, c, r, c);
        }

        // Comments are not kept by this engine.
        public IComment AddComment(string text) => null;
        public IComment Comment => null;
        public void ClearComments() { }

        public string Address => GetAddress(true, true, ReferenceStyle.A1, false, null);
        public IAreas Areas => this;
        /// <summary>
        /// Areas always holds exactly this one rectangle in this stub, while SpreadsheetGear keeps
        /// a separate area for each block of a multi-area range.
        /// </summary>
        int IAreas.Count => 1;
        IRange IAreas.this[int index] => this;
        /// <summary>
        /// AutoFit does nothing in this stub, unlike SpreadsheetGear, which resizes rows or columns
        /// to fit their contents.
        /// </summary>
        public void AutoFit() { }
        public IBorders Borders => Style.Borders;
        public int CellCount => RowCount * ColumnCount;
        public IRange Cells => this;

        public void Clear() { ClearContents(); ClearFormats(); }

        public void ClearContents()
        {
            foreach (var c in AllCells(false)) { c.Value = null; c.Formula = null; }
            Set.Changed();
        }

        public void ClearFormats() { foreach (var c in AllCells(false)) c.Style = null; }

        public int Column => C1;
        public int ColumnCount => C2 - C1 + 1;
        public double ColumnWidth { get => Sheet.ColumnWidths.TryGetValue(C1, out var w) ? w : 8.43; set { for (int c = C1; c <= C2; c++) Sheet.ColumnWidths[c] = value; } }
        /// <summary>
        /// The stub always answers true, whereas SpreadsheetGear's Defined properties return false
        /// when the cells of the range hold differing values for that property.
        /// </summary>
        public bool ColumnWidthDefined => true;
        public IRange Columns => new Range(Sheet, R1, C1, R2, C2, 2);

        /// <summary>
        /// Formula text is copied unchanged here, so relative references are not moved the way
        /// SpreadsheetGear moves them when it pastes formulas. pasteOperation is ignored, so no
        /// add, subtract, multiply or divide is applied to the destination.
        /// </summary>
        public void Copy(IRange destination, PasteType pasteType, PasteOperation pasteOperation, bool skipBlanks, bool transpose)
        {
            var dest = (Range)destination;
            var cells = AllCells(false).ToList();
            foreach (var c in cells)
            {
                if (skipBlanks && c.IsBlank) continue;
                int dr = transpose ? c.Column - C1 : c.Row - R1, dc = transpose ? c.Row - R1 : c.Column - C1;
                var to = dest.Sheet.GetCell(dest.R1 + dr, dest.C1 + dc, true);
                if (pasteType != PasteType.Formats && pasteType != PasteType.ColumnWidths && pasteType != PasteType.Comments && pasteType != PasteType.Validation)
                {
                    bool values = pasteType == PasteType.Values || pasteType == PasteType.ValuesAndNumberFormats;
                    to.Formula = values ? null : c.Formula;
                    to.Value = values ? SpreadsheetGear.Formula.CellValue(Sheet, c) : c.Value;
                }
                if (pasteType == PasteType.All || pasteType == PasteType.AllExceptBorders || pasteType == PasteType.Formats)
                    to.Style = c.Style?.Clone();
                if (pasteType == PasteType.FormulasAndNumberFormats || pasteType == PasteType.ValuesAndNumberFormats)
                    to.GetStyle().NumberFormat = c.Style?.NumberFormat ?? "General";
            }
            Set.Changed();
        }

        public void Copy(IRange destination) => Copy(destination, PasteType.All, PasteOperation.None, false, false);
        public IRange CurrentArray => this;

        public void Delete(DeleteShiftDirection shiftDirection)
        {
            foreach (var c in AllCells(false)) Sheet.Cells_.Remove(SpreadsheetGear.Worksheet.Key(c.Row, c.Column));
            if (shiftDirection == DeleteShiftDirection.Up)
                Shift(c => c.Column >= C1 && c.Column <= C2 && c.Row > R2, -RowCount, 0);
            else
                Shift(c => c.Row >= R1 && c.Row <= R2 && c.Column > C2, 0, -ColumnCount);
            Set.Changed();
        }

        /// <summary>Inserts with the shift Excel picks for the range's shape: down for a range at least as wide as it is tall.</summary>
        public void Insert() => Insert(RowCount <= ColumnCount ? InsertShiftDirection.Down : InsertShiftDirection.Right);
        public void Delete() => Delete(RowCount <= ColumnCount ? DeleteShiftDirection.Up : DeleteShiftDirection.Left);

        public void Insert(InsertShiftDirection shiftDirection)
        {
            if (shiftDirection == InsertShiftDirection.Down)
                Shift(c => c.Column >= C1 && c.Column <= C2 && c.Row >= R1, RowCount, 0);
            else
                Shift(c => c.Row >= R1 && c.Row <= R2 && c.Column >= C1, 0, ColumnCount);
            Set.Changed();
        }

        /// <summary>Moves the cells that match by the given rows and columns (formulas are moved as they are).</summary>
        private void Shift(Func<Cell, bool> which, int rows, int columns)
        {
            var moved = Sheet.Cells_.Values.Where(which).ToList();
            foreach (var c in moved) Sheet.Cells_.Remove(SpreadsheetGear.Worksheet.Key(c.Row, c.Column));
            foreach (var c in moved)
            {
                c.Row += rows; c.Column += columns;
                if (c.Row <= Set.MaxRows - 1 && c.Column <= Set.MaxColumns - 1) Sheet.Cells_[SpreadsheetGear.Worksheet.Key(c.Row, c.Column)] = c;
            }
        }

        public IRange EntireColumn => new Range(Sheet, 0, C1, Set.MaxRows - 1, C2);
        public IRange EntireRow => new Range(Sheet, R1, 0, R2, Set.MaxColumns - 1);
        public void FillDown() => Fill(this[0, 0, 0, ColumnCount - 1], 1, 0);
        public void FillUp() => Fill(this[RowCount - 1, 0, RowCount - 1, ColumnCount - 1], 1, 0);
        public void FillRight() => Fill(this[0, 0, RowCount - 1, 0], 0, 1);
        public void FillLeft() => Fill(this[0, ColumnCount - 1, RowCount - 1, ColumnCount - 1], 0, 1);

        private void Fill(IRange source, int byRow, int byColumn)
        {
            for (int r = 0; r < (byRow == 1 ? RowCount : 1); r++)
                for (int c = 0; c < (byColumn == 1 ? ColumnCount : 1); c++)
                    source.Copy(this[r, c]);
        }

        public IRange Find(object what, IRange after, FindLookIn lookIn, LookAt lookAt, SearchOrder searchOrder, SearchDirection searchDirection, bool matchCase)
        {
            string text = Convert.ToString(what, CultureInfo.InvariantCulture);
            var cmp = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            var cells = AllCells(false).Where(c => !c.IsBlank);
            cells = searchOrder == SearchOrder.ByRows ? cells.OrderBy(c => c.Row).ThenBy(c => c.Column) : cells.OrderBy(c => c.Column).ThenBy(c => c.Row);
            var list = cells.ToList();
            if (searchDirection == SearchDirection.Previous) list.Reverse();
            var a = after as Range;
            int start = a == null ? 0 : list.FindIndex(c => c.Row == a.R1 && c.Column == a.C1) + 1;
            for (int i = 0; i < list.Count; i++)
            {
                var c = list[(start + i) % list.Count];
                string s = lookIn == FindLookIn.Formulas && c.Formula != null ? c.Formula : SpreadsheetGear.Formula.Text(SpreadsheetGear.Formula.CellValue(Sheet, c), c.Style?.NumberFormat);
                if (lookAt == LookAt.Whole ? string.Equals(s, text, cmp) : s.IndexOf(text, cmp) >= 0)
                    return new Range(Sheet, c.Row, c.Column, c.Row, c.Column);
            }
            return null;
        }

        public IFont Font => Style.Font;
        public IFormatConditions FormatConditions => FormatConditionList.Empty;

        public string Formula
        {
            get { var c = First(false); return c == null ? "" : c.Formula ?? Convert.ToString(c.Value, Set.Culture) ?? ""; }
            set
            {
                foreach (var c in AllCells(true))
                {
                    if (value != null && value.StartsWith("=") && value.Length > 1) { c.Formula = value; c.Value = null; c.ResultGeneration = -1; }
                    else { c.Formula = null; c.Value = SpreadsheetGear.Formula.Parse(value, Set.Culture); }
                }
                Set.Changed();
            }
        }

        /// <summary>
        /// Setting FormulaArray writes an ordinary formula into each cell in this stub, unlike
        /// SpreadsheetGear, which enters one array formula across the range.
        /// </summary>
        public string FormulaArray { get => Formula; set => Formula = value; }

        /// <summary>
        /// relativeTo is ignored, and R1C1 output is always absolute. With external set, only the
        /// quoted sheet name is prefixed, whereas SpreadsheetGear also puts the workbook name in
        /// brackets and leaves out the quotes unless the name needs them.
        /// </summary>
        public string GetAddress(bool rowAbsolute, bool columnAbsolute, ReferenceStyle referenceStyle, bool external, IRange relativeTo)
        {
            string Cell(int r, int c) => referenceStyle == ReferenceStyle.R1C1
                ? "R" + (r + 1) + "C" + (c + 1)
                : (columnAbsolute ? "$" : "") + SpreadsheetGear.Formula.ColumnName(c) + (rowAbsolute ? "$" : "") + (r + 1);
            string address = Cell(R1, C1) + (R1 == R2 && C1 == C2 ? "" : ":" + Cell(R2, C2));
            return external ? "'" + Sheet.Name + "'!" + address : address;
        }

        public ICharacters GetCharacters(int start, int length) => new Characters(Style.Font, Text.Substring(Math.Min(start, Text.Length), Math.Max(0, Math.Min(length, Text.Length - start))));
        /// <summary>
        /// Always false here, since array formulas are not kept.
        /// </summary>
        public bool HasArray => false;
        public bool HasFormula => First(false)?.Formula != null;
        public bool HasFormulaDefined => true;
        public bool HasValidation => First(false)?.Validation?.Type > ValidationType.None;
        public double Height { get { double h = 0; for (int r = R1; r <= R2 && r < R1 + 10000; r++) h += Sheet.HiddenRows.Contains(r) ? 0 : Sheet.RowHeights.TryGetValue(r, out var v) ? v : 15; return h; } }

        public bool Hidden
        {
            get => IsEntireRows || !IsEntireColumns && Sheet.HiddenRows.Contains(R1) ? Sheet.HiddenRows.Contains(R1) : Sheet.HiddenColumns.Contains(C1);
            set
            {
                var set = IsEntireColumns ? Sheet.HiddenColumns : Sheet.HiddenRows;
                int from = IsEntireColumns ? C1 : R1, to = IsEntireColumns ? C2 : R2;
                for (int i = from; i <= to; i++) { if (value) set.Add(i); else set.Remove(i); }
            }
        }

        public HAlign HorizontalAlignment { get => StyleOrDefault.HorizontalAlignment; set { foreach (var c in AllCells(true)) c.GetStyle().HorizontalAlignment = value; } }
        public bool HorizontalAlignmentDefined => true;
        public IHyperlinks Hyperlinks => new HyperlinkList(this);
        public int IndentLevel { get => StyleOrDefault.IndentLevel; set => Style.IndentLevel = value; }
        public IInterior Interior => Style.Interior;

        public IRange Intersect(IRange range)
        {
            var o = (Range)range;
            if (o.Sheet != Sheet || o.R1 > R2 || o.R2 < R1 || o.C1 > C2 || o.C2 < C1) return null;
            return new Range(Sheet, Math.Max(R1, o.R1), Math.Max(C1, o.C1), Math.Min(R2, o.R2), Math.Min(C2, o.C2));
        }

        public bool IsEntireColumns => R1 == 0 && R2 == Set.MaxRows - 1;
        public bool IsEntireRows => C1 == 0 && C2 == Set.MaxColumns - 1;
        public bool Locked { get => StyleOrDefault.Locked; set { foreach (var c in AllCells(true)) c.GetStyle().Locked = value; } }
        public bool LockedDefined => true;
        public void Merge() { UnMerge(); Sheet.Merged.Add(this); }
        public IRange MergeArea => Sheet.Merged.FirstOrDefault(m => m.Intersect(this) != null) ?? this;
        public bool MergeCells { get => Sheet.Merged.Any(m => m.Intersect(this) != null); set { if (value) Merge(); else UnMerge(); } }
        public string NumberFormat { get => StyleOrDefault.NumberFormat; set { foreach (var c in AllCells(true)) c.GetStyle().NumberFormat = value; } }
        public bool NumberFormatDefined => true;

        /// <summary>
        /// This classification works only by looking for characters in the format string, so date,
        /// time, percent and scientific formats come out as Number or None. SpreadsheetGear reports
        /// those as separate kinds.
        /// </summary>
        public NumberFormatType NumberFormatType
        {
            get
            {
                string f = NumberFormat;
                if (f == "General") return NumberFormatType.General;
                if (f == "@") return NumberFormatType.Text;
                if (f.IndexOfAny("$€£¤".ToCharArray()) >= 0) return NumberFormatType.Currency;
                return f.IndexOfAny("0#".ToCharArray()) >= 0 ? NumberFormatType.Number : NumberFormatType.None;
            }
        }

        public IRange Offset(int rowOffset, int columnOffset) => new Range(Sheet, R1 + rowOffset, C1 + columnOffset, R2 + rowOffset, C2 + columnOffset);
        public int Orientation { get => StyleOrDefault.Orientation; set => Style.Orientation = value; }
        public bool OrientationDefined => true;
        /// <summary>
        /// OutlineLevel and ShowDetail live on each Range object and start again at 1 and true on
        /// every new range. In SpreadsheetGear they reflect the rows' or columns' outline state on
        /// the worksheet.
        /// </summary>
        public int OutlineLevel { get; set; } = 1;
        public int Row => R1;
        public int RowCount => R2 - R1 + 1;
        public double RowHeight { get => Sheet.RowHeights.TryGetValue(R1, out var h) ? h : 15; set { for (int r = R1; r <= R2; r++) Sheet.RowHeights[r] = value; } }
        public bool RowHeightDefined => true;
        public IRange Rows => new Range(Sheet, R1, C1, R2, C2, 1);
        public bool ShowDetail { get; set; } = true;

        /// <summary>Sorts the rows (or columns) of the range by the keys' values, numbers before text.</summary>
        public void Sort(SortOrientation orientation, bool matchCase, params SortKey[] keys)
        {
            bool rows = orientation == SortOrientation.Rows;
            int count = rows ? RowCount : ColumnCount;
            var lines = Enumerable.Range(0, count).Select(i => AllCells(false).Where(c => (rows ? c.Row - R1 : c.Column - C1) == i).ToList()).ToList();
            object KeyValue(List<Cell> line, SortKey k) => line.Where(c => (rows ? c.Column - C1 : c.Row - R1) == k.Key).Select(c => SpreadsheetGear.Formula.CellValue(Sheet, c)).FirstOrDefault();
            var comparer = Comparer<object>.Create((a, b) =>
            {
                if (a is double x && b is double y) return x.CompareTo(y);
                if (a is double) return -1;
                if (b is double) return 1;
                return string.Compare(Convert.ToString(a), Convert.ToString(b), matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
            });
            IOrderedEnumerable<List<Cell>> sorted = null;
            foreach (var k in keys)
            {
                Func<List<Cell>, object> key = line => KeyValue(line, k);
                bool desc = k.Order == SortOrder.Descending;
                sorted = sorted == null ? (desc ? lines.OrderByDescending(key, comparer) : lines.OrderBy(key, comparer))
                                        : (desc ? sorted.ThenByDescending(key, comparer) : sorted.ThenBy(key, comparer));
            }
            if (sorted == null) return;
            var order = sorted.ToList();
            foreach (var c in lines.SelectMany(l => l)) Sheet.Cells_.Remove(SpreadsheetGear.Worksheet.Key(c.Row, c.Column));
            for (int i = 0; i < order.Count; i++)
                foreach (var c in order[i])
                {
                    if (rows) c.Row = R1 + i; else c.Column = C1 + i;
                    Sheet.Cells_[SpreadsheetGear.Worksheet.Key(c.Row, c.Column)] = c;
                }
            Set.Changed();
        }

        public string Text { get { var c = First(false); return c == null ? "" : SpreadsheetGear.Formula.Text(SpreadsheetGear.Formula.CellValue(Sheet, c), c.Style?.NumberFormat); } }
        public void UnMerge() => Sheet.Merged.RemoveAll(m => m.Intersect(this) != null);
        /// <summary>
        /// Returns the smallest rectangle that covers both ranges in this stub, unlike
        /// SpreadsheetGear, which returns separate areas and so leaves out the cells between ranges
        /// that do not touch.
        /// </summary>
        public IRange Union(IRange range) { var o = (Range)range; return new Range(Sheet, Math.Min(R1, o.R1), Math.Min(C1, o.C1), Math.Max(R2, o.R2), Math.Max(C2, o.C2)); }
        public IValidation Validation { get { var c = First(true); return c.Validation ?? (c.Validation = new Validation()); } }

        public object Value
        {
            get
            {
                if (R1 == R2 && C1 == C2) { var c = First(false); return c == null ? null : SpreadsheetGear.Formula.CellValue(Sheet, c); }
                var values = new object[RowCount, ColumnCount];
                foreach (var c in AllCells(false)) values[c.Row - R1, c.Column - C1] = SpreadsheetGear.Formula.CellValue(Sheet, c);
                return values;
            }
            set
            {
                if (value is object[,] array)
                {
                    for (int r = 0; r < array.GetLength(0) && r < RowCount; r++)
                        for (int c = 0; c < array.GetLength(1) && c < ColumnCount; c++)
                            SetCell(Sheet.GetCell(R1 + r, C1 + c, true), array[r, c]);
                }
                else
                    foreach (var c in AllCells(true)) SetCell(c, value);
                Set.Changed();
            }
        }

        private static void SetCell(Cell cell, object value)
        {
            cell.Formula = null;
            cell.Value = value is DateTime d ? d.ToOADate() : value is IConvertible && !(value is string) && !(value is bool) && !(value is Enum) ? Convert.ToDouble(value) : value;
        }

        public ValueType ValueType
        {
            get
            {
                var v = Value;
                return v == null ? ValueType.Empty : v is double ? ValueType.Number : v is bool ? ValueType.Logical : v is ValueError ? ValueType.Error : ValueType.Text;
            }
        }

        public VAlign VerticalAlignment { get => StyleOrDefault.VerticalAlignment; set { foreach (var c in AllCells(true)) c.GetStyle().VerticalAlignment = value; } }
        public bool VerticalAlignmentDefined => true;
        public double Width { get { double w = 0; for (int c = C1; c <= C2 && c < C1 + 1000; c++) w += Sheet.HiddenColumns.Contains(c) ? 0 : (Sheet.ColumnWidths.TryGetValue(c, out var v) ? v : 8.43) * 7.5 * 0.75; return w; } }
        public IWorkbookSet WorkbookSet => Set;
        public IWorksheet Worksheet => Sheet;
        public bool WrapText { get => StyleOrDefault.WrapText; set { foreach (var c in AllCells(true)) c.GetStyle().WrapText = value; } }
        public bool WrapTextDefined => true;

        public override bool Equals(object obj) => obj is Range o && o.Sheet == Sheet && o.R1 == R1 && o.C1 == C1 && o.R2 == R2 && o.C2 == C2;
        public override int GetHashCode() => R1 * 31 + C1;
    }
}
