namespace TalmeVio.Model
{
    /// <summary>	Values that represent in cell axis label styles.	</summary>
    public enum InCellAxisLabelStyle
    {
        /// <summary>	No In Cell Axis Label is created. </summary>
        None = 0,
        /// <summary>	Create an In-Cell Axis Label within a cell that is above the X-Axis data.	</summary>
        Top,
        /// <summary>	Create an In-Cell Axis Label within a cell that is below the X-Axis data.	</summary>
        Bottom,

        /// <summary>
        /// Like Top, but the label cell above the X-axis data also shows labels.
        /// </summary>
        TopWithLabels,

        /// <summary>
        /// Like Bottom, but the label cell below the X-axis data also shows labels.
        /// </summary>
        BottomWithLabels
    }

    /// <summary>	Values that represent in cell box marker types.	</summary>
    public enum InCellBoxMarkerType
    {
        /// <summary>	The marker is a Dot.	</summary>
        Dot = 0,
        /// <summary>	The marker is a vertical Line.	</summary>
        Line,
    }

    /// <summary>	Values that represent in cell band types.	</summary>
    public enum InCellBandType
    {
        /// <summary> Ignore. </summary>
        None = -1,
        /// <summary> Band  and marker are to bands and markers are filled according to percentage between 0% and 100%.	</summary>
        Fill = 0,
        /// <summary> One of the three fixed bands and markers style is used according to percentage.	</summary>
        FitToBands,
        /// <summary> Bands drawn within the values' own range, which they do not widen.	</summary>
        Inline,
        QuarterShading
    }
    /// <summary>	Values that represent in cell bar label types.	</summary>
    public enum InCellBarLabelType
    {
        /// <summary>	No label is created for the In-Cell Bar/Marine Chart.	</summary>
        None = 0,
        /// <summary>	Create an In-Cell Axis Label to the left of the bar.	</summary>
        Right, // For an Excel Bar Chart RIGHT is to the left, OUTSIDE with a 100% depth will short bar, BOTH will also have a LEFT in our Context
        ///<summary>	Create an In-Cell Axis Label to the right of the bar.	</summary>
        Left,  // For an Excel Bar Chart LEFT is to the right, INSIDE will have a 100% bar, BOTH will have a RIGHT and INSIDE in our Context
        ///<summary>	Create an In-Cell Axis Label outside the end of the bar.	</summary>
        Outside,
    }
}
