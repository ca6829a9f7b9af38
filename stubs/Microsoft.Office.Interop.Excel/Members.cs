// Stand-in for the Excel object model (Microsoft.Office.Interop.Excel): window scrolling, sheet sizes, chart points and
// series, gradient colour stops and the calculation state, kept in memory as the neighbouring stand-in members are; the
// application's path, add-ins and command bars (none), macros run by name (those the host registers), the selected sheets
// and the workbook's after-save event.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public partial interface _Worksheet
    {
        Range Cells { get; }
        Range Columns { get; }
        Range UsedRange { get; }
        double StandardHeight { get; }
    }

    public partial class Worksheet
    {
        public double StandardHeight { get; set; } = 15;
    }

    public partial class Window
    {
        public int ScrollRow { get; set; } = 1;
        public int ScrollColumn { get; set; } = 1;
    }

    public partial class Point
    {
        public dynamic Fill { get; set; }
    }

    /// <summary>The series of a chart, 1-based.</summary>
    public partial class SeriesCollection : IEnumerable
    {
        public List<Series> Items { get; } = new List<Series>();
        public int Count => Items.Count;
        public Series Item(object Index) => Items[Convert.ToInt32(Index) - 1];
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    /// <summary>The colour stops of a gradient, 1-based.</summary>
    public partial class ColorStops
    {
        public List<ColorStop> Items { get; } = new List<ColorStop>();
        public int Count => Items.Count;
        public ColorStop this[object Index] => Items[Convert.ToInt32(Index) - 1];
    }

    public class ColorStop
    {
        public dynamic Color { get; set; }
        public double Position { get; set; }
    }

    public partial interface Application
    {
        XlCalculationState CalculationState { get; }
    }

    /// <summary>The stand-in calculates at once, so it is never mid-calculation.</summary>
    public partial class ApplicationClass
    {
        public XlCalculationState CalculationState => XlCalculationState.xlDone;
    }
}

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>The connections of a workbook, 1-based.</summary>
    public partial class Connections : IEnumerable
    {
        public List<WorkbookConnection> Items { get; } = new List<WorkbookConnection>();
        public int Count => Items.Count;
        public WorkbookConnection Item(object Index) => Items[Convert.ToInt32(Index) - 1];
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public partial class WorkbookConnection
    {
        public OLEDBConnection OLEDBConnection { get; set; }
    }

    public partial class OLEDBConnection
    {
        public XlCmdType CommandType { get; set; } = XlCmdType.xlCmdDefault;
        public dynamic Connection { get; set; } = "";
        public dynamic CommandText { get; set; } = "";
    }

    /// <summary>The pivot caches of a workbook, 1-based.</summary>
    public class PivotCaches : IEnumerable
    {
        public List<PivotCache> Items { get; } = new List<PivotCache>();
        public int Count => Items.Count;
        public PivotCache Item(object Index) => Items[Convert.ToInt32(Index) - 1];
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public partial class PivotCache
    {
        public bool OLAP { get; set; }
        public XlCmdType CommandType { get; set; } = XlCmdType.xlCmdDefault;
        public dynamic Connection { get; set; } = "";
        public dynamic CommandText { get; set; } = "";
    }

    /// <summary>A table's range is its address on the sheet; resizing moves it to the new range.</summary>
    public partial class ListObject
    {
        public Range Range { get; internal set; }
        public XlListObjectSourceType SourceType { get; internal set; }
        public QueryTable QueryTable { get; internal set; }
        public void Resize(Range Range) => this.Range = Range;
    }

    /// <summary>The tables of a sheet, 1-based; AddEx makes one over a range.</summary>
    public class ListObjects : IEnumerable
    {
        public List<ListObject> Items { get; } = new List<ListObject>();
        public int Count => Items.Count;
        public ListObject this[object Index] => Items[Convert.ToInt32(Index) - 1];
        public IEnumerator GetEnumerator() => Items.GetEnumerator();

        public ListObject AddEx(XlListObjectSourceType SourceType = XlListObjectSourceType.xlSrcRange, object Source = null, object LinkSource = null,
            XlYesNoGuess XlListObjectHasHeaders = XlYesNoGuess.xlGuess, object Destination = null, object TableStyleName = null)
        {
            var table = new ListObject { SourceType = SourceType, Range = Source as Range, Name = "Table" + (Items.Count + 1) };
            Items.Add(table);
            return table;
        }
    }
}

namespace Microsoft.Office.Interop.Excel
{
    public partial interface _Application
    {
        Range ActiveCell { get; }
    }

    public partial interface _Worksheet
    {
        dynamic Shapes { get; }
    }

    public partial interface Application
    {
        string Path { get; }
        string OperatingSystem { get; }
        AddIns AddIns { get; }
        Microsoft.Office.Core.CommandBars CommandBars { get; }
        dynamic Run(object Macro, params object[] args);
    }

    /// <summary>The stand-in holds no Excel add-ins, no legacy command bars, and runs only the macros the host registers.</summary>
    public partial class ApplicationClass
    {
        public string Path => AppDomain.CurrentDomain.BaseDirectory;
        public string OperatingSystem => Environment.OSVersion.ToString();
        public AddIns AddIns { get; } = new AddIns();
        public Microsoft.Office.Core.CommandBars CommandBars { get; } = new Microsoft.Office.Core.CommandBars();
        /// <summary>Macros Run can call, by name (an XLL's commands once its host registers them).</summary>
        public Dictionary<string, Func<object[], object>> Macros { get; } = new Dictionary<string, Func<object[], object>>(StringComparer.OrdinalIgnoreCase);
        public dynamic Run(object Macro, params object[] args)
        {
            if (!Macros.TryGetValue(Convert.ToString(Macro), out var macro))
                throw new System.Runtime.InteropServices.COMException("Cannot run the macro '" + Macro + "'.");
            return macro(args.Where(a => a != Type.Missing).ToArray());
        }
    }

    public partial class AddIns : Collection<AddIn> { }

    public delegate void WorkbookEvents_AfterSaveEventHandler(bool Success);

    public partial class Workbook
    {
        /// <summary>Raised by Save once the workbook is saved.</summary>
        public event WorkbookEvents_AfterSaveEventHandler AfterSave;
    }

    public partial class Window
    {
        /// <summary>Only the active sheet is selected in the stand-in.</summary>
        public Sheets SelectedSheets
        {
            get
            {
                var book = (Workbook)Parent;
                var sheets = new Sheets(book);
                if (book.ActiveSheet != null) sheets.Items.Add(book.ActiveSheet);
                return sheets;
            }
        }
    }
}
