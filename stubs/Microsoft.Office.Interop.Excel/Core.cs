// Stand-in for the Excel object model (Microsoft.Office.Interop.Excel): a plain in-memory Application with workbooks,
// worksheets, names and ranges holding values, formulas and number formats. Excel itself is not rebuilt: formulas in
// cells are kept as text, not calculated; Evaluate computes only what Evaluate.cs names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>A COM parameterised property (Range[...], Offset[...], Characters[...]) read through an indexer.</summary>
    public sealed class IndexedProperty<T>
    {
        private readonly Func<object, object, T> _get;
        internal IndexedProperty(Func<object, object, T> get) { _get = get; }
        public T this[object first, object second = null] => _get(first, second);
    }

    /// <summary>The plain collection behind Workbooks, Sheets, Names and the like: 1-based Item, or by name.</summary>
    public class Collection<T> : IEnumerable where T : class
    {
        internal readonly List<T> Items = new List<T>();
        internal Func<T, string> KeyOf = t => null;
        public int Count => Items.Count;
        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public T this[object index] => Item(index);
        /// <summary>
        /// An unknown name throws ArgumentException and a bad number throws
        /// ArgumentOutOfRangeException in this stub, while Excel's interop throws a COMException
        /// for both.
        /// </summary>
        public T Item(object index) => index is string s
            ? Items.FirstOrDefault(i => string.Equals(KeyOf(i), s, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException(s)
            : Items[Convert.ToInt32(index) - 1];
        public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
    }

    public partial interface _Application
    {
        dynamic ActiveSheet { get; }
        Workbook ActiveWorkbook { get; }
        dynamic Selection { get; }
    }

    public partial interface _Workbook
    {
        Application Application { get; }
        Sheets Worksheets { get; }
        Sheets Sheets { get; }
        void Activate();
        void Save();
        void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null);
    }

    public partial interface _Worksheet
    {
        Range get_Range(object Cell1, object Cell2 = null);
    }

    public partial interface _Chart
    {
        dynamic SeriesCollection(params object[] args);
    }

    public partial interface _OLEObject
    {
        dynamic progID { get; }
    }

    public partial class Chart : _Chart { }

    public partial class OLEObject : _OLEObject
    {
        public dynamic progID { get; set; }
    }

    public partial interface Application : _Application
    {
        Application Application { get; }
        Workbooks Workbooks { get; }
        Workbook ActiveWorkbook { get; }
        dynamic ActiveSheet { get; }
        Range ActiveCell { get; }
        dynamic Selection { get; }
        Window ActiveWindow { get; }
        string Version { get; set; }
        int Build { get; set; }
        string Name { get; }
        string UserName { get; set; }
        XlCalculation Calculation { get; set; }
        bool ScreenUpdating { get; set; }
        bool EnableEvents { get; set; }
        bool DisplayAlerts { get; set; }
        bool Interactive { get; set; }
        dynamic CutCopyMode { get; set; }
        int Hwnd { get; }
        dynamic StatusBar { get; set; }
        void OnKey(string Key, object Procedure = null);
        Workbook Open(string Filename, params object[] rest);
        IndexedProperty<Range> Range { get; }
        Range get_Range(object Cell1, object Cell2 = null);
        void Calculate();
        void CalculateFull();
        dynamic Evaluate(object Name);
        Range Intersect(Range Arg1, Range Arg2, params object[] rest);
        Range Union(Range Arg1, Range Arg2, params object[] rest);
    }

    /// <summary>The in-memory Excel application; the host creates it and hands it to the add-in.</summary>
    public partial class ApplicationClass : Application
    {
        public ApplicationClass() { Workbooks = new Workbooks(this); }
        public Application Application => this;
        public Workbooks Workbooks { get; }
        public Workbook ActiveWorkbook { get; internal set; }
        public dynamic ActiveSheet => ActiveWorkbook?.ActiveSheet;
        public Range ActiveCell => ActiveSheet is Worksheet ws ? ws.ActiveCell : null;
        public dynamic Selection => ActiveSheet is Worksheet ws ? ws.Selection : null;
        public Window ActiveWindow => ActiveWorkbook?.Window;
        public string Version { get; set; } = "16.0";
        public int Build { get; set; } = 0;
        public string Name => "Microsoft Excel";
        public string UserName { get; set; } = Environment.UserName;
        public XlCalculation Calculation { get; set; } = XlCalculation.xlCalculationAutomatic;
        public bool ScreenUpdating { get; set; } = true;
        public bool EnableEvents { get; set; } = true;
        public bool DisplayAlerts { get; set; } = true;
        public bool Interactive { get; set; } = true;
        public dynamic CutCopyMode { get; set; }
        /// <summary>
        /// Always 0 in this stub, while Excel gives the handle of its main window.
        /// </summary>
        public int Hwnd => 0;
        public dynamic StatusBar { get; set; }
        /// <summary>Key bindings set through OnKey: key → macro name ("" or null removes).</summary>
        public Dictionary<string, string> Keys { get; } = new Dictionary<string, string>();
        /// <summary>
        /// In this stub an empty string and null both remove the binding, while in Excel an empty
        /// string disables the key and only an omitted procedure restores its normal action.
        /// </summary>
        public void OnKey(string Key, object Procedure = null) { if (Procedure is string p && p.Length > 0) Keys[Key] = p; else Keys.Remove(Key); }
        public Workbook Open(string Filename, params object[] rest) => Workbooks.Open(Filename);
        public IndexedProperty<Range> Range => new IndexedProperty<Range>(get_Range);
        public Range get_Range(object Cell1, object Cell2 = null) => ((Worksheet)ActiveSheet).get_Range(Cell1, Cell2);
        /// <summary>
        /// Does nothing in this stub, while Excel recalculates the open workbooks.
        /// </summary>
        public void Calculate() { }
        /// <summary>
        /// Also does nothing, while Excel forces a full recalculation of every open workbook.
        /// </summary>
        public void CalculateFull() { }
        /// <summary>Evaluates a formula on the active sheet, as far as Evaluate.cs calculates.</summary>
        public dynamic Evaluate(object Name) => FormulaEvaluator.Evaluate(ActiveSheet as Worksheet, Convert.ToString(Name));
        /// <summary>The cells common to all ranges, or null when they do not overlap.</summary>
        public Range Intersect(Range Arg1, Range Arg2, params object[] rest)
        {
            var r = Arg1;
            foreach (var o in new object[] { Arg2 }.Concat(rest).OfType<Range>())
            {
                // Ranges on different sheets give null in this stub, while Excel's Intersect
                // raises an error for them.
                if (r == null || o.Worksheet != r.Worksheet) return null;
                int r1 = Math.Max(r.R1, o.R1), c1 = Math.Max(r.C1, o.C1), r2 = Math.Min(r.R2, o.R2), c2 = Math.Min(r.C2, o.C2);
                r = r1 > r2 || c1 > c2 ? null : new Range(o.Worksheet, r1, c1, r2, c2);
            }
            return r;
        }
        /// <summary>The ranges together; this stand-in's ranges are rectangles, so the union is the rectangle around them.</summary>
        public Range Union(Range Arg1, Range Arg2, params object[] rest)
        {
            var all = new object[] { Arg1, Arg2 }.Concat(rest).OfType<Range>().ToList();
            // Every range is placed on Arg1's sheet, whatever sheet it belongs to, while Excel's
            // Union raises an error for ranges on different sheets.
            return new Range(Arg1.Worksheet, all.Min(x => x.R1), all.Min(x => x.C1), all.Max(x => x.R2), all.Max(x => x.C2));
        }
    }

    public partial class Workbooks : Collection<Workbook>
    {
        private readonly Application _app;
        internal Workbooks(Application app) { _app = app; KeyOf = w => w.Name; }
        public Workbook Add(object Template = null)
        {
            // The number comes from the current count, so after a close the new name can repeat a
            // book that is still open, while Excel keeps counting up within a session.
            var wb = new Workbook(_app, "Book" + (Items.Count + 1));
            wb.Worksheets.Add();
            Items.Add(wb);
            wb.Activate();
            return wb;
        }
        /// <summary>Opens a workbook by path: a new empty book carrying that name (files are not read).</summary>
        public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null, object Password = null, object WriteResPassword = null, object IgnoreReadOnlyRecommended = null, object Origin = null, object Delimiter = null, object Editable = null, object Notify = null, object Converter = null, object AddToMru = null, object Local = null, object CorruptLoad = null)
        {
            var wb = Add();
            wb.FullName = System.IO.Path.GetFullPath(Filename);
            wb.Name = System.IO.Path.GetFileName(Filename);
            return wb;
        }
    }

    public partial class Workbook : _Workbook
    {
        internal Workbook(Application app, string name)
        {
            Application = app; Name = name; FullName = name;
            Worksheets = new Sheets(this); Names = new Names(this); Window = new Window(this);
        }
        public Application Application { get; }
        public dynamic Parent => Application;
        public string Name { get; set; }
        public string FullName { get; set; }
        public string Path => System.IO.Path.GetDirectoryName(FullName) ?? "";
        public Sheets Worksheets { get; }
        public Sheets Sheets => Worksheets;
        public Names Names { get; }
        public Window Window { get; }
        public Microsoft.Office.Core.SensitivityLabel SensitivityLabel { get; } = new Microsoft.Office.Core.SensitivityLabel();
        public dynamic ActiveSheet { get; internal set; }
        public bool Saved { get; set; } = true;
        public bool ReadOnly { get; set; }
        public bool IsAddin { get; set; }
        public void Activate() => ((ApplicationClass)Application).ActiveWorkbook = this;
        public void Save() { Saved = true; AfterSave?.Invoke(true); }
        /// <summary>
        /// Only renames the book and marks it saved: no file is written and the remaining arguments
        /// are ignored, while Excel saves the file under the new name.
        /// </summary>
        public void SaveAs(object Filename = null, params object[] rest) { FullName = Convert.ToString(Filename); Name = System.IO.Path.GetFileName(FullName); Saved = true; }
        /// <summary>
        /// Empty in this stub, while Excel writes a copy of the workbook to the given file.
        /// </summary>
        public void SaveCopyAs(object Filename = null) { }
        /// <summary>
        /// SaveChanges and Filename are ignored, so the book is dropped unsaved and without a
        /// prompt, while Excel saves or asks as SaveChanges and DisplayAlerts direct.
        /// </summary>
        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null)
        {
            Application.Workbooks.Items.Remove(this);
            if (Application.ActiveWorkbook == this) ((ApplicationClass)Application).ActiveWorkbook = Application.Workbooks.Items.LastOrDefault();
        }

        /// <summary>A reference as text: "Sheet!A1", "'My sheet'!A:A", "A1" on the active sheet, or a defined name.</summary>
        internal Range Resolve(string reference)
        {
            if (string.IsNullOrEmpty(reference)) return null;
            var bang = reference.LastIndexOf('!');
            var sheet = bang < 0 ? ActiveSheet as Worksheet : Worksheets.Item(reference.Substring(0, bang).TrimStart('=').Trim('\'').Replace("''", "'"));
            return sheet?.get_Range(bang < 0 ? reference : reference.Substring(bang + 1));
        }
    }

    public partial class Sheets : Collection<object>
    {
        private readonly Workbook _book;
        internal Sheets(Workbook book) { _book = book; KeyOf = s => ((dynamic)s).Name; }
        public Worksheet Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            // Before, After, Count and Type are ignored and the sheet goes last, while Excel
            // inserts it before the active sheet by default.
            var n = Items.Count + 1;
            while (Items.Any(s => ((dynamic)s).Name == "Sheet" + n)) n++;
            var ws = new Worksheet(_book, "Sheet" + n);
            Items.Add(ws);
            ws.Activate();
            return ws;
        }
        public new dynamic Item(object index) => base.Item(index);
        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public new dynamic this[object index] => Item(index);
    }

    internal partial class Cell
    {
        public object Value, Formula, NumberFormat = "General";
    }

    public partial class Worksheet : _Worksheet
    {
        internal readonly Dictionary<(int Row, int Column), Cell> CellStore = new Dictionary<(int, int), Cell>();
        internal Worksheet(Workbook book, string name)
        {
            Parent = book; Name = name; Names = new Names(book);
            ActiveCell = Selection = new Range(this, 1, 1, 1, 1);
        }
        public Workbook Parent { get; }
        public Application Application => Parent.Application;
        public string Name { get; set; }
        /// <summary>
        /// Follows Name in this stub, renames included, while Excel keeps a code name separate from
        /// the tab name.
        /// </summary>
        public string CodeName => Name;
        public int Index => Parent.Worksheets.Items.IndexOf(this) + 1;
        public Names Names { get; }
        public XlSheetVisibility Visible { get; set; } = XlSheetVisibility.xlSheetVisible;
        public bool ProtectContents { get; private set; }
        public Range ActiveCell { get; internal set; }
        public dynamic Selection { get; internal set; }
        public Range Cells => new Range(this, 1, 1, 1048576, 16384);
        public Range Rows => Cells.Rows;
        public Range Columns => Cells.Columns;
        public Range UsedRange => CellStore.Count == 0 ? new Range(this, 1, 1, 1, 1)
            : new Range(this, CellStore.Keys.Min(k => k.Row), CellStore.Keys.Min(k => k.Column), CellStore.Keys.Max(k => k.Row), CellStore.Keys.Max(k => k.Column));
        public IndexedProperty<Range> Range => new IndexedProperty<Range>(get_Range);
        /// <summary>An A1 address ("B2", "A1:C3", "$A$1") or two corner cells/ranges.</summary>
        public Range get_Range(object Cell1, object Cell2 = null)
        {
            var a = Cell1 as Range ?? Parse(Convert.ToString(Cell1));
            if (Cell2 == null || Cell2 == Type.Missing) return a;
            var b = Cell2 as Range ?? Parse(Convert.ToString(Cell2));
            return new Range(this, Math.Min(a.R1, b.R1), Math.Min(a.C1, b.C1), Math.Max(a.R2, b.R2), Math.Max(a.C2, b.C2));
        }
        /// <summary>Cells ("B2", "A1:C3"), whole columns ("A:C"), whole rows ("1:3"), or a name of the sheet or the book.</summary>
        private Range Parse(string address)
        {
            var a = address.Replace("$", "");
            var m = Regex.Match(a, @"^([A-Za-z]{1,3})(\d+)(?::([A-Za-z]{1,3})(\d+))?$");
            if (m.Success)
            {
                int r1 = int.Parse(m.Groups[2].Value), c1 = ColumnNumber(m.Groups[1].Value);
                int r2 = m.Groups[3].Success ? int.Parse(m.Groups[4].Value) : r1, c2 = m.Groups[3].Success ? ColumnNumber(m.Groups[3].Value) : c1;
                return new Range(this, Math.Min(r1, r2), Math.Min(c1, c2), Math.Max(r1, r2), Math.Max(c1, c2));
            }
            if ((m = Regex.Match(a, @"^([A-Za-z]{1,3}):([A-Za-z]{1,3})$")).Success)
            {
                int c1 = ColumnNumber(m.Groups[1].Value), c2 = ColumnNumber(m.Groups[2].Value);
                return new Range(this, 1, Math.Min(c1, c2), 1048576, Math.Max(c1, c2));
            }
            if ((m = Regex.Match(a, @"^(\d+):(\d+)$")).Success)
            {
                int r1 = int.Parse(m.Groups[1].Value), r2 = int.Parse(m.Groups[2].Value);
                return new Range(this, Math.Min(r1, r2), 1, Math.Max(r1, r2), 16384);
            }
            var name = Names.Items.Concat(Parent.Names.Items).FirstOrDefault(n => string.Equals(n.Name, address, StringComparison.OrdinalIgnoreCase));
            return name?.RefersToRange ?? throw new ArgumentException("Not a reference: " + address);
        }
        internal static int ColumnNumber(string letters) => letters.ToUpperInvariant().Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1);
        internal static string ColumnLetters(int column) { var s = ""; for (; column > 0; column = (column - 1) / 26) s = (char)('A' + (column - 1) % 26) + s; return s; }
        public void Activate() { Parent.ActiveSheet = this; Parent.Activate(); }
        public void Select(object Replace = null) => Activate();
        /// <summary>
        /// There is no check or prompt, so the last visible sheet can be removed, which Excel
        /// refuses.
        /// </summary>
        public void Delete() { Parent.Worksheets.Items.Remove(this); if (Parent.ActiveSheet == this) Parent.ActiveSheet = Parent.Worksheets.Items.FirstOrDefault(); }
        public void Calculate() { }
        public void Protect(object Password = null, object DrawingObjects = null, object Contents = null, object Scenarios = null, object UserInterfaceOnly = null, params object[] rest) => ProtectContents = !(Contents is bool c) || c;
        /// <summary>
        /// The password is not checked in this stub, while Excel fails to unprotect with a wrong
        /// one.
        /// </summary>
        public void Unprotect(object Password = null) => ProtectContents = false;
        /// <summary>Evaluates a formula on this sheet, as far as Evaluate.cs calculates.</summary>
        public dynamic Evaluate(object Name) => FormulaEvaluator.Evaluate(this, Convert.ToString(Name));
    }

    public partial class Range : IEnumerable
    {
        private enum Kind { Cells, Rows, Columns }
        private readonly Kind _kind;
        internal readonly int R1, C1, R2, C2;
        internal Range(Worksheet sheet, int r1, int c1, int r2, int c2) : this(sheet, r1, c1, r2, c2, Kind.Cells) { }
        private Range(Worksheet sheet, int r1, int c1, int r2, int c2, Kind kind) { Worksheet = sheet; R1 = r1; C1 = c1; R2 = r2; C2 = c2; _kind = kind; }
        public Worksheet Worksheet { get; }
        public dynamic Parent => Worksheet;
        public Application Application => Worksheet.Application;
        public int Row => R1;
        public int Column => C1;
        public int Count => _kind == Kind.Rows ? R2 - R1 + 1 : _kind == Kind.Columns ? C2 - C1 + 1 : (R2 - R1 + 1) * (C2 - C1 + 1);
        public Range Cells => new Range(Worksheet, R1, C1, R2, C2);
        public Range Rows => new Range(Worksheet, R1, C1, R2, C2, Kind.Rows);
        public Range Columns => new Range(Worksheet, R1, C1, R2, C2, Kind.Columns);
        public Range EntireRow => new Range(Worksheet, R1, 1, R2, 16384);
        public Range EntireColumn => new Range(Worksheet, 1, C1, 1048576, C2);
        /// <summary>The stand-in's ranges are rectangles: one area, the range itself.</summary>
        public Areas Areas { get { var areas = new Areas(); areas.Items.Add(this); return areas; } }

        /// <summary>Cells[row, column] relative to this range (1-based); Rows[i] and Columns[i] give a whole row or column of it.</summary>
        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public Range this[object RowIndex, object ColumnIndex = null]
        {
            get
            {
                int i = Convert.ToInt32(RowIndex);
                if (ColumnIndex != null && ColumnIndex != Type.Missing)
                    return new Range(Worksheet, R1 + i - 1, C1 + Convert.ToInt32(ColumnIndex) - 1, R1 + i - 1, C1 + Convert.ToInt32(ColumnIndex) - 1);
                if (_kind == Kind.Rows) return new Range(Worksheet, R1 + i - 1, C1, R1 + i - 1, C2);
                if (_kind == Kind.Columns) return new Range(Worksheet, R1, C1 + i - 1, R2, C1 + i - 1);
                int w = C2 - C1 + 1;
                return new Range(Worksheet, R1 + (i - 1) / w, C1 + (i - 1) % w, R1 + (i - 1) / w, C1 + (i - 1) % w);
            }
        }
        public IEnumerator GetEnumerator()
        {
            for (int i = 1; i <= Count; i++) yield return this[i];
        }

        public IndexedProperty<Range> Offset => new IndexedProperty<Range>(get_Offset);
        public Range get_Offset(object RowOffset = null, object ColumnOffset = null)
        {
            int r = RowOffset == null || RowOffset == Type.Missing ? 0 : Convert.ToInt32(RowOffset), c = ColumnOffset == null || ColumnOffset == Type.Missing ? 0 : Convert.ToInt32(ColumnOffset);
            return new Range(Worksheet, R1 + r, C1 + c, R2 + r, C2 + c);
        }
        public IndexedProperty<Range> Resize => new IndexedProperty<Range>(get_Resize);
        public Range get_Resize(object RowSize = null, object ColumnSize = null)
        {
            int r = RowSize == null || RowSize == Type.Missing ? R2 - R1 + 1 : Convert.ToInt32(RowSize), c = ColumnSize == null || ColumnSize == Type.Missing ? C2 - C1 + 1 : Convert.ToInt32(ColumnSize);
            return new Range(Worksheet, R1, C1, R1 + r - 1, C1 + c - 1);
        }
        public Range get_Range(object Cell1, object Cell2 = null)
        {
            var r = Worksheet.get_Range(Cell1, Cell2);
            return new Range(Worksheet, R1 + r.R1 - 1, C1 + r.C1 - 1, R1 + r.R2 - 1, C1 + r.C2 - 1);
        }

        public string Address => get_Address();
        public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null)
        {
            bool ra = !(RowAbsolute is bool b1) || b1, ca = !(ColumnAbsolute is bool b2) || b2;
            string One(int r, int c) => ReferenceStyle == XlReferenceStyle.xlR1C1 ? (ra ? "R" + r : "R[" + r + "]") + (ca ? "C" + c : "C[" + c + "]")
                : (ca ? "$" : "") + Worksheet.ColumnLetters(c) + (ra ? "$" : "") + r;
            var text = One(R1, C1) + (R1 == R2 && C1 == C2 ? "" : ":" + One(R2, C2));
            return External is bool e && e ? "[" + Worksheet.Parent.Name + "]" + Worksheet.Name + "!" + text : text;
        }

        private IEnumerable<(int Row, int Column)> Positions()
        {
            // The walk is capped at 10,000 rows by 1,000 columns, so a single value written to a
            // larger range fills only that corner, while Excel fills the whole range.
            int rows = Math.Min(R2, R1 + 9999) , cols = Math.Min(C2, C1 + 999);
            for (int r = R1; r <= rows; r++) for (int c = C1; c <= cols; c++) yield return (r, c);
        }
        private Cell Get(int r, int c, bool create)
        {
            if (!Worksheet.CellStore.TryGetValue((r, c), out var cell) && create) Worksheet.CellStore[(r, c)] = cell = new Cell();
            return cell;
        }
        /// <summary>
        /// One cell's value, or a 1-based [rows, columns] array for several cells, as Excel hands them out; an empty cell
        /// reads as <paramref name="empty"/>.
        /// </summary>
        private object Read(Func<Cell, object> part, object empty = null)
        {
            if (R1 == R2 && C1 == C2) { var cell = Get(R1, C1, false); return (cell == null ? null : part(cell)) ?? empty; }
            int rows = R2 - R1 + 1, cols = C2 - C1 + 1;
            var values = (object[,])Array.CreateInstance(typeof(object), new[] { rows, cols }, new[] { 1, 1 });
            if (empty != null)
                for (int r = 1; r <= rows; r++) for (int c = 1; c <= cols; c++) values[r, c] = empty;
            foreach (var kv in Worksheet.CellStore)
                if (kv.Key.Row >= R1 && kv.Key.Row <= R2 && kv.Key.Column >= C1 && kv.Key.Column <= C2)
                    values[kv.Key.Row - R1 + 1, kv.Key.Column - C1 + 1] = part(kv.Value) ?? empty;
            return values;
        }
        /// <summary>Text entered with Excel's leading apostrophe is kept as text, without the apostrophe.</summary>
        private static object Entered(object v) => v is string s && s.StartsWith("'") ? s.Substring(1) : v;
        private void Write(object value, Action<Cell, object> part)
        {
            if (value is Array a && a.Rank == 2)
            {
                int lr = a.GetLowerBound(0), lc = a.GetLowerBound(1);
                for (int r = 0; r < a.GetLength(0) && R1 + r <= R2; r++)
                    for (int c = 0; c < a.GetLength(1) && C1 + c <= C2; c++) part(Get(R1 + r, C1 + c, true), a.GetValue(lr + r, lc + c));
            }
            else foreach (var (r, c) in Positions()) part(Get(r, c, true), value);
            Worksheet.Parent.Saved = false;
        }
        public dynamic Value2 { get => Read(c => c.Value); set => Write((object)value, (c, v) => { c.Value = Entered(v); c.Formula = null; }); }
        public dynamic Value { get => Value2; set => Value2 = value; }
        /// <summary>
        /// A formula is kept as text and not calculated; a constant written as formula becomes the value. An empty cell's
        /// formula is "", as in Excel.
        /// </summary>
        public dynamic Formula
        {
            get => Read(c => c.Formula ?? c.Value, "");
            set => Write((object)value, (c, v) => { if (v is string s && s.StartsWith("=")) c.Formula = s; else { c.Formula = null; c.Value = Entered(v); } });
        }
        /// <summary>
        /// There is no conversion between A1 and R1C1 notation: both read and write the same stored
        /// text.
        /// </summary>
        public dynamic FormulaR1C1 { get => Formula; set => Formula = value; }
        /// <summary>
        /// The formula is stored as a plain formula and no array formula is entered.
        /// </summary>
        public dynamic FormulaArray { get => Formula; set => Formula = value; }
        /// <summary>
        /// True when any cell has a formula, while Excel gives null for a mix of formula and
        /// non-formula cells.
        /// </summary>
        public dynamic HasFormula => Positions().Any(p => Get(p.Row, p.Column, false)?.Formula != null);
        /// <summary>
        /// Gives the value as plain text with no number format applied, and "" for several cells,
        /// while Excel gives the formatted text shown in the cell.
        /// </summary>
        public dynamic Text => Convert.ToString(R1 == R2 && C1 == C2 ? Value2 : null);
        public dynamic NumberFormat { get => Read(c => c.NumberFormat); set => Write((object)value, (c, v) => c.NumberFormat = v); }
        public dynamic NumberFormatLocal { get => NumberFormat; set => NumberFormat = value; }
        public void Clear() => Worksheet.CellStore.Keys.Where(Contains).ToList().ForEach(k => Worksheet.CellStore.Remove(k));
        public void ClearContents() => Write(null, (c, v) => { c.Value = null; c.Formula = null; });
        public void ClearFormats() => Write(null, (c, v) => { c.NumberFormat = "General"; c.Formats = null; });
        private bool Contains((int Row, int Column) k) => k.Row >= R1 && k.Row <= R2 && k.Column >= C1 && k.Column <= C2;
        public dynamic Select() { Worksheet.Selection = this; Worksheet.ActiveCell = new Range(Worksheet, R1, C1, R1, C1); Worksheet.Activate(); return true; }
        public dynamic Activate() => Select();
        /// <summary>
        /// Returns true without calculating anything.
        /// </summary>
        public dynamic Calculate() => true;
        /// <summary>
        /// Does nothing in this stub, while Excel marks the cells for recalculation.
        /// </summary>
        public void Dirty() { }
    }

    /// <summary>The areas of a range, 1-based.</summary>
    public partial class Areas : Collection<Range> { }

    public partial class Names : Collection<Name>
    {
        private readonly Workbook _book;
        internal Names(Workbook book) { _book = book; KeyOf = n => n.Name; }
        public Name Add(object Name = null, object RefersTo = null, object Visible = null, object MacroType = null, object ShortcutKey = null, object Category = null, object NameLocal = null, object RefersToLocal = null, object CategoryLocal = null, object RefersToR1C1 = null, object RefersToR1C1Local = null)
        {
            RefersTo = RefersTo ?? RefersToLocal ?? RefersToR1C1 ?? RefersToR1C1Local;
            // A Range gives "=Sheet!$A$1" with the sheet name unquoted, even when it holds spaces,
            // while Excel quotes such names.
            var n = new NameClass(_book, this) { Name = Convert.ToString(Name), RefersTo = RefersTo is Range r ? "=" + r.Worksheet.Name + "!" + r.Address : Convert.ToString(RefersTo), Visible = !(Visible is bool v) || v };
            Items.RemoveAll(x => string.Equals(x.Name, n.Name, StringComparison.OrdinalIgnoreCase));
            Items.Add(n);
            return n;
        }
    }

    public partial interface Name
    {
        string Name { get; set; }
        string NameLocal { get; }
        dynamic RefersTo { get; set; }
        bool Visible { get; set; }
        dynamic Parent { get; }
        Range RefersToRange { get; }
        void Delete();
    }

    public partial class NameClass : Name
    {
        private readonly Workbook _book;
        private readonly Names _owner;
        internal NameClass(Workbook book, Names owner) { _book = book; _owner = owner; }
        public string Name { get; set; }
        public string NameLocal => Name;
        public dynamic RefersTo { get; set; }
        public bool Visible { get; set; } = true;
        public dynamic Parent => _book;
        public Range RefersToRange => _book.Resolve(Convert.ToString(RefersTo)?.TrimStart('='));
        public void Delete() => _owner.Items.Remove(this);
    }

    public partial class Window
    {
        internal Window(Workbook book) { Parent = book; }
        public dynamic Parent { get; }
        /// <summary>
        /// Always A1:Z50 of the active sheet, while in Excel the visible range depends on the
        /// window's scroll position, size and zoom.
        /// </summary>
        public Range VisibleRange => ((Worksheet)((Workbook)Parent).ActiveSheet)?.get_Range("A1:Z50");
    }
}
