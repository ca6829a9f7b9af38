/*
 * Collects the parts of a data series formula: a destination cell, a hierarchy with a member
 * selection on it, a measure and a slice over the other hierarchies. The constructor lays out the
 * controls, then gives each picker the workbook set's data engine and connection, and finally
 * preselects the first hierarchy and the measures hierarchy's default member. Choosing a hierarchy
 * refills the member selection list through InitMemberSet. The public properties read the controls
 * live, so they hold the user's choice only while the form is open or after it closes with OK.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Model;
using TalmeVio.Resources;
using Range = TalmeVio.Excel.Model.Range;
using Workbook = TalmeVio.Excel.Model.Workbook;
using Padding = System.Windows.Forms.Padding;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// Sets up a data series formula: the members of a hierarchy (a member selection on it), the measure they are
	/// valued by, the slice of the other hierarchies and the cell the formula goes in. Read the properties after OK.
	/// </summary>
	public class InsertDataSeriesForm : BaseForm
	{
		private readonly WorkbookSet _workbookSet;
		private readonly Workbook _workbook;
		private readonly ExcelRangePicker _locationPicker = new ExcelRangePicker { Width = 260, SingleCellSelection = true };
		private readonly HierarchyTreeViewComboBoxWithMeasureGroup _hierarchyCombo = new HierarchyTreeViewComboBoxWithMeasureGroup { Width = 260, CloseOnFirstClick = true };
		private readonly MemberSelectionTypeDDLB _memberSetCombo = new MemberSelectionTypeDDLB { Width = 260 };
		private readonly MemberTreeViewComboBox _measureCombo = new MemberTreeViewComboBox { Width = 260, CloseOnFirstClick = true, ShowKpis = false };
		private readonly SliceControl _sliceControl = new SliceControl { Dock = DockStyle.Fill, ShowKpis = false };

		public InsertDataSeriesForm(WorkbookSet workbookSet, Connection connection, Workbook workbook)
		{
			_workbookSet = workbookSet;
			_workbook = workbook;
			Connection = connection;
			Text = TextResources.GetString("InsertDataSeries");
			ClientSize = new Size(640, 320);

			var fields = new TableLayoutPanel { Dock = DockStyle.Left, Width = 360, ColumnCount = 1, Padding = new Padding(8) };
			fields.Controls.Add(new Label { Text = TextResources.GetString("Location"), AutoSize = true });
			fields.Controls.Add(_locationPicker);
			fields.Controls.Add(new Label { Text = TextResources.GetString("Hierarchy"), AutoSize = true });
			fields.Controls.Add(_hierarchyCombo);
			fields.Controls.Add(_memberSetCombo);
			fields.Controls.Add(new Label { Text = TextResources.GetString("Measure"), AutoSize = true });
			fields.Controls.Add(_measureCombo);
			var ok = new Button { Text = TextResources.GetString("OK"), DialogResult = DialogResult.OK };
			var cancel = new Button { Text = TextResources.GetString("Cancel"), DialogResult = DialogResult.Cancel };
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 32 };
			buttons.Controls.AddRange(new Control[] { cancel, ok });
			AcceptButton = ok;
			CancelButton = cancel;
			// Docking lays out the last-added control first, so the buttons take the bottom, the
			// fields take the left and the slice control, added first, fills what remains.
			Controls.Add(_sliceControl);
			Controls.Add(fields);
			Controls.Add(buttons);

			// The cube's measures hierarchy name serves both for the measure picker's context and
			// for looking up its default member below.
			var measuresHierarchy = workbookSet.DataEngine.GetCubeProp(connection, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
			_locationPicker.InitExcelRangePicker(workbookSet);
			_locationPicker.SetSelection(workbookSet.ActiveCell);
			// Subscribed before UniqueName is set below, so a selection change caused by that
			// assignment still fills the member selection list.
			_hierarchyCombo.SelectionChanged += (s, e) => InitMemberSet();
			_hierarchyCombo.SetOlapContext(workbookSet.DataEngine, connection, workbookSet.UserSettings);
			_measureCombo.SetOlapContext(workbookSet.DataEngine, connection, measuresHierarchy, workbookSet.UserSettings);
			_sliceControl.InitSlice(workbookSet, connection);
			// The first hierarchy of the connection is preselected; First throws if the connection
			// returns none.
			_hierarchyCombo.UniqueName = workbookSet.DataEngine.GetHierarchies(connection).First()["HIERARCHY_UNIQUE_NAME"];
			_measureCombo.UniqueName = workbookSet.DataEngine.GetHierProp(connection, measuresHierarchy, "DEFAULT_MEMBER");
		}

		/// <summary>The members of the chosen hierarchy start as its level of the current member.</summary>
		private void InitMemberSet()
		{
			// With no hierarchy chosen, the member selection list keeps whatever it last held.
			if (!string.IsNullOrEmpty(_hierarchyCombo.UniqueName))
			{
				_memberSetCombo.InitMemberSelectionDDLB(new MemberSelection(new CurrentMember(), MemberSelectionType.Level, 0), _workbookSet, _workbook, Connection, false, false, _hierarchyCombo.UniqueName);
			}
		}

		public Connection Connection { get; }

		public Range DestinationCell => _locationPicker.ExcelSelectionRange;

		/// <summary>
		/// A new StringVariable wrapping the measure's unique name is built on every read.
		/// </summary>
		public IVariable<string> Measure => new StringVariable(_measureCombo.UniqueName);

		public string MemberSetHierarchy => _hierarchyCombo.UniqueName;

		public MemberSelection MemberSet => _memberSetCombo.SelectedItem;

		public DimensionCollection Slice => _sliceControl.Slice;
	}
}
