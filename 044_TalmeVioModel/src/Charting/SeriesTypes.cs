namespace TalmeVio.Model.Charting
{
    /// <summary>
    /// The role of a series in a chart.
    /// </summary>
    public enum SeriesTypes
    {
        Data,
        XYValues,
        Reference,
        Comparison,
        Trendline,
        Dummy
    }
}
