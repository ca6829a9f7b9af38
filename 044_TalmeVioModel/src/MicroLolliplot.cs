using System.Collections.Generic;
using System.Drawing;


namespace TalmeVio.Model
{
    #region Arguments Class
    /// <summary>
    /// List of parameters required to generate a micro lolliplot chart within a cell. Used for both in Management Studio and refreshing Excel.
    /// </summary>
    public class MicroLolliplotArguments : List<MicroLolliplotArgument>
    {
        /// <summary>
        /// The parameterless constructor leaves this null, so consumers must handle a null
        /// AxisCells.
        /// </summary>
        private List<Point> m_AxisCells;

        /// <summary>
        /// Constructor for the MicroLolliplot arguments.
        /// </summary>
        public MicroLolliplotArguments()
        {
        }

        /// <summary>
        /// Constructor for the MicroLolliplot arguments.
        /// </summary>
        /// <param name="AxisCells">Collection of additional cells to determine the x-axis sizes.</param>
        public MicroLolliplotArguments(List<Point> AxisCells)
        {
            // The list is stored by reference and is not copied.
            m_AxisCells = AxisCells;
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
    /// Structure for holding each cell of arguments for the MicroLolliplot chart.
    /// </summary>
    public class MicroLolliplotArgument
    {
        private Point m_Cell;
        private double? m_Value;
        private double? m_RefValue;
        /// <summary>
        /// This is a class, so setting RefValue on an element in the list changes the stored entry.
        /// </summary>
        private bool m_ReverseFormatting;

        /// <summary>
        /// Constructor for the arguments for each bar.
        /// </summary>
        /// <param name="cell">Location of the cell where the bar should end up.</param>
        /// <param name="Value">Value of the cell.</param>
        /// <param name="RefValue">Analysis value.</param>
        /// <param name="reverseFormatting">Format should be reversed.</param>
        public MicroLolliplotArgument(Point cell, double? Value, double? RefValue, bool reverseFormatting)
        {
            m_Cell = cell;
            m_Value = Value;
            m_RefValue = RefValue;
            m_ReverseFormatting = reverseFormatting;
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
        public double? Value
        {
            get { return m_Value; }
        }

        /// <summary>
        /// The cell reference value.
        /// </summary>
        public double? RefValue
        {
            get { return m_RefValue; }
            // RefValue is the only mutable member. Value and the formatting flag are fixed at
            // construction.
            set { m_RefValue = value; }
        }

        /// <summary>
        /// Whether to reverse the variance formatting, i.e. difference.
        /// </summary>
        public bool ReverseFormatting
        {
            get { return m_ReverseFormatting; }
        }
    }
    #endregion
}
