/*
 * Opens the connection manager view over the workbook's multidimensional and relational
 * connections, set up for picking or managing and for one query type, and turns its result into a
 * DialogResult. The accept callback copies the picks into SelectedConnection and
 * SelectedSqlConnection.
 */
using System;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.ViewModel.Forms;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// The workbook's connection manager (IConnectionManager), opened to pick a connection of a query type; the pick is
	/// read from SelectedConnection / SelectedSqlConnection after OK.
	/// </summary>
	public class ManageConnections : IDisposable
	{
		private readonly WorkbookSet _workbookSet;
		private readonly bool _pickConnection;
		private readonly QueryTypes _queryType;

		public ManageConnections(WorkbookSet workbookSet, bool pickConnection, QueryTypes queryType)
		{
			_workbookSet = workbookSet;
			_pickConnection = pickConnection;
			_queryType = queryType;
		}

		public Connection SelectedConnection { get; private set; }

		public RelationalConnection SelectedSqlConnection { get; private set; }

		public DialogResult ShowDialog(IWin32Window owner)
		{
			var workbook = _workbookSet.GetWorkbook();
			// The first callback configures the view; the owner is the given window's handle, or
			// the workbook set's window when owner is null.
			bool? ok = FormExtensions.ShowDialog<IConnectionManager>(
				async f =>
				{
					await f.SetConnections(workbook.Connections, workbook.RelationalConnections);
					f.PickConnection = _pickConnection;
					f.QueryType = _queryType;
				},
				f =>
				{
					SelectedConnection = f.SelectedMultiDimensionalConnection;
					SelectedSqlConnection = f.SelectedRelationalConnection;
				},
				owner?.Handle ?? _workbookSet.Hwnd);
			// A null or false result both map to Cancel.
			return ok == true ? DialogResult.OK : DialogResult.Cancel;
		}

		public void Dispose()
		{
		}
	}
}
