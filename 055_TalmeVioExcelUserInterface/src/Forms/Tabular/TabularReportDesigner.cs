using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.ViewModel.Forms;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms.Tabular
{
	/// <summary>
	/// Designs a new tabular report on a connection through the tabular report designer (ITabularReportDesigner),
	/// starting from an empty table; the designed table is read from Table after OK.
	/// </summary>
	public class TabularReportDesigner : VueFormHost<ITabularReportDesigner>
	{
		private readonly WorkbookSet _workbookSet;
		private readonly Connection _connection;

		/// <param name="hierarchyUid">The hierarchy the caller lists members of (0 for none); the designer starts on the whole connection.</param>
		public TabularReportDesigner(WorkbookSet workbookSet, Workbook workbook, Connection connection, int hierarchyUid)
		{
			_workbookSet = workbookSet;
			_connection = connection;
			Owner = workbookSet.Hwnd;
		}

		public Table Table { get; private set; }

		protected override void Configure(ITabularReportDesigner form) => form.SetContext(_workbookSet, new Table(), _connection);

		protected override void Accept(ITabularReportDesigner form) => Table = form.Table;
	}
}
