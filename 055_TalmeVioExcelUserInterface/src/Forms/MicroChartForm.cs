using System;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.ViewModel.Forms;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// Designs a micro chart member of a hierarchy through the micro chart form (IMicroChartForm), starting from an
	/// existing micro chart selection or from the item to chart; the result is read from MicroChartMember after OK.
	/// </summary>
	public class MicroChartForm : IDisposable
	{
		private Action<IMicroChartForm> _init;
		private WorkbookSet _workbookSet;

		public MicroChartMember MicroChartMember { get; private set; }

		public void InitMicroChartForm(WorkbookSet workbookSet, Workbook workbook, Connection connection, MemberSelection memberSelection, string dimension)
		{
			_workbookSet = workbookSet;
			_init = f => f.InitMicroChartForm(workbook, connection, memberSelection, dimension);
		}

		public void InitMicroChartForm(WorkbookSet workbookSet, Workbook workbook, Connection connection, SelectionItem item, string dimension)
		{
			_workbookSet = workbookSet;
			_init = f => f.InitMicroChartForm(workbook, connection, item, dimension);
		}

		public DialogResult ShowDialog(IWin32Window owner = null)
		{
			bool? ok = FormExtensions.ShowDialog<IMicroChartForm>(_init, f => MicroChartMember = f.MicroChartMember, owner?.Handle ?? _workbookSet.Hwnd);
			return ok == true ? DialogResult.OK : DialogResult.Cancel;
		}

		public void Dispose()
		{
		}
	}
}
