/*
 * Shows the members of one tabular column, or of a hierarchy's levels, as a one-column list that
 * can be dragged or double-clicked. Init must be called first, because RefreshMemberList and the
 * grouped SetMemberList overload read the data engine, connection and culture it stores. SetColumn
 * asks the engine for the column's data type and members, and caches each column's member list by
 * its query name. SetHierarchy only records the hierarchy and empties the list; the grouped
 * SetMemberList overload then fills it level by level. Each row is a nested item type that carries
 * its table, column and, for hierarchies, level number, so drag targets and double-click handlers
 * receive the item itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Data;
using System.Text;
using TalmeVio.Data;
using TalmeVio.Excel.Model;
using TalmeVio.View.Tabular;
using TalmeVio.Model;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Controls.Tabular
{
	public partial class TabularMemberBrowser : UserControl, ITabularDragSource
	{
		private string ColumnTitle;

		/// <summary>
		/// Member lists already fetched, keyed by the engine's query name for the table and column.
		/// Entries are never removed here, so each column is queried once for the life of the
		/// control.
		/// </summary>
		private Dictionary<string, List<object>> _membersByColumn;

		private WorkbookSet _wbs;

		private Connection _conn;

		DataEngine _de;

		private System.Globalization.CultureInfo _currentculture;

		private string _table;

		private string _column;

		private string _hierarchy;

		/// <summary>
		/// Data type of the current column, used by the single-value CreateListViewItem to format
		/// members; Other when no column is set.
		/// </summary>
		private DataTypes dataType;

		public TabularMemberBrowser()
		{
			InitializeComponent();
			ColumnTitle = TalmeVio.Resources.TextResources.GetString("tabularMembers");
			this._membersByColumn = new Dictionary<string, List<object>>();

			this.listView1.Columns.Add(ColumnTitle);
			// Row icons come from the image list shared through OlapTreeView.ImageList; Dispose
			// detaches it again.
			this.listView1.SmallImageList = OlapTreeView.ImageList;
		}

		public void Init(WorkbookSet wbs, Connection conn)
		{
			_wbs = wbs;
			_conn = conn;
			_de = _wbs.DataEngine;
			this._currentculture = ((TalmeVio.Model.Workbook)_wbs.GetWorkbook()).CurrentCulture;
		}

		internal void SetColumn(ITableColumn column)
		{
			SetColumn(column.TableName, column.ColumnName);
		}

		public void SetColumn(string table, string column)
		{
			// Repeating the current table and column returns early, so the engine is not queried
			// and the list is not rebuilt.
			if (table == this._table && column == this._column)
				return;

			this._table = table;
			this._column = column;
			// Column mode and hierarchy mode exclude each other: choosing a column clears the
			// hierarchy, and SetHierarchy does the reverse.
			this._hierarchy = null;

			this.RefreshMemberList();
		}

		internal void SetHierarchy(IHierarchy hier)
		{
			SetHierarchy(hier.TableName, hier.HierarchyName);
		}

		public void SetHierarchy(string table, string hierarchy)
		{
			if (table == this._table && hierarchy == this._hierarchy)
				return;

			this._table = table;
			this._hierarchy = hierarchy;
			this._column = null;

			// _column is now null, so this refresh empties the list; hierarchy members arrive
			// through the grouped SetMemberList overload.
			this.RefreshMemberList();
		}

		public void RefreshMemberList()
		{
			try
			{
				if (this._table == null || this._column == null)
				{
					this.SetMemberList(Enumerable.Empty<object>());
					this.dataType = DataTypes.Other;
				}
				else
				{
					var dtstr = _de.GetTableColumnProp(this._conn, _table, _column, "XL3_COLUMN_DATATYPE");
					// The data type must be set before SetMemberList runs, because the items it
					// builds format their values with it.
					this.dataType = Data.Properties.Column.GetDataType(dtstr);

					List<object> members;
					string columnName = this._wbs.DataEngine.GetTableColumnProp(this._conn, this._table, this._column, "XL3_TABLE_AND_COLUMN_QUERY_NAME");
					if (!this._membersByColumn.TryGetValue(columnName, out members))
					{
						// Fetches at most ColumnMemberRetrieveCount members from the user
						// settings, starting at offset 0.
						members = this._de.GetColumnMembers(this._conn, this._table, this._column, 0, this._wbs.UserSettings.ColumnMemberRetrieveCount);
						this._membersByColumn.Add(columnName, members);
					}
					this.SetMemberList(members);
				}
			}
			catch (Exception ex)
			{
				// Engine failures are shown to the user instead of propagating to the caller.
				MessageBox.Show(ex);
			}
		}

		public void SetMemberList(IEnumerable<object> members)
		{
			UpdateMemberList(() =>
			{
				this.listView1.Items.Clear();
				this.listView1.Items.AddRange(members.Select(m=>CreateListViewItem(m)).ToArray());
			});
		}

		public void SetMemberList(IEnumerable<KeyValuePair<string, IEnumerable<object>>> members)
		{
			UpdateMemberList(() =>
			{
				this.listView1.Items.Clear();
				foreach (var levelGrp in members)
				{
					var colInfo = levelGrp.Key;
					// Each group key is looked up as a level of the current hierarchy, and groups
					// with no level found are skipped.
					var levelInfo = _de.GetTableHierarchyLevel(this._conn, this._table, this._hierarchy, colInfo);
					if (levelInfo != null)
					{
						int lvlno = int.Parse(levelInfo["XL3_TABLEHIERLVL_NUMBER"]);
						var colName = levelInfo["XL3_TABLEHIERLVL_COLUMN"];
						var colRow = _de.GetTableColumn(this._conn, this._table, colName);
						var colCap = colRow["XL3_COLUMN_CAPTION"];
						var dt = Data.Properties.Column.GetDataType(colRow);

						// Every member in the group gets the level's number, column and data type;
						// its tooltip is the column caption, then " : ", then the formatted text.
						this.listView1.Items.AddRange(levelGrp.Value.Select(m => CreateListViewItem(colName, colCap, lvlno, dt, m)).ToArray());
					}
				}
			});
		}

		private void UpdateMemberList(Action updateMembers)
		{
			try
			{
				// Layout is suspended during the bulk change and resumed in finally, even if the
				// update throws. Columns are auto-sized to the widest text before layout resumes.
				listView1.SuspendLayout();
				updateMembers();
				listView1.AutoResizeColumns(ColumnHeaderAutoResizeStyle.ColumnContent);
			}
			finally
			{
				listView1.ResumeLayout();
			}
		}

		private MemberListViewItem CreateListViewItem(object value)
		{
			var txt = GetItemText(value, this.dataType);
			var item = new MemberListViewItem(this._table, this._column, txt, OlapTreeView.GetImageKeyForImageType(TalmeVio.View.OlapObjectImageType.TabularMetadata));
			item.Name = ColumnTitle;
			item.Tag = value;
			return item;
		}

		private HierarchyMemberListViewItem CreateListViewItem(string column, string columnCaption, int level, DataTypes dt, object value)
		{
			var txt = GetItemText(value, dt);
			var item = new HierarchyMemberListViewItem(this._table, column, level, txt, OlapTreeView.GetImageKeyForImageType(TalmeVio.View.OlapObjectImageType.TabularMetadata));
			item.Name = ColumnTitle;
			item.Tag = value;
			item.ToolTipText = columnCaption + " : " + txt;
			return item;
		}

		/// <summary>
		/// A null member gets the culture's null caption. Otherwise the value is unboxed by data
		/// type: Numeric expects a boxed double, DateTime a DateTime and Boolean a bool, while
		/// Other and any unlisted type go through ToString.
		/// </summary>
		private string GetItemText(object value, DataTypes dt)
		{
			string txt;
			if (value == null)
			{
				txt = TabularCaptionHelper.GetNullCaption(this._currentculture);
			}
			else
			{
				switch (dt)
				{
					case DataTypes.Numeric:
						txt = TabularCaptionHelper.GetCaption(this._currentculture, (double)value);
						break;
					case DataTypes.DateTime:
						txt = TabularCaptionHelper.GetCaption(this._currentculture, (DateTime)value);
						break;
					case DataTypes.Boolean:
						txt = TabularCaptionHelper.GetCaption(this._currentculture, (bool)value);
						break;
					case DataTypes.Other:
					default:
						txt = TabularCaptionHelper.GetCaption(this._currentculture, value.ToString());
						break;
				}
			}

			return txt;
		}

		public void Clear()
		{
			// Resetting all three selectors makes RefreshMemberList show an empty list with data
			// type Other.
			this._table = null;
			this._column = null;
			this._hierarchy = null;
			this.RefreshMemberList();
		}

		private void listView1_ItemDrag(object sender, ItemDragEventArgs e)
		{
			DataObject dataObj;
			// When several rows are selected, they are packaged together as an array of IMember.
			// Otherwise only the dragged item from the event is used, and no drag starts if no
			// data object results.
			if (this.listView1.SelectedItems.Count > 1)
				dataObj = UIDragDropHelper.CreateDataObjectArray<IMember>(listView1.SelectedItems);
			else
				dataObj = UIDragDropHelper.CreateDataObject<IMember>(e);

			if (dataObj != null)
			{
				this.listView1.DoDragDrop(dataObj, DragDropEffects.Copy | DragDropEffects.Move);
			}
		}

		internal event EventHandler<TalmeVio.View.Tabular.ControlEventArgs> ItemDoubleClick;

		private void listView1_DoubleClick(object sender, EventArgs e)
		{
			if (this.listView1.SelectedItems.Count == 0)
				return;

			// Raised only when there are subscribers and the first selected row casts to IControl;
			// any other selected rows are ignored.
			if (this.ItemDoubleClick != null)
			{
				var ctrl = this.listView1.SelectedItems[0] as IControl;
				if (ctrl != null)
					this.ItemDoubleClick(this, new TalmeVio.View.Tabular.ControlEventArgs(ctrl));
			}
		}

		// when defined, then we can drag those binders
		[System.ComponentModel.DefaultValue(false)]
		public bool AllowDragTable { get; set; }
		[System.ComponentModel.DefaultValue(false)]
		public bool AllowDragTableColumn { get; set; }
		[System.ComponentModel.DefaultValue(false)]
		public bool AllowDragMeasureGroup { get; set; }
		[System.ComponentModel.DefaultValue(false)]
		public bool AllowDragMeasure { get; set; }
		[System.ComponentModel.DefaultValue(false)]
		public bool AllowDragColumnAggregation { get; set; }
		[System.ComponentModel.DefaultValue(false)]
		public bool AllowDragMetric { get; set; }
		[System.ComponentModel.DefaultValue(false)]
		public bool AllowDragMember { get; set; }
		[System.ComponentModel.DefaultValue(false)]
		public bool AllowDragHierarchy { get; set; }
		[System.ComponentModel.DefaultValue(false)]
		public bool AllowDragLevel { get; set; }
		[System.ComponentModel.DefaultValue(false)]
		public bool AllowDragKpi { get; set; }
		[System.ComponentModel.DefaultValue(false)]
		public bool AllowDragKpiPart { get; set; }

		/// <summary>Clean up the list view during disposal</summary>
		protected override void Dispose(bool disposing)
		{
			// Detaches the shared image list from the list view before base disposal.
			if (listView1 != null)
				listView1.SmallImageList = null;
			
			if (disposing && (components != null))
				components.Dispose();
			
			base.Dispose(disposing);
		}

		/// <summary>a <see cref="ListViewItem"/> that also implements <see cref="TalmeVio.View.Tabular.IMember"/> and <see cref="TalmeVio.View.Tabular.IControl"/></summary>
		private class MemberListViewItem : ListViewItem, IMember
		{
			public bool IsExistingSelection { get { return false; } }

			private string _table;

			private string _column;

			internal MemberListViewItem(string table, string column, string text, string imageKey) : base(text, imageKey)
			{
				this._table = table;
				this._column = column;
			}

			public string TableName { get { return this._table; } }

			public string ColumnName { get { return this._column; } }

			public string Caption { get { return Text; } }

			/// <summary>
			/// Value is the raw member kept in Tag, while Caption is the formatted display text.
			/// </summary>
			public object Value { get { return Tag; } }

			/// <summary>
			/// DaxName is not available for these items and throws NotSupportedException.
			/// </summary>
			public string DaxName { get { throw new NotSupportedException(); } }
		}

		private class HierarchyMemberListViewItem : MemberListViewItem, IHierarchyMember
		{
			/// <summary>
			/// Hierarchy members built here carry no ancestors, only their level number.
			/// </summary>
			public IEnumerable<object> Ancestors { get { return Enumerable.Empty<object>(); } }

			public int LevelNumber { get; private set; }

			internal HierarchyMemberListViewItem(string table, string column, int level, string text, string imageKey)
				: base(table, column, text, imageKey)
			{
				this.LevelNumber = level;
			}
		}
	}
}
