/*
 * Lets a grid column hold IVariable values and edit them in an ExcelRangeSlicerPicker. The column
 * carries the workbook, relative worksheet and default connection. Each time editing starts, the
 * cell hands these to the editing control and selects the cell's current value. The editor marks
 * the cell dirty on every pick, and on commit the cell takes the editor's SelectedItem as the
 * value instead of parsing the shown text.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Controls;

namespace TalmeVio.Excel.UserInterface
{
	/// <summary>
	/// A grid column whose cells hold an IVariable (a typed value, an Excel range or a slicer),
	/// edited with an ExcelRangeSlicerPicker. Ranges are taken relative to RelativeWorksheet.
	/// </summary>
	public class DataGridViewExcelRangeSlicerPickerColumn : DataGridViewColumn
	{
		/// <summary>
		/// The cell template, which the grid clones for each new row.
		/// </summary>
		public DataGridViewExcelRangeSlicerPickerColumn() : base(new DataGridViewExcelRangeSlicerPickerCell())
		{
		}

		public DataGridViewExcelRangeSlicerPickerColumn(Workbook workbook, Worksheet relativeWorksheet) : this()
		{
			Workbook = workbook;
			RelativeWorksheet = relativeWorksheet;
		}

		[Browsable(false)]
		public Workbook Workbook { get; private set; }

		[Browsable(false)]
		public Worksheet RelativeWorksheet { get; private set; }

		[Browsable(false)]
		public RelationalConnection DefaultConnection { get; private set; }

		/// <summary>The connection new slicers are offered for.</summary>
		public void SetDefaultConnection(RelationalConnection conn)
		{
			DefaultConnection = conn;
		}

		public override object Clone()
		{
			// base.Clone creates a column of this type but does not know these properties, so they
			// are copied by hand. Without this, a cloned column would have no workbook, sheet or
			// connection.
			var clone = (DataGridViewExcelRangeSlicerPickerColumn)base.Clone();
			clone.Workbook = Workbook;
			clone.RelativeWorksheet = RelativeWorksheet;
			clone.DefaultConnection = DefaultConnection;
			return clone;
		}
	}

	/// <summary>A cell of a DataGridViewExcelRangeSlicerPickerColumn; its Value is an IVariable, shown as its text.</summary>
	public class DataGridViewExcelRangeSlicerPickerCell : DataGridViewTextBoxCell
	{
		public override Type ValueType => typeof(IVariable);

		public override Type EditType => typeof(DataGridViewExcelRangeSlicerPickerEditingControl);

		/// <summary>
		/// New rows start with no variable.
		/// </summary>
		public override object DefaultNewRowValue => null;

		protected override object GetFormattedValue(object value, int rowIndex, ref DataGridViewCellStyle cellStyle,
			TypeConverter valueTypeConverter, TypeConverter formattedValueTypeConverter, DataGridViewDataErrorContexts context)
		{
			// Shown as the variable's ToString; an empty cell shows empty text.
			return value?.ToString() ?? string.Empty;
		}

		/// <summary>The value is the editor's variable; the text alone cannot give it back.</summary>
		public override object ParseFormattedValue(object formattedValue, DataGridViewCellStyle cellStyle,
			TypeConverter formattedValueTypeConverter, TypeConverter valueTypeConverter)
		{
			// While the editor is active, its SelectedItem is the value. With no editor, or
			// nothing selected, the cell keeps its current Value.
			return (DataGridView?.EditingControl as DataGridViewExcelRangeSlicerPickerEditingControl)?.SelectedItem ?? Value;
		}

		public override void InitializeEditingControl(int rowIndex, object initialFormattedValue, DataGridViewCellStyle dataGridViewCellStyle)
		{
			base.InitializeEditingControl(rowIndex, initialFormattedValue, dataGridViewCellStyle);
			// The editor is set up only when both it and the owning column are of these types.
			if (DataGridView.EditingControl is DataGridViewExcelRangeSlicerPickerEditingControl editor
				&& OwningColumn is DataGridViewExcelRangeSlicerPickerColumn column)
			{
				// The workbook set comes only from an ExcelAwareDataGridView; in any other grid it
				// is null.
				editor.InitExcelRangeSlicerPicker((DataGridView as ExcelAwareDataGridView)?.WorkbookSet, column.Workbook, true);
				editor.SetDefaultConnection(column.DefaultConnection);
				// Without a relative sheet on the column, the editor keeps its own.
				if (column.RelativeWorksheet != null)
					editor.RelativeSheet = column.RelativeWorksheet;
				// Selected last, after the picker is set up. A value that is not an IVariable
				// gives no selection.
				editor.SelectedItem = GetValue(rowIndex) as IVariable;
			}
		}
	}

	/// <summary>The ExcelRangeSlicerPicker as a grid editing control.</summary>
	public class DataGridViewExcelRangeSlicerPickerEditingControl : ExcelRangeSlicerPicker, IDataGridViewEditingControl
	{
		public DataGridViewExcelRangeSlicerPickerEditingControl()
		{
			// Both kinds of pick mark the edit as changed and the cell as dirty, so the grid later
			// commits through ParseFormattedValue.
			SelectionChanged += (s, e) => NotifyChanged();
			SlicerSelected += (s, e) => NotifyChanged();
		}

		private void NotifyChanged()
		{
			EditingControlValueChanged = true;
			// The null check covers the time before the grid attaches the control.
			EditingControlDataGridView?.NotifyCurrentCellDirty(true);
		}

		public DataGridView EditingControlDataGridView { get; set; }
		public int EditingControlRowIndex { get; set; }
		public bool EditingControlValueChanged { get; set; }
		public Cursor EditingPanelCursor => Cursors.Default;
		public bool RepositionEditingControlOnValueChange => false;

		public object EditingControlFormattedValue
		{
			// The setter does nothing: the value lives in SelectedItem, never in the text.
			get => SelectedItem?.ToString() ?? string.Empty;
			set { }
		}

		public object GetEditingControlFormattedValue(DataGridViewDataErrorContexts context) => EditingControlFormattedValue;

		public void ApplyCellStyleToEditingControl(DataGridViewCellStyle dataGridViewCellStyle)
		{
			Font = dataGridViewCellStyle.Font;
		}

		public bool EditingControlWantsInputKey(Keys keyData, bool dataGridViewWantsInputKey)
		{
			// The picker keeps the keys of its text box; the grid keeps navigation between cells.
			switch (keyData & Keys.KeyCode)
			{
				// The key is masked with KeyCode, so Shift+Tab counts as Tab and Ctrl+Up counts as
				// Up.
				case Keys.Tab:
				case Keys.Enter:
				case Keys.Escape:
				case Keys.Up:
				case Keys.Down:
					return false;
				default:
					return true;
			}
		}

		public void PrepareEditingControlForEdit(bool selectAll)
		{
		}
	}
}
