// Stand-in for the Excel object model (Microsoft.Office.Interop.Excel): the remaining types and members the project calls, as plain
// in-memory properties (set and read back) and methods that do nothing in this host-less stand-in.
namespace Microsoft.Office.Interop.Excel
{
    public partial class AboveAverage
    {
        public dynamic AboveBelow { get; set; }
        public dynamic AppliesTo { get; set; }
        public dynamic Borders { get; set; }
        public dynamic Font { get; set; }
        public dynamic Interior { get; set; }
        public dynamic NumStdDev { get; set; }
        public dynamic NumberFormat { get; set; }
        public dynamic StopIfTrue { get; set; }
        public dynamic Type { get; set; }
    }

    public partial class AddIn
    {
        public dynamic Installed { get; set; }
        public dynamic Name { get; set; }
    }

    public partial class AppEvents
    {

    }

    public partial interface Application
    {
        dynamic COMAddIns { get; set; }
        dynamic CalculateFullRebuild(params object[] args);
        dynamic DisplayCommentIndicator { get; set; }
        dynamic Height { get; set; }
        dynamic LanguageSettings { get; set; }
        dynamic Left { get; set; }
        dynamic ReferenceStyle { get; set; }
        dynamic StandardFont { get; set; }
        dynamic StandardFontSize { get; set; }
        dynamic Top { get; set; }
        dynamic Undo(params object[] args);
        dynamic Width { get; set; }
        dynamic Windows { get; set; }
        dynamic WorksheetFunction { get; set; }
        dynamic get_International(params object[] args);
    }

    public partial class ApplicationClass
    {
        public dynamic COMAddIns { get; set; }
        /// <summary>
        /// Does nothing and returns null. Excel rebuilds dependencies and recalculates every open
        /// workbook.
        /// </summary>
        public dynamic CalculateFullRebuild(params object[] args) => null;
        public dynamic DisplayCommentIndicator { get; set; }
        public dynamic Height { get; set; }
        public dynamic LanguageSettings { get; set; } = new Microsoft.Office.Core.LanguageSettings();
        public dynamic Left { get; set; }
        public dynamic ReferenceStyle { get; set; }
        public dynamic StandardFont { get; set; }
        public dynamic StandardFontSize { get; set; }
        public dynamic Top { get; set; }
        /// <summary>
        /// Does nothing. Excel reverses the last user action.
        /// </summary>
        public dynamic Undo(params object[] args) => null;
        public dynamic Width { get; set; }
        public dynamic Windows { get; set; }
        public dynamic WorksheetFunction { get; set; }
    }

    public partial class Axis
    {
        public dynamic Crosses { get; set; }
        public dynamic CrossesAt { get; set; }
        public dynamic MajorGridlines { get; set; }
        public dynamic MajorTickMark { get; set; }
        public dynamic MajorUnit { get; set; }
        public dynamic MajorUnitIsAuto { get; set; }
        public dynamic MaximumScale { get; set; }
        public dynamic MaximumScaleIsAuto { get; set; }
        public dynamic MinimumScale { get; set; }
        public dynamic MinimumScaleIsAuto { get; set; }
        public dynamic MinorUnit { get; set; }
        public dynamic MinorUnitIsAuto { get; set; }
        public dynamic TickLabelPosition { get; set; }
    }

    public partial class Border
    {
    }

    public partial class Borders
    {

    }

    public partial class Characters
    {
        public dynamic Font { get; set; }
    }

    public partial class Chart
    {
        /// <summary>
        /// Returns null instead of the Axes collection or the single Axis that Excel gives. Member
        /// access on the dynamic result therefore fails at run time with a binder exception.
        /// </summary>
        public dynamic Axes(params object[] args) => null;
        public dynamic ChartArea { get; set; }
        /// <summary>
        /// Null here. Excel returns the ChartGroups collection or one ChartGroup.
        /// </summary>
        public dynamic ChartGroups(params object[] args) => null;
        public dynamic ChartType { get; set; }
        public dynamic DisplayBlanksAs { get; set; }
        public dynamic Name { get; set; }
        public dynamic Parent { get; set; }
        public dynamic PlotBy { get; set; }
        public dynamic PlotVisibleOnly { get; set; }
        /// <summary>
        /// With no index, a null index or Missing, this returns the chart's own in-memory
        /// collection, which holds only series added through NewSeries; any other index is passed
        /// to that collection's Item. Excel's collection instead lists the series actually plotted
        /// on the chart.
        /// </summary>
        public dynamic SeriesCollection(params object[] args) => args.Length == 0 || args[0] == null || args[0] is System.Reflection.Missing ? _series : _series.Item(args[0]);
        private readonly SeriesCollection _series = new SeriesCollection();
    }

    public partial class ChartObject
    {
        public dynamic BottomRightCell { get; set; }
        public dynamic Chart { get; set; }
        public dynamic Copy(params object[] args) => null;
        public dynamic CopyPicture(params object[] args) => null;
        public dynamic Height { get; set; }
        public dynamic Left { get; set; }
        public dynamic Name { get; set; }
        public dynamic Parent { get; set; }
        public dynamic ShapeRange { get; set; }
        public dynamic Top { get; set; }
        public dynamic TopLeftCell { get; set; }
        public dynamic Visible { get; set; }
        public dynamic Width { get; set; }
    }

    public partial class ChartObjects
    {
        public dynamic Count { get; set; }
        /// <summary>
        /// Always null in this stub. Excel returns the chart at that index and throws when the
        /// index is out of range.
        /// </summary>
        public dynamic Item(params object[] Index) => null;
    }

