// Stand-in for the Excel object model (Microsoft.Office.Interop.Excel): what a range's format and the sheet's layout hold.
// Fonts, fills, borders, alignment, indent, orientation, wrapping and locking are kept per cell: a range reads the value its
// cells share, DBNull (Excel's Null) when they differ, Excel's default for cells never formatted. A border edge set on a
// range is held on each of its cells. Column widths, row heights and hidden rows and columns are kept per sheet; AutoFit
// sizes columns to their longest text (in characters, the unit of ColumnWidth) and rows to their number of lines. Merged
// areas are kept per sheet. Positions in points come from the widths and heights (a character is 7 pixels at 96 dpi).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Microsoft.Office.Interop.Excel
{
    public partial class Worksheet
    {
        internal const int MaxRows = 1048576, MaxColumns = 16384;
        internal readonly HashSet<int> HiddenRows = new HashSet<int>(), HiddenColumns = new HashSet<int>();
        internal readonly Dictionary<int, double> ColumnWidths = new Dictionary<int, double>(), RowHeights = new Dictionary<int, double>();
        internal readonly List<Range> MergedAreas = new List<Range>();
        internal const double StandardWidth = 8.43;

        internal double ColumnWidthOf(int column) => ColumnWidths.TryGetValue(column, out var w) ? w : StandardWidth;
        internal double RowHeightOf(int row) => RowHeights.TryGetValue(row, out var h) ? h : StandardHeight;
        /// <summary>A width in characters as points: 7 pixels a character and 5 of padding, at 0.75 points a pixel.</summary>
        internal static double WidthPoints(double characters) => characters <= 0 ? 0 : (Math.Round(characters * 7) + 5) * 0.75;

        /// <summary>Points across columns first..last (hidden columns take none).</summary>
        internal double ColumnPoints(int first, int last)
        {
            double points = (last - first + 1) * WidthPoints(StandardWidth);
            foreach (var c in ColumnWidths.Keys.Union(HiddenColumns).Where(c => c >= first && c <= last))
                points += (HiddenColumns.Contains(c) ? 0 : WidthPoints(ColumnWidthOf(c))) - WidthPoints(StandardWidth);
            return points;
        }

        /// <summary>Points down rows first..last (hidden rows take none).</summary>
        internal double RowPoints(int first, int last)
        {
            double points = (last - first + 1) * StandardHeight;
            foreach (var r in RowHeights.Keys.Union(HiddenRows).Where(r => r >= first && r <= last))
                points += (HiddenRows.Contains(r) ? 0 : RowHeightOf(r)) - StandardHeight;
            return points;
        }
    }

    internal partial class Cell
    {
        /// <summary>Format values by name ("Font.Bold", "Interior.Color", "Borders[9].LineStyle", "Locked"); absent ones are Excel's defaults.</summary>
        public Dictionary<string, object> Formats;
    }

    public partial class Range
    {
        private bool AllRows => _kind == Kind.Rows || (C1 == 1 && C2 == Worksheet.MaxColumns);
        private bool AllColumns => _kind == Kind.Columns || (R1 == 1 && R2 == Worksheet.MaxRows);

        /// <summary>The value the cells share under that name, DBNull when they differ, the default for cells that have none.</summary>
        internal object GetFormat(string name, object fallback)
        {
            object shared = null;
            bool first = true;
            foreach (var (r, c) in Positions())
            {
                var cell = Get(r, c, false);
                var value = cell?.Formats != null && cell.Formats.TryGetValue(name, out var v) ? v : fallback;
                if (first) { shared = value; first = false; }
                else if (!Equals(shared, value)) return DBNull.Value;
            }
            return shared;
        }

        /// <summary>Sets the format value on every cell; enumerations are held as the numbers COM hands out.</summary>
        internal void SetFormat(string name, object value)
        {
            if (value is Enum) value = Convert.ToInt32(value);
            Write(null, (cell, _) => (cell.Formats ??= new Dictionary<string, object>())[name] = value);
        }

        private object Format(object fallback, [CallerMemberName] string name = null) => GetFormat(name, fallback);

        public dynamic Font => new Font(this);
        public dynamic Interior => new Interior(this);
        public dynamic Borders => new Borders(this);
        public dynamic HorizontalAlignment { get => Format((int)XlHAlign.xlHAlignGeneral); set => SetFormat(nameof(HorizontalAlignment), (object)value); }
        public dynamic VerticalAlignment { get => Format((int)XlVAlign.xlVAlignBottom); set => SetFormat(nameof(VerticalAlignment), (object)value); }
        public dynamic IndentLevel { get => Format(0); set => SetFormat(nameof(IndentLevel), (object)Convert.ToInt32(value)); }
        /// <summary>Text orientation in degrees; xlHorizontal (-4128) when not turned.</summary>
        public dynamic Orientation { get => Format(-4128); set => SetFormat(nameof(Orientation), (object)Convert.ToInt32(value)); }
        public dynamic WrapText { get => Format(false); set => SetFormat(nameof(WrapText), (object)Convert.ToBoolean(value)); }
        public dynamic Locked { get => Format(true); set => SetFormat(nameof(Locked), (object)Convert.ToBoolean(value)); }

        /// <summary>Whole rows or columns: whether they are all hidden. Excel answers only for whole rows or columns.</summary>
        public dynamic Hidden
        {
            get
            {
                if (AllColumns) return Enumerable.Range(C1, C2 - C1 + 1).All(Worksheet.HiddenColumns.Contains);
                if (AllRows) return Enumerable.Range(R1, R2 - R1 + 1).All(Worksheet.HiddenRows.Contains);
                throw new System.Runtime.InteropServices.COMException("Unable to get the Hidden property of the Range class");
            }
            set
            {
                bool hide = Convert.ToBoolean(value);
                var (set, first, last) = AllColumns ? (Worksheet.HiddenColumns, C1, C2) : AllRows ? (Worksheet.HiddenRows, R1, R2)
                    : throw new System.Runtime.InteropServices.COMException("Unable to set the Hidden property of the Range class");
                for (int i = first; i <= last; i++) { if (hide) set.Add(i); else set.Remove(i); }
            }
        }

        /// <summary>The width of the range's columns in characters, or null when they differ.</summary>
        public dynamic ColumnWidth
        {
            get { var w = Worksheet.ColumnWidthOf(C1); return Enumerable.Range(C1, C2 - C1 + 1).All(c => Worksheet.ColumnWidthOf(c) == w) ? (object)w : null; }
            set { for (int c = C1; c <= C2; c++) Worksheet.ColumnWidths[c] = Convert.ToDouble(value); }
        }

        /// <summary>The height of the range's rows in points, or null when they differ.</summary>
        public dynamic RowHeight
        {
            get { var h = Worksheet.RowHeightOf(R1); return Enumerable.Range(R1, Math.Min(R2, R1 + 9999) - R1 + 1).All(r => Worksheet.RowHeightOf(r) == h) ? (object)h : null; }
            set { for (int r = R1; r <= Math.Min(R2, R1 + 9999); r++) Worksheet.RowHeights[r] = Convert.ToDouble(value); }
        }

        public dynamic Left => Worksheet.ColumnPoints(1, C1 - 1);
        public dynamic Top => Worksheet.RowPoints(1, R1 - 1);
        public dynamic Width => Worksheet.ColumnPoints(C1, C2);
        public dynamic Height => Worksheet.RowPoints(R1, R2);

        /// <summary>Whole columns take the width of their longest text, whole rows the height of their most lines.</summary>
        public dynamic AutoFit()
        {
            if (!AllColumns && !AllRows)
                throw new System.Runtime.InteropServices.COMException("AutoFit method of Range class failed");
            var texts = Worksheet.CellStore.Where(kv => Contains(kv.Key) && kv.Value.Value != null)
                .Select(kv => (kv.Key, Text: Convert.ToString(kv.Value.Value, System.Globalization.CultureInfo.CurrentCulture))).ToList();
            if (AllColumns)
                for (int c = C1; c <= C2; c++)
                {
                    var longest = texts.Where(t => t.Key.Column == c).Select(t => t.Text.Split('\n').Max(l => l.Length)).DefaultIfEmpty(-1).Max();
                    if (longest < 0) Worksheet.ColumnWidths.Remove(c); else Worksheet.ColumnWidths[c] = longest;
                }
            else
                for (int r = R1; r <= Math.Min(R2, R1 + 9999); r++)
                {
                    var lines = texts.Where(t => t.Key.Row == r).Select(t => t.Text.Split('\n').Length).DefaultIfEmpty(1).Max();
                    Worksheet.RowHeights[r] = lines * Worksheet.StandardHeight;
                }
            return true;
        }

        /// <summary>True when all the range's cells are merged, false when none is, DBNull when some are.</summary>
        public dynamic MergeCells
        {
            get
            {
                int merged = Positions().Count(p => Worksheet.MergedAreas.Any(a => a.Contains(p)));
                return merged == 0 ? false : merged == Positions().Count() ? (object)true : DBNull.Value;
            }
            set
            {
                Worksheet.MergedAreas.RemoveAll(a => a.R1 <= R2 && a.R2 >= R1 && a.C1 <= C2 && a.C2 >= C1);
                if (Convert.ToBoolean(value) && (R1 != R2 || C1 != C2)) Worksheet.MergedAreas.Add(new Range(Worksheet, R1, C1, R2, C2));
            }
        }

        /// <summary>The merged area holding the range's first cell, or that cell.</summary>
        public Range MergeArea => Worksheet.MergedAreas.FirstOrDefault(a => a.Contains((R1, C1))) ?? new Range(Worksheet, R1, C1, R1, C1);
    }

    /// <summary>Format values of a range's cells under one prefix.</summary>
    public abstract class CellFormatPart
    {
        private readonly Range _range;
        private readonly string _prefix;

        internal CellFormatPart(Range range, string prefix) { _range = range; _prefix = prefix; }

        protected object Get(object fallback, [CallerMemberName] string name = null) => _range.GetFormat(_prefix + name, fallback);

        protected void Set(object value, [CallerMemberName] string name = null) => _range.SetFormat(_prefix + name, value);

        /// <summary>The colour shown when no colour is set, and the index a part has when never set.</summary>
        protected abstract double NoColour { get; }
        protected virtual int NoIndex => (int)XlColorIndex.xlColorIndexAutomatic;

        /// <summary>Color and ColorIndex go together: an index takes its palette colour, a colour the nearest palette index.</summary>
        public dynamic Color
        {
            get => Get(NoColour);
            set
            {
                var ole = Convert.ToDouble(value);
                Set(ole);
                var palette = Palette();
                Set(Enumerable.Range(1, palette.Length).OrderBy(i => Distance(palette[i - 1], ole)).First(), nameof(ColorIndex));
            }
        }

        public dynamic ColorIndex
        {
            get => Get(NoIndex);
            set
            {
                int index = Convert.ToInt32(value);
                Set(index);
                var palette = Palette();
                Set(index > 0 ? palette[index - 1] : NoColour, nameof(Color));
            }
        }

        private double[] Palette()
        {
            var all = (Array)_range.Worksheet.Parent.Colors[Type.Missing];
            return all.Cast<object>().Select(Convert.ToDouble).ToArray();
        }

        private static double Distance(double a, double b)
        {
            int x = (int)a, y = (int)b;
            int dr = (x & 0xFF) - (y & 0xFF), dg = ((x >> 8) & 0xFF) - ((y >> 8) & 0xFF), db = ((x >> 16) & 0xFF) - ((y >> 16) & 0xFF);
            return dr * dr + dg * dg + db * db;
        }
    }

    public partial class Font : CellFormatPart
    {
        internal Font(Range range) : base(range, "Font.") { }
        protected override double NoColour => 0;
        public dynamic Bold { get => Get(false); set => Set((object)value); }
        public dynamic Italic { get => Get(false); set => Set((object)value); }
        public dynamic Strikethrough { get => Get(false); set => Set((object)value); }
        public dynamic Underline { get => Get((int)XlUnderlineStyle.xlUnderlineStyleNone); set => Set((object)value); }
        public dynamic Name { get => Get("Calibri"); set => Set((object)value); }
        public dynamic Size { get => Get(11.0); set => Set((object)Convert.ToDouble(value)); }
    }

    public partial class Interior : CellFormatPart
    {
        internal Interior(Range range) : base(range, "Interior.") { }
        protected override double NoColour => 16777215;
        protected override int NoIndex => (int)XlColorIndex.xlColorIndexNone;
        public dynamic Pattern { get => Get((int)Constants.xlNone); set => Set((object)value); }
        public dynamic PatternColor { get => Get(0.0); set => Set((object)Convert.ToDouble(value)); }
        public dynamic PatternColorIndex { get => Get((int)XlColorIndex.xlColorIndexAutomatic); set => Set((object)value); }
        /// <summary>The stand-in keeps no gradient fills.</summary>
        public dynamic Gradient => null;
    }

    public partial class Border : CellFormatPart
    {
        internal Border(Range range, XlBordersIndex index) : base(range, "Borders[" + (int)index + "].") { }
        protected override double NoColour => 0;
        public dynamic LineStyle { get => Get((int)XlLineStyle.xlLineStyleNone); set => Set((object)value); }
        public dynamic Weight { get => Get((int)XlBorderWeight.xlThin); set => Set((object)value); }
    }
}
