// Stands in for SpreadsheetGear's enumerations (namespace SpreadsheetGear): the members the project's code names.
namespace SpreadsheetGear
{
    public enum AboveBelow { AboveAverage, AboveStdDev, BelowAverage, BelowStdDev, EqualAboveAverage, EqualBelowAverage }
    public enum BorderWeight { Hairline, Medium, Thick, Thin }
    public enum BordersIndex { EdgeBottom, EdgeLeft, EdgeRight, EdgeTop, InsideHorizontal, InsideVertical }
    public enum Calculation { Automatic, Manual, Semiautomatic }
    public enum ConditionValueTypes { AutomaticMaximum, AutomaticMinimum, Formula, HighestValue, LowestValue, None, Number, Percent, Percentile }
    public enum ContainsOperator { BeginsWith, Contains, EndsWith, NotContains }
    public enum DataBarAxisPosition { Midpoint, None }
    public enum DataBarBorderType { Solid }
    public enum DataBarFillType { Gradient }
    public enum DataBarNegativeColorType { Color }
    public enum DeleteShiftDirection { Left, Up }
    public enum DupeUnique { Duplicate }
    public enum FileFormat { OpenXMLWorkbook, OpenXMLWorkbookMacroEnabled, Excel8, XLS97, CSV, UnicodeText }
    public enum FindLookIn { Formulas, Values }
    public enum FormatConditionOperator { Between, Equal, Greater, GreaterEqual, GreaterThan, GreaterThanOrEqual, Less, LessEqual, LessThan, LessThanOrEqual, None, NotBetween, NotEqual }
    public enum FormatConditionType { AboveAverage, AboveAverageCondition, BlanksCondition, CellValue, ColorScale, DataBar, ErrorsCondition, Expression, IconSet, IconSets, NoBlanksCondition, NoErrorsCondition, TextString, TimePeriod, Top10, UniqueValues }
    public enum HAlign { Center, CenterAcrossSelection, Distributed, Fill, General, Justify, Left, Right }
    public enum Icon {  }
    public enum IconSet { CustomSet, FiveArrows, FourArrows, ThreeArrows }
    public enum InsertShiftDirection { Down, Right }
    public enum LineStyle { Continuous, Dash, DashDot, DashDotDot, Dot, Double, None, SlantDashDot }
    public enum LookAt { Part, Whole }
    public enum NumberFormatType { Currency, General, None, Number, Text }
    public enum Order { DownThenOver }
    /// <summary>
    /// This enum has no members, unlike SpreadsheetGear's PageBreak, so only its default value 0
    /// can be held.
    /// </summary>
    public enum PageBreak {  }
    public enum PageOrientation { Landscape, Portrait }
    public enum PaperSize { A3, A4, A5, B4, B5, Executive, Folio, Ledger, Legal, Letter, Paper10x14, Quarto, Statement, Tabloid }
    public enum PasteOperation { Add, Divide, Multiply, None, Subtract }
    public enum PasteType { All, AllExceptBorders, ColumnWidths, Comments, Formats, Formulas, FormulasAndNumberFormats, Validation, Values, ValuesAndNumberFormats }
    public enum Pattern { Automatic, Checker, CrissCross, Down, Gray16, Gray25, Gray50, Gray75, Gray8, Grid, Horizontal, LightDown, LightHorizontal, LightUp, LightVertical, LinearGradient, None, RectangularGradient, SemiGray75, Solid, Up, Vertical }
    public enum ReferenceStyle { A1, R1C1 }
    public enum SearchDirection { Next, Previous }
    public enum SearchOrder { ByColumns, ByRows }
    public enum SheetType { Chart, Worksheet }
    public enum SheetVisibility { Visible, Hidden, VeryHidden }
    public enum SortDataOption { TextAsNumbers }
    public enum SortOrientation { Columns, Rows }
    public enum TimePeriods { Last7Days, LastMonth, LastWeek, NextMonth, NextWeek, None, ThisMonth, ThisWeek, Today, Tomorrow, Yesterday }
    public enum UnderlineStyle { Double, DoubleAccounting, None, Single, SingleAccounting }
    public enum VAlign { Bottom, Center, Distributed, Justify, Top }
    public enum ValidationAlertStyle { Information, Stop, Warning }
    public enum ValidationOperator { Between, Equal, Greater, GreaterThanEqual, Less, LessThanEqual, NotBetween, NotEqual }
    public enum ValidationType { Custom, Date, Decimal, List, None, TextLength, Time, WholeNumber }
    public enum ValueError { None = 0, Null, Div0, Value, Ref, Name, Num, NA, GettingData, NotAvailable = NA, ValueNotAvailable = NA }
    public enum ValueType { Empty, Number, Text, Logical, Error }
    public enum TopBottom { Top, Bottom }
    public enum SortOrder { Ascending, Descending }
}
