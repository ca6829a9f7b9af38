using System.Collections.Generic;

namespace TalmeVio.Model.Shapes
{
    /// <summary>
    /// A spreadsheet chart and its series.
    /// </summary>
    public interface IChart
    {
        IEnumerable<ISeries> SeriesCollection { get; }
        string Name { get; set; }
        XlChartType ChartType { get; set; }
    }

    /// <summary>
    /// A series of a spreadsheet chart; Formula is its SERIES formula naming the source ranges.
    /// </summary>
    public interface ISeries
    {
        string Formula { get; set; }
        XlChartType ChartType { get; set; }
    }

    /// <summary>
    /// Spreadsheet chart types, numbered as the spreadsheet numbers them.
    /// </summary>
    public enum XlChartType
    {
        xlXYScatter = -4169,
        xlArea = 1,
        xlLine = 4,
        xlPie = 5,
        xlColumnClustered = 51,
        xlBarClustered = 57,
        xlWaterfall = 119,
        xlFunnel = 123
    }
}
