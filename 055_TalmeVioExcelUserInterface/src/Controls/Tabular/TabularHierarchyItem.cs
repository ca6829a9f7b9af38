/*
 * Presents one tabular hierarchy as an item in a columns flow control. The constructor keeps the
 * hierarchy column and looks up its metadata in the data engine by table and hierarchy name. It
 * then feeds the returned query name, caption and display folder into the item.
 */
using TalmeVio.Data;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Extensions;
using TalmeVio.View;
using TalmeVio.View.Tabular;

namespace TalmeVio.Excel.UserInterface.Controls.Tabular
{
	public class TabularHierarchyItem
		:
		TabularColumnsFlowItem,
		IHierarchy,
		IObjectWithDisplayFolder,
		IColumnControl<HierarchyColumn>
	{
		public override string TableName => HierarchyColumn.TableName;
		public string HierarchyName => HierarchyColumn.HierarchyName;

		public HierarchyColumn HierarchyColumn { get; private set; }
		public override Column Column => this.HierarchyColumn;
		public string DisplayFolder { get; set; }

		public TabularHierarchyItem(DataEngine dataEngine, Connection connection, HierarchyColumn column, TabularColumnsFlowControl parent) : base(parent)
		{
			// Set this first, because TableName and HierarchyName read from this column and the
			// lookup below needs them.
			HierarchyColumn = column;
			var dict = dataEngine.GetTableHierarchy(connection, TableName, HierarchyName);
			Initialise(dict["XL3_TABLEHIER_TABLEANDHIERNAME"], dict["XL3_TABLEHIER_CAPTION"], OlapObjectImageType.TabularHierarchy);
			DisplayFolder = dict["XL3_TABLEHIER_DISPLAYFOLDER"];
		}

		HierarchyColumn IColumnControl<HierarchyColumn>.Column => HierarchyColumn;
	}
}
