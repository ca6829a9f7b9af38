namespace TalmeVio.View.Tabular
{
    /// <summary>
    /// A column aggregation that stands for a metric; dropping one adds a metric column.
    /// </summary>
    public interface IMetric : IColumnAggregation
    {
    }
}
