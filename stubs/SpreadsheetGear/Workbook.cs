// Stands in for SpreadsheetGear's workbook set, workbooks, worksheets and names: an in-memory engine whose cells
// hold values and formulas; workbook files are read and written through ClosedXML (FileIO.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SpreadsheetGear.CustomFunctions;

namespace SpreadsheetGear
{
    internal class WorkbookSet : IWorkbookSet
    {
        internal readonly Dictionary<string, Function> Functions = new Dictionary<string, Function>(StringComparer.OrdinalIgnoreCase);
        internal readonly CultureInfo Culture;
        internal readonly WorkbookList Books;
        /// <summary>Bumped by every change (in automatic mode) and every Calculate: formula results older than it are evaluated again.</summary>
        internal int Generation;

        internal WorkbookSet(CultureInfo culture) { Culture = culture ?? CultureInfo.CurrentCulture; Books = new WorkbookList(this); }

        public void Add(Function function) => Functions[function.Name] = function;
        /// <summary>
        /// Calculate and CalculateFull evaluate nothing during the call, unlike SpreadsheetGear,
        /// which recalculates the workbook set before returning; they only bump Generation, so each
        /// formula is evaluated again the next time its value is read.
        /// </summary>
        public void Calculate() => Generation++;
        public void CalculateFull() => Generation++;
        public Calculation Calculation { get; set; } = Calculation.Automatic;
        public int SheetsInNewWorkbook { get; set; } = 1;
        public IWorkbooks Workbooks => Books;
        public int MaxRows => 1048576;
        public int MaxColumns => 16384;
        public ReferenceStyle ReferenceStyle { get; set; } = ReferenceStyle.A1;
        public string DefaultFontName => "Calibri";
        public double DefaultFontSize => 11;

        internal void Changed() { if (Calculation == Calculation.Automatic) Generation++; }
    }

    internal class WorkbookList : IWorkbooks
    {
        private readonly WorkbookSet _set;
        internal readonly List<Workbook> Items = new List<Workbook>();

        internal WorkbookList(WorkbookSet set) { _set = set; }

        public IWorkbook Add()
        {
            var book = new Workbook(_set, "Book" + (Items.Count + 1), null);
            for (int i = 0; i < _set.SheetsInNewWorkbook; i++) book.AddSheet();
            Items.Add(book);
            return book;
        }

        public IWorkbook Open(string fileName)
        {
            using (var stream = File.OpenRead(fileName))
                return Load(stream, fileName);
        }

        public IWorkbook OpenFromMemory(byte[] data) => Load(new MemoryStream(data), null);
        public IWorkbook OpenFromStream(Stream stream) => Load(stream, null);

        private IWorkbook Load(Stream stream, string fileName)
        {
            var book = new Workbook(_set, fileName == null ? "Book" + (Items.Count + 1) : Path.GetFileName(fileName), fileName);
            FileIO.Read(book, stream);
            Items.Add(book);
            return book;
        }

