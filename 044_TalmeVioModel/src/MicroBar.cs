using System.Collections.Generic;
using System.Drawing;


namespace TalmeVio.Model
{
    #region Arguments Class
    /// <summary>
    /// List of parameters required to generate a micro bar chart within a cell. Used for both in Management Studio and refreshing Excel.
    /// </summary>
    public class MicroBarArguments : List<MicroBarArgument>
    {
        /// <summary>
        /// The scale settings are fixed at construction. The cell entries themselves are held in
        /// the inherited list.
        /// </summary>
        private readonly double? m_Minimum;
        private readonly double? m_Maximum;
        private readonly double? m_Unit;
        private readonly List<Point> m_AxisCells;

        /// <summary>
        /// Constructor for the MicroBar arguments.
        /// </summary>
        public MicroBarArguments()
        {
            m_Minimum = null;
            m_Maximum = null;
            m_Unit = null;
            // The parameterless constructor starts with an empty list, so AxisCells is never null
            // here.
            m_AxisCells = new List<Point>(0);
        }

        /// <summary>
        /// Constructor for the MicroBar arguments.
        /// </summary>
        /// <param name="Minimum">Minimum scale value.</param>
        /// <param name="Maximum">Maximum scale value.</param>
        /// <param name="Unit">X-axis unit scale.</param>
        /// <param name="AxisCells">Collection of additional cells to determine the x-axis sizes.</param>
        public MicroBarArguments(double? Minimum, double? Maximum, double? Unit, List<Point> AxisCells)
        {
            m_Minimum = Minimum;
            m_Maximum = Maximum;
            m_Unit = Unit;
            // The list is stored by reference, not copied. The getter returns it, so changes made
            // by the caller show up here. A null passed in stays null.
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
        public SharedStateResults SharedState { get; set; }
    }

    /// <summary>
    /// Structure for holding each cell of arguments for the MicroBar chart.
    /// </summary>
    public struct MicroBarArgument
    {
        private readonly Point m_Cell;
        /// <summary>
        /// The array is stored by reference. A default-constructed struct has a null array and a
        /// Cell of (0,0).
        /// </summary>
        private readonly double?[] m_Values;

        /// <summary>
        /// Constructor for the arguments for each bar.
        /// </summary>
        /// <param name="cell">Location of the cell where the bar should end up.</param>
        /// <param name="Values">The values that are to be plotted.</param>
        public MicroBarArgument(Point cell, double?[] Values, bool reverseFormat = false)
        {
            m_Cell = cell;
            m_Values = Values;
            // Leaving this argument out gives false.
            ReverseFormat = reverseFormat;
        }

        /// <summary>
        /// Should we reverse the cell formatting colors.
        /// </summary>
        public bool ReverseFormat { get; private set; }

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
    #endregion
}