    public partial class ChartTitle
    {

    }

    public partial class ColorScale
    {
        public dynamic AppliesTo { get; set; }
        public dynamic ColorScaleCriteria { get; set; }
        public dynamic StopIfTrue { get; set; }
        public dynamic Type { get; set; }
    }

    public partial class ColorScaleCriterion
    {
        public dynamic FormatColor { get; set; }
        public dynamic Type { get; set; }
        public dynamic Value { get; set; }
    }

    public partial class ColorStops
    {
    }

    public partial class Comment
    {
        /// <summary>
        /// Returns null rather than the comment's text, and any text passed in is not stored.
        /// </summary>
        public dynamic Text(params object[] args) => null;
    }

    public partial class Comments
    {

    }

    public partial class ConditionValue
    {
        public dynamic Modify(params object[] args) => null;
        public dynamic Type { get; set; }
        public dynamic Value { get; set; }
    }

    public partial class Connections
    {
    }

    public enum Constants
    {
        xlAutomatic = -4105,
        xlBottom = -4107,
        xlColorIndexAutomatic = -4105,
        xlCombination = -4111,
        xlLeft = -4131,
        xlNone = -4142,
        xlRight = -4152,
        xlTop = -4160,
        xlCenter = -4108,
    }

    public partial class CustomProperty
    {
        public dynamic Name { get; set; }
        public dynamic Value { get; set; }
    }

    public partial class DataBarBorder
    {

    }

    public partial class DataLabel
    {
        public dynamic Position { get; set; }
        public dynamic ShowSeriesName { get; set; }
    }

    public partial class DataLabels
    {
        public dynamic Position { get; set; }
        public dynamic ShowSeriesName { get; set; }
    }

    public partial class Databar
    {
        public dynamic AppliesTo { get; set; }
        public dynamic AxisColor { get; set; }
        public dynamic AxisPosition { get; set; }
        public dynamic BarBorder { get; set; }
        public dynamic BarColor { get; set; }
        public dynamic BarFillType { get; set; }
        public dynamic Direction { get; set; }
        public dynamic MaxPoint { get; set; }
        public dynamic MinPoint { get; set; }
        public dynamic NegativeBarFormat { get; set; }
        public dynamic PercentMax { get; set; }
        public dynamic PercentMin { get; set; }
        public dynamic ShowValue { get; set; }
        public dynamic StopIfTrue { get; set; }
        public dynamic Type { get; set; }
    }

    /// <summary>A built-in dialog: no one answers it in the stand-in, so Show gives ShowResult (false, as if cancelled).</summary>
    public partial class Dialog
    {
        public bool ShowResult { get; set; }
        public dynamic Show(params object[] args) => ShowResult;
    }

    public partial class DropDown
    {
        public dynamic Name { get; set; }
        public dynamic Parent { get; set; }
    }

    public partial class Error
    {

    }

    public partial class Font
    {
    }

    public partial class FormatColor
    {
        public dynamic Color { get; set; }
    }

    public partial class FormatCondition
    {
        public dynamic AppliesTo { get; set; }
        public dynamic Borders { get; set; }
        public dynamic DateOperator { get; set; }
        public dynamic Font { get; set; }
        public dynamic Formula1 { get; set; }
        public dynamic Formula2 { get; set; }
        public dynamic Interior { get; set; }
        public dynamic Modify(params object[] args) => null;
        public dynamic NumberFormat { get; set; }
        public dynamic Operator { get; set; }
        public dynamic StopIfTrue { get; set; }
        public dynamic Text { get; set; }
        public dynamic TextOperator { get; set; }
        public dynamic Type { get; set; }
    }

    public partial class FormatConditions
    {

    }

    public partial class Graphic
    {
        public dynamic Brightness { get; set; }
        public dynamic ColorType { get; set; }
        public dynamic Contrast { get; set; }
        public dynamic CropBottom { get; set; }
        public dynamic CropLeft { get; set; }
        public dynamic CropRight { get; set; }
        public dynamic CropTop { get; set; }
        public dynamic Height { get; set; }
        public dynamic LockAspectRatio { get; set; }
        public dynamic Width { get; set; }
    }

    public partial class GroupShapes
    {

    }

    public partial class Hyperlink
    {
        public dynamic Address { get; set; }
        public dynamic Delete(params object[] args) => null;
        public dynamic EmailSubject { get; set; }
        public dynamic ScreenTip { get; set; }
        public dynamic Shape { get; set; }
        public dynamic SubAddress { get; set; }
        public dynamic TextToDisplay { get; set; }
    }

    public partial class Hyperlinks
    {

    }

    public partial class IconCriteria
    {

    }

    public partial class IconCriterion
    {
        public dynamic Icon { get; set; }
        public dynamic Operator { get; set; }
        public dynamic Type { get; set; }
        public dynamic Value { get; set; }
    }

    public partial class IconSet
    {
        public dynamic ID { get; set; }
    }

    public partial class IconSetCondition
    {
        public dynamic AppliesTo { get; set; }
        public dynamic IconCriteria { get; set; }
        public dynamic IconSet { get; set; }
        public dynamic PercentileValues { get; set; }
        public dynamic ReverseOrder { get; set; }
        public dynamic ShowIconOnly { get; set; }
        public dynamic StopIfTrue { get; set; }
        public dynamic Type { get; set; }
    }

    public partial class Interior
    {
    }

    public partial class LegendEntries
    {
        public dynamic Count { get; set; }
        /// <summary>
        /// Always null here. Excel returns the legend entry at that index or throws for a bad
        /// index.
        /// </summary>
        public dynamic Item(params object[] Index) => null;
    }

