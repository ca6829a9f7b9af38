/*
 * Builds a credentials table listing every connection that needs a login, filled during PreRender.
 * Rows come from four optional sources, in this order: indexes into Book.Connections, Guids of
 * query-table database connections found across the workbook's sheets, indexes into
 * Book.RelationalConnections, and the single Connection property. Each row shows the HTML-encoded
 * server and database, followed by an empty text box and an empty password box. The three
 * WriteConnection overloads build the same four cells. Rows from connection indexes, relational
 * indexes and the single connection are tagged "connid", and query-table rows are tagged
 * "dbconnid".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Sql;
using TalmeVio.View.DataView;
using TalmeVio.Web.Site;
using System.Web.UI.WebControls;
using TalmeVio.Web.Mvc.Model;

namespace SolreNix.UserControl.Dialogs
{
	public class ConnectionAuthenticationDialog : TalmeVio.Web.Site.WebControls.Dialog
	{
		protected System.Web.UI.WebControls.Table connectiontable;

		public WebBook Book { get; set; }
		public IEnumerable<int> Connections { get; set;}
		public IEnumerable<Guid> DBConnections { get; set; }
		public IEnumerable<int> SqlConnections { get; set; }
		public Connection Connection { get; set; }

		protected void Page_PreRender(object sender, EventArgs e) {
			if (Connections != null) {
				foreach (int connIndex in Connections) {
					var conn = Book.Connections[connIndex];
					WriteConnection(connIndex, conn);
				}
			}

			if (DBConnections != null) {
				foreach (var connID in DBConnections) {
					// Searches every query table on every sheet and takes the first whose database
					// connection has the requested Guid, in sheet order.
					var connection = Book.WebSheets.Cast<WebSheet>()
						.SelectMany(sheet => sheet.QueryTables.AsWebQueryTables(), (sheet, qt) => new {sheet, qt})
						.Where(a => a.qt.DbConnection.Guid == connID)
						.Select(a => a.qt.DbConnection)
						.FirstOrDefault();

					WriteConnection(connID, connection);
				}
			}

			if (SqlConnections != null) {
				foreach (int sqlIndex in SqlConnections) {
					var conn = Book.RelationalConnections[sqlIndex];
					WriteConnection(sqlIndex, conn);
				}
			}

			if (Connection != null) {
				// The single Connection is always written with id 0.
				WriteConnection(0, Connection);
			}
		}

		/// <summary>
		/// Server and database texts come from ObjectDescriptionHelper and are HTML-encoded before
		/// they are placed in the cells.
		/// </summary>
		private void WriteConnection(int i, Connection conn) {
			TableRow row;
			TableCell cell;

			row = new TableRow();
			row.Attributes["connid"] = i.ToString();

			cell = new TableCell();
			cell.Text = System.Web.HttpUtility.HtmlEncode(ObjectDescriptionHelper.GetServerDescription(conn));
			row.Cells.Add(cell);

			cell = new TableCell();
			cell.Text = System.Web.HttpUtility.HtmlEncode(ObjectDescriptionHelper.GetDatabaseDescription(conn));
			row.Cells.Add(cell);

			cell = new TableCell();
			// The input boxes get no id or name, so they can only be located through their row.
			cell.Controls.Add(new HtmlInputText());
			row.Cells.Add(cell);

			cell = new TableCell();
			cell.Controls.Add(new HtmlInputPassword());
			row.Cells.Add(cell);

			connectiontable.Rows.Add(row);
		}

		/// <summary>
		/// Unlike the other overloads, this one reads Server and Database straight from the
		/// query-table connection and stores the Guid in "dbconnid".
		/// </summary>
		private void WriteConnection(Guid g, QueryTableConnection conn) {
			TableRow row;
			TableCell cell;

			row = new TableRow();
			row.Attributes["dbconnid"] = g.ToString();

			cell = new TableCell();
			cell.Text = System.Web.HttpUtility.HtmlEncode(conn.Server);
			row.Cells.Add(cell);

			cell = new TableCell();
			cell.Text = System.Web.HttpUtility.HtmlEncode(conn.Database);
			row.Cells.Add(cell);

			cell = new TableCell();
			cell.Controls.Add(new HtmlInputText());
			row.Cells.Add(cell);

			cell = new TableCell();
			cell.Controls.Add(new HtmlInputPassword());
			row.Cells.Add(cell);

			connectiontable.Rows.Add(row);
		}

		private void WriteConnection(int i, RelationalConnection conn) {
			TableRow row;
			TableCell cell;

			row = new TableRow();
			row.Attributes["connid"] = i.ToString();

			cell = new TableCell();
			cell.Text = System.Web.HttpUtility.HtmlEncode(ObjectDescriptionHelper.GetServerDescription(conn));
			row.Cells.Add(cell);

			cell = new TableCell();
			cell.Text = System.Web.HttpUtility.HtmlEncode(ObjectDescriptionHelper.GetDatabaseDescription(conn));
			row.Cells.Add(cell);

			cell = new TableCell();
			cell.Controls.Add(new HtmlInputText());
			row.Cells.Add(cell);

			cell = new TableCell();
			cell.Controls.Add(new HtmlInputPassword());
			row.Cells.Add(cell);

			connectiontable.Rows.Add(row);
		}
	}
}
