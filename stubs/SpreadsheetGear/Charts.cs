// Stands in for SpreadsheetGear.Charts: the chart interfaces the web renderers read (only the members they call).
using System.Collections;

namespace SpreadsheetGear.Charts
{
    public interface IChart
    {
        IAxes Axes { get; }
        IChartArea ChartArea { get; }
        IChartGroups ChartGroups { get; }
        ChartType ChartType { get; set; }
        IDataTable DataTable { get; }
        IHasAxis HasAxis { get; }
        bool HasLegend { get; set; }
        bool HasDataTable { get; set; }
        ILegend Legend { get; }
        IPlotArea PlotArea { get; }
        ISeriesCollection SeriesCollection { get; }
        ISheet Sheet { get; }
    }

    public interface IHasAxis
    {
        bool this[AxisType axisType, AxisGroup axisGroup] { get; set; }
    }

    public interface IAxes
    {
        IAxis this[AxisType axisType] { get; }
        IAxis this[AxisType axisType, AxisGroup axisGroup] { get; }
    }

    public interface IAxis
    {
        AxisCrosses Crosses { get; set; }
        double CrossesAt { get; set; }
        IChartFormat Format { get; }
        TickMark MajorTickMark { get; set; }
        TickMark MinorTickMark { get; set; }
        double MajorUnit { get; set; }
        bool MajorUnitIsAuto { get; set; }
        double MaximumScale { get; set; }
        bool MaximumScaleIsAuto { get; set; }
        double MinimumScale { get; set; }
        bool MinimumScaleIsAuto { get; set; }
        double MinorUnit { get; set; }
        bool MinorUnitIsAuto { get; set; }
        ITickLabels TickLabels { get; }
        int TickLabelSpacing { get; set; }
        TickLabelPosition TickLabelPosition { get; set; }
        bool AxisBetweenCategories { get; set; }
    }

    public interface ITickLabels
    {
        string NumberFormat { get; set; }
        IFont Font { get; }
        int Orientation { get; set; }
    }

    public interface IChartFormat
    {
        Shapes.IFillFormat Fill { get; }
        Shapes.ILineFormat Line { get; }
    }

    public interface IChartArea
    {
        IChartFormat Format { get; }
    }

    public interface IPlotArea
    {
        IChartFormat Format { get; }
        double Left { get; set; }
        double Top { get; }
        double Width { get; set; }
        double Height { get; set; }
        double InsideLeft { get; }
        double InsideTop { get; }
        double InsideWidth { get; }
        double InsideHeight { get; }
        ChartElementPosition Position { get; set; }
    }

    public interface ILegend
    {
        LegendPosition Position { get; set; }
        double Height { get; set; }
    }

    public interface IDataTable
    {
        bool ShowLegendKey { get; set; }
        bool HasBorderHorizontal { get; set; }
        bool HasBorderVertical { get; set; }
        bool HasBorderOutline { get; set; }
        IChartFormat Format { get; }
    }

    public interface IChartGroups
    {
        int Count { get; }
        IChartGroup this[int index] { get; }
    }

    public interface IChartGroup
    {
        int DoughnutHoleSize { get; set; }
    }

    public interface ISeriesCollection : IEnumerable
    {
        int Count { get; }
        ISeries this[int index] { get; }
        ISeries Add();
    }

    public interface ISeries
    {
        AxisGroup AxisGroup { get; set; }
        ChartType ChartType { get; set; }
        IDataLabels DataLabels { get; }
        IErrorBars ErrorBar(ErrorBarDirection direction, ErrorBarInclude include, ErrorBarType type, object amount);
        IErrorBars ErrorBars { get; }
        IChartFormat Format { get; }
        bool HasDataLabels { get; set; }
        bool HasErrorBars { get; set; }
        Color MarkerBackgroundColor { get; set; }
        Color MarkerForegroundColor { get; set; }
        int MarkerSize { get; set; }
        MarkerStyle MarkerStyle { get; set; }
        string Name { get; set; }
        IPoints Points { get; }
        object Values { get; set; }
        object XValues { get; set; }
        void Delete();
        int Explosion { get; set; }
    }

    public interface IErrorBars
    {
        Shapes.EndStyleCap EndStyle { get; set; }
        IChartFormat Format { get; }
    }

    public interface IPoints
    {
        int Count { get; }
        IPoint this[int index] { get; }
    }

    public interface IPoint
    {
        IDataLabel DataLabel { get; }
        bool HasDataLabel { get; set; }
        IChartFormat Format { get; }
    }

    public interface IDataLabels
    {
        IFont Font { get; }
        int Orientation { get; set; }
        DataLabelPosition Position { get; set; }
        string NumberFormat { get; set; }
        IChartFormat Format { get; }
    }

    public interface IDataLabel
    {
        bool AutoText { get; set; }
        IFont Font { get; }
        IChartFormat Format { get; }
        string NumberFormat { get; set; }
        bool NumberFormatLinked { get; set; }
        int Orientation { get; set; }
        DataLabelPosition Position { get; set; }
        bool ShowBubbleSize { get; set; }
        bool ShowCategoryName { get; set; }
        bool ShowLegendKey { get; set; }
        bool ShowPercentage { get; set; }
        bool ShowValue { get; set; }
        string Text { get; set; }
    }
}
