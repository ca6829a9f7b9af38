/*
 * Dimension kinds with explicit numeric values that do not follow declaration order.
 */
namespace TalmeVio.Data.ReportDefinition
{
    public enum DimensionTypes
    {
        Standard = 3,
        Measures = 2,
        Date = 1,
        Chart = 4
    }
}
