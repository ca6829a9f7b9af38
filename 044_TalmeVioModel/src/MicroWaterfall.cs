using System;
using System.Collections.Generic;
using System.Drawing;


namespace TalmeVio.Model
{
    #region Arguments Class
    /// <summary>
    /// List of parameters required to generate a micro waterfall chart within a cell. Used for both in Management Studio and refreshing Excel.
    /// </summary>
    public class MicroWaterfallArguments : List<MicroWaterfallArgument>
    {
        /// <summary>
        /// Same layout as the bar arguments, but SharedState holds the waterfall-specific results.
        /// </summary>
        private readonly double? m_Minimum;
        private readonly double? m_Maximum;
        private readonly double? m_Unit;
        private readonly List<Point> m_AxisCells;

        /// <summary>
        /// Constructor for the MicroWaterfall arguments.
        /// </summary>
        public MicroWaterfallArguments()
        {
            m_Minimum = null;
            m_Maximum = null;
            m_Unit = null;
            // The parameterless constructor starts with an empty list, so AxisCells is never null
            // here.
            m_AxisCells = new List<Point>(0);
        }

        /// <summary>
        /// Constructor for the MicroWaterfall arguments.
        /// </summary>
        /// <param name="Minimum">Minimum scale value.</param>
        /// <param name="Maximum">Maximum scale value.</param>
        /// <param name="Unit">X-axis unit scale.</param>
        /// <param name="AxisCells">Collection of additional cells to determine the x-axis sizes.</param>
        public MicroWaterfallArguments(double? Minimum, double? Maximum, double? Unit, List<Point> AxisCells)
        {
            m_Minimum = Minimum;
            m_Maximum = Maximum;
            m_Unit = Unit;
            // The list is stored by reference and may be null, while the parameterless constructor
            // always gives an empty list.
            m_AxisCells = AxisCells;
        }

        /// <summary>
        /// Minimum scale value.
        /// </summary>
        public double? Minimum
        {
            get { return m_Minimum; }
        }

        /// <summary>
        /// Maximum scale value.
        /// </summary>
        public double? Maximum
        {
            get { return m_Maximum; }
        }

        /// <summary>
        /// X-axis unit scale.
        /// </summary>
        public double? Unit
        {
            get { return m_Unit; }
        }

        /// <summary>
        /// Collection of additional cells to determine the x-axis sizes.
        /// </summary>
        public List<Point> AxisCells
        {
            get { return m_AxisCells; }
        }

        /// <summary>
        /// Shared state results.
        /// </summary>
        public SharedWaterfallStateResults SharedState { get; set; }
    }

    /// <summary>
    /// Structure for holding each cell of arguments for the MicroWaterfall chart.
    /// </summary>
    public struct MicroWaterfallArgument
    {
        private readonly Point m_Cell;
        private readonly double?[] m_Values;
        /// <summary>
        /// A default-constructed struct gets the enum's zero value here and a null Values array.
        /// </summary>
        private readonly BusinessChart.PointTypes m_PointType;

        /// <summary>
        /// Constructor for the arguments for each bar.
        /// </summary>
        /// <param name="cell">Location of the cell where the bar should end up.</param>
        /// <param name="Values">The values that are to be plotted.</param>
        /// <param name="pointType">Type of waterfall point.</param>
        public MicroWaterfallArgument(Point cell, double?[] Values, BusinessChart.PointTypes pointType)
        {
            m_Cell = cell;
            // The array is shared with the caller, not copied.
            m_Values = Values;
            m_PointType = pointType;
        }

        /// <summary>
        /// Location of the cell where the bar should end up.
        /// </summary>
        public Point Cell
        {
            get { return m_Cell; }
        }

        /// <summary>
        /// The values that are to be plotted.
        /// </summary>
        public double?[] Values
        {
            get { return m_Values; }
        }

        /// <summary>
        /// Type of Waterfall point.
        /// </summary>
        public BusinessChart.PointTypes PointType
        {
            get { return m_PointType; }
        }
    }
    #endregion
}
