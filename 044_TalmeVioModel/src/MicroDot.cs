using System.Collections.Generic;
using System.Drawing;


namespace TalmeVio.Model
{
    #region Arguments Class
    /// <summary>
    /// List of parameters required to generate a micro dot chart within a cell. Used for both in Management Studio and refreshing Excel.
    /// </summary>
    public class MicroDotArguments : List<MicroDotArgument>
    {
        /// <summary>
        /// Same scale layout as the bar arguments, but this class has no SharedState property.
        /// </summary>
        private readonly double? m_Minimum;
        private readonly double? m_Maximum;
        private readonly double? m_Unit;
        private readonly List<Point> m_AxisCells;

        /// <summary>
        /// Constructor for the MicroDot arguments.
        /// </summary>
        public MicroDotArguments()
        {
            m_Minimum = null;
            m_Maximum = null;
            m_Unit = null;
            // The parameterless constructor starts with an empty list, so AxisCells is never null
            // here.
            m_AxisCells = new List<Point>(0);
        }

        /// <summary>
        /// Constructor for the MicroDot arguments.
        /// </summary>
        /// <param name="Minimum">Minimum scale value.</param>
        /// <param name="Maximum">Maximum scale value.</param>
        /// <param name="Unit">X-axis unit scale.</param>
        /// <param name="AxisCells">Collection of additional cells to determine the x-axis sizes.</param>
        public MicroDotArguments(double? Minimum, double? Maximum, double? Unit, List<Point> AxisCells)
        {
            m_Minimum = Minimum;
            m_Maximum = Maximum;
            m_Unit = Unit;
            // The list is stored by reference and may be null.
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
    /// Structure for holding each cell of arguments for the MicroDot chart.
    /// </summary>
    public struct MicroDotArgument
    {
        private readonly Point m_Cell;
        /// <summary>
        /// The array is shared with the caller, and a default-constructed struct has a null array.
        /// </summary>
        private readonly double?[] m_Values;

        /// <summary>
        /// Constructor for the arguments for each cell.
        /// </summary>
        /// <param name="cell">Location of the cell where the dots should end up.</param>
        /// <param name="Values">The values that are to be plotted.</param>
        public MicroDotArgument(Point cell, double?[] Values)
        {
            m_Cell = cell;
            // The values are neither copied nor checked.
            m_Values = Values;
        }

        /// <summary>
        /// Location of the cell where the dots should end up.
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
    #endregion
}
