namespace TalmeVio.Model.Charting
{
    /// <summary>
    /// The chart type of a series. Names and numbers as the .NET charting controls use them
    /// (System.Web.UI.DataVisualization.Charting.SeriesChartType), which render these charts. Stored as its number.
    /// </summary>
    public enum SeriesChartType
    {
        Point = 0,
        FastPoint = 1,
        Bubble = 2,
        Line = 3,
        Spline = 4,
        StepLine = 5,
        FastLine = 6,
        Bar = 7,
        StackedBar = 8,
        StackedBar100 = 9,
        Column = 10,
        StackedColumn = 11,
        StackedColumn100 = 12,
        Area = 13,
        SplineArea = 14,
        StackedArea = 15,
        StackedArea100 = 16,
        Pie = 17,
        Doughnut = 18,
        Stock = 19,
        Candlestick = 20,
        RangeBar = 23,
        RangeColumn = 24,
        ErrorBar = 27,
        BoxPlot = 28,
        Funnel = 33,
        /// <summary>An XY scatter joined by lines, as Excel draws it; the charting controls have no such type.</summary>
        ScatterLine = 100,
        Map,
        Auto
    }
}
