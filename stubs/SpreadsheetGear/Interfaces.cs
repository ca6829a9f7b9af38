// Stands in for SpreadsheetGear's cell, sheet and workbook interfaces (namespace SpreadsheetGear):
// only the members the project's code calls.
using System.Collections;
using System.IO;
using SpreadsheetGear.CustomFunctions;

namespace SpreadsheetGear
{
    public interface IWorkbookSet
    {
        void Add(Function function);
        void Calculate();
        void CalculateFull();
        Calculation Calculation { get; set; }
        int SheetsInNewWorkbook { get; set; }
        IWorkbooks Workbooks { get; }
        int MaxRows { get; }
        int MaxColumns { get; }
        ReferenceStyle ReferenceStyle { get; set; }
        string DefaultFontName { get; }
        double DefaultFontSize { get; }
    }

    public interface IWorkbooks : IEnumerable
    {
        IWorkbook Add();
        IWorkbook Open(string fileName);
        IWorkbook OpenFromMemory(byte[] data);
        IWorkbook OpenFromStream(Stream stream);
        int Count { get; }
        IWorkbook this[int index] { get; }
    }

    public interface IWorkbook
    {
        ISheet ActiveSheet { get; }
        IWorksheet ActiveWorksheet { get; }
        void Close();
        IColors Colors { get; }
        FileFormat FileFormat { get; }
        string FullName { get; }
        string Name { get; }
        INames Names { get; }
        void SaveAs(string fileName, FileFormat format);
        byte[] SaveToMemory(FileFormat format);
        void SaveToStream(Stream stream, FileFormat format);
        ISheets Sheets { get; }
        IStyles Styles { get; }
        Themes.ITheme Theme { get; }
        IWorkbookWindowInfo WindowInfo { get; }
        IWorkbookSet WorkbookSet { get; }
        IWorksheets Worksheets { get; }
        IIconSets IconSets { get; }
    }

    public interface IIconSets
    {
        IIconSet this[IconSet iconSet] { get; }
    }

    public interface IIconSet
    {
        int Count { get; }
        IconSet ID { get; }
    }

    public interface IWorkbookWindowInfo
    {
        bool DisplayWorkbookTabs { get; set; }
        bool DisplayHorizontalScrollBar { get; set; }
        bool DisplayVerticalScrollBar { get; set; }
    }

    public interface IColors
    {
        int Count { get; }
        Color this[int index] { get; set; }
    }

    public interface IStyles
    {
        IStyle this[string name] { get; }
    }

    public interface IStyle
    {
        IFont Font { get; }
    }

    public interface ISheets : IEnumerable
    {
        int Count { get; }
        ISheet this[int index] { get; }
        ISheet this[string name] { get; }
    }

    public interface IWorksheets : IEnumerable
    {
        int Count { get; }
        IWorksheet this[int index] { get; }
        IWorksheet this[string name] { get; }
        IWorksheet Add();
        IWorksheet AddBefore(ISheet sheet);
    }

    public interface ISheet
    {
        IRange EvaluateRange(string reference);
        string Name { get; set; }
        ITab Tab { get; }
        SheetVisibility Visible { get; set; }
        IWorkbook Workbook { get; }
        SheetType Type { get; }
        int Index { get; }
        void Select();
        void Delete();
        object EvaluateValue(string formula);
        ISheet CopyAfter(ISheet sheet);
    }

    public interface ITab
    {
        Color Color { get; set; }
        int ColorIndex { get; set; }
    }

    public interface IWorksheet : ISheet
    {
        IRange Range { get; }
        IRange Cells { get; }
        Shapes.IShapes Shapes { get; }
        IRange UsedRange { get; }
        IWorksheetWindowInfo WindowInfo { get; }
        IPageSetup PageSetup { get; }
        IHyperlinks Hyperlinks { get; }
        INames Names { get; }
        IWorkbookSet WorkbookSet { get; }
        IHPageBreaks HPageBreaks { get; }
        IVPageBreaks VPageBreaks { get; }
        void Protect(string password);
        void Unprotect(string password);
        bool ProtectContents { get; }
        IOutline Outline { get; }
        ISheet CopyBefore(ISheet sheet);
    }

    public interface IHPageBreaks
    {
        int Count { get; }
        IHPageBreak this[int index] { get; }
    }

    public interface IHPageBreak
    {
        IRange Location { get; }
    }

    public interface IVPageBreaks
    {
        int Count { get; }
        IVPageBreak this[int index] { get; }
    }

