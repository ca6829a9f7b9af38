/*
 * Report axis identifiers with explicit numbers running 0 to 24 without gaps. Unknown is -1 and is
 * declared between Axis5 (8) and Relational (9), so source order does not match numeric order.
 */
namespace TalmeVio.Data.ReportDefinition
{
    public enum Axes
    {
        Filters = 0,
        Columns = 1,
        Rows = 2,
        Pages = 3,
        Unused = 4,
        User = 5,
        Sections = 6,
        Chapters = 7,
        Axis5 = 8,
        Unknown = -1,
        Relational = 9,
        X = 10,
        Y = 11,
        Z = 12,
        Header = 13,
        Pivot = 14,
        Animation = 15,
        Values = 16,
        RowLevel = 17,
        ColumnLevel = 18,
        Visual = 19,
        Summary = 20,
        RowLabel = 21,
        AreaLevel1 = 22,
        QueryAxisCount = 23,
        QueryPlusSlicerAxes = 24
    }
}
