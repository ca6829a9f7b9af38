/*
 * A plain enum with no explicit values, so each member's number is its position: None is 0 and DAX
 * is 12.
 */
namespace TalmeVio
{
    /// <summary>
    /// How values are aggregated.
    /// </summary>
    public enum AggregateTypes
    {
        None,
        Default,
        Sum,
        Count,
        CountDistinct,
        CountNonNull,
        Min,
        Max,
        Average,
        Current,
        Last,
        DistinctCountExcludingNAAndZero,
        DAX
    }
}
