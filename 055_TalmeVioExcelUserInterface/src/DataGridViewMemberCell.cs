/*
 * A grid cell whose value is a SelectionItem, edited through DataGridViewMemberEditingControl.
 * Entering it by mouse as the only selected cell starts editing. On edit the cell configures the
 * editor from its DataGridViewMemberColumn settings, or from defaults when the column is of
 * another type, and relays the editor's OptionsUpdated to its own subscribers and then to the
 * column.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.View;

namespace TalmeVio.Excel.UserInterface
{

	public class DataGridViewMemberCell : DataGridViewTextBoxCell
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
			// Keyboard entry or a multi-cell selection leaves the cell in display mode.
			if (DataGridView.SelectedCells.Count == 1 & throughMouseClick) {
				DataGridView.BeginEdit(true);
			}
		}

		public override Type EditType
		{
			get {
				// Provides the editing control.
				return typeof(DataGridViewMemberEditingControl);
			}
		}

		public override Type ValueType
		{
			get
			{
				return typeof(SelectionItem);
			}
		}

		protected override object GetFormattedValue (object value, int rowIndex, ref DataGridViewCellStyle cellStyle, TypeConverter valueTypeConverter, TypeConverter formattedValueTypeConverter, DataGridViewDataErrorContexts context)
		{
			var valueItem = value as SelectionItem;
			// A SelectionItem with no unique name shows as blank, except range selections and
			// default members, which keep the standard formatting.
			if (valueItem != null && valueItem.UniqueName == null && !(valueItem is RangeSelectionItem) && !(valueItem is DefaultMember)) {
				//Blanks these out, do not comment this back out again.
				return string.Empty;
			}
			return base.GetFormattedValue(value, rowIndex, ref cellStyle, valueTypeConverter, formattedValueTypeConverter, context);
		}

		public override object ParseFormattedValue (object formattedValue, DataGridViewCellStyle cellStyle, TypeConverter formattedValueTypeConverter, TypeConverter valueTypeConverter)
		{
			// The editor returns a SelectionItem as its formatted value, so it is stored as is;
			// null stays null instead of going through the standard parsing.
			if (formattedValue is SelectionItem) {
				return formattedValue;
			}
			if (formattedValue == null) return null;
			return base.ParseFormattedValue(formattedValue, cellStyle, formattedValueTypeConverter, valueTypeConverter);
		}

		public override void InitializeEditingControl (int rowIndex, object initialFormattedValue, DataGridViewCellStyle dataGridViewCellStyle)
		{
			base.InitializeEditingControl(rowIndex, initialFormattedValue, dataGridViewCellStyle);
			var ctrl = DataGridView.EditingControl as DataGridViewMemberEditingControl;
			if (ctrl != null) {
				// The reused editing control is subscribed once per edit; DetachEditingControl
				// removes the handler so the next edited cell can subscribe.
				if (!ctrl.hooked) {
					ctrl.OptionsUpdated += OnOptionsUpdated;
					ctrl.hooked = true;
				}
				var column = OwningColumn as DataGridViewMemberColumn;
				// Without a member column KPIs are shown and single-cell selection is off, which
				// equals the column's own defaults.
				ctrl.ShowKpis = column == null || column.ShowKpis;
				ctrl.SingleCellSelection = column != null && column.SingleCellSelection;
				// Both values are set to the cell's value, so committing without a new choice
				// hands back the same item.
				ctrl.Value = Value;
				ctrl.EditingControlFormattedValue = Value;
				// Under VeryHighDpi the editor is kept at least as tall as the row it edits.
				if (Model.WorkbookSet.VeryHighDpi) {
					ctrl.MinimumSize = new Size(0,
						ctrl.EditingControlDataGridView.Rows[rowIndex].Height
					);
				}
			}
		}

		public override void DetachEditingControl ()
		{
			// The handler is removed only when this edit attached it, and hooked is reset so the
			// next edited cell can attach its own.
			var ctrl = DataGridView?.EditingControl as DataGridViewMemberEditingControl;
			if (ctrl != null && ctrl.hooked) {
				ctrl.OptionsUpdated -= OnOptionsUpdated;
				ctrl.hooked = false;
			}
			base.DetachEditingControl();
		}

		public event EventHandler<EventArgs<OlapNodeOptions>> OptionsUpdated;
		protected void OnOptionsUpdated (object sender, EventArgs<TalmeVio.View.OlapNodeOptions> e)
		{
			var column = OwningColumn as DataGridViewMemberColumn;
			OptionsUpdated?.Invoke(sender, e);
			column?.OnOptionsUpdated(sender, e);
		}
	}
}
