/*
 * Aggregate modes for tabular data; Sum is zero, so an unset value means Sum.
 */
namespace TalmeVio.Data.TabularDefinition
{
  /// Used by TabularTable.AggreateMode - 
  public enum TabularAggregateTypes
  {
    Sum,
    Average,
    Maximum,
    Minimum,
    CountA,
    DistinctCount,
    None
  }
}
