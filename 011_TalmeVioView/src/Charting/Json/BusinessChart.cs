/*
 * Field-only data shapes for a business chart: its size and title, parts that each pair a Chart
 * with an integer chart type, and a layout holding a direction and sized items. Warning 649 is
 * switched off because nothing here assigns these fields.
 */
using System;

namespace TalmeVio.View.Charting.Json
{
#pragma warning disable 649

    internal class BusinessChart
    {
        public Guid guid;
        public float width;
        public float height;
        public BusinessChartPart[] parts;
        public BusinessChartLayout layout;
        public Title title;
    }
    internal class BusinessChartPart
    {
        public Guid guid;
        public int chartType; //ChartPartType
        public Chart chart;
    }

    internal class BusinessChartLayout
    {
        public string direction; //horizontal or vertical
        public BusinessChartLayoutItem[] items;
    }

    internal class BusinessChartLayoutItem
    {
        public Guid guid;
        public int size; //Size as a percentage
    }

#pragma warning restore 649
}
