using System.Collections.Generic;
using System.Drawing;

namespace TalmeVio.Model
{
    #region Arguments Class
    /// <summary>
    /// List of parameters required to generate a micro bullet chart within a cell. Used for both in Management Studio and refreshing Excel.
    /// </summary>
    public class MicroBulletArguments : List<MicroBulletArgument>
    {
        /// <summary>
        /// Unlike the bar and waterfall argument classes, this class has no SharedState property.
        /// </summary>
        private readonly double? m_Minimum;
        private readonly double? m_Maximum;
        private readonly double? m_Unit;
        private readonly List<Point> m_AxisCells;

        /// <summary>
        /// Constructor for the MicroBullet arguments.
        /// </summary>
        /// <param name="Minimum">Minimum scale value.</param>
        /// <param name="Maximum">Maximum scale value.</param>
        /// <param name="Unit">X axis unit.</param>
        /// <param name="AxisCells">Other cells to determine X axis size.</param>
        public MicroBulletArguments(double? Minimum, double? Maximum, double? Unit, List<Point> AxisCells)
        {
            m_Minimum = Minimum;
            m_Maximum = Maximum;
            m_Unit = Unit;
            // The list is stored by reference, and a null passed in stays null.
            m_AxisCells = AxisCells;
        }

        /// <summary>
        /// Constructor for the MicroBullet arguments.
        /// </summary>
        public MicroBulletArguments()
        {
            m_Minimum = null;
            m_Maximum = null;
            m_Unit = null;
            // The parameterless constructor starts with an empty list, so AxisCells is never null
            // here.
            m_AxisCells = new List<Point>(0);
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
        /// X axis unit.
        /// </summary>
        public double? Unit
        {
            get { return m_Unit; }
        }

        /// <summary>
        /// Other cells to determine X axis size.
        /// </summary>
        public List<Point> AxisCells
        {
            get { return m_AxisCells; }
        }
    }

    /// <summary>
    /// Structure for holding each cell of arguments for the MicroBullet chart.
    /// </summary>
    public struct MicroBulletArgument
    {
        private readonly Point m_Cell;
        private readonly double? m_Value;
        /// <summary>
        /// The array is held by reference. Its length and the meaning of each slot are left to the
        /// renderer.
        /// </summary>
        private readonly double?[] m_Ranges;
        /// <summary>
        /// This is a nullable double rather than a flag. The colours are reversed relative to a
        /// value, not simply switched on or off.
        /// </summary>
        private readonly double? m_Reverse;
        private readonly double? m_Reference1;
        private readonly double? m_Reference2;
        private readonly double? m_Projection;

        /// <summary>
        /// Constructor for the arguments for each bar.
        /// </summary>
        /// <param name="cell">Cell location.</param>
        /// <param name="Value">Performance Value.</param>
        /// <param name="Ranges">Ranges of values.</param>
        /// <param name="Reverse">Value to Reverse the colours on.</param>
        /// <param name="Reference1">First Reference line Value.</param>
        /// <param name="Reference2">Second Reference line value.</param>
        /// <param name="Projection">Projection line value.</param>
        public MicroBulletArgument(Point cell, double? Value, double?[] Ranges, double? Reverse, double? Reference1, double? Reference2, double? Projection)
        {
            m_Cell = cell;
            m_Value = Value;
            // None of the values is checked here. Nulls and unordered ranges are passed through
            // unchanged.
            m_Ranges = Ranges;
            m_Reverse = Reverse;
            m_Reference1 = Reference1;
            m_Reference2 = Reference2;
            m_Projection = Projection;
        }

        /// <summary>
        /// Cell location.
        /// </summary>
        public Point Cell
        {
            get { return m_Cell; }
        }

        /// <summary>
        /// Performance Value.
        /// </summary>
        public double? Value
        {
            get { return m_Value; }
        }

        /// <summary>
        /// Ranges of values.
        /// </summary>
        public double?[] Ranges
        {
            // This returns the caller's array itself, so edits to it affect this entry.
            get { return m_Ranges; }
        }

        /// <summary>
        /// Value to Reverse the colours on.
        /// </summary>
        public double? Reverse
        {
            get { return m_Reverse; }
        }

        /// <summary>
        /// First Reference line Value.
        /// </summary>
        public double? Reference1
        {
            get { return m_Reference1; }
        }

        /// <summary>
        /// Second Reference line value.
        /// </summary>
        public double? Reference2
        {
            get { return m_Reference2; }
        }

        /// <summary>
        /// Projection line value.
        /// </summary>
        public double? Projection
        {
            get { return m_Projection; }
        }
    }
    #endregion
}
