/*
 * A grid cell whose value is a Dimension, edited through DataGridViewHierarchyEditingControl.
 * Entering the cell by mouse while it is the only selected cell opens the editor at once. While
 * editing, the editing control's OptionsUpdated event is relayed to the cell's own subscribers and
 * then to the owning DataGridViewHierarchyColumn, when the column is of that type.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.View;

namespace TalmeVio.Excel.UserInterface
{
	public class DataGridViewHierarchyCell : DataGridViewTextBoxCell
	{
			/// <summary>
			/// The full path (delimited with * chars) to the member selected for this cell
			/// </summary>
			public string Selection
			{
				get { return Value as string; }
				set { Value = value; }
			}

		protected override void OnEnter (int rowIndex, bool throughMouseClick)
		{
			base.OnEnter(rowIndex, throughMouseClick);
			// Editing starts only for a mouse entry with exactly one selected cell, so keyboard
			// moves and multi-cell selections do not open the editor.
			if (DataGridView.SelectedCells.Count == 1 & throughMouseClick) {
				DataGridView.BeginEdit(true);
			}
		}

		public override Type EditType
		{
			get {
				// Provides the editing control.
				return typeof(DataGridViewHierarchyEditingControl);
			}
		}

		public override Type ValueType
		{
			get
			{
				return typeof(Dimension);
			}
		}

		public override object ParseFormattedValue (object formattedValue, DataGridViewCellStyle cellStyle, TypeConverter formattedValueTypeConverter, TypeConverter valueTypeConverter)
		{
			// A Dimension handed back by the editor is stored unchanged; any other value goes
			// through the standard parsing.
			if (formattedValue is Dimension) {
				return formattedValue;
			}
			return base.ParseFormattedValue(formattedValue, cellStyle, formattedValueTypeConverter, valueTypeConverter);
		}
		public override void InitializeEditingControl (int rowIndex, object initialFormattedValue, DataGridViewCellStyle dataGridViewCellStyle)
		{
			base.InitializeEditingControl(rowIndex, initialFormattedValue, dataGridViewCellStyle);
			var ctrl = DataGridView.EditingControl as DataGridViewHierarchyEditingControl;
			if (ctrl != null) {
				// The reused editing control is subscribed once per edit; DetachEditingControl
				// removes the handler so the next edited cell can subscribe.
				if (!ctrl.hooked) {
					ctrl.OptionsUpdated += OnOptionsUpdated;
					ctrl.hooked = true;
				}
				// The cell's current value is pushed into the editor after the handler is
				// attached.
				ctrl.Value = Value;
			}
		}

		public override void DetachEditingControl ()
		{
			var ctrl = DataGridView?.EditingControl as DataGridViewHierarchyEditingControl;
			if (ctrl != null && ctrl.hooked) {
				ctrl.OptionsUpdated -= OnOptionsUpdated;
				ctrl.hooked = false;
			}
			base.DetachEditingControl();
		}

		public event EventHandler<EventArgs<OlapNodeOptions>> OptionsUpdated;
		/// <summary>
		/// The sender stays the editing control, and cell subscribers are told before the column.
		/// </summary>
		protected void OnOptionsUpdated (object sender, EventArgs<TalmeVio.View.OlapNodeOptions> e)
		{
			var column = OwningColumn as DataGridViewHierarchyColumn;
			OptionsUpdated?.Invoke(sender, e);
			column?.OnOptionsUpdated(sender, e);
		}
	}
}