    public partial class Line
    {

    }

    public partial class LinearGradient
    {
        public dynamic ColorStops { get; set; }
        public dynamic Degree { get; set; }
    }

    public partial class ListObject
    {
        public dynamic Name { get; set; }
        public dynamic ShowAutoFilter { get; set; }
    }

    public partial class Names
    {
        public dynamic Count { get; set; }
        /// <summary>
        /// Always null here. Excel returns the named range by index or name, or throws when there
        /// is none.
        /// </summary>
        public dynamic Item(params object[] Index) => null;
    }

    public partial class OLEDBConnection
    {
        public dynamic Reconnect(params object[] args) => null;
    }

    public partial class OLEObject
    {
        public dynamic AltHTML { get; set; }
        public dynamic BottomRightCell { get; set; }
        public dynamic Delete(params object[] args) => null;
        public dynamic Enabled { get; set; }
        public dynamic Height { get; set; }
        public dynamic Left { get; set; }
        public dynamic Name { get; set; }
        public dynamic Object { get; set; }
        public dynamic Parent { get; set; }
        public dynamic Placement { get; set; }
        public dynamic PrintObject { get; set; }
        public dynamic ShapeRange { get; set; }
        public dynamic Top { get; set; }
        public dynamic TopLeftCell { get; set; }
        public dynamic Visible { get; set; }
        public dynamic Width { get; set; }
        public dynamic ZOrder { get; set; }
    }

    public partial class OLEObjects
    {
        /// <summary>
        /// Adds nothing and returns null. Excel returns the newly created OLEObject.
        /// </summary>
        public dynamic Add(params object[] args) => null;
        public dynamic Count { get; set; }
        public dynamic Item(params object[] Index) => null;
    }

    public partial class Page
    {
        public dynamic CenterFooter { get; set; }
        public dynamic CenterHeader { get; set; }
        public dynamic LeftFooter { get; set; }
        public dynamic LeftHeader { get; set; }
        public dynamic RightFooter { get; set; }
        public dynamic RightHeader { get; set; }
    }

    public partial class PageSetup
    {
        public dynamic AlignMarginsHeaderFooter { get; set; }
        public dynamic BlackAndWhite { get; set; }
        public dynamic BottomMargin { get; set; }
        public dynamic CenterFooter { get; set; }
        public dynamic CenterHeader { get; set; }
        public dynamic CenterHorizontally { get; set; }
        public dynamic CenterVertically { get; set; }
        public dynamic DifferentFirstPageHeaderFooter { get; set; }
        public dynamic Draft { get; set; }
        public dynamic EvenPage { get; set; }
        public dynamic FirstPage { get; set; }
        public dynamic FirstPageNumber { get; set; }
        public dynamic FitToPagesTall { get; set; }
        public dynamic FitToPagesWide { get; set; }
        public dynamic FooterMargin { get; set; }
        public dynamic HeaderMargin { get; set; }
        public dynamic LeftFooter { get; set; }
        public dynamic LeftHeader { get; set; }
        public dynamic LeftMargin { get; set; }
        public dynamic OddAndEvenPagesHeaderFooter { get; set; }
        public dynamic Order { get; set; }
        public dynamic Orientation { get; set; }
        public dynamic PaperSize { get; set; }
        public dynamic PrintArea { get; set; }
        public dynamic PrintComments { get; set; }
        public dynamic PrintErrors { get; set; }
        public dynamic PrintGridlines { get; set; }
        public dynamic PrintHeadings { get; set; }
        public dynamic PrintNotes { get; set; }
        public dynamic PrintTitleColumns { get; set; }
        public dynamic PrintTitleRows { get; set; }
        public dynamic RightFooter { get; set; }
        public dynamic RightHeader { get; set; }
        public dynamic RightMargin { get; set; }
        public dynamic ScaleWithDocHeaderFooter { get; set; }
        public dynamic TopMargin { get; set; }
        public dynamic Zoom { get; set; }
        /// <summary>
        /// Gives null instead of the print quality. The paired setter below discards its arguments,
        /// so unlike the plain properties around them, nothing written here is read back.
        /// </summary>
        public dynamic get_PrintQuality(params object[] args) => null;
        public dynamic set_PrintQuality(params object[] args) => null;
    }

    public partial class Pages
    {

    }

    public partial class Parameter
    {
        public dynamic DataType { get; set; }
        public dynamic Name { get; set; }
        public dynamic PromptString { get; set; }
        public dynamic RefreshOnChange { get; set; }
        public dynamic SetParam(params object[] args) => null;
        public dynamic SourceRange { get; set; }
        public dynamic Type { get; set; }
        public dynamic Value { get; set; }
    }

    public partial class Parameters
    {
        public dynamic Count { get; set; }
    }

    public partial class Picture
    {
        public dynamic Border { get; set; }
        public dynamic Formula { get; set; }
    }

    public partial class PivotCache
    {
        public dynamic IsConnected { get; set; }
        public dynamic Refresh(params object[] args) => null;
    }

    public partial class Point
    {
        public dynamic DataLabel { get; set; }
        public dynamic HasDataLabel { get; set; }
    }

    public partial class Points
    {
        public dynamic Count { get; set; }
        /// <summary>
        /// Always null here. Excel returns the chart point at that index.
        /// </summary>
        public dynamic Item(params object[] Index) => null;
    }

