using System.Collections.Generic;


using System.Drawing;

using System.Drawing.Drawing2D;

using System.Drawing.Text;




namespace TalmeVio.Model
{
    #region Arguments Implementations

    /// <summary>
    /// Micro compare chart argument constructor.
    /// </summary>
    public class MicroCompareChartArguments : List<MicroCompareChartArgument>
    {
        /// <summary>
        /// The parameterless constructor leaves this null, unlike the bar, box and dot argument
        /// classes. Callers must check it before they enumerate.
        /// </summary>
        private List<Point> m_AxisCells = null;

        /// <summary>
        /// Construct Micro compare chart arguments.
        /// </summary>
        public MicroCompareChartArguments()
        {
        }

        /// <summary>
        /// Splicing this chart, the value is the point to splice the chart at. The glyph will still be in the middle of the image.
        /// </summary>
        public double? SpliceAtValue { get; set; }

        /// <summary>
        /// Splicing this chart, the length is the point to splice the chart at. This will move the glyph if it starts to exceed the limit passed.
        /// </summary>
        public double? SpliceAtLength { get; set; }

        /// <summary>
        /// Construct Micro compare chart arguments with cells to autosize.
        /// </summary>
        public MicroCompareChartArguments(List<Point> AxisCells)
        {
            // The list is stored by reference, and a null passed in stays null.
            m_AxisCells = AxisCells;
        }

        /// <summary>
        /// Cells to autosize.
        /// </summary>
        public List<Point> AxisCells
        {
            get { return m_AxisCells; }
        }
        
        /// <summary>
        /// Which comparison chart are we going to do
        /// </summary>
        public InCellChartRenderer.CompareChartType ChartType { get; set; }
    }

    /// <summary>
    /// Micro compare chart for each bar data point.
    /// </summary>
    public class MicroCompareChartArgument
    {
        /// <summary>
        /// This is a class rather than a struct, so RefValue changes made through a list element
        /// stick.
        /// </summary>
        private Point m_Cell;
        private double? m_Value;
        private double? m_RefValue;

        /// <summary>
        /// Construct a Micro compare chart argument.
        /// </summary>
        /// <param name="cell">Point location of the cell.</param>
        /// <param name="Value">Value of the cell.</param>
        /// <param name="RefValue">Analysis value.</param>
        public MicroCompareChartArgument(Point cell, double? Value, double? RefValue)
        {
            m_Cell = cell;
            m_Value = Value;
            m_RefValue = RefValue;
        }

        /// <summary>
        /// The cell position.
        /// </summary>
        public Point Cell
        {
            get { return m_Cell; }
        }

        /// <summary>
        /// The cell value.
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
            // This is the only settable member. It allows the reference value to be filled in
            // after the entry has been created.
            set { m_RefValue = value; }
        }
    }
    #endregion
}
