using System.Drawing;

namespace TalmeVio.View.Charting.Json.RenderedObjects
{
    /// <summary>
    /// Provides a definition for a smallMultiple chart used in Charting Export (similar to the JSON definitions of charts created client side)
    /// </summary>
    public class SmallMultipleChart
    {
        public Chart[] charts;
        public Title title;
        public AreaTitle[] areaTitles;
        public Legend legend;
    }

    /// <summary>
    /// Represents an individual panel/chart in a trellis chart
    /// </summary>
    public class Chart
    {
        public double left,top;
        public double width, height;
        public ChartArea chartArea;
        public Category[] categories;
        public Series[] series;
        public DataLabel[] dataLabels;
        public Axis[] axes;
        public Legend legend;
        /// <summary>
        /// The panel can carry its own data URL.
        /// </summary>
        public string dataUrl;
    }

    /// <summary>
    /// Represents the chartArea object for a panel/chart in a trellis chart
    /// </summary>
    public class ChartArea
    {
        public double left, top;
        public double width, height;
        public Color backgroundColor;
    }

    /// <summary>
    /// Represents a category for a chart
    /// </summary>
    public class Category
    {
        public string label;
    }

    /// <summary>
    /// Represents the series for a chart
    /// </summary>
    public class Series
    {
        public string type;
        public string label;
        public DataPoint[] points;
    }

    /// <summary>
    /// Represents a data point with the series for a chart
    /// </summary>
    public class DataPoint
    {
        public double left, top;
        public double width, height;
        public Color backgroundColor;
    }

    /// <summary>
    /// Represents a data label in a panel/chart in a trellis chart
    /// </summary>
    public class DataLabel
    {
        /// <summary>
        /// These two indices link the label to a series in the series array and a point in that
        /// series' points array, so both must stay in order.
        /// </summary>
        public int seriesIndex;
        public int pointIndex;
        public double left, top;
        public double width, height;
        /// <summary>
        /// A label can span several lines, one string each.
        /// </summary>
        public string[] lines;
        public Color color;
        public Color backgroundColor;
        public Color borderColor;
        public int borderWidth;
        public bool bold;
        public Padding padding;
    }

    /// <summary>
    /// Represents padding within a panel/chart in a trellis chart
    /// </summary>
    public class Padding
    {
        /// <summary>
        /// Four-sided padding in doubles.
        /// </summary>
        public double left, top, right, bottom;
    }

    /// <summary>
    /// Represents an axis object in a panel/chart of  a trellis chart
    /// </summary>
    public class Axis
    {
        public string id;
        /// <summary>
        /// Tells whether the tick labels run along a horizontal or a vertical axis.
        /// </summary>
        public bool isHorizontal;
        public double width,height;
        public AxisTicks ticks;
    }

    /// <summary>
    /// Represents axis ticks in a panel/chart of a trellis chart
    /// </summary>
    public class AxisTicks
    {
        public AxisTickLabel[] labels;
        public Font font;
        public string horizontalAlignment;
        /// <summary>
        /// The rotation of the tick labels is a double.
        /// </summary>
        public double orientation;
        public double margin;
    }

    /// <summary>
    /// Represents an axis tick label in a panel/chart of a trellis chart
    /// </summary>
    public class AxisTickLabel
    {
        public double left, top;
        public string text;
        public bool bold;
    }

    /// <summary>
    /// Represents legend object in a panel/chart of a trellis chart
    /// </summary>
    public class Legend
    {
        /// <summary>
        /// An integrated legend is drawn inside the chart. The left and top fields place it
        /// otherwise.
        /// </summary>
        public bool integrated;
        public string position;
        public double left, top;
        public Font font;
        public string horizontalAlignment;
        public string verticalAlignment;
        /// <summary>
        /// Jagged array: each inner array is one row of legend items, each item with its own
        /// position.
        /// </summary>
        public LegendItemLine[][] items;
    }

    /// <summary>
    /// Represents a legend item
    /// </summary>
    public class LegendItemLine
    {
        public double left, top;
        public string text;
    }

    /// <summary>
    /// Represents a font object in a panel/chart of a trellis chart
    /// </summary>
    public class Font
    {
        /// <summary>
        /// Colour, weight, style and decoration are plain strings here, not System.Drawing types.
        /// </summary>
        public string fontName;
        public double fontSize;
        public string foreColor;
        public string fontWeight;
        public string fontStyle;
        public string textDecoration;
    }

    /// <summary>
    /// Represents a title in a panel/chart of a trellis chart
    /// </summary>
    public class Title
    {
        public double height;
        /// <summary>
        /// The title is built from several HTML fragments within the given height.
        /// </summary>
        public string[] htmlParts;
    }

    /// <summary>
    /// Represents an area title in a panel/chart of a trellis chart
    /// </summary>
    public class AreaTitle
    {
        /// <summary>
        /// Names the panel this title belongs to. The orientation allows rotated text.
        /// </summary>
        public string panel;
        public double left, top;
        public double width, height;
        public Font font;
        public string text;
        public double orientation;
    }
}
