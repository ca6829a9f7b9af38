/*
 * Internal contract for any object that can produce a CellInfo on request.
 */
namespace TalmeVio.Data.MultidimensionalQuery.CalculationResolvers
{
    internal interface IMdxCellValue 
    {
        CellInfo GetCellValue();
    }
}