    public partial class QueryTable
    {
        public dynamic AdjustColumnWidth { get; set; }
        public dynamic BackgroundQuery { get; set; }
        public dynamic CommandText { get; set; }
        public dynamic Connection { get; set; }
        public dynamic Destination { get; set; }
        public dynamic EnableEditing { get; set; }
        public dynamic EnableRefresh { get; set; }
        public dynamic FieldNames { get; set; }
        public dynamic FillAdjacentFormulas { get; set; }
        public dynamic MaintainConnection { get; set; }
        public dynamic Name { get; set; }
        public dynamic PreserveColumnInfo { get; set; }
        public dynamic PreserveFormatting { get; set; }
        public dynamic QueryType { get; set; }
        /// <summary>
        /// Runs no query and returns null. Excel refreshes the result range from the connection and
        /// returns true when the refresh succeeds.
        /// </summary>
        public dynamic Refresh(params object[] args) => null;
        public dynamic RefreshOnFileOpen { get; set; }
        public dynamic RefreshStyle { get; set; }
        public dynamic ResultRange { get; set; }
        public dynamic RowNumbers { get; set; }
        public dynamic SavePassword { get; set; }
        public dynamic Sql { get; set; }
    }

    public partial class QueryTables
    {
        public dynamic Count { get; set; }
    }

    public partial class Range
    {
        /// <summary>
        /// Stores nothing and returns null. Excel attaches a comment to the cell and returns the
        /// new Comment object.
        /// </summary>
        public dynamic AddComment(params object[] args) => null;
        public dynamic Characters { get; set; }
        public dynamic ClearComments(params object[] args) => null;
        public dynamic Comment { get; set; }
        public dynamic CopyPicture(params object[] args) => null;
        public dynamic CurrentArray { get; set; }
        public dynamic Delete(params object[] args) => null;
        public dynamic Dependents { get; set; }
        public dynamic DirectDependents { get; set; }
        public dynamic DirectPrecedents { get; set; }
        public dynamic FillDown(params object[] args) => null;
        public dynamic FillLeft(params object[] args) => null;
        public dynamic FillRight(params object[] args) => null;
        public dynamic FillUp(params object[] args) => null;
        /// <summary>
        /// Always null, so every search looks like it found no match. Excel returns null only when
        /// no cell matches.
        /// </summary>
        public dynamic Find(params object[] args) => null;
        public dynamic FormatConditions { get; set; }
        public dynamic HasArray { get; set; }
        public dynamic Hyperlinks { get; set; }
        public dynamic Insert(params object[] args) => null;
        public dynamic Name { get; set; }
        public dynamic NavigateArrow(params object[] args) => null;
        public dynamic Precedents { get; set; }
        public dynamic ShowDependents(params object[] args) => null;
        public dynamic Sort(params object[] args) => null;
        /// <summary>
        /// Returns null. Excel returns the matching cells or throws when none are found, so code
        /// that catches that exception never reaches its handler here.
        /// </summary>
        public dynamic SpecialCells(params object[] args) => null;
        public dynamic UseStandardWidth { get; set; }
        public dynamic Validation { get; set; }
        /// <summary>
        /// Null here. Excel returns a Characters object for the given span of the cell's text.
        /// </summary>
        public dynamic get_Characters(params object[] args) => null;
    }

    public partial class Rectangle
    {

    }

    public partial class RectangularGradient
    {
        public dynamic ColorStops { get; set; }
        public dynamic RectangleBottom { get; set; }
        public dynamic RectangleLeft { get; set; }
        public dynamic RectangleRight { get; set; }
        public dynamic RectangleTop { get; set; }
    }

    public partial class Series
    {
        public dynamic ApplyDataLabels(params object[] args) => null;
        public dynamic AxisGroup { get; set; }
        public dynamic ChartType { get; set; }
        /// <summary>
        /// Null here. Excel returns the series' DataLabels collection or one DataLabel.
        /// </summary>
        public dynamic DataLabels(params object[] args) => null;
        public dynamic Delete(params object[] args) => null;
        public dynamic Fill { get; set; }
        public dynamic Format { get; set; }
        public dynamic Formula { get; set; }
        public dynamic HasDataLabels { get; set; }
        public dynamic HasLeaderLines { get; set; }
        public dynamic LeaderLines { get; set; }
        public dynamic MarkerBackgroundColor { get; set; }
        public dynamic MarkerForegroundColor { get; set; }
        public dynamic MarkerSize { get; set; }
        public dynamic MarkerStyle { get; set; }
        public dynamic Name { get; set; }
        /// <summary>
        /// Null here. Excel returns the series' Points collection or one Point.
        /// </summary>
        public dynamic Points(params object[] args) => null;
        public dynamic Values { get; set; }
        public dynamic XValues { get; set; }
    }

    public partial class SeriesCollection
    {
        /// <summary>
        /// Each call appends a new Series whose properties are all null and returns it. Excel gives
        /// a newly added series a default name.
        /// </summary>
        public dynamic NewSeries(params object[] args) { var s = new Series(); Items.Add(s); return s; }
    }

