using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.View.Tabular;
using Column = TalmeVio.Data.TabularDefinition.Column;

namespace TalmeVio.Excel.UserInterface.Controls.Tabular
{
	/// <summary>
	/// A column of tabular report columns (table columns, levels, hierarchies, measures and
	/// aggregations) that can be reordered by dragging and filled by dropping metadata objects.
	/// The items dropped in are handed to ItemsDropped listeners through DroppedControls.
	/// </summary>
	public class TabularColumnsFlowControl : ControlFlowContainer, ITabularDragSource, ITabularDropTarget
	{
		private readonly List<IControl> _droppedControls = new List<IControl>();

		public bool AllowDragTable { get; set; }
		public bool AllowDragTableColumn { get; set; } = true;
		public bool AllowDragMeasureGroup { get; set; }
		public bool AllowDragMeasure { get; set; } = true;
		public bool AllowDragColumnAggregation { get; set; } = true;
		public bool AllowDragMetric { get; set; } = true;
		public bool AllowDragMember { get; set; }
		public bool AllowDragHierarchy { get; set; } = true;
		public bool AllowDragLevel { get; set; } = true;
		public bool AllowDragKpi { get; set; }
		public bool AllowDragKpiPart { get; set; }

		public bool AllowDropTable { get; set; }
		public bool AllowDropTableColumn { get; set; } = true;
		public bool AllowDropMeasureGroup { get; set; }
		public bool AllowDropMeasure { get; set; } = true;
		public bool AllowDropColumnAggregation { get; set; } = true;
		public bool AllowDropMetric { get; set; } = true;
		public bool AllowDropMember { get; set; }
		public bool AllowDropHierarchy { get; set; } = true;
		public bool AllowDropLevel { get; set; } = true;
		public bool AllowDropKpi { get; set; }
		public bool AllowDropKpiPart { get; set; }

		/// <summary>The most columns the control takes; 0 for no limit.</summary>
		[DefaultValue(0)]
		public int MaximumAllowedColumns { get; set; }

		/// <summary>The items in display order.</summary>
		public IEnumerable<TabularColumnsFlowItem> Items => Controls.OfType<TabularColumnsFlowItem>();

		/// <summary>The objects of the last drop of new content, with the item they go before (null for the end).</summary>
		public IReadOnlyList<IControl> DroppedControls => _droppedControls;
		public TabularColumnsFlowItem DropBefore { get; private set; }

		/// <summary>Removes every item.</summary>
		public void Clear()
		{
			ClearChildControls();
		}

		/// <summary>Adds an item for the report column, of the kind its type calls for.</summary>
		public TabularColumnsFlowItem AddColumn(DataEngine dataEngine, Connection connection, Column column)
		{
			TabularColumnsFlowItem item;
			switch (column)
			{
				case MetricColumn metric: item = new TabularMetricItem(dataEngine, connection, metric, this); break;
				case ColumnAggregation agg: item = new TabularColumnAggregationItem(dataEngine, connection, agg, this); break;
				case Measure measure: item = new TabularMeasureItem(dataEngine, connection, measure, this); break;
				case LevelColumn level: item = new TabularLevelItem(dataEngine, connection, level, this); break;
				case HierarchyColumn hier: item = new TabularHierarchyItem(dataEngine, connection, hier, this); break;
				case TableColumn col: item = new TabularColumnItem(dataEngine, connection, col, this); break;
				default: return null;
			}
			Controls.Add(item);
			return item;
		}

		private bool IsFull => MaximumAllowedColumns > 0 && Items.Count() >= MaximumAllowedColumns;

		protected override bool IsChildControlType(Control potentialControl) => potentialControl is TabularColumnsFlowItem;

		protected override bool IsChildControlDrag(DragEventArgs e) => GetChildControlDataObject(e) is Control c && Controls.Contains(c);

		protected override Control GetChildControlDataObject(DragEventArgs e) => e.Data.GetData(typeof(IControl)) as TabularColumnsFlowItem;

		protected override bool IsAcceptableDrag(DragEventArgs e)
		{
			return !IsFull && GetDroppedObjects(e).Any();
		}

		/// <summary>The dragged object when this control takes it; items of this control are moves, not drops.</summary>
		private IEnumerable<IControl> GetDroppedObjects(DragEventArgs e)
		{
			if (UIDragDropHelper.IsDropAllowed(this, e, out IControl ctrl) && !(ctrl is TabularColumnsFlowItem))
				yield return ctrl;
		}

		protected override void AddControlAt(DragEventArgs drgevent, Control destinationControl)
		{
			_droppedControls.Clear();
			_droppedControls.AddRange(GetDroppedObjects(drgevent));
			DropBefore = destinationControl as TabularColumnsFlowItem;
		}

		protected override void AddControlToEnd(DragEventArgs drgevent)
		{
			AddControlAt(drgevent, null);
		}

		protected override void MoveControl(Control control, Control destinationControl)
		{
			Controls.SetChildIndex(control, Controls.GetChildIndex(destinationControl));
			OnColumnMoved();
		}

		protected override void MoveControlToEnd(Control control)
		{
			Controls.SetChildIndex(control, Controls.Count - 1);
			OnColumnMoved();
		}

		/// <summary>Raised after an item has been dragged to another place.</summary>
		public event System.EventHandler ColumnMoved;

		protected virtual void OnColumnMoved()
		{
			ColumnMoved?.Invoke(this, System.EventArgs.Empty);
		}
	}
}
