// Stands in for SpreadsheetGear.Charts enumerations: the members the project's code names.
namespace SpreadsheetGear.Charts
{
    public enum AxisCrosses { Automatic, Custom, Maximum, Minimum }
    public enum AxisGroup { Primary, Secondary }
    public enum AxisType { Category, Value, SeriesAxis }
    public enum ChartType { Area, AreaStacked1003D, AreaStacked100, AreaStacked3D, AreaStacked, BarClustered3D, BarClustered, BarOfPie, BarStacked1003D, BarStacked100, BarStacked3D, BarStacked, Bubble3DEffect, Bubble, ColumnClustered, ColumnStacked1003D, ColumnStacked100, ColumnStacked3D, ColumnStacked, ConeBarStacked, ConeColStacked100, CylinderBarStacked100, CylinderBarStacked, CylinderColStacked100, CylinderColStacked, Doughnut, DoughnutExploded, Line3D, Line, LineMarkers, LineMarkersStacked100, LineMarkersStacked, LineStacked100, LineStacked, Pie, PieExploded, PyramidBarStacked100, PyramidBarStacked, PyramidColStacked100, PyramidColStacked, XYScatter, XYScatterLines, XYScatterLinesNoMarkers, XYScatterSmooth, XYScatterSmoothNoMarkers }
    public enum DataLabelPosition { Above, Below, BestFit, Center, Custom, InsideBase, InsideEnd, Left, Mixed, OutsideEnd, Right }
    public enum ErrorBarDirection { Y }
    public enum ErrorBarInclude { Both }
    public enum ErrorBarType { FixedValue }
    public enum LegendPosition { Bottom, None, Right }
    public enum MarkerStyle { Circle, Dash, Diamond, Dot, None, Plus, Square, Star, Triangle, X }
    public enum TickLabelPosition { Low }
    public enum TickMark { None }
    public enum ChartElementPosition { Automatic, Custom }
}