    public partial class Shape
    {
        public dynamic Adjustments { get; set; }
        public dynamic AlternativeText { get; set; }
        public dynamic Application { get; set; }
        public dynamic AutoShapeType { get; set; }
        public dynamic BottomRightCell { get; set; }
        public dynamic Chart { get; set; }
        public dynamic ControlFormat { get; set; }
        public dynamic Copy(params object[] args) => null;
        public dynamic CopyPicture(params object[] args) => null;
        public dynamic Delete(params object[] args) => null;
        public dynamic DrawingObject { get; set; }
        public dynamic Fill { get; set; }
        public dynamic GroupItems { get; set; }
        public dynamic Height { get; set; }
        public dynamic Left { get; set; }
        public dynamic Line { get; set; }
        public dynamic LockAspectRatio { get; set; }
        public dynamic Name { get; set; }
        public dynamic OLEFormat { get; set; }
        public dynamic OnAction { get; set; }
        public dynamic Parent { get; set; }
        public dynamic PictureFormat { get; set; }
        public dynamic Placement { get; set; }
        public dynamic Rotation { get; set; }
        public dynamic Select(params object[] args) => null;
        public dynamic TextFrame { get; set; }
        public dynamic Top { get; set; }
        public dynamic TopLeftCell { get; set; }
        public dynamic Type { get; set; }
        public dynamic Visible { get; set; }
        public dynamic Width { get; set; }
        public dynamic ZOrder(params object[] args) => null;
        public dynamic ZOrderPosition { get; set; }
    }

    public partial class ShapeRange
    {
        public dynamic Count { get; set; }
        public dynamic Item(params object[] Index) => null;
    }

    public partial class Shapes
    {
        public dynamic Count { get; set; }
        /// <summary>
        /// Always null here. Excel returns the shape by index or name and throws when none matches.
        /// </summary>
        public dynamic Item(params object[] Index) => null;
    }

    public partial class Sheet
    {

    }

    public partial class SparkColor
    {
        public dynamic Color { get; set; }
        public dynamic Visible { get; set; }
    }

    public partial class SparkHorizontalAxis
    {
        public dynamic RightToLeftPlotOrder { get; set; }
    }

    public partial class SparkVerticalAxis
    {
        public dynamic CustomMaxScaleValue { get; set; }
        public dynamic CustomMinScaleValue { get; set; }
        public dynamic MaxScaleType { get; set; }
        public dynamic MinScaleType { get; set; }
    }

    public partial class Style
    {

    }

    public partial class Styles
    {

    }

    public partial class Tab
    {
        public dynamic Color { get; set; }
        public dynamic ColorIndex { get; set; }
    }

    public partial class TextBox
    {
        public dynamic Formula { get; set; }
    }

    public partial class Top10
    {
        public dynamic AppliesTo { get; set; }
        public dynamic Borders { get; set; }
        public dynamic Font { get; set; }
        public dynamic Interior { get; set; }
        public dynamic NumberFormat { get; set; }
        public dynamic Percent { get; set; }
        public dynamic Rank { get; set; }
        public dynamic StopIfTrue { get; set; }
        public dynamic TopBottom { get; set; }
        public dynamic Type { get; set; }
    }

    public partial class Trendline
    {

    }

    public partial class Trendlines
    {

    }

    public partial class UniqueValues
    {
        public dynamic AppliesTo { get; set; }
        public dynamic Borders { get; set; }
        public dynamic DupeUnique { get; set; }
        public dynamic Font { get; set; }
        public dynamic Interior { get; set; }
        public dynamic NumberFormat { get; set; }
        public dynamic StopIfTrue { get; set; }
        public dynamic Type { get; set; }
    }

    public partial class Validation
    {
        public dynamic Add(params object[] args) => null;
        public dynamic AlertStyle { get; set; }
        public dynamic Delete(params object[] args) => null;
        public dynamic ErrorMessage { get; set; }
        public dynamic ErrorTitle { get; set; }
        public dynamic Formula1 { get; set; }
        public dynamic Formula2 { get; set; }
        public dynamic IgnoreBlank { get; set; }
        public dynamic InCellDropdown { get; set; }
        public dynamic InputMessage { get; set; }
        public dynamic InputTitle { get; set; }
        public dynamic Modify(params object[] args) => null;
        public dynamic Operator { get; set; }
        public dynamic ShowError { get; set; }
        public dynamic ShowInput { get; set; }
        public dynamic Type { get; set; }
        public dynamic Value { get; set; }
    }

    public partial class Window
    {
        public dynamic DisplayGridlines { get; set; }
        public dynamic DisplayHeadings { get; set; }
        public dynamic DisplayWorkbookTabs { get; set; }
        public dynamic DisplayFormulas { get; set; }
        public dynamic FreezePanes { get; set; }
        public dynamic SplitColumn { get; set; }
        public dynamic SplitRow { get; set; }
        public dynamic UsableHeight { get; set; }
        public dynamic UsableWidth { get; set; }
        public dynamic Zoom { get; set; }
    }

    public partial class Windows
    {

    }

    public partial class Workbook
    {
        public dynamic Author { get; set; }
        public Connections Connections { get; } = new Connections();
        public dynamic CustomDocumentProperties { get; set; }
        public dynamic FileFormat { get; set; }
        public dynamic HasVBProject { get; set; }
        public dynamic Permission { get; set; }
        public PivotCaches PivotCaches() => _pivotCaches;
        private readonly PivotCaches _pivotCaches = new PivotCaches();
        public dynamic Theme { get; set; }
    }

    public partial class WorkbookConnection
    {
        public dynamic Type { get; set; }
    }

    public partial class Workbooks
    {
        public dynamic Count { get; set; }
    }

