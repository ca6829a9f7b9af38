// Stand-in for the Excel object model (Microsoft.Office.Interop.Excel): window scrolling, sheet sizes, merging, chart points and
// series, gradient colour stops and the calculation state, kept in memory as the neighbouring stand-in members are.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Excel
{
    public partial interface _Worksheet
    {
        Range Cells { get; }
        Range Columns { get; }
        Range UsedRange { get; }
        double StandardHeight { get; }
    }

    public partial class Worksheet
    {
        public double StandardHeight { get; set; } = 15;
    }

    public partial class Window
    {
        public int ScrollRow { get; set; } = 1;
        public int ScrollColumn { get; set; } = 1;
    }

    public partial class Range
    {
        public void Merge(object Across = null) => MergeCells = true;
    }

    public partial class Point
    {
        public dynamic Fill { get; set; }
    }

    /// <summary>The series of a chart, 1-based.</summary>
    public partial class SeriesCollection : IEnumerable
    {
        public List<Series> Items { get; } = new List<Series>();
        public int Count => Items.Count;
        public Series Item(object Index) => Items[Convert.ToInt32(Index) - 1];
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    /// <summary>The colour stops of a gradient, 1-based.</summary>
    public partial class ColorStops
    {
        public List<ColorStop> Items { get; } = new List<ColorStop>();
        public int Count => Items.Count;
        public ColorStop this[object Index] => Items[Convert.ToInt32(Index) - 1];
    }

    public class ColorStop
    {
        public dynamic Color { get; set; }
        public double Position { get; set; }
    }

    public partial interface Application
    {
        XlCalculationState CalculationState { get; }
    }

    /// <summary>The stand-in calculates at once, so it is never mid-calculation.</summary>
    public partial class ApplicationClass
    {
        public XlCalculationState CalculationState => XlCalculationState.xlDone;
    }
}