        public int Count => Items.Count;
        public IWorkbook this[int index] => Items[index];
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    internal class Workbook : IWorkbook, IWorkbookWindowInfo, IColors, IStyles, Themes.ITheme, Themes.IFontScheme, IIconSets
    {
        internal readonly WorkbookSet Set;
        internal readonly SheetList SheetItems;
        internal readonly NameList NameItems;
        /// <summary>
        /// The 56 palette colours are computed from their index (entry 1 is 255, 37, 73, 151), not
        /// the default Excel palette that SpreadsheetGear gives a new workbook.
        /// </summary>
        private readonly Color[] _palette = Enumerable.Range(0, 56).Select(i => Color.FromArgb(255, i * 37 % 256, i * 73 % 256, i * 151 % 256)).ToArray();
        private readonly Style _hyperlink = new Style();

        internal Workbook(WorkbookSet set, string name, string fullName)
        {
            Set = set; Name = name; FullName = fullName ?? name;
            SheetItems = new SheetList(this);
            NameItems = new NameList(this);
            _hyperlink.Font.Underline = UnderlineStyle.Single;
            _hyperlink.Font.Color = Color.FromArgb(255, 5, 99, 193);
        }

        internal Worksheet AddSheet(string name = null, int index = -1)
        {
            var sheet = new Worksheet(this, name ?? "Sheet" + (SheetItems.Items.Count + 1));
            SheetItems.Items.Insert(index < 0 ? SheetItems.Items.Count : index, sheet);
            return sheet;
        }

        public ISheet ActiveSheet => ActiveWorksheet;
        public IWorksheet ActiveWorksheet => SheetItems.Items.FirstOrDefault(s => s == Active) ?? SheetItems.Items.FirstOrDefault();
        internal Worksheet Active;
        public void Close() => Set.Books.Items.Remove(this);
        public IColors Colors => this;
        public FileFormat FileFormat { get; internal set; } = FileFormat.OpenXMLWorkbook;
        public string FullName { get; private set; }
        public string Name { get; private set; }
        public INames Names => NameItems;
        public ISheets Sheets => SheetItems;
        public IStyles Styles => this;
        public Themes.ITheme Theme => this;
        public IWorkbookWindowInfo WindowInfo => this;
        public IWorkbookSet WorkbookSet => Set;
        public IWorksheets Worksheets => SheetItems;
        public IIconSets IconSets => this;
        IIconSet IIconSets.this[IconSet iconSet] => new IconSetInfo { ID = iconSet };

        private class IconSetInfo : IIconSet
        {
            public IconSet ID { get; set; }
            // The icon count is the number the set is named after (ThreeArrows has 3); a custom set keeps none of its own here.
            public int Count => ID == IconSet.FiveArrows ? 5 : ID == IconSet.FourArrows ? 4 : ID == IconSet.ThreeArrows ? 3 : 0;
        }

        public void SaveAs(string fileName, FileFormat format)
        {
            using (var stream = File.Create(fileName))
                SaveToStream(stream, format);
            FullName = fileName; Name = Path.GetFileName(fileName); FileFormat = format;
        }

        public byte[] SaveToMemory(FileFormat format)
        {
            using (var stream = new MemoryStream())
            {
                SaveToStream(stream, format);
                return stream.ToArray();
            }
        }

        public void SaveToStream(Stream stream, FileFormat format) => FileIO.Write(this, stream, format);

        public bool DisplayWorkbookTabs { get; set; } = true;
        public bool DisplayHorizontalScrollBar { get; set; } = true;
        public bool DisplayVerticalScrollBar { get; set; } = true;

        int IColors.Count => _palette.Length;
        Color IColors.this[int index] { get => _palette[index]; set => _palette[index] = value; }
        /// <summary>
        /// Only the Hyperlink style is kept; any other name gives a new default Style on each call,
        /// so changes made through it are lost, unlike SpreadsheetGear, where a named style keeps
        /// its settings.
        /// </summary>
        IStyle IStyles.this[string name] => string.Equals(name, "Hyperlink", StringComparison.OrdinalIgnoreCase) ? _hyperlink : new Style();
        Themes.IFontScheme Themes.ITheme.FontScheme => this;
        /// <summary>
        /// The theme fonts are fixed names whatever workbook was opened, where SpreadsheetGear
        /// reads them from the workbook's theme.
        /// </summary>
        Themes.IThemeFonts Themes.IFontScheme.MajorFont => new ThemeFonts("Calibri Light");
        Themes.IThemeFonts Themes.IFontScheme.MinorFont => new ThemeFonts("Calibri");

        private class ThemeFonts : Themes.IThemeFonts, Themes.IThemeFont
        {
            public ThemeFonts(string name) { Name = name; }
            public string Name { get; }
            public Themes.IThemeFont this[Themes.FontLanguageIndex index] => this;
        }
    }

    internal class SheetList : ISheets, IWorksheets
    {
        private readonly Workbook _book;
        internal readonly List<Worksheet> Items = new List<Worksheet>();

        internal SheetList(Workbook book) { _book = book; }