    public partial class Worksheet
    {
        public dynamic ScrollArea { get; set; }
        public XlEnableSelection EnableSelection { get; set; }
        public dynamic EnablePivotTable { get; set; }
        public dynamic EnableAutoFilter { get; set; }
        /// <summary>
        /// Ignores any index and always returns one lazily created collection whose Count is 0.
        /// Excel returns a single ChartObject when an index is passed, and its count follows the
        /// charts on the sheet.
        /// </summary>
        public dynamic ChartObjects(params object[] args) => _chartObjects ?? (_chartObjects = new ChartObjects { Count = 0 });
        private ChartObjects _chartObjects;
        public dynamic Copy(params object[] args) => null;
        public dynamic CustomProperties { get; set; }
        public dynamic DisplayPageBreaks { get; set; }
        public dynamic Hyperlinks { get; set; }
        public ListObjects ListObjects { get; } = new ListObjects();
        public dynamic Move(params object[] args) => null;
        /// <summary>
        /// Null here, rather than the sheet's OLEObjects collection or one of its items.
        /// </summary>
        public dynamic OLEObjects(params object[] args) => null;
        public dynamic PageSetup { get; set; }
        public dynamic Paste(params object[] args) => null;
        public dynamic QueryTables { get; set; }
        public dynamic Shapes { get; set; }
        public dynamic Tab { get; set; }
    }

    public partial class Worksheets
    {

    }

    public enum XlApplicationInternational
    {
        xlDecimalSeparator = 3,
        xlThousandsSeparator = 4,
        xlListSeparator = 5,
        xlDayCode = 21,
        xlMonthCode = 20,
        xlYearCode = 19,
        xlHourCode = 22,
        xlMinuteCode = 23,
        xlSecondCode = 24,
    }

    public enum XlAxisCrosses
    {
        xlAxisCrossesAutomatic = -4105,
        xlAxisCrossesCustom = -4114,
        xlAxisCrossesMaximum = 2,
        xlAxisCrossesMinimum = 4,
    }

    public enum XlAxisGroup
    {
        xlPrimary = 1,
        xlSecondary = 2,
    }

    public enum XlAxisType
    {
        xlCategory = 1,
        xlValue = 2,
        xlSeriesAxis = 3,
    }

    public enum XlBorderWeight
    {
        xlHairline = 1,
        xlThin = 2,
        xlMedium = -4138,
        xlThick = 4,
    }

    public enum XlBordersIndex
    {
        xlDiagonalDown = 5,
        xlDiagonalUp = 6,
        xlEdgeLeft = 7,
        xlEdgeTop = 8,
        xlEdgeBottom = 9,
        xlEdgeRight = 10,
        xlInsideVertical = 11,
        xlInsideHorizontal = 12,
    }

    public enum XlBuiltInDialog
    {
        xlDialogFormatNumber = 42,
    }

    public enum XlCalculation
    {
        xlCalculationAutomatic = -4105,
        xlCalculationManual = -4135,
        xlCalculationSemiautomatic = 2,
    }

    public enum XlCalculationState
    {
        xlCalculating = 1,
        xlDone = 0,
        xlPending = 2,
    }

    public enum XlCellInsertionMode
    {
        xlOverwriteCells = 0,
        xlInsertDeleteCells = 1,
        xlInsertEntireRows = 2,
    }

    public enum XlCellType
    {
        xlCellTypeComments = -4144,
        xlCellTypeConstants = 2,
        xlCellTypeFormulas = -4123,
        xlCellTypeBlanks = 4,
        xlCellTypeLastCell = 11,
        xlCellTypeVisible = 12,
    }

    public enum XlChartType
    {
        xlColumnClustered = 51,
        xlColumnStacked = 52,
        xlColumnStacked100 = 53,
        xl3DColumnClustered = 54,
        xl3DColumnStacked = 55,
        xl3DColumnStacked100 = 56,
        xlBarClustered = 57,
        xlBarStacked = 58,
        xlBarStacked100 = 59,
        xl3DBarClustered = 60,
        xl3DBarStacked = 61,
        xl3DBarStacked100 = 62,
        xlLineStacked = 63,
        xlLineStacked100 = 64,
        xlLineMarkers = 65,
        xlLineMarkersStacked = 66,
        xlLineMarkersStacked100 = 67,
        xlPieOfPie = 68,
        xlPieExploded = 69,
        xl3DPieExploded = 70,
        xlBarOfPie = 71,
        xlXYScatterSmooth = 72,
        xlXYScatterSmoothNoMarkers = 73,
        xlXYScatterLines = 74,
        xlXYScatterLinesNoMarkers = 75,
        xlAreaStacked = 76,
        xlAreaStacked100 = 77,
        xl3DAreaStacked = 78,
        xl3DAreaStacked100 = 79,
        xlDoughnutExploded = 80,
        xlRadarMarkers = 81,
        xlRadarFilled = 82,
        xlSurface = 83,
        xlSurfaceWireframe = 84,
        xlSurfaceTopView = 85,
        xlSurfaceTopViewWireframe = 86,
        xlBubble = 15,
        xlBubble3DEffect = 87,
        xlStockHLC = 88,
        xlStockOHLC = 89,
        xlStockVHLC = 90,
        xlStockVOHLC = 91,
        xlCylinderColClustered = 92,
        xlCylinderColStacked = 93,
        xlCylinderColStacked100 = 94,
        xlCylinderBarClustered = 95,
        xlCylinderBarStacked = 96,
        xlCylinderBarStacked100 = 97,
        xlCylinderCol = 98,
        xlConeColClustered = 99,
        xlConeColStacked = 100,
        xlConeColStacked100 = 101,
        xlConeBarClustered = 102,
        xlConeBarStacked = 103,
        xlConeBarStacked100 = 104,
        xlConeCol = 105,
        xlPyramidColClustered = 106,
        xlPyramidColStacked = 107,
        xlPyramidColStacked100 = 108,
        xlPyramidBarClustered = 109,
        xlPyramidBarStacked = 110,
        xlPyramidBarStacked100 = 111,
        xlPyramidCol = 112,
        xl3DColumn = -4100,
        xlLine = 4,
        xl3DLine = -4101,
        xl3DPie = -4102,
        xlPie = 5,
        xlXYScatter = -4169,
        xl3DArea = -4098,
        xlArea = 1,
        xlDoughnut = -4120,
        xlRadar = -4151,
    }

