/*
 * Pairs a SimpleMemberList that fills the control with an ExcelRangePicker docked below it, and
 * passes their results on: a double-click on the list is raised as this control's DoubleClick, and
 * a picked range as CustomSelection. SetContext hands the hierarchy to the list and either clears
 * the picker or initialises it for the workbook set.
 */
using System;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.Excel.UserInterface.Controls.MemberSelections
{
	/// <summary>
	/// A flat member list of one hierarchy with an Excel range picker below it; picking a range
	/// raises CustomSelection with a range selection item, as MemberTreeWithRangeSelector does.
	/// </summary>
	public class SimpleMemberListWithRangeSelector : UserControl
	{
		private readonly SimpleMemberList _memberList = new SimpleMemberList { Dock = DockStyle.Fill };
		private readonly ExcelRangePicker _excelRangePicker = new ExcelRangePicker { Dock = DockStyle.Bottom };

		public SimpleMemberListWithRangeSelector()
		{
			Controls.Add(_memberList);
			Controls.Add(_excelRangePicker);
			_memberList.DoubleClick += (s, e) => OnDoubleClick(EventArgs.Empty);
			_excelRangePicker.RangeSelected += (s, e) =>
			{
				// A range event that carries no picked range raises nothing.
				if (_excelRangePicker.SelectionRange != null)
					OnCustomSelection(new MemberEventArgs(new RangeSelectionItem(_excelRangePicker.SelectionRange)));
			};
		}

		public void SetContext(TalmeVio.Excel.Model.WorkbookSet workbookSet, TalmeVio.Excel.Model.Workbook workbook, Connection connection, Dimension hierarchy)
		{
			_memberList.SetContext(workbookSet, connection, hierarchy);
			// With no workbook set the picker is cleared instead of initialised.
			if (workbookSet == null)
				_excelRangePicker.Clear();
			else
				_excelRangePicker.InitExcelRangePicker(workbookSet, true);
		}

		internal OlapTreeNode[] GetSelectedNodes() => _memberList.GetSelectedNodes();

		public void ClearSelection() => _memberList.ClearSelection();

		public event EventHandler<MemberEventArgs> CustomSelection;

		protected void OnCustomSelection(MemberEventArgs e)
		{
			CustomSelection?.Invoke(this, e);
		}
	}
}
