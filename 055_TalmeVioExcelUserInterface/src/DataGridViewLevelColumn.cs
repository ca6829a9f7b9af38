/*
 * A grid column whose cells hold a Level picked from a combo-box editor. When a cell is edited it
 * reads the Dimension in column 0 of the same row, asks the workbook set's data engine for that
 * dimension's hierarchy levels, and fills the editor with one Level per entry in LEVEL_NUMBER
 * order, reselecting the one matching the cell's current value. The grid must be a
 * ConnectionAwareDataGridView, which supplies the workbook set and connection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.Excel.UserInterface
{
	public class DataGridViewLevelColumn : DataGridViewColumn
	{
		public DataGridViewLevelColumn () : base(new DataGridViewLevelCell())
		{ }

		public override DataGridViewCell CellTemplate {
			get {
				return base.CellTemplate;
			}
			// Null or any other cell type is refused with an ArgumentException.
			set {
				// Ensure that the cell used for the template is a DataGridViewLevelCell.
				if ((value == null) || !(value is DataGridViewLevelCell))
				{
					throw new ArgumentException("DataGridViewMemberColumn can only use DataGridViewMemberCell.");
				} else {
					base.CellTemplate = value;
				}
			}
		}
	}

	public class DataGridViewLevelCell : DataGridViewTextBoxCell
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
			// Only a mouse entry with a single selected cell starts editing at once.
			if (DataGridView.SelectedCells.Count == 1 & throughMouseClick) {
				DataGridView.BeginEdit(true);
			}
		}

		public override Type EditType
		{
			get {
				// Provides the editing control.
				return typeof(DataGridViewComboBoxEditingControl);
			}
		}

		public override Type ValueType
		{
			get
			{
				return typeof(Level);
			}
		}

		public override Type FormattedValueType
		{
			get
			{
				return base.FormattedValueType;
			}
		}

		public override object ParseFormattedValue (object formattedValue, DataGridViewCellStyle cellStyle, TypeConverter formattedValueTypeConverter, TypeConverter valueTypeConverter)
		{
			// The stored value is the editor's selected Level, not parsed from formattedValue.
			var ctrl = DataGridView.EditingControl as DataGridViewComboBoxEditingControl;
			if (ctrl != null) {
				return ctrl.SelectedItem;
			} else {
				return 0;
			}
		}

		public override void InitializeEditingControl (int rowIndex, object initialFormattedValue, DataGridViewCellStyle dataGridViewCellStyle)
		{
			base.InitializeEditingControl(rowIndex, initialFormattedValue, dataGridViewCellStyle);
			var ctrl = DataGridView.EditingControl as DataGridViewComboBoxEditingControl;
			if (ctrl != null) {
				// These casts throw InvalidCastException when the grid is not a
				// ConnectionAwareDataGridView.
				Model.WorkbookSet workbookSet = ((ConnectionAwareDataGridView)DataGridView).WorkbookSet;
				TalmeVio.Data.Connection connection = ((ConnectionAwareDataGridView)DataGridView).Connection;

				IOrderedEnumerable<Dictionary<string, string>> thisDimsHierLevels = null;
				Level existingLevel = null;
				// With no Dimension in column 0 no levels are fetched, and the editor is left with
				// an empty list.
				if (DataGridView[0, rowIndex].Value != null) {
					var dims = ((TalmeVio.Data.ReportDefinition.Dimension)DataGridView[0, rowIndex].Value).UniqueName;
					// LEVEL_NUMBER is converted to an integer so levels sort by number: 2 comes
					// before 10, where text order would put 10 first.
					thisDimsHierLevels = workbookSet.DataEngine.GetHierLevels(connection, dims)
						.OrderBy(lvl => Convert.ToInt32(lvl["LEVEL_NUMBER"]));
					if (Value is Level) {
						existingLevel = (Level)Value;
					}
				}
				// The selection is cleared before the items, so no item from a previous edit stays
				// selected.
				ctrl.SelectedItem = null;
				ctrl.Items.Clear();
				if (thisDimsHierLevels != null) {
					foreach (var lvlData in thisDimsHierLevels) {
						var oLevel = workbookSet.DataEngine.InitLevel(
							connection,
							lvlData["LEVEL_UNIQUE_NAME"]
						);
						ctrl.Items.Add(oLevel);
						// Matching is by UniqueName rather than by reference, because the list is
						// rebuilt from InitLevel on every edit.
						if (existingLevel != null && existingLevel.UniqueName == oLevel.UniqueName) {
							ctrl.SelectedItem = oLevel;
						}
					}
				}
			}
		}
	}
}