    public enum XlCmdType
    {
        xlCmdCube = 1,
        xlCmdSql = 2,
        xlCmdTable = 3,
        xlCmdDefault = 4,
        xlCmdList = 5,
    }

    public enum XlColorIndex
    {
        xlColorIndexAutomatic = -4105,
        xlColorIndexNone = -4142,
    }

    public enum XlConditionValueTypes
    {
        xlConditionValueNone = -1,
        xlConditionValueNumber = 0,
        xlConditionValueLowestValue = 1,
        xlConditionValueHighestValue = 2,
        xlConditionValuePercent = 3,
        xlConditionValueFormula = 4,
        xlConditionValuePercentile = 5,
    }

    public enum XlConnectionType
    {
        xlConnectionTypeOLEDB = 1,
        xlConnectionTypeODBC = 2,
    }

    public enum XlContainsOperator
    {
        xlContains = 0,
        xlDoesNotContain = 1,
        xlBeginsWith = 2,
        xlEndsWith = 3,
    }

    public enum XlCopyPictureFormat
    {
        xlBitmap = 2,
        xlPicture = -4147,
    }

    /// <summary>
    /// Declares no members here. Excel's enum defines xlCopy and xlCut.
    /// </summary>
    public enum XlCutCopyMode
    {

    }

    public enum XlDVAlertStyle
    {
        xlValidAlertStop = 1,
        xlValidAlertWarning = 2,
        xlValidAlertInformation = 3,
    }

    public enum XlDVType
    {
        xlValidateInputOnly = 0,
        xlValidateWholeNumber = 1,
        xlValidateDecimal = 2,
        xlValidateList = 3,
        xlValidateDate = 4,
        xlValidateTime = 5,
        xlValidateTextLength = 6,
        xlValidateCustom = 7,
    }

    public enum XlDataBarNegativeColorType
    {
        xlDataBarColor = 0,
        xlDataBarSameAsPositive = 1,
    }

    public enum XlDataLabelPosition
    {
        xlLabelPositionCenter = -4108,
        xlLabelPositionAbove = 0,
        xlLabelPositionBelow = 1,
        xlLabelPositionLeft = -4131,
        xlLabelPositionRight = -4152,
    }

    public enum XlDataLabelsType
    {
        xlDataLabelsShowNone = -4142,
        xlDataLabelsShowValue = 2,
        xlDataLabelsShowLabel = 4,
    }

    public enum XlDirection
    {
        xlDown = -4121,
        xlToLeft = -4159,
        xlToRight = -4161,
        xlUp = -4162,
    }

    public enum XlDisplayBlanksAs
    {
        xlInterpolated = 3,
        xlNotPlotted = 1,
        xlZero = 2,
    }

    public enum XlEnableSelection
    {
        xlNoRestrictions = 0,
        xlUnlockedCells = 1,
        xlNoSelection = -4142,
    }

    public enum XlFileFormat
    {
        xlWorkbookNormal = -4143,
        xlXMLSpreadsheet = 46,
        xlOpenXMLWorkbook = 51,
        xlOpenXMLWorkbookMacroEnabled = 52,
    }

    public enum XlFindLookIn
    {
        xlFormulas = -4123,
        xlComments = -4144,
        xlValues = -4163,
    }

    public enum XlFormatConditionOperator
    {
        xlBetween = 1,
        xlNotBetween = 2,
        xlEqual = 3,
        xlNotEqual = 4,
        xlGreater = 5,
        xlLess = 6,
        xlGreaterEqual = 7,
        xlLessEqual = 8,
    }

    public enum XlFormatConditionType
    {
        xlCellValue = 1,
        xlExpression = 2,
        xlColorScale = 3,
        xlDatabar = 4,
        xlTop10 = 5,
        xlIconSets = 6,
        xlUniqueValues = 8,
        xlTextString = 9,
        xlBlanksCondition = 10,
        xlTimePeriod = 11,
        xlAboveAverageCondition = 12,
        xlNoBlanksCondition = 13,
        xlErrorsCondition = 16,
        xlNoErrorsCondition = 17,
    }

    public enum XlHAlign
    {
        xlHAlignCenter = -4108,
        xlHAlignCenterAcrossSelection = 7,
        xlHAlignDistributed = -4117,
        xlHAlignFill = 5,
        xlHAlignGeneral = 1,
        xlHAlignJustify = -4130,
        xlHAlignLeft = -4131,
        xlHAlignRight = -4152,
    }

    public enum XlIconSet
    {
        xlCustomSet = -1,
        xl3Arrows = 1,
        xl3TrafficLights1 = 4,
    }

    public enum XlLineStyle
    {
        xlContinuous = 1,
        xlDash = -4115,
        xlDashDot = 4,
        xlDashDotDot = 5,
        xlDot = -4118,
        xlDouble = -4119,
        xlSlantDashDot = 13,
        xlLineStyleNone = -4142,
    }

    public enum XlListObjectSourceType
    {
        xlSrcExternal = 0,
        xlSrcRange = 1,
        xlSrcXml = 2,
        xlSrcQuery = 3,
    }

    public enum XlLookAt
    {
        xlPart = 2,
        xlWhole = 1,
    }

