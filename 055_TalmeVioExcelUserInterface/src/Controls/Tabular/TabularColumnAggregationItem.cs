using TalmeVio.Data;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.View;
using TalmeVio.View.Tabular;

namespace TalmeVio.Excel.UserInterface.Controls.Tabular
{
	/// <summary>
	/// A flow item for a column with an aggregation (sum, count ...) applied; its caption is the
	/// aggregation's caption for the column.
	/// </summary>
	public class TabularColumnAggregationItem : TabularColumnsFlowItem, IColumnAggregation, IColumnControl<ColumnAggregation>
	{
		public override string TableName => ColumnAggregation.TableName;
		public string ColumnName => ColumnAggregation.ColumnName;
		public TabularAggregateTypes Aggregate => ColumnAggregation.Aggregate;

		public ColumnAggregation ColumnAggregation { get; private set; }
		public override Column Column => ColumnAggregation;

		public TabularColumnAggregationItem(DataEngine dataEngine, Connection connection, ColumnAggregation column, TabularColumnsFlowControl parent) : base(parent)
		{
			// Set first: TableName and ColumnName read it.
			ColumnAggregation = column;
			var dict = dataEngine.GetTableColumn(connection, TableName, ColumnName);
			Initialise(dict["XL3_TABLE_AND_COLUMN_QUERY_NAME"], TabularCaptionHelper.GetCaption(dict, Aggregate), OlapObjectImageType.ColumnAggregate);
		}

		ColumnAggregation IColumnControl<ColumnAggregation>.Column => ColumnAggregation;
	}
}
