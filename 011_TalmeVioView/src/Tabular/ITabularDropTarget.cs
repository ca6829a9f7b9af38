/*
 * Switches that say which tabular object kinds a target accepts when dropped, one settable flag
 * for each of eleven kinds, matching the drag source flags.
 */
namespace TalmeVio.View.Tabular
{
    public interface ITabularDropTarget
    {
        bool AllowDropTable { get; set; }
        bool AllowDropTableColumn { get; set; }
        bool AllowDropMeasureGroup { get; set; }
        bool AllowDropMeasure { get; set; }
        bool AllowDropColumnAggregation { get; set; }
        bool AllowDropMetric { get; set; }
        bool AllowDropMember { get; set; }
        bool AllowDropHierarchy { get; set; }
        bool AllowDropLevel { get; set; }
        bool AllowDropKpi { get; set; }
        /// <summary>
        /// KpiPart has its own flag apart from Kpi, so a target can accept whole KPIs, single
        /// parts, or both.
        /// </summary>
        bool AllowDropKpiPart { get; set; }
    }
}
