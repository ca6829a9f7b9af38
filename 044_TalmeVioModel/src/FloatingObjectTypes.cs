/*
 * Kinds of floating object, numbered from zero in declaration order, so inserting a member
 * mid-list renumbers every later one.
 */
namespace TalmeVio.Model
{
    /// <summary>	Values that represent floating object types. </summary>
    public enum FloatingObjectTypes
    {
        SpreadsheetChart = 0,
        Slicer,
        SmallMultipleChart,
        Treemap,
        Viewport,
        PagedViewport,
        Map,
        Timechart,
        ShapeGroup,
        BusinessChart,
        WorksheetBackgroundImage,
        ChartsheetObject,
        Region,
        Image,
        PivotTable
    }
}
