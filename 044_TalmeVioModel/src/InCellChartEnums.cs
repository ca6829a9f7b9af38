namespace TalmeVio.Model
{
    /// <summary>	Values that represent the in-line axis drawn in an in-cell bar chart.	</summary>
    public enum InCellInLineAxisType
    {
        None = 0,
        Plan,
        PointAligned,
        MaxMin
    }

    /// <summary>	Values that represent the reference line of an in-cell chart.	</summary>
    public enum InCellRefLineType
    {
        None = 0,
        Normal,
        Average,
        Mean,
        Values,
        Custom,
        Fixed,
        StandardDeviation,
        Deactivated
    }

    /// <summary>	Values that represent the lower/upper limits of an in-cell normal band.	</summary>
    public enum InCellNormalBandType
    {
        None = 0,
        StandardDeviation,
        Percentile,
        Custom,
        Deactivated
    }

    /// <summary>	Values that represent how missing values are plotted in an in-cell chart.	</summary>
    public enum InCellMissingValueType
    {
        NoPlot = 0,
        ReplaceZero,
        Interpolate,
        Hide
    }

    /// <summary>	Values that represent the values drawn in an in-cell box plot.	</summary>
    public enum InCellBoxValType
    {
        Median = 0,
        Mean,
        Discrete,
        Indiscreet,
        TransOpt,
        NoTransOpt
    }

    /// <summary>	Values that represent the kinds of in-cell line chart.	</summary>
    public enum InCellLineType
    {
        Lines = 0,
        Dots,
        DotsAndLines,
        Horizon
    }

    /// <summary>	Values that represent how the value of an in-cell bullet chart is drawn.	</summary>
    public enum InCellBulletType
    {
        Bar = 0,
        Dot
    }

    /// <summary>	Values that represent the scale shared by in-cell charts: Rows gives every series one minimum and maximum.	</summary>
    public enum ChartUseCommonScale
    {
        Rows = 1
    }

    /// <summary>	Values that represent the marker of an in-cell dot plot.	</summary>
    public enum InCellDotType
    {
        Dot = 0,
        Circle
    }

    /// <summary>	Values that represent how equal dots of an in-cell dot plot are stacked.	</summary>
    public enum InCellDotStackType
    {
        None = 0,
        YPos,
        Colour
    }

    /// <summary>	Values that represent what stacks the dots of an in-cell dot plot.	</summary>
    public enum InCellDotStackValueType
    {
        Count = 0,
        DataPos,
        Jitter
    }
}
