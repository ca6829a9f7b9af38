/*
 * Collects a breakout definition from a dialog. The constructor flattens the column sets of the
 * table's tabular report and splits them into member and measure columns for two drop-down lists,
 * preselecting the first of each. A table whose query is not a TabularReport gets empty lists. The
 * output picker starts at searchStart and allows a single cell. After OK, the caller reads
 * OutputLocation and GetBreakoutDefinition, which wraps the top/bottom choice and the count in
 * variables and returns the selected columns.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Resources;
using Range = TalmeVio.Excel.Model.Range;
using Table = TalmeVio.Model.Table;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using Worksheet = TalmeVio.Excel.Model.Worksheet;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// Sets up the breakout of a table cell: the top or bottom count of members of a column of the table's tabular
	/// report, ranked by one of its measures, written to a new table at the output location.
	/// </summary>
	public class TableBreakoutForm : BaseForm
	{
		/// <summary>
		/// _top and _bottom are placed in the same container, so WinForms lets only one of them be
		/// checked, and Top starts checked.
		/// </summary>
		private readonly System.Windows.Forms.RadioButton _top = new System.Windows.Forms.RadioButton { Text = TextResources.GetString("Top"), Checked = true, AutoSize = true };
		private readonly System.Windows.Forms.RadioButton _bottom = new System.Windows.Forms.RadioButton { Text = TextResources.GetString("Bottom"), AutoSize = true };
		/// <summary>
		/// The count ranges from 1 to 100000 and starts at 10. That range keeps the decimal-to-int
		/// cast in GetBreakoutDefinition within bounds.
		/// </summary>
		private readonly NumericUpDown _count = new NumericUpDown { Minimum = 1, Maximum = 100000, Value = 10 };
		private readonly ComboBox _members = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
		private readonly ComboBox _measures = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
		private readonly ExcelRangePicker _output = new ExcelRangePicker { Width = 200, SingleCellSelection = true };

		public TableBreakoutForm(WorkbookSet workbookSet, Workbook workbook, Worksheet worksheet, Range searchStart, Table table)
		{
			Text = TextResources.GetString("Breakout");
			ClientSize = new Size(440, 220);
			// SelectMany flattens the column sets in order: for example, sets [A, B] and [C] give
			// A, B, C. The as-cast and ?? turn a query that is not a TabularReport into an empty
			// list rather than a null.
			var columns = (table.Query as TabularReport)?.ColumnSets.SelectMany(c => c).ToList() ?? new System.Collections.Generic.List<Column>();
			// Both lists show each column's ColumnName but keep the Column object as the item, so
			// SelectedItem casts back to the column.
			_members.DisplayMember = _measures.DisplayMember = nameof(Column.ColumnName);
			_members.Items.AddRange(columns.OfType<MemberColumn>().ToArray<object>());
			_measures.Items.AddRange(columns.OfType<MeasureColumn>().ToArray<object>());
			// Setting SelectedIndex to 0 on an empty ComboBox throws, so each list is preselected
			// only when it has items. With no items, SelectedItem stays null.
			if (_members.Items.Count > 0) _members.SelectedIndex = 0;
			if (_measures.Items.Count > 0) _measures.SelectedIndex = 0;
			// The picker is set up with the workbook set first and then given searchStart as its
			// starting cell.
			_output.InitExcelRangePicker(workbookSet);
			_output.SetSelection(searchStart);

			// With two columns, controls added without a position fill left to right, one row at a
			// time. Top and Bottom share the first row, and each label sits beside its control.
			var rows = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8) };
			rows.Controls.Add(_top);
			rows.Controls.Add(_bottom);
			rows.Controls.Add(new Label { Text = TextResources.GetString("Count"), AutoSize = true });
			rows.Controls.Add(_count);
			rows.Controls.Add(new Label { Text = TextResources.GetString("Members"), AutoSize = true });
			rows.Controls.Add(_members);
			rows.Controls.Add(new Label { Text = TextResources.GetString("RankBy"), AutoSize = true });
			rows.Controls.Add(_measures);
			rows.Controls.Add(new Label { Text = TextResources.GetString("Destination"), AutoSize = true });
			rows.Controls.Add(_output);
			var ok = new Button { Text = TextResources.GetString("OK"), DialogResult = DialogResult.OK };
			var cancel = new Button { Text = TextResources.GetString("Cancel"), DialogResult = DialogResult.Cancel };
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 32 };
			buttons.Controls.AddRange(new Control[] { cancel, ok });
			AcceptButton = ok;
			CancelButton = cancel;
			Controls.Add(rows);
			Controls.Add(buttons);
		}

		/// <summary>The cell the breakout table starts at.</summary>
		public TalmeVio.Model.Range OutputLocation => _output.SelectionRange;

		/// <summary>Top (true) or bottom, how many members, the member column ranked and the measure it is ranked by (null when none).</summary>
		public void GetBreakoutDefinition(out IVariable<bool> isTop, out IVariable<int> count, out MemberColumn rankMembers, out MeasureColumn rankBy)
		{
			// Each call builds new variables from the current state of the controls. When a list
			// has no columns, the matching as-cast gives null.
			isTop = new BoolVariable(_top.Checked);
			count = new IntVariable((int)_count.Value);
			rankMembers = _members.SelectedItem as MemberColumn;
			rankBy = _measures.SelectedItem as MeasureColumn;
		}
	}
}
