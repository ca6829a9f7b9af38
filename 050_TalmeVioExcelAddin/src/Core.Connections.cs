using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Excel.UserInterface.Forms;
using Workbook = TalmeVio.Excel.Model.Workbook;

namespace TalmeVio.Excel.Addin
{
	/// <summary>
	/// The connection checks the workbook runs as it loads (IConnectionCallbacks) and the logons Core asks for again
	/// after a sign-out: each goes through the logon form's logon (cached credentials, the form, then web sign-in).
	/// </summary>
	public partial class Core
	{
		/// <summary>
		/// A disabled connection, or one whose logon the user cancels, is not updated. With checkDbStatus the database's
		/// status is read; a database that is not available throws DatabaseStatusException, which the workbook handles.
		/// </summary>
		private bool DoUpdateConnection(Workbook book, Connection conn, bool checkDbStatus = false)
		{
			if (conn == null || conn.Disabled || !DoConnectionLogon(conn))
				return false;

			if (checkDbStatus)
			{
				DatabaseStatus status = WorkbookSet.DataEngine.GetDatabaseStatus(conn);
				if (!status.IsAvailable)
					throw new DatabaseStatusException(conn, status, false, status.Description);
			}
			return true;
		}

		private bool DoUpdateSqlConnection(Workbook book, RelationalConnection conn, bool checkDbStatus = false)
		{
			return conn != null && DoSqlConnectionLogon(conn);
		}

		private bool DoConnectionLogon(Connection conn)
		{
			return ConnectionLogonForm.DoConnectionLogon(WorkbookSet, conn);
		}

		private bool DoSqlConnectionLogon(RelationalConnection conn)
		{
			return ConnectionLogonForm.DoSqlConnectionLogon(WorkbookSet, conn);
		}
	}
}
