// Stand-in for Excel-DNA (ExcelDna.Integration): the add-in contract, attributes and C API calls the project uses,
// working against the in-memory Excel of the Microsoft.Office.Interop.Excel stand-in (ExcelDnaUtil.Application).
using System;
using System.Globalization;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelDna.Integration
{
    public interface IExcelAddIn
    {
        void AutoOpen();
        void AutoClose();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ExcelFunctionAttribute : Attribute
    {
        public ExcelFunctionAttribute() { }
        public ExcelFunctionAttribute(string description) { Description = description; }
        public string Name, Description, Category, HelpTopic;
        public bool IsVolatile, IsHidden, IsExceptionSafe, IsMacroType, IsThreadSafe;
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public class ExcelArgumentAttribute : Attribute
    {
        public ExcelArgumentAttribute() { }
        public ExcelArgumentAttribute(string description) { Description = description; }
        public string Name, Description;
        public bool AllowReference;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ExcelCommandAttribute : Attribute
    {
        public ExcelCommandAttribute() { }
        public ExcelCommandAttribute(string description) { Description = description; }
        public string Name, Description, MenuName, MenuText, ShortCut;
        public bool IsExceptionSafe;
    }

    /// <summary>The value Excel passes for an empty cell.</summary>
    public sealed class ExcelEmpty { public static readonly ExcelEmpty Value = new ExcelEmpty(); private ExcelEmpty() { } }

    /// <summary>The value Excel passes for an argument left out.</summary>
    public sealed class ExcelMissing { public static readonly ExcelMissing Value = new ExcelMissing(); private ExcelMissing() { } }

    /// <summary>Excel's error values, numbered as the C API numbers them.</summary>
    public enum ExcelError
    {
        ExcelErrorNull = 0,
        ExcelErrorDiv0 = 7,
        ExcelErrorValue = 15,
        ExcelErrorRef = 23,
        ExcelErrorName = 29,
        ExcelErrorNum = 36,
        ExcelErrorNA = 42,
        ExcelErrorGettingData = 43,
    }

    public static class ExcelDnaUtil
    {
        /// <summary>The Excel application the add-in runs in; the host sets it.</summary>
        public static object Application { get; set; }
        /// <summary>
        /// With no interop Application set, this reads as 16.0, unlike Excel-DNA, which reports the
        /// version of the Excel the add-in runs in.
        /// </summary>
        public static double ExcelVersion => double.Parse(((Application as Excel.Application)?.Version ?? "16.0"), CultureInfo.InvariantCulture);
    }

    /// <summary>A rectangle of cells on one sheet (0-based rows and columns, as the C API has them).</summary>
    public class ExcelReference
    {
        public ExcelReference(int row, int column) : this(row, row, column, column) { }
        public ExcelReference(int rowFirst, int rowLast, int columnFirst, int columnLast) : this(rowFirst, rowLast, columnFirst, columnLast, IntPtr.Zero) { }
        public ExcelReference(int rowFirst, int rowLast, int columnFirst, int columnLast, IntPtr sheetId)
        {
            RowFirst = rowFirst; RowLast = rowLast; ColumnFirst = columnFirst; ColumnLast = columnLast;
            SheetId = sheetId == IntPtr.Zero ? XlCall.SheetIdOf(XlCall.ActiveSheet) : sheetId;
        }
        public int RowFirst { get; }
        public int RowLast { get; }
        public int ColumnFirst { get; }
        public int ColumnLast { get; }
        public IntPtr SheetId { get; }

        internal Excel.Worksheet Sheet => XlCall.SheetOf(SheetId);
        internal Excel.Range Range => Sheet.Cells.get_Range(Sheet.Cells[RowFirst + 1, ColumnFirst + 1], Sheet.Cells[RowLast + 1, ColumnLast + 1]);

        /// <summary>One value, or a 0-based [rows, columns] array; empty cells read as ExcelEmpty.</summary>
        public object GetValue()
        {
            object v = Range.Value2;
            if (!(v is object[,] a)) return v ?? ExcelEmpty.Value;
            var result = new object[a.GetLength(0), a.GetLength(1)];
            for (int r = 0; r < result.GetLength(0); r++)
                for (int c = 0; c < result.GetLength(1); c++) result[r, c] = a[r + 1, c + 1] ?? ExcelEmpty.Value;
            return result;
        }

        public bool SetValue(object value)
        {
            Range.Value2 = value is ExcelEmpty ? null : value;
            return true;
        }

        public override bool Equals(object obj) => obj is ExcelReference o && o.SheetId == SheetId && o.RowFirst == RowFirst && o.RowLast == RowLast && o.ColumnFirst == ColumnFirst && o.ColumnLast == ColumnLast;
        public override int GetHashCode() => RowFirst ^ (ColumnFirst << 16) ^ SheetId.GetHashCode();
    }

    /// <summary>The Excel C API calls the project makes, answered from the in-memory Excel.</summary>
    public static class XlCall
    {
        public const int xlfCaller = 89;
        public const int xlfGetCell = 185;
        public const int xlSheetNm = 0x4000 | 5;

        /// <summary>The cell whose formula is being calculated; the host sets it while it calls a worksheet function.</summary>
        public static ExcelReference Caller { get; set; }

        internal static Excel.Application App => ExcelDnaUtil.Application as Excel.Application ?? throw new InvalidOperationException("No Excel application");
        internal static Excel.Worksheet ActiveSheet => (Excel.Worksheet)App.ActiveSheet;
        internal static IntPtr SheetIdOf(Excel.Worksheet sheet)
        {
            var books = App.Workbooks.Cast<Excel.Workbook>().ToList();
            // Sheet IDs here pack the workbook's 1-based position above bit 16 and the sheet index
            // below it. For example, the second sheet of the first workbook gives (1 << 16) | 2 =
            // 0x10002. In Excel they are opaque handles.
            return new IntPtr(((books.IndexOf(sheet.Parent) + 1) << 16) | sheet.Index);
        }
        internal static Excel.Worksheet SheetOf(IntPtr id)
        {
            long v = id.ToInt64();
            return (Excel.Worksheet)App.Workbooks.Item((int)(v >> 16)).Worksheets[(int)(v & 0xFFFF)];
        }
        private static string SheetName(ExcelReference r) => "[" + r.Sheet.Parent.Name + "]" + r.Sheet.Name;

        public static object Excel(int xlFunction, params object[] parameters)
        {
            var reference = parameters.OfType<ExcelReference>().FirstOrDefault() ?? Caller;
            switch (xlFunction)
            {
                case xlfCaller: return Caller;
                case xlSheetNm: return SheetName(reference);
                case xlfGetCell:
                    switch (Convert.ToInt32(parameters[0]))
                    {
                        case 6: return Convert.ToString(reference.Range.Formula);
                        case 62: return SheetName(reference);
                        case 66: return reference.Sheet.Parent.Name;
                    }
                    break;
            }
            // Only xlfCaller, xlSheetNm and xlfGetCell with types 6, 62 and 66 are answered, and
            // any other call throws NotSupportedException. Excel-DNA instead passes every call to
            // Excel and reports failures with XlCallException.
            throw new NotSupportedException("C API function " + xlFunction + " is not played by this stand-in");
        }
    }
}

namespace ExcelDna.Integration.Extensibility
{
    public enum ext_ConnectMode { ext_cm_AfterStartup = 0, ext_cm_Startup = 1, ext_cm_External = 2, ext_cm_CommandLine = 3 }
    public enum ext_DisconnectMode { ext_dm_HostShutdown = 0, ext_dm_UserClosed = 1 }

    public interface IDTExtensibility2
    {
        void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom);
        void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom);
        void OnAddInsUpdate(ref Array custom);
        void OnStartupComplete(ref Array custom);
        void OnBeginShutdown(ref Array custom);
    }
}

namespace ExcelDna.Integration.CustomUI
{
    using ExcelDna.Integration.Extensibility;

    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
        void ActivateTab(string ControlID);
    }

    /// <summary>Docking places of a custom task pane, numbered as Office numbers them.</summary>
    public enum MsoCTPDockPosition
    {
        msoCTPDockPositionLeft = 0,
        msoCTPDockPositionTop = 1,
        msoCTPDockPositionRight = 2,
        msoCTPDockPositionBottom = 3,
        msoCTPDockPositionFloating = 4,
    }

    /// <summary>The base of a ribbon add-in: a COM add-in whose ribbon XML comes from GetCustomUI.</summary>
    public abstract class ExcelRibbon : IDTExtensibility2
    {
        /// <summary>
        /// Returns null here. In Excel-DNA the default returns the ribbon XML declared in the
        /// add-in's .dna file.
        /// </summary>
        public virtual string GetCustomUI(string RibbonID) => null;
        public virtual void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom) { }
        public virtual void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom) { }
        public virtual void OnAddInsUpdate(ref Array custom) { }
        public virtual void OnStartupComplete(ref Array custom) { }
        public virtual void OnBeginShutdown(ref Array custom) { }
    }
}
