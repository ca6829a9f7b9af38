using System.Collections.Generic;
using System.Drawing;


namespace TalmeVio.Model
{
    #region Arguments Class
    /// <summary>
    /// List of parameters required to generate a micro icon in a cell. Used for both in Management Studio and refreshing Excel.
    /// </summary>
    public class MicroIconArguments : List<MicroIconArgument>
    {
        /// <summary>
        /// Constructor for the MicroIcon arguments.
        /// </summary>
        public MicroIconArguments()
        {
        }
    }

    /// <summary>
    /// Holds data for each cell of arguments for the MicroIcon chart.
    /// </summary>
    public struct MicroIconArgument
    {
        private readonly Point m_Cell;
        private readonly double? m_Value;
        /// <summary>
        /// The Ranges, Shapes and Colours arrays are stored by reference. Their lengths are not
        /// required to match.
        /// </summary>
        private readonly double?[] m_Ranges;
        private readonly double? m_Reverse;
        private readonly string[] m_Shapes;
        /// <summary>
        /// The colours are held as nullable doubles, not Color values. How they are read is left to
        /// the renderer.
        /// </summary>
        private readonly double?[] m_Colours;
        private readonly double? m_ColourValue;

        /// <summary>
        /// Constructor for the arguments for each bar.
        /// </summary>
        /// <param name="cell">Cell location.</param>
        /// <param name="Value">Performance Value.</param>
        /// <param name="Ranges">Ranges of values.</param>
        /// <param name="Reverse">Value to Reverse the colours on.</param>
        /// <param name="Shapes">List of shapes to draw.</param>
        /// <param name="Colours">List of colours to use.</param>
        /// <param name="ColourValue">Colour value.</param>
        public MicroIconArgument(Point cell, double? Value, double?[] Ranges, double? Reverse, string[] Shapes, double?[] Colours, double? ColourValue)
        {
            m_Cell = cell;
            m_Value = Value;
            m_Ranges = Ranges;
            m_Reverse = Reverse;
            // None of the arrays is copied or checked. A null passed in is stored as null.
            m_Shapes = Shapes;
            m_Colours = Colours;
            m_ColourValue = ColourValue;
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
        /// List of shapes to draw.
        /// </summary>
        public string[] Shapes
        {
            get { return m_Shapes; }
        }

        /// <summary>
        /// List of colours to use.
        /// </summary>
        public double?[] Colours
        {
            get { return m_Colours; }
        }

        /// <summary>
        /// Colour value.
        /// </summary>
        public double? ColourValue
        {
            get { return m_ColourValue; }
        }
    }
    #endregion
}
