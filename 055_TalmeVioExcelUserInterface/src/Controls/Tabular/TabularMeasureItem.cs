/*
 * Presents one tabular measure as an item in a columns flow control. The constructor keeps the
 * measure and fetches its column metadata from the data engine by table and column name. The
 * result supplies the item's name, caption, tooltip and display folder.
 */
using TalmeVio.Data;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Extensions;
using TalmeVio.View;
using TalmeVio.View.Tabular;

namespace TalmeVio.Excel.UserInterface.Controls.Tabular
{
	public class TabularMeasureItem : TabularColumnsFlowItem, IMeasure, IObjectWithDisplayFolder, IColumnControl<Measure>
	{
		public override string TableName => Measure.TableName;
		public string ColumnName => Measure.ColumnName;

		public Measure Measure { get; private set; }
		public override Column Column => this.Measure;
		public string DisplayFolder { get; set; }

		public TabularMeasureItem(DataEngine dataEngine, Connection connection, Measure measure, TabularColumnsFlowControl parent) : base(parent)
		{
			// This must come before the lookup, since TableName and ColumnName are read from the
			// measure.
			Measure = measure;
			var dict = dataEngine.GetTableColumn(connection, TableName, ColumnName);
			Initialise(dict["XL3_TABLE_AND_COLUMN_QUERY_NAME"], dict["XL3_COLUMN_CAPTION"], OlapObjectImageType.Column);
			this.ToolTip = dict["XL3_COLUMN_SUMMARY"];
			DisplayFolder = dict["XL3_COLUMN_DISPLAYFOLDER"];
		}

		Measure IColumnControl<Measure>.Column => Measure;
	}
}
