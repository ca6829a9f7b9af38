/*
 * Shows a metric column as an aggregation item. Its constructor adds nothing and passes the
 * engine, connection, metric and parent straight to the base.
 */
using TalmeVio.Data;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.View.Tabular;

namespace TalmeVio.Excel.UserInterface.Controls.Tabular
{
	public class TabularMetricItem : TabularColumnAggregationItem, IMetric
	{
		public TabularMetricItem(DataEngine dataEngine, Connection connection, MetricColumn metric, TabularColumnsFlowControl parent) : base(dataEngine, connection, metric, parent)
		{
		}
	}
}
