namespace TalmeVio.Model.Charting
{
    /// <summary>
    /// The part of a chart selected for design in the chart task pane; the names are those the
    /// chart editor sends.
    /// </summary>
    public enum ChartDesignElements
    {
        None,
        Description,
        ColumnTitle,
        RowTitle,
        XAxis,
        YAxis,
        Y2Axis,
        Legend,
        Label,
        Tooltip,
        Series,
        DataPoint,
        Line,
        Trendline,
        ReferenceRange,
        OverlayTitle,
        OverlayLabel
    }
}
