/*
 * Switches that say which tabular object kinds may be dragged from a source, one settable flag for
 * each of eleven kinds, the same kinds the drop target lists.
 */
namespace TalmeVio.View.Tabular
{
    public interface ITabularDragSource
    {
        bool AllowDragTable { get; set; }
        bool AllowDragTableColumn { get; set; }
        bool AllowDragMeasureGroup { get; set; }
        bool AllowDragMeasure { get; set; }
        bool AllowDragColumnAggregation { get; set; }
        bool AllowDragMetric { get; set; }
        bool AllowDragMember { get; set; }
        bool AllowDragHierarchy { get; set; }
        bool AllowDragLevel { get; set; }
        bool AllowDragKpi { get; set; }
        /// <summary>
        /// KpiPart has its own flag apart from Kpi, so a whole KPI and a single part can be allowed
        /// independently.
        /// </summary>
        bool AllowDragKpiPart { get; set; }
    }
}