    public interface IVPageBreak
    {
        IRange Location { get; }
    }

    public interface IOutline
    {
        void ShowLevels(int rowLevels, int columnLevels);
    }

    public interface IWorksheetWindowInfo
    {
        bool DisplayHeadings { get; set; }
        bool DisplayOutline { get; set; }
        bool FreezePanes { get; set; }
        IPanes Panes { get; }
        int SplitColumns { get; set; }
        int SplitRows { get; set; }
        int Zoom { get; set; }
        bool DisplayGridlines { get; set; }
        double RowToPoints(double row);
        double ColumnToPoints(double column);
    }

    public interface IPanes
    {
        int Count { get; }
        IPane this[int index] { get; }
    }

    public interface IPane
    {
        int ScrollColumn { get; set; }
        int ScrollRow { get; set; }
    }

    public interface IPageSetup
    {
        double BottomMargin { get; set; }
        double LeftMargin { get; set; }
        double RightMargin { get; set; }
        double TopMargin { get; set; }
        PageOrientation Orientation { get; set; }
        PaperSize PaperSize { get; set; }
        string PrintArea { get; set; }
        string LeftHeader { get; set; }
        string CenterHeader { get; set; }
        string RightHeader { get; set; }
        string LeftFooter { get; set; }
        string CenterFooter { get; set; }
        string RightFooter { get; set; }
        bool FitToPages { get; set; }
        int FitToPagesWide { get; set; }
        int FitToPagesTall { get; set; }
        int Zoom { get; set; }
        Order Order { get; set; }
    }

    public interface INames : IEnumerable
    {
        IName Add(string name, string refersTo, ReferenceStyle referenceStyle);
        IName Add(string name, string refersTo);
        int Count { get; }
        IName this[int index] { get; }
        IName this[string name] { get; }
    }

    public interface IName
    {
        void Delete();
        string Name { get; }
        string RefersTo { get; set; }
        string RefersToR1C1 { get; set; }
        IRange RefersToRange { get; }
        bool Visible { get; set; }
    }

    public interface IRange : IEnumerable
    {
        IRange this[int row, int column] { get; }
        IRange this[int row1, int column1, int row2, int column2] { get; }
        IRange this[string address] { get; }
        IComment AddComment(string text);
        string Address { get; }
        IAreas Areas { get; }
        void AutoFit();
        IBorders Borders { get; }
        int CellCount { get; }
        IRange Cells { get; }
        void Clear();
        void ClearComments();
        void ClearContents();
        void ClearFormats();
        int Column { get; }
        int ColumnCount { get; }
        double ColumnWidth { get; set; }
        bool ColumnWidthDefined { get; }
        IRange Columns { get; }
        IComment Comment { get; }
        void Copy(IRange destination, PasteType pasteType, PasteOperation pasteOperation, bool skipBlanks, bool transpose);
        void Copy(IRange destination);
        IRange CurrentArray { get; }
        void Delete(DeleteShiftDirection shiftDirection);
        void Delete();
        IRange EntireColumn { get; }
        IRange EntireRow { get; }
        void FillDown();
        void FillLeft();
        void FillRight();
        void FillUp();
        IRange Find(object what, IRange after, FindLookIn lookIn, LookAt lookAt, SearchOrder searchOrder, SearchDirection searchDirection, bool matchCase);
        IFont Font { get; }
        IFormatConditions FormatConditions { get; }
        string Formula { get; set; }
        string FormulaArray { get; set; }
        string GetAddress(bool rowAbsolute, bool columnAbsolute, ReferenceStyle referenceStyle, bool external, IRange relativeTo);
        ICharacters GetCharacters(int start, int length);
        bool HasArray { get; }
        bool HasFormula { get; }
        bool HasFormulaDefined { get; }
        bool HasValidation { get; }
        double Height { get; }
        bool Hidden { get; set; }
        HAlign HorizontalAlignment { get; set; }
        bool HorizontalAlignmentDefined { get; }
        IHyperlinks Hyperlinks { get; }
        int IndentLevel { get; set; }
        void Insert(InsertShiftDirection shiftDirection);
        void Insert();
        IInterior Interior { get; }
        IRange Intersect(IRange range);
        bool IsEntireColumns { get; }
        bool IsEntireRows { get; }
        bool Locked { get; set; }
        bool LockedDefined { get; }
        void Merge();
        IRange MergeArea { get; }
        bool MergeCells { get; set; }
        string NumberFormat { get; set; }
        bool NumberFormatDefined { get; }
        NumberFormatType NumberFormatType { get; }
        IRange Offset(int rowOffset, int columnOffset);
        int Orientation { get; set; }
        bool OrientationDefined { get; }
        int OutlineLevel { get; set; }
        int Row { get; }
        int RowCount { get; }
        double RowHeight { get; set; }
        bool RowHeightDefined { get; }
        IRange Rows { get; }
        bool ShowDetail { get; set; }
        void Sort(SortOrientation orientation, bool matchCase, params SortKey[] keys);
        string Text { get; }
        void UnMerge();
        IRange Union(IRange range);
        IValidation Validation { get; }
        object Value { get; set; }
        ValueType ValueType { get; }
        VAlign VerticalAlignment { get; set; }
        bool VerticalAlignmentDefined { get; }
        double Width { get; }
        IWorkbookSet WorkbookSet { get; }
        IWorksheet Worksheet { get; }
        bool WrapText { get; set; }
        bool WrapTextDefined { get; }
    }