        public int Count => Items.Count;
        public IWorksheet this[int index] => index >= 0 && index < Items.Count ? Items[index] : null;
        public IWorksheet this[string name] => Items.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        ISheet ISheets.this[int index] => this[index];
        ISheet ISheets.this[string name] => this[name];
        public IWorksheet Add() => _book.AddSheet();
        public IWorksheet AddBefore(ISheet sheet) => _book.AddSheet(null, sheet.Index);
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    internal class NameList : INames
    {
        private readonly Workbook _book;
        internal readonly List<DefinedName> Items = new List<DefinedName>();

        internal NameList(Workbook book) { _book = book; }

        public IName Add(string name, string refersTo, ReferenceStyle referenceStyle)
        {
            var old = (DefinedName)this[name];
            if (old != null) Items.Remove(old);
            var added = new DefinedName(_book, name, refersTo);
            Items.Add(added);
            _book.Set.Changed();
            return added;
        }

        public IName Add(string name, string refersTo) => Add(name, refersTo, ReferenceStyle.A1);
        public int Count => Items.Count;
        public IName this[int index] => Items[index];
        public IName this[string name] => Items.FirstOrDefault(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    /// <summary>A defined name: a formula (usually a reference) that other formulas use by name.</summary>
    internal class DefinedName : IName
    {
        private readonly Workbook _book;

        internal DefinedName(Workbook book, string name, string refersTo) { _book = book; Name = name; RefersTo = refersTo; }

        public string Name { get; }
        public string RefersTo { get; set; }
        public string RefersToR1C1 { get => RefersTo; set => RefersTo = value; }
        public bool Visible { get; set; } = true;
        public void Delete() => _book.NameItems.Items.Remove(this);

        public IRange RefersToRange =>
            _book.SheetItems.Items.Count == 0 ? null : Formula.Evaluate(_book.SheetItems.Items[0], RefersTo.TrimStart('='), 0, 0) as IRange;
    }

    internal class Worksheet : IWorksheet, ITab, IWorksheetWindowInfo, IPanes, IPane, IPageSetup, Advanced.Cells.IValues, Shapes.IShapes, IHPageBreaks, IVPageBreaks, IOutline
    {
        internal readonly Workbook Book;
        internal readonly Dictionary<long, Cell> Cells_ = new Dictionary<long, Cell>();
        internal readonly Dictionary<int, double> ColumnWidths = new Dictionary<int, double>();
        internal readonly Dictionary<int, double> RowHeights = new Dictionary<int, double>();
        internal readonly HashSet<int> HiddenColumns = new HashSet<int>(), HiddenRows = new HashSet<int>();
        internal readonly List<Range> Merged = new List<Range>();
        internal readonly List<Hyperlink> Links = new List<Hyperlink>();

        internal Worksheet(Workbook book, string name) { Book = book; Name = name; }

        internal static long Key(int row, int column) => (long)row << 16 | (uint)column;

        internal Cell GetCell(int row, int column, bool create)
        {
            if (!Cells_.TryGetValue(Key(row, column), out var cell) && create)
                Cells_[Key(row, column)] = cell = new Cell { Row = row, Column = column };
            return cell;
        }

        public IRange EvaluateRange(string reference) => Formula.Evaluate(this, reference.TrimStart('='), 0, 0) as IRange;
        public object EvaluateValue(string formula) => Formula.Scalar(Formula.Evaluate(this, formula.TrimStart('='), 0, 0));
        public string Name { get; set; }
        public ITab Tab => this;
        public SheetVisibility Visible { get; set; } = SheetVisibility.Visible;
        public IWorkbook Workbook => Book;
        public SheetType Type => SheetType.Worksheet;
        public int Index => Book.SheetItems.Items.IndexOf(this);
        public void Select() => Book.Active = this;
        public void Delete() => Book.SheetItems.Items.Remove(this);

        public ISheet CopyAfter(ISheet sheet) => CopyTo(sheet.Index + 1);
        public ISheet CopyBefore(ISheet sheet) => CopyTo(sheet.Index);

        /// <summary>Copies the sheet's cells and settings into a new sheet placed at the given index.</summary>
        private Worksheet CopyTo(int index)
        {
            var copy = Book.AddSheet(Name + " (2)", index);
            // Only cells, column widths, row heights and hidden rows and columns are copied.
            // Merged ranges, hyperlinks, cell validation, protection and the window and page
            // settings of the source stay behind, unlike SpreadsheetGear, which copies the whole
            // sheet.
            foreach (var c in Cells_.Values)
                copy.Cells_[Key(c.Row, c.Column)] = new Cell { Row = c.Row, Column = c.Column, Value = c.Value, Formula = c.Formula, Style = c.Style?.Clone() };
            foreach (var w in ColumnWidths) copy.ColumnWidths[w.Key] = w.Value;
            foreach (var h in RowHeights) copy.RowHeights[h.Key] = h.Value;
            copy.HiddenColumns.UnionWith(HiddenColumns);
            copy.HiddenRows.UnionWith(HiddenRows);
            return copy;
        }

        IRange IWorksheet.Range => Cells;
        public IRange Cells => new Range(this, 0, 0, Book.Set.MaxRows - 1, Book.Set.MaxColumns - 1);
        public Shapes.IShapes Shapes => this;
        public IWorksheetWindowInfo WindowInfo => this;
        public IPageSetup PageSetup => this;
        public IHyperlinks Hyperlinks => Cells.Hyperlinks;
        public INames Names => Book.NameItems;
        public IWorkbookSet WorkbookSet => Book.Set;

        // Protection: the password is kept and must match to unprotect.
        private string _password;
        public bool ProtectContents { get; private set; }
        public void Protect(string password) { ProtectContents = true; _password = password ?? ""; }
        public void Unprotect(string password)
        {
            if (ProtectContents && _password != "" && password != _password) throw new InvalidOperationException("The password is not correct.");
            ProtectContents = false;
        }

        // This engine keeps no manual page breaks and no outline groups.
        public IHPageBreaks HPageBreaks => this;
        public IVPageBreaks VPageBreaks => this;
        int IHPageBreaks.Count => 0;
        int IVPageBreaks.Count => 0;
        IHPageBreak IHPageBreaks.this[int index] => throw new ArgumentOutOfRangeException(nameof(index));
        IVPageBreak IVPageBreaks.this[int index] => throw new ArgumentOutOfRangeException(nameof(index));
        public IOutline Outline => this;
        /// <summary>
        /// Outline levels are ignored here; SpreadsheetGear shows or hides the rows and columns of
        /// the given levels.
        /// </summary>
        void IOutline.ShowLevels(int rowLevels, int columnLevels) { }

        public IRange UsedRange
        {
            get
            {
                var used = Cells_.Values.Where(c => !c.IsBlank).ToList();
                if (used.Count == 0) return new Range(this, 0, 0, 0, 0);
                return new Range(this, used.Min(c => c.Row), used.Min(c => c.Column), used.Max(c => c.Row), used.Max(c => c.Column));
            }
        }

        Color ITab.Color { get; set; }
        int ITab.ColorIndex { get; set; } = -1;

        // Window settings of the sheet (one pane).
        public bool DisplayHeadings { get; set; } = true;
        public bool DisplayOutline { get; set; } = true;
        public bool FreezePanes { get; set; }
        public IPanes Panes => this;
        public int SplitColumns { get; set; }
        public int SplitRows { get; set; }
        public int Zoom { get; set; } = 100;
        public bool DisplayGridlines { get; set; } = true;
        int IPanes.Count => 1;

        /// <summary>Distance in points from the sheet's top to the given (fractional) row.</summary>
        public double RowToPoints(double row)
        {
            int r = (int)Math.Floor(row);
            double top = r > 0 ? new Range(this, 0, 0, r - 1, 0).Height : 0;
            return top + (row - r) * new Range(this, r, 0, r, 0).Height;
        }

        /// <summary>Distance in points from the sheet's left to the given (fractional) column.</summary>
        public double ColumnToPoints(double column)
        {
            int c = (int)Math.Floor(column);
            double left = c > 0 ? new Range(this, 0, 0, 0, c - 1).Width : 0;
            return left + (column - c) * new Range(this, 0, c, 0, c).Width;
        }
        IPane IPanes.this[int index] => this;
        public int ScrollColumn { get; set; }
        public int ScrollRow { get; set; }

        // Page setup, in points.
        public double BottomMargin { get; set; } = 54;
        public double LeftMargin { get; set; } = 50.4;
        public double RightMargin { get; set; } = 50.4;
        public double TopMargin { get; set; } = 54;
        public PageOrientation Orientation { get; set; } = PageOrientation.Portrait;
        public PaperSize PaperSize { get; set; } = PaperSize.A4;
        public string PrintArea { get; set; } = "";
        public string LeftHeader { get; set; } = "";
        public string CenterHeader { get; set; } = "";
        public string RightHeader { get; set; } = "";
        public string LeftFooter { get; set; } = "";
        public string CenterFooter { get; set; } = "";
        public string RightFooter { get; set; } = "";
        public bool FitToPages { get; set; }
        public int FitToPagesWide { get; set; } = 1;
        public int FitToPagesTall { get; set; } = 1;
        int IPageSetup.Zoom { get; set; } = 100;
        public Order Order { get; set; } = Order.DownThenOver;

        // Direct cell access by zero-based row and column.
        public void Clear(int row, int column) => Cells_.Remove(Key(row, column));
        public void SetFormula(int row, int column, string formula) => this[row, column].Formula = formula;
        public void SetLogical(int row, int column, bool value) => this[row, column].Value = value;
        public void SetNumber(int row, int column, double value) => this[row, column].Value = value;
        public void SetText(int row, int column, string value) => this[row, column].Value = value;
        private IRange this[int row, int column] => new Range(this, row, column, row, column);

        // This engine keeps no shapes or charts: the collection is always empty.
        int Shapes.IShapes.Count => 0;
        Shapes.IShape Shapes.IShapes.this[int index] => null;
        Shapes.IShape Shapes.IShapes.this[string name] => null;
        IEnumerator IEnumerable.GetEnumerator() => Enumerable.Empty<Shapes.IShape>().GetEnumerator();
        /// <summary>
        /// SpreadsheetGear adds the picture or chart and returns its shape; this stub throws for
        /// every call, so code that adds shapes fails here.
        /// </summary>
        Shapes.IShape Shapes.IShapes.AddPicture(byte[] picture, double left, double top, double width, double height) =>
            throw new NotSupportedException("This stand-in keeps no shapes.");
        Shapes.IShape Shapes.IShapes.AddChart(double left, double top, double width, double height) =>
            throw new NotSupportedException("This stand-in keeps no shapes.");
    }

    /// <summary>One cell: its constant value or formula (with the last result) and its format.</summary>
    internal class Cell
    {
        internal int Row, Column;
        internal object Value;
        internal string Formula;
        internal object Result;
        internal int ResultGeneration = -1;
        internal bool Calculating;
        internal Style Style;
        internal Validation Validation;

        internal bool IsBlank => Value == null && Formula == null;

        internal Style GetStyle() => Style ?? (Style = new Style());
    }
}
