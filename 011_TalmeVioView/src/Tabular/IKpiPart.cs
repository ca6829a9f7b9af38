/*
 * Tabular control for one part of a KPI at a table and column.
 */
namespace TalmeVio.View.Tabular
{
    using TalmeVio.Data.ReportDefinition;

    public interface IKpiPart : IControl
    {
        string TableName { get; }
        string ColumnName { get; }
        KpiParts Part { get; }
    }
}