    public interface IAreas : IEnumerable
    {
        int Count { get; }
        IRange this[int index] { get; }
    }

    public class SortKey
    {
        public SortKey(int key, SortOrder order, SortDataOption dataOption) { Key = key; Order = order; DataOption = dataOption; }
        public int Key { get; }
        public SortOrder Order { get; }
        public SortDataOption DataOption { get; }
    }

    public interface IFont
    {
        bool Bold { get; set; }
        bool BoldDefined { get; }
        Color Color { get; set; }
        bool ColorDefined { get; }
        int ColorIndex { get; set; }
        bool Italic { get; set; }
        bool ItalicDefined { get; }
        string Name { get; set; }
        bool NameDefined { get; }
        double Size { get; set; }
        bool SizeDefined { get; }
        bool Strikethrough { get; set; }
        bool StrikethroughDefined { get; }
        bool Subscript { get; set; }
        bool SubscriptDefined { get; }
        bool Superscript { get; set; }
        bool SuperscriptDefined { get; }
        int ThemeColor { get; set; }
        UnderlineStyle Underline { get; set; }
        bool UnderlineDefined { get; }
    }

    public interface IInterior
    {
        Color Color { get; set; }
        bool ColorDefined { get; }
        Pattern Pattern { get; set; }
        bool PatternDefined { get; }
        Color PatternColor { get; set; }
        bool PatternColorDefined { get; }
        int PatternThemeColor { get; set; }
        int ThemeColor { get; set; }
        int ColorIndex { get; set; }
    }

    public interface IBorders
    {
        IBorder this[BordersIndex index] { get; }
    }

    public interface IBorder
    {
        LineStyle LineStyle { get; set; }
        BorderWeight Weight { get; set; }
        Color Color { get; set; }
    }

    public interface ICharacters
    {
        int Count { get; }
        IFont Font { get; }
        string Text { get; set; }
    }

    public interface IComment
    {
        Shapes.IShape Shape { get; }
    }

    public interface IHyperlinks
    {
        IHyperlink Add(IRange anchor, string address, string subAddress, string screenTip, string textToDisplay);
        void Delete();
        int Count { get; }
        IHyperlink this[int index] { get; }
    }

    public interface IHyperlink
    {
        string Address { get; set; }
        void Delete();
        string EmailSubject { get; set; }
        string ScreenTip { get; set; }
        string SubAddress { get; set; }
        string TextToDisplay { get; set; }
    }

    public interface IValidation
    {
        void Add(ValidationType type, ValidationAlertStyle alertStyle, ValidationOperator validationOperator, string formula1, string formula2);
        void Modify(ValidationType type, ValidationAlertStyle alertStyle, ValidationOperator validationOperator, string formula1, string formula2);
        void Delete();
        ValidationAlertStyle AlertStyle { get; }
        string ErrorMessage { get; set; }
        string ErrorTitle { get; set; }
        string Formula1 { get; }
        string Formula2 { get; }
        bool IgnoreBlank { get; set; }
        bool InCellDropdown { get; set; }
        string InputMessage { get; set; }
        string InputTitle { get; set; }
        ValidationOperator Operator { get; }
        bool ShowError { get; set; }
        bool ShowInputMessage { get; set; }
        ValidationType Type { get; }
        bool Value { get; }
    }

