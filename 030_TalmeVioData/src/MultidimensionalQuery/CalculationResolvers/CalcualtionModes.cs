/*
 * Internal switch between a member-gathering mode and a value-calculating mode.
 */
namespace TalmeVio.Data.MultidimensionalQuery.CalculationResolvers
{
    internal enum CalcualtionModes
    {
        GatherMembers,
        CalculateValues
    }
}
