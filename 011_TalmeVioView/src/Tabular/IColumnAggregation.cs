/*
 * Tabular control naming a table column and the aggregate applied to it.
 */
namespace TalmeVio.View.Tabular
{
    using TalmeVio.Data.TabularDefinition;

    public interface IColumnAggregation : IControl
    {
        string TableName { get; }
        string ColumnName { get; }
        TabularAggregateTypes Aggregate { get; }
    }
}
