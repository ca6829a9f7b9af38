namespace TalmeVio.Model.Charting
{
    /// <summary>
    /// Extra chart types drawn on top of SeriesChartType.
    /// </summary>
    public enum SeriesChartTypeEx
    {
        Standard,
        AutoDetect,
        Column,
        Lolliplot,
        Waterfall,
        StackedWaterfall,
        VarianceBar,
        Stacked,
        HundredPercentStack,
        StackedFiveColumnColorCoded,
        StackedFiveArrowColorCoded,
        Bullet
    }
}
