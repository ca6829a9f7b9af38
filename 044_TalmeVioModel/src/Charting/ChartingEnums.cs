namespace TalmeVio.Model.Charting
{
    /// <summary>	The gradient of a chart background; stored as its integer value.	</summary>
    public enum GradientStyle
    {
        None = 0,
        LeftRight,
        TopBottom,
        Center,
        DiagonalLeft,
        DiagonalRight,
        HorizontalCenter,
        VerticalCenter
    }

    /// <summary>	The hatching of a chart background; stored as its integer value.	</summary>
    public enum ChartHatchStyle
    {
        None = 0
    }

    /// <summary>	The unit of a date/time interval; stored as its integer value.	</summary>
    public enum DateTimeIntervalType
    {
        Auto = 0,
        Number,
        Years,
        Months,
        Weeks,
        Days,
        Hours,
        Minutes,
        Seconds,
        Milliseconds,
        NotSet
    }

    /// <summary>	The axes of a chart area.	</summary>
    public enum AxisName
    {
        X = 0,
        Y,
        X2,
        Y2
    }

    /// <summary>	Where tick marks are drawn; stored as its integer value.	</summary>
    public enum TickMarkStyle
    {
        None = 0,
        Outside
    }

    /// <summary>	The type of a series' X or Y values.	</summary>
    public enum ChartValueType
    {
        Auto = 0,
        Double,
        String,
        DateTime,
        Date,
        Time
    }

    /// <summary>	The fill pattern of a series; stored as its integer value.	</summary>
    public enum FillPatterns
    {
        None = 0,
        Hatch_Horizontal,
        Hatch_Vertical,
        Hatch_ForwardDiagonal,
        Hatch_BackwardDiagonal,
        Hatch_Cross,
        Diagonal2,
        CircleHatch,
        NoOverride
    }

    /// <summary>	Which data labels of a series are shown.	</summary>
    public enum LabelDisplaySelectors
    {
        All = 0
    }

    /// <summary>	The shape drawn for a series' bars.	</summary>
    public enum BackStyle
    {
        None = 0,
        Rectangle,
        Cylinder
    }

    /// <summary>	The direction of a chart axis.	</summary>
    public enum AxisDirection
    {
        X = 0,
        Y
    }

    /// <summary>	Whether a chart axis is shown; numbered as the charting controls number it.	</summary>
    public enum AxisEnabled
    {
        Auto = 0,
        True,
        False
    }

    /// <summary>	How axis labels may change to fit; flags numbered as the charting controls number them.	</summary>
    [System.Flags]
    public enum LabelAutoFitStyles
    {
        None = 0,
        DecreaseFont = 2,
        LabelsAngleStep90 = 32
    }
}
