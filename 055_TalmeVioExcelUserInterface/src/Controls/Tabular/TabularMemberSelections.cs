/*
 * Keeps a tabular column's selection filter and a list of rows in step. Init stores the workbook
 * set, workbook and connection, SetColumn or Clear picks the column, and RefreshSelections builds
 * one row per filter item. The AddItem overloads turn a member, an Excel range or a slicer into a
 * filter item typed by the column's data type and pass it to Add. Add rebuilds the rows and raises
 * Changed, and a row's remove button takes the same path. Drops only ever add members.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Model;
using TalmeVio.View.Tabular;
using Column = TalmeVio.Data.TabularDefinition.Column;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using Padding = System.Windows.Forms.Padding;

namespace TalmeVio.Excel.UserInterface.Controls.Tabular
{
	/// <summary>
	/// The selection criteria of a tabular column: a row per item of the column's selection filter
	/// (a member value, an Excel range or a slicer), each with a button that removes it. Members
	/// can be dropped in. Every change goes straight to the column and raises Changed.
	/// </summary>
	public class TabularMemberSelections : FlowLayoutPanel, ITabularDropTarget
	{
		/// <summary>
		/// Init must run before a column is shown, because row captions and data-type lookups read
		/// _wbs.DataEngine and _conn.
		/// </summary>
		private WorkbookSet _wbs;
		private Workbook _wb;
		private Connection _conn;
		/// <summary>
		/// The column being edited. When it is null, no rows are shown and every AddItem overload
		/// does nothing.
		/// </summary>
		private MemberColumn _col;

		public TabularMemberSelections()
		{
			FlowDirection = FlowDirection.TopDown;
			WrapContents = false;
		}

		public bool AllowDropTable { get; set; }
		public bool AllowDropTableColumn { get; set; }
		public bool AllowDropMeasureGroup { get; set; }
		public bool AllowDropMeasure { get; set; }
		public bool AllowDropColumnAggregation { get; set; }
		public bool AllowDropMetric { get; set; }
		public bool AllowDropMember { get; set; }
		public bool AllowDropHierarchy { get; set; }
		public bool AllowDropLevel { get; set; }
		public bool AllowDropKpi { get; set; }
		public bool AllowDropKpiPart { get; set; }

		public event EventHandler Changed;

		/// <summary>
		/// The data type the column's values are filtered with: hierarchies by member caption, so
		/// as strings; other columns by their own type.
		/// </summary>
		public static DataTypes GetColumnDataType(DataEngine de, Connection conn, MemberColumn col)
		{
			// For a hierarchy column whose ColumnName is null, this gives String without asking
			// the engine. Otherwise the type comes from the engine's description of
			// TableName.ColumnName.
			return GetColumnDataType(de, conn, col, col.TableName, col.ColumnName);
		}

		private static DataTypes GetColumnDataType(DataEngine de, Connection conn, Column col, string table, string column)
		{
			if (col is HierarchyColumn && column == null)
				return DataTypes.String;
			return TalmeVio.Data.Properties.Column.GetDataType(de.GetTableColumn(conn, table, column));
		}

		public void Init(WorkbookSet wbs, Workbook wb, Connection conn)
		{
			_wbs = wbs;
			_wb = wb;
			_conn = conn;
		}

		/// <summary>Shows the column's criteria; null shows none.</summary>
		public void SetColumn(MemberColumn col)
		{
			_col = col;
			RefreshSelections();
		}

		public void Clear()
		{
			_col = null;
			RefreshSelections();
		}

		/// <summary>
		/// Filter is read again on each access, so it follows _col after SetColumn or Clear.
		/// </summary>
		private CombinationFilterItem Filter => TableController.GetSelectionFilterCollection(_col);

		/// <summary>Rebuilds the rows from the column's selection filter.</summary>
		public void RefreshSelections()
		{
			SuspendLayout();
			try
			{
				// Disposing a child also removes it from Controls, so disposing index 0 each time
				// empties the collection.
				while (Controls.Count > 0)
					Controls[0].Dispose();
				// A return here still reaches ResumeLayout in the finally block. A column without
				// a Function shows no rows.
				if (_col == null || _col.Function == null)
					return;
				foreach (IFilterItem item in Filter.Items)
				{
					// Rows in a top-down flow panel with wrapping off are sized by hand.
					// OnClientSizeChanged resets this width when the panel resizes.
					var row = new Panel { Height = 20, Width = ClientSize.Width - 2, Margin = new Padding(0) };
					var remove = new Button { Text = "x", Width = 20, Dock = DockStyle.Right, FlatStyle = FlatStyle.Flat };
					var label = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
						Text = TabularCaptionHelper.GetFilterItemCaption(_wbs.DataEngine, _conn, CultureInfo.CurrentCulture, _col, item) };
					// Each button's handler removes its own item from the filter and then rebuilds
					// every row through OnChanged.
					IFilterItem toRemove = item;
					remove.Click += (s, e) => { Filter.Items.Remove(toRemove); OnChanged(); };
					// The Fill label is added before the Right-docked button because WinForms
					// docks the later-added child first. The button therefore takes the right edge
					// and the label fills the rest.
					row.Controls.Add(label);
					row.Controls.Add(remove);
					Controls.Add(row);
				}
			}
			finally
			{
				ResumeLayout();
			}
		}

		private void Add(IFilterItem item)
		{
			if (_col == null || item == null)
				return;
			Filter.Items.Add(item);
			OnChanged();
		}

		private void OnChanged()
		{
			// The rows are rebuilt before Changed is raised, so listeners see a list that already
			// matches the filter.
			RefreshSelections();
			Changed?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>Adds the member's value, filtering the column the member belongs to.</summary>
		public void AddItem(IMember member)
		{
			if (_col == null)
				return;
			// The type is looked up with the member's own table and column. A hierarchy member
			// that carries a column name is therefore typed by the engine, not as a string.
			var item = GetFilterItem(GetColumnDataType(_wbs.DataEngine, _conn, _col, member.TableName, member.ColumnName), member.Value);
			item.TableName = member.TableName;
			item.ColumnName = member.ColumnName;
			Add(item);
		}

		/// <summary>Adds the values of an Excel range.</summary>
		public void AddItem(Range rng)
		{
			if (_col == null)
				return;
			// Any data type other than the four listed adds nothing and raises no Changed.
			switch (GetColumnDataType(_wbs.DataEngine, _conn, _col))
			{
				case DataTypes.DateTime: Add(new DateTimeArrayFilterItem { Values = new DateTimeRangeVariableArray(rng) }); break;
				case DataTypes.Boolean: Add(new BoolArrayFilterItem { Values = new BoolRangeVariableArray(rng) }); break;
				case DataTypes.Numeric: Add(new DoubleArrayFilterItem { Values = new DoubleRangeVariableArray(rng) }); break;
				case DataTypes.String: Add(new StringArrayFilterItem { Values = new StringRangeVariableArray(rng) }); break;
			}
		}

		/// <summary>Adds the members picked in a slicer.</summary>
		public void AddItem(DimensionSlicer slicer)
		{
			if (_col == null)
				return;
			switch (GetColumnDataType(_wbs.DataEngine, _conn, _col))
			{
				case DataTypes.DateTime: Add(new DateTimeNullArrayFilterItem { Values = new DimensionSlicerDateTimeNullArrayVariable(_wb, slicer) }); break;
				case DataTypes.Boolean: Add(new BoolNullArrayFilterItem { Values = new DimensionSlicerBoolNullArrayVariable(_wb, slicer) }); break;
				case DataTypes.Numeric: Add(new DoubleNullArrayFilterItem { Values = new DimensionSlicerDoubleNullArrayVariable(_wb, slicer) }); break;
				case DataTypes.String: Add(new StringArrayFilterItem { Values = new DimensionSlicerStringArrayVariable(_wb, slicer) }); break;
			}
		}

		/// <summary>A single-value filter item of the data type, equal to the value.</summary>
		private static IFilterValueItem GetFilterItem(DataTypes type, object value)
		{
			switch (type)
			{
				// The value is converted with as. A boxed DateTime keeps its date, and any other
				// value becomes null.
				case DataTypes.DateTime: return new DateTimeNullFilterItem { Value = new DateTimeNullVariable(value as DateTime?) };
				case DataTypes.Boolean: return new BoolNullFilterItem { Value = new BoolNullVariable(value as bool?) };
				case DataTypes.Numeric:
					// An int gets an int item. Any other value goes through double?, so a boxed
					// double keeps its value and other types become null.
					return value is int i
						? (IFilterValueItem)new IntFilterItem { Value = new IntVariable(i) }
						: new DoubleNullFilterItem { Value = new DoubleNullVariable(value as double?) };
				// Strings pass through as they are, other values go through ToString, and null
				// stays null.
				default: return new StringFilterItem { Value = new StringVariable(value as string ?? value?.ToString()) };
			}
		}

		protected override void OnDragOver(DragEventArgs e)
		{
			base.OnDragOver(e);
			// With no column set, the panel refuses every drop.
			e.Effect = _col != null && this.IsDropAllowed(e) ? DragDropEffects.Copy : DragDropEffects.None;
		}

		protected override void OnDragDrop(DragEventArgs e)
		{
			base.OnDragDrop(e);
			// A drop that the flags allow but that is not a member is ignored.
			if (_col != null && this.IsDropAllowed(e, out IControl ctrl) && ctrl is IMember member)
				AddItem(member);
		}

		protected override void OnClientSizeChanged(EventArgs e)
		{
			base.OnClientSizeChanged(e);
			foreach (Control row in Controls)
				row.Width = ClientSize.Width - 2;
		}
	}
}