    public enum XlMarkerStyle
    {
        xlMarkerStyleAutomatic = -4105,
        xlMarkerStyleCircle = 8,
        xlMarkerStyleNone = -4142,
    }

    public enum XlMousePointer
    {
        xlDefault = -4143,
        xlWait = 2,
        xlNorthwestArrow = 1,
        xlIBeam = 3,
    }

    public enum XlParameterDataType
    {
        xlParamTypeUnknown = 0,
        xlParamTypeChar = 1,
        xlParamTypeNumeric = 2,
        xlParamTypeDecimal = 3,
        xlParamTypeInteger = 4,
        xlParamTypeSmallInt = 5,
        xlParamTypeFloat = 6,
        xlParamTypeReal = 7,
        xlParamTypeDouble = 8,
        xlParamTypeVarChar = 12,
        xlParamTypeDate = 9,
        xlParamTypeTime = 10,
        xlParamTypeTimestamp = 11,
        xlParamTypeLongVarChar = -1,
        xlParamTypeBinary = -2,
        xlParamTypeVarBinary = -3,
        xlParamTypeLongVarBinary = -4,
        xlParamTypeBigInt = -5,
        xlParamTypeTinyInt = -6,
        xlParamTypeBit = -7,
        xlParamTypeWChar = -8,
    }

    public enum XlParameterType
    {
        xlPrompt = 0,
        xlConstant = 1,
        xlRange = 2,
    }

    public enum XlPasteSpecialOperation
    {
        xlPasteSpecialOperationNone = -4142,
        xlPasteSpecialOperationAdd = 2,
        xlPasteSpecialOperationSubtract = 3,
        xlPasteSpecialOperationMultiply = 4,
        xlPasteSpecialOperationDivide = 5,
    }

    public enum XlPasteType
    {
        xlPasteAll = -4104,
        xlPasteAllExceptBorders = 7,
        xlPasteColumnWidths = 8,
        xlPasteComments = -4144,
        xlPasteFormats = -4122,
        xlPasteFormulas = -4123,
        xlPasteFormulasAndNumberFormats = 11,
        xlPasteValidation = 6,
        xlPasteValues = -4163,
        xlPasteValuesAndNumberFormats = 12,
    }

    /// <summary>
    /// Declares no members here. Excel's enum defines fill patterns such as xlPatternSolid.
    /// </summary>
    public enum XlPattern
    {

    }

    public enum XlPictureAppearance
    {
        xlPrinter = 2,
        xlScreen = 1,
    }

    public enum XlPlacement
    {
        xlFreeFloating = 3,
        xlMove = 2,
        xlMoveAndSize = 1,
    }

    public enum XlQueryType
    {
        xlODBCQuery = 1,
        xlDAORecordset = 2,
        xlWebQuery = 4,
        xlOLEDBQuery = 5,
        xlTextImport = 6,
        xlADORecordset = 7,
    }

    public enum XlReferenceStyle
    {
        xlA1 = 1,
        xlR1C1 = -4150,
    }

    public enum XlRowCol
    {
        xlColumns = 2,
        xlRows = 1,
    }

    public enum XlSaveAsAccessMode
    {
        xlExclusive = 3,
        xlNoChange = 1,
        xlShared = 2,
    }

    public enum XlSearchDirection
    {
        xlNext = 1,
        xlPrevious = 2,
    }

    public enum XlSearchOrder
    {
        xlByColumns = 2,
        xlByRows = 1,
    }

    public enum XlSheetType
    {
        xlChart = -4109,
        xlWorksheet = -4167,
    }

    public enum XlSheetVisibility
    {
        xlSheetHidden = 0,
        xlSheetVeryHidden = 2,
        xlSheetVisible = -1,
    }

    public enum XlSizeRepresents
    {
        xlSizeIsArea = 1,
        xlSizeIsWidth = 2,
    }

    public enum XlSortDataOption
    {
        xlSortNormal = 0,
        xlSortTextAsNumbers = 1,
    }

    public enum XlSortMethod
    {
        xlPinYin = 1,
        xlStroke = 2,
    }

    public enum XlSortOrder
    {
        xlAscending = 1,
        xlDescending = 2,
    }

    public enum XlSortOrientation
    {
        xlSortColumns = 1,
        xlSortRows = 2,
    }

    public enum XlTickLabelPosition
    {
        xlTickLabelPositionHigh = -4127,
        xlTickLabelPositionLow = -4134,
        xlTickLabelPositionNextToAxis = 4,
        xlTickLabelPositionNone = -4142,
    }

    public enum XlTickMark
    {
        xlTickMarkCross = 4,
        xlTickMarkInside = 2,
        xlTickMarkNone = -4142,
        xlTickMarkOutside = 3,
    }

    public enum XlTimePeriods
    {
        xlToday = 0,
        xlYesterday = 1,
        xlLast7Days = 2,
        xlThisWeek = 3,
        xlLastWeek = 4,
        xlLastMonth = 5,
        xlTomorrow = 6,
        xlNextWeek = 7,
        xlNextMonth = 8,
        xlThisMonth = 9,
    }

    public enum XlUnderlineStyle
    {
        xlUnderlineStyleNone = -4142,
        xlUnderlineStyleSingle = 2,
        xlUnderlineStyleDouble = -4119,
    }

    public enum XlVAlign
    {
        xlVAlignBottom = -4107,
        xlVAlignCenter = -4108,
        xlVAlignDistributed = -4117,
        xlVAlignJustify = -4130,
        xlVAlignTop = -4160,
    }

    public enum XlYesNoGuess
    {
        xlGuess = 0,
        xlNo = 2,
        xlYes = 1,
    }
}
