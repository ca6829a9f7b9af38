namespace TalmeVio.Model
{
    /// <summary>
    /// The kinds of in-cell micro chart.
    /// </summary>
    public enum MicroChartTypes
    {
        None,
        Bar,
        Line,
        Pie,
        Icon,
        WinLose,
        Columns,
        Bullet,
        BulletBar,
        Lolliplot,
        Horizon,
        DeltaBar,
        DeltaBarHorizontal,
        KpiIcon,
        KpiBullet,
        Dot,
        Compare,
        Box,
        BandLine,
        Area,
        Heatmap,
        SparkLine,
        SparkBar,
        SparkColumns,
        SparkArea,
        SparkPie,
        SparkIcon,
        SparkHorizon,
        SparkDotPlot,
        SparkBoxPlot,
        SparkWinLose,
        SparkWaterfall,
        SparkLolliPlot,
        Axis,
        DiamondClusteredBar,
        DiamondStackedBar,
        FillQuartile,
        Histogram,
        Panel,
        StackedBar,
        StackedWaterfall,
        Traffic,
        Waterfall
    }
}
