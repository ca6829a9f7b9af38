/*
 * Delegate type for calculations that take nullable numeric arguments.
 */
namespace TalmeVio.Data.PivotTable.Calculations
{
    public delegate object CalculateDelegate(double?[] d);
}