    public interface IFormatConditions : IEnumerable
    {
        int Count { get; }
        IFormatCondition this[int index] { get; }
        IFormatCondition Add(FormatConditionType type, FormatConditionOperator conditionOperator, string formula1, string formula2);
        IFormatCondition Add(FormatConditionType type, FormatConditionOperator conditionOperator, string formula1);
        IFormatCondition Add(FormatConditionType type, FormatConditionOperator conditionOperator);
        IFormatCondition Add(FormatConditionType type);
        IFormatCondition Add(FormatConditionType type, ContainsOperator textOperator, string text);
        IFormatCondition Add(FormatConditionType type, TimePeriods dateOperator);
        IFormatCondition AddAboveAverage();
        IFormatCondition AddColorScale(int colorScaleType);
        IFormatCondition AddDatabar();
        IFormatCondition AddIconSetCondition();
        IFormatCondition AddTop10();
        IFormatCondition AddUniqueValues();
        void Delete();
    }

    public interface IFormatCondition
    {
        IAboveAverage AboveAverage { get; }
        IRange AppliesTo { get; }
        IBorders Borders { get; }
        IColorScale ColorScale { get; }
        IDatabar Databar { get; }
        TimePeriods DateOperator { get; }
        IFont Font { get; }
        string Formula1 { get; }
        string Formula2 { get; }
        IIconSetCondition IconSetCondition { get; }
        IInterior Interior { get; }
        void Modify(FormatConditionType type, FormatConditionOperator conditionOperator, string formula1, string formula2);
        void Modify(FormatConditionType type, TimePeriods dateOperator);
        void Modify(FormatConditionType type, ContainsOperator textOperator, string text);
        string NumberFormat { get; set; }
        FormatConditionOperator Operator { get; }
        bool StopIfTrue { get; set; }
        string Text { get; }
        ContainsOperator TextOperator { get; }
        ITop10 Top10 { get; }
        FormatConditionType Type { get; }
        IUniqueValues UniqueValues { get; }
    }

    public interface IAboveAverage
    {
        AboveBelow AboveBelow { get; set; }
        int NumStdDev { get; set; }
    }

    public interface ITop10
    {
        bool Percent { get; set; }
        int Rank { get; set; }
        TopBottom TopBottom { get; set; }
    }

    public interface IUniqueValues
    {
        DupeUnique DupeUnique { get; set; }
    }

    public interface IFormatColor
    {
        Color Color { get; set; }
    }

    public interface IConditionValue
    {
        void Modify(ConditionValueTypes type, object value);
        ConditionValueTypes Type { get; }
        object Value { get; }
    }

    public interface IColorScale
    {
        IColorScaleCriteria ColorScaleCriteria { get; }
    }

    public interface IColorScaleCriteria
    {
        int Count { get; }
        IColorScaleCriterion this[int index] { get; }
    }

    public interface IColorScaleCriterion
    {
        IFormatColor FormatColor { get; }
        ConditionValueTypes Type { get; set; }
        object Value { get; set; }
    }

    public interface IDatabar
    {
        IFormatColor AxisColor { get; }
        DataBarAxisPosition AxisPosition { get; set; }
        IDataBarBorder BarBorder { get; }
        IFormatColor BarColor { get; }
        DataBarFillType BarFillType { get; set; }
        IConditionValue MaxPoint { get; }
        IConditionValue MinPoint { get; }
        INegativeBarFormat NegativeBarFormat { get; }
        int PercentMax { get; set; }
        int PercentMin { get; set; }
        bool ShowValue { get; set; }
    }

    public interface IDataBarBorder
    {
        DataBarBorderType Type { get; set; }
        IFormatColor Color { get; }
    }

    public interface INegativeBarFormat
    {
        DataBarNegativeColorType ColorType { get; set; }
        IFormatColor Color { get; }
        DataBarNegativeColorType BorderColorType { get; set; }
        IFormatColor BorderColor { get; }
    }

    public interface IIconSetCondition
    {
        IIconCriteria IconCriteria { get; }
        IIconSet IconSet { get; set; }
        bool ShowIconOnly { get; set; }
        bool ReverseOrder { get; set; }
    }

    public interface IIconCriteria
    {
        int Count { get; }
        IIconCriterion this[int index] { get; }
    }

    public interface IIconCriterion
    {
        Icon Icon { get; set; }
        FormatConditionOperator Operator { get; set; }
        ConditionValueTypes Type { get; set; }
        object Value { get; set; }
    }
}
