// Stand-in for the Excel object model (Microsoft.Office.Interop.Excel): the sparkline groups of a sheet (Excel 2010 and later),
// kept in memory with the sheet; the stand-in holds none until the host adds them.
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlSparkType { xlSparkLine = 1, xlSparkColumn = 2, xlSparkColumnStacked100 = 3 }

    public enum XlSparklineRowCol { xlSparklineNonSquare = 0, xlSparklineRowsSquare = 1, xlSparklineColumnsSquare = 2 }

    public partial class Worksheet
    {
        public SparklineGroups SparklineGroups { get; } = new SparklineGroups();
    }

    public partial class Range
    {
        /// <summary>The sparkline groups of the range's sheet.</summary>
        public SparklineGroups SparklineGroups => Worksheet.SparklineGroups;
    }

    /// <summary>The sparkline groups of a sheet, 1-based.</summary>
    public class SparklineGroups
    {
        public List<SparklineGroup> Items { get; } = new List<SparklineGroup>();
        public int Count => Items.Count;
        public SparklineGroup Item(object Index) => Items[System.Convert.ToInt32(Index) - 1];
    }

    /// <summary>Sparklines sharing one type, colour, points and axes; the sparklines are 1-based.</summary>
    public class SparklineGroup
    {
        public List<Sparkline> Items { get; } = new List<Sparkline>();
        public int Count => Items.Count;
        public Sparkline Item(object Index) => Items[System.Convert.ToInt32(Index) - 1];
        public XlSparkType Type { get; set; } = XlSparkType.xlSparkLine;
        public XlDisplayBlanksAs DisplayBlanksAs { get; set; } = XlDisplayBlanksAs.xlNotPlotted;
        public bool DisplayHidden { get; set; }
        public double LineWeight { get; set; } = 0.75;
        public XlSparklineRowCol PlotBy { get; set; }
        public Range Location { get; set; }
        public string SourceData { get; set; }
        public FormatColor SeriesColor { get; } = new FormatColor { Color = 0 };
        public SparkPoints Points { get; } = new SparkPoints();
        public SparkAxes Axes { get; } = new SparkAxes();
    }

    public class Sparkline
    {
        public Range Location { get; set; }
        public string SourceData { get; set; }
    }

    /// <summary>The marker points of a group; none is shown until set visible.</summary>
    public class SparkPoints
    {
        public SparkColor Firstpoint { get; } = Hidden();
        public SparkColor Lastpoint { get; } = Hidden();
        public SparkColor Lowpoint { get; } = Hidden();
        public SparkColor Highpoint { get; } = Hidden();
        public SparkColor Markers { get; } = Hidden();
        public SparkColor Negative { get; } = Hidden();
        private static SparkColor Hidden() => new SparkColor { Visible = false, Color = new FormatColor { Color = 0 } };
    }

    public class SparkAxes
    {
        public SparkHorizontalAxis Horizontal { get; } = new SparkHorizontalAxis { RightToLeftPlotOrder = false };
        public SparkVerticalAxis Vertical { get; } = new SparkVerticalAxis { MinScaleType = 1, MaxScaleType = 1, CustomMinScaleValue = 0d, CustomMaxScaleValue = 0d };
    }
}
