using System.Drawing;
using System.Windows.Forms;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Excel.UserInterface.Controls.Tabular;
using TalmeVio.Resources;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// Edits one column of a table's tabular report in place through a picker control, with OK / Cancel below it.
	/// The picker changes the column as the user works; the caller refreshes the table after OK.
	/// </summary>
	public abstract class TabularColumnForm : BaseForm
	{
		protected TabularColumnForm(Column column, Control picker)
		{
			Text = column.Caption ?? column.ColumnName;
			ClientSize = new Size(420, 380);
			picker.Dock = DockStyle.Fill;
			var ok = new Button { Text = TextResources.GetString("OK"), DialogResult = DialogResult.OK };
			var cancel = new Button { Text = TextResources.GetString("Cancel"), DialogResult = DialogResult.Cancel };
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 32 };
			buttons.Controls.AddRange(new Control[] { cancel, ok });
			AcceptButton = ok;
			CancelButton = cancel;
			Controls.Add(picker);
			Controls.Add(buttons);
		}
	}

	/// <summary>Picks the levels (and sort order) a hierarchy column of a tabular report shows.</summary>
	public class TabularHierarchyLevelPickerForm : TabularColumnForm
	{
		public TabularHierarchyLevelPickerForm(WorkbookSet workbookSet, Workbook workbook, TabularReport report, HierarchyColumn column)
			: this(new TabularHierarchyLevelPicker(), workbookSet, workbook, report, column)
		{
		}

		private TabularHierarchyLevelPickerForm(TabularHierarchyLevelPicker picker, WorkbookSet workbookSet, Workbook workbook, TabularReport report, HierarchyColumn column)
			: base(column, picker)
		{
			picker.Init(workbookSet, workbook, report.Connection);
			picker.SetColumn(column);
		}
	}

	/// <summary>Picks the members a hierarchy column of a tabular report is filtered on, from the hierarchy's tree.</summary>
	public class TabularMemberTreeViewPickerForm : TabularColumnForm
	{
		public TabularMemberTreeViewPickerForm(WorkbookSet workbookSet, Workbook workbook, TabularReport report, HierarchyColumn column)
			: this(new TabularMemberTreeViewPicker(), workbookSet, workbook, report, column)
		{
		}

		private TabularMemberTreeViewPickerForm(TabularMemberTreeViewPicker picker, WorkbookSet workbookSet, Workbook workbook, TabularReport report, HierarchyColumn column)
			: base(column, picker)
		{
			picker.Init(workbookSet, workbook, report);
			picker.SetColumn(column);
		}
	}

	/// <summary>Picks the values a member column of a tabular report is filtered on.</summary>
	public class TabularMemberPickerForm : TabularColumnForm
	{
		public TabularMemberPickerForm(WorkbookSet workbookSet, Workbook workbook, TabularReport report, MemberColumn column)
			: this(new TabularMemberPicker(), workbookSet, workbook, report, column)
		{
		}

		private TabularMemberPickerForm(TabularMemberPicker picker, WorkbookSet workbookSet, Workbook workbook, TabularReport report, MemberColumn column)
			: base(column, picker)
		{
			picker.Init(workbookSet, workbook, report.Connection);
			picker.SetColumn(column);
		}
	}

	/// <summary>Edits a measure column of a tabular report (its aggregation, format and filter).</summary>
	public class TabularMeasureEditForm : TabularColumnForm
	{
		public TabularMeasureEditForm(WorkbookSet workbookSet, Workbook workbook, TabularReport report, MeasureColumn column)
			: this(new TabularMeasureConfigurer(), workbookSet, report, column)
		{
		}

		private TabularMeasureEditForm(TabularMeasureConfigurer configurer, WorkbookSet workbookSet, TabularReport report, MeasureColumn column)
			: base(column, configurer)
		{
			configurer.Init(workbookSet);
			configurer.SetColumn(report.Connection, column);
		}
	}
}
