using System.Collections.Generic;

using System.Drawing;


namespace TalmeVio.Model
{
    #region Arguments Class
    /// <summary>
    /// List of parameters required to generate a micro box chart within a cell. Used for both in Management Studio and refreshing Excel.
    /// </summary>
    public class MicroBoxArguments : List<MicroBoxArgument>
    {
        /// <summary>
        /// Same scale layout as the bar arguments, but this class has no SharedState property.
        /// </summary>
        private readonly double? m_Minimum;
        private readonly double? m_Maximum;
        private readonly double? m_Unit;
        private readonly List<Point> m_AxisCells;

        /// <summary>
        /// Constructor for the MicroBox arguments.
        /// </summary>
        public MicroBoxArguments()
        {
            m_Minimum = null;
            m_Maximum = null;
            m_Unit = null;
            // The parameterless constructor starts with an empty list, so AxisCells is never null
            // here.
            m_AxisCells = new List<Point>(0);
        }

        /// <summary>
        /// Constructor for the MicroBox arguments.
        /// </summary>
        /// <param name="Minimum">Minimum scale value.</param>
        /// <param name="Maximum">Maximum scale value.</param>
        /// <param name="Unit">X-axis unit scale.</param>
        /// <param name="AxisCells">Collection of additional cells to determine the x-axis sizes.</param>
        public MicroBoxArguments(double? Minimum, double? Maximum, double? Unit, List<Point> AxisCells)
        {
            m_Minimum = Minimum;
            m_Maximum = Maximum;
            m_Unit = Unit;
            // The list is stored by reference and may be null, while the parameterless constructor
            // never leaves it null.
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


    }

    /// <summary>
    /// Structure for holding each cell of arguments for the MicroBox chart.
    /// </summary>
    public struct MicroBoxArgument
    {
        private readonly Point m_Cell;
        /// <summary>
        /// The array is shared with the caller. A default-constructed struct has a null array.
        /// </summary>
        private readonly double?[] m_Values;

        /// <summary>
        /// Constructor for the arguments for each bar.
        /// </summary>
        /// <param name="cell">Location of the cell where the bar should end up.</param>
        /// <param name="Values">The values that are to be plotted.</param>
        public MicroBoxArgument(Point cell, double?[] Values)
        {
            m_Cell = cell;
            // The values are not copied, sorted or checked.
            m_Values = Values;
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
    }

    /// <summary>
    /// List of parameters required to generate a sparkline candle graph within a cell. Used for both in Management Studio and refreshing Excel.
    /// </summary>
    public class SparkCandleArguments : List<SparkCandleArgument>
    {
        /// <summary>
        /// The candle arguments use the same scale layout as the box arguments and, like them, have
        /// no SharedState property.
        /// </summary>
        private readonly double? m_Minimum;
        private readonly double? m_Maximum;
        private readonly double? m_Unit;
        private readonly List<Point> m_AxisCells;

        /// <summary>
        /// Constructor for the SparkCandle arguments.
        /// </summary>
        public SparkCandleArguments()
        {
            m_Minimum = null;
            m_Maximum = null;
            m_Unit = null;
            // The parameterless constructor starts with an empty list, so AxisCells is never null
            // here.
            m_AxisCells = new List<Point>(0);
        }

        /// <summary>
        /// Constructor for the SparkCandle arguments.
        /// </summary>
        /// <param name="Minimum">Minimum scale value.</param>
        /// <param name="Maximum">Maximum scale value.</param>
        /// <param name="Unit">X-axis unit scale.</param>
        /// <param name="AxisCells">Collection of additional cells to determine the x-axis sizes.</param>
        public SparkCandleArguments(double? Minimum, double? Maximum, double? Unit, List<Point> AxisCells)
        {
            m_Minimum = Minimum;
            m_Maximum = Maximum;
            m_Unit = Unit;
            // The list is stored by reference, and a null passed in stays null.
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
    }

    /// <summary>
    /// Structure for holding each cell of arguments for the SparkCandle graph.
    /// </summary>
    public struct SparkCandleArgument
    {
        private readonly Point m_Cell;
        /// <summary>
        /// The array is held by reference. The order of the values within a candle is left to the
        /// renderer.
        /// </summary>
        private readonly double?[] m_Values;
        /// <summary>
        /// This is a separate nullable value from the per-candle values. A null means no previous
        /// close was supplied.
        /// </summary>
        private readonly double? m_PrevCloseValue;

        /// <summary>
        /// Constructor for the arguments for each candle.
        /// </summary>
        /// <param name="cell">Location of the cell where the candle should end up.</param>
        /// <param name="Values">The values that are to be plotted.</param>
        /// <param name="prevCloseValue">The previous closing value.</param>
        public SparkCandleArgument(Point cell, double?[] Values, double? prevCloseValue)
        {
            m_Cell = cell;
            m_Values = Values;
            // None of the inputs is checked here. Nulls are stored as given.
            m_PrevCloseValue = prevCloseValue;
        }

        /// <summary>
        /// Location of the cell where the candle should end up.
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
        /// The previous closing value.
        /// </summary>
        public double? PrevCloseValue
        {
            get { return m_PrevCloseValue; }
        }
    }
    #endregion

}
