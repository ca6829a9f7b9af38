/*
 * Builds a tree of a connection's tabular model from the string-keyed rows the data engine returns
 * for tables, measures, columns, hierarchies and levels. Init clears the tree, stores the
 * connection for AddTableChildren, and adds a node for each table with its children, filtered by
 * InitProps and an optional table name. Each node class copies the names a drop target needs, so
 * dragging a node starts a drag that carries the node itself. AllNodes walks the tree for
 * FindColumn, and SelectedNodeChanged follows each selection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.View;
using TalmeVio.View.Tabular;
using DataColumn = TalmeVio.Data.Properties.Column;

namespace TalmeVio.Excel.UserInterface.Controls.Tabular
{
	/// <summary>
	/// The tabular model of a connection as a tree: tables, and under each its measures, columns
	/// and hierarchies (with their levels). Every node is an IControl, so it can be dragged onto
	/// the report designer's drop targets, as the AllowDrag flags permit.
	/// </summary>
	public class TabularMetadataTree : TreeView, ITabularDragSource
	{
		#region Nodes

		/// <summary>
		/// Every node the tree adds derives from this class, so the SelectedNode cast and the Find
		/// methods see all of them. DaxName holds the engine's query name, and FindColumn matches
		/// on it.
		/// </summary>
		public abstract class DaxTreeNode : TreeNode, IControl
		{
			protected DaxTreeNode(string caption, string daxName, OlapObjectImageType imageType) : base(caption)
			{
				Caption = caption;
				DaxName = daxName;
				// Setting both keys to the same image keeps a node's icon unchanged when the node
				// is selected.
				ImageKey = SelectedImageKey = OlapTreeView.GetImageKeyForImageType(imageType);
			}

			public string DaxName { get; private set; }
			public string Caption { get; private set; }
			public bool IsExistingSelection => false;

			/// <summary>The node's data for a drag: the node under the IControl format.</summary>
			public virtual IDataObject GetDragDropDataObject() => UIDragDropHelper.CreateDataObject(this);
		}

		public class TableTreeNode : DaxTreeNode, ITable
		{
			public TableTreeNode(string tableName, string caption, string daxName) : base(caption, daxName, OlapObjectImageType.Table)
			{
				TableName = tableName;
			}

			public string TableName { get; private set; }
		}

		public class ColumnTreeNode : DaxTreeNode, ITableColumn
		{
			public ColumnTreeNode(string tableName, string columnName, string caption, string daxName, int index, DataTypes dataType, string displayFolder, string defaultAggregation)
				: base(caption, daxName, UIInterfaceHelper.GetColumnIcon(dataType))
			{
				TableName = tableName;
				ColumnName = columnName;
				Index = index;
				DataType = dataType;
				DisplayFolder = displayFolder;
				DefaultAggregation = defaultAggregation;
			}

			public string TableName { get; private set; }
			public string ColumnName { get; private set; }
			public int Index { get; private set; }
			public DataTypes DataType { get; private set; }
			public string DisplayFolder { get; private set; }
			public string DefaultAggregation { get; private set; }
		}

		public class MeasureTreeNode : DaxTreeNode, IMeasure
		{
			public MeasureTreeNode(string tableName, string columnName, string caption, string daxName, string displayFolder)
				: base(caption, daxName, OlapObjectImageType.Measure)
			{
				TableName = tableName;
				ColumnName = columnName;
				DisplayFolder = displayFolder;
			}

			public string TableName { get; private set; }
			public string ColumnName { get; private set; }
			public string DisplayFolder { get; private set; }
		}

		public class HierarchyTreeNode : DaxTreeNode, IHierarchy
		{
			public HierarchyTreeNode(string tableName, string hierarchyName, string caption, string daxName, string displayFolder)
				: base(caption, daxName, OlapObjectImageType.TabularHierarchy)
			{
				TableName = tableName;
				HierarchyName = hierarchyName;
				DisplayFolder = displayFolder;
			}

			public string TableName { get; private set; }
			public string HierarchyName { get; private set; }
			public string DisplayFolder { get; private set; }
		}

		public class LevelTreeNode : DaxTreeNode, ILevel
		{
			/// <summary>
			/// The level number picks an icon offset clamped to 0..11. Level 3 uses Level1 + 3,
			/// level 15 uses Level1 + 11, and a negative level uses Level1. Number keeps the
			/// unclamped value.
			/// </summary>
			public LevelTreeNode(string tableName, string hierarchyName, string levelName, string caption, string daxName, int number)
				: base(caption, daxName, OlapObjectImageType.Level1 + Math.Min(Math.Max(number, 0), 11))
			{
				TableName = tableName;
				HierarchyName = hierarchyName;
				LevelName = levelName;
				Number = number;
			}

			public string TableName { get; private set; }
			public string HierarchyName { get; private set; }
			public string LevelName { get; private set; }
			public int Number { get; private set; }
		}

		public class MemberTreeNode : DaxTreeNode, IMember
		{
			/// <summary>
			/// Value is the raw member value. TabularMemberSelections converts it by the column's
			/// data type when the member is dropped there.
			/// </summary>
			public MemberTreeNode(string tableName, string columnName, string caption, string daxName, object value)
				: base(caption, daxName, OlapObjectImageType.Member)
			{
				TableName = tableName;
				ColumnName = columnName;
				Value = value;
			}

			public string TableName { get; private set; }
			public string ColumnName { get; private set; }
			public object Value { get; private set; }
		}

		/// <summary>What the tree lists under each table.</summary>
		public class InitProps
		{
			public bool ShowMeasures { get; set; } = true;
			public bool ShowColumns { get; set; } = true;
			public bool ShowHierarchies { get; set; } = true;
			public bool IncludeHidden { get; set; }
			/// <summary>When set, only columns of this data type are listed (and no measures or hierarchies).</summary>
			public DataTypes? ColumnDataType { get; set; }
		}

		#endregion

		/// <summary>
		/// AddTableChildren reads _conn, so Init stores it before filling the tree.
		/// </summary>
		private WorkbookSet _wbs;
		private Connection _conn;

		public TabularMetadataTree()
		{
			// Icons come from a static image list that other trees share, and each node's image
			// key indexes into it.
			ImageList = OlapTreeView.ImageList;
			// Keeps the selected node highlighted when focus moves to another control, such as a
			// drop target.
			HideSelection = false;
		}

		protected override void Dispose(bool disposing)
		{
			// The shared list is detached here, not disposed, because other trees still use it.
			ImageList = null;
			base.Dispose(disposing);
		}

		#region Drag flags

		/// <summary>
		/// Every drag flag defaults to false. The DefaultValue attribute lets the designer leave
		/// false values out of generated code.
		/// </summary>
		[DefaultValue(false)] public bool AllowDragTable { get; set; }
		[DefaultValue(false)] public bool AllowDragTableColumn { get; set; }
		[DefaultValue(false)] public bool AllowDragMeasureGroup { get; set; }
		[DefaultValue(false)] public bool AllowDragMeasure { get; set; }
		[DefaultValue(false)] public bool AllowDragColumnAggregation { get; set; }
		[DefaultValue(false)] public bool AllowDragMetric { get; set; }
		[DefaultValue(false)] public bool AllowDragMember { get; set; }
		[DefaultValue(false)] public bool AllowDragHierarchy { get; set; }
		[DefaultValue(false)] public bool AllowDragLevel { get; set; }
		[DefaultValue(false)] public bool AllowDragKpi { get; set; }
		[DefaultValue(false)] public bool AllowDragKpiPart { get; set; }

		/// <summary>When set, names typed to search the tree match anywhere in a caption, not only at its start.</summary>
		[DefaultValue(false)] public bool AutoWildcard { get; set; }

		#endregion

		/// <summary>The selected node; null when nothing, or no model object, is selected.</summary>
		public new DaxTreeNode SelectedNode
		{
			// This hides the base property, so code that holds the tree as a TreeView still gets a
			// plain TreeNode. The as cast gives null for any node not derived from DaxTreeNode.
			get => base.SelectedNode as DaxTreeNode;
			set => base.SelectedNode = value;
		}

		public event EventHandler SelectedNodeChanged;

		public bool IsEmpty => Nodes.Count == 0;

		#region Init

		/// <summary>
		/// The short overloads use default InitProps: measures, columns and hierarchies are shown,
		/// and hidden objects are left out.
		/// </summary>
		public void Init(WorkbookSet wbs, Connection conn) => Init(wbs, conn, null, new InitProps());

		public void Init(WorkbookSet wbs, Connection conn, InitProps props) => Init(wbs, conn, null, props);

		public void Init(WorkbookSet wbs, Connection conn, string tableName) => Init(wbs, conn, tableName, new InitProps());

		/// <summary>
		/// Only DateTime columns are listed, and tables without any are dropped.
		/// </summary>
		public void InitWithDateKeyColumns(WorkbookSet wbs, Connection conn) => InitWithColumnsOfType(wbs, conn, DataTypes.DateTime);

		public void InitWithColumnsOfType(WorkbookSet wbs, Connection conn, DataTypes dataType)
		{
			Init(wbs, conn, null, new InitProps { ShowMeasures = false, ShowHierarchies = false, ColumnDataType = dataType });
		}

		/// <summary>Fills the tree with every table of the model, or only tableName; the table of tableName is expanded.</summary>
		public void Init(WorkbookSet wbs, Connection conn, string tableName, InitProps props)
		{
			// The fields are stored before the null check. An Init with no connection therefore
			// still resets them and leaves an empty tree.
			_wbs = wbs;
			_conn = conn;
			// BeginUpdate stops the tree repainting for each node. EndUpdate in the finally block
			// runs even on the early return or when a parse throws.
			BeginUpdate();
			try
			{
				Nodes.Clear();
				if (wbs == null || conn == null)
					return;
				DataEngine de = wbs.DataEngine;
				foreach (var tbl in de.GetTables(conn, props.IncludeHidden))
				{
					string name = tbl["XL3_TABLE_NAME"];
					// Names are compared with ==, so the match is exact and case-sensitive.
					if (tableName != null && name != tableName)
						continue;
					var tableNode = new TableTreeNode(name, tbl["XL3_TABLE_CAPTION"], tbl["XL3_TABLE_QUERY_NAME"]);
					AddTableChildren(de, tableNode, props);
					// Empty tables are dropped only when a data-type filter is set. Without a
					// filter, a table with no children is still listed.
					if (props.ColumnDataType != null && tableNode.Nodes.Count == 0)
						continue;
					Nodes.Add(tableNode);
					// Only the single table asked for is expanded. A fill of every table leaves
					// them all collapsed.
					if (tableName != null)
						tableNode.Expand();
				}
			}
			finally
			{
				EndUpdate();
			}
		}

		private void AddTableChildren(DataEngine de, TableTreeNode tableNode, InitProps props)
		{
			string table = tableNode.TableName;
			// Children are added in a fixed order: measures, then columns, then hierarchies.
			if (props.ShowMeasures)
			{
				foreach (var m in de.GetTableMeasures(_conn, table, props.IncludeHidden))
					tableNode.Nodes.Add(new MeasureTreeNode(table, m["XL3_COLUMN_NAME"], m["XL3_COLUMN_CAPTION"], m["XL3_TABLE_AND_COLUMN_QUERY_NAME"], m["XL3_COLUMN_DISPLAYFOLDER"]));
			}
			if (props.ShowColumns)
			{
				foreach (var c in de.GetTableColumns(_conn, table, props.IncludeHidden))
				{
					DataTypes dataType = DataColumn.GetDataType(c);
					// ColumnDataType filters columns only. Measures and hierarchies are left out
					// by their own flags, which InitWithColumnsOfType turns off.
					if (props.ColumnDataType != null && dataType != props.ColumnDataType)
						continue;
					// A column's row may lack the default aggregation, and agg is then null.
					c.TryGetValue("XL3_COLUMN_DEF_AGG_FUNC", out string agg);
					// int.Parse throws on an index that is not an integer string, and the
					// exception ends the whole Init.
					tableNode.Nodes.Add(new ColumnTreeNode(table, c["XL3_COLUMN_NAME"], c["XL3_COLUMN_CAPTION"], c["XL3_TABLE_AND_COLUMN_QUERY_NAME"],
						int.Parse(c["XL3_COLUMN_INDEX"]), dataType, c["XL3_COLUMN_DISPLAYFOLDER"], agg));
				}
			}
			if (props.ShowHierarchies)
			{
				foreach (var h in de.GetTableHierarchies(_conn, table))
				{
					string hier = h["XL3_TABLEHIER_NAME"];
					var hierNode = new HierarchyTreeNode(table, hier, h["XL3_TABLEHIER_CAPTION"], h["XL3_TABLEHIER_TABLEANDHIERNAME"], h["XL3_TABLEHIER_DISPLAYFOLDER"]);
					// Levels are sorted by their number parsed as an integer, so level 10 comes
					// after level 2 rather than before it as in string order.
					foreach (var lvl in de.GetTableHierarchyLevels(_conn, table, hier).OrderBy(l => int.Parse(l["XL3_TABLEHIERLVL_NUMBER"])))
					{
						hierNode.Nodes.Add(new LevelTreeNode(table, hier, lvl["XL3_TABLEHIERLVL_NAME"], lvl["XL3_TABLEHIERLVL_CAPTION"],
							lvl["XL3_TABLEHIERLVL_TABLELEVEL_QUERY_NAME"], int.Parse(lvl["XL3_TABLEHIERLVL_NUMBER"])));
					}
					tableNode.Nodes.Add(hierNode);
				}
			}
		}

		#endregion

		#region Find

		/// <summary>
		/// Walks depth-first with each parent before its children: a table, then its measures and
		/// columns, then each hierarchy followed by its levels. Nodes not derived from DaxTreeNode
		/// are not returned, but their children are still walked.
		/// </summary>
		private IEnumerable<DaxTreeNode> AllNodes(TreeNodeCollection nodes)
		{
			foreach (TreeNode n in nodes)
			{
				if (n is DaxTreeNode d)
					yield return d;
				foreach (var child in AllNodes(n.Nodes))
					yield return child;
			}
		}

		/// <summary>The table's node, or null.</summary>
		public IControl FindTable(string tableName)
		{
			// Only top-level nodes are searched, which is where Init puts tables.
			return Nodes.OfType<TableTreeNode>().FirstOrDefault(t => t.TableName == tableName);
		}

		/// <summary>The node of the column or measure with the DAX name, or null.</summary>
		public IControl FindColumn(string daxName)
		{
			// Matches the query name, not the caption, and returns the first hit in AllNodes
			// order. Hierarchies and levels are never returned.
			return AllNodes(Nodes).FirstOrDefault(n => (n is ColumnTreeNode || n is MeasureTreeNode) && n.DaxName == daxName);
		}

		#endregion

		protected override void OnAfterSelect(TreeViewEventArgs e)
		{
			base.OnAfterSelect(e);
			// The event is raised after the base handling, so SelectedNode already returns the new
			// node.
			SelectedNodeChanged?.Invoke(this, EventArgs.Empty);
		}

		protected override void OnItemDrag(ItemDragEventArgs e)
		{
			base.OnItemDrag(e);
			// Only model nodes start a drag, and only when IsDragAllowed accepts the node's data.
			// DragDropEffects.All leaves the effect to the drop target.
			if (e.Item is DaxTreeNode node)
			{
				var data = (DataObject)node.GetDragDropDataObject();
				if (this.IsDragAllowed(data))
					DoDragDrop(data, DragDropEffects.All);
			}
		}
	}
}
