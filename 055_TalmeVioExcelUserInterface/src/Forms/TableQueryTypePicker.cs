using System;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.Relational;
using TalmeVio.Model;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.ViewModel.Forms;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// Creates and edits the queries of tables, slicers and charts: the query editor (IQueryEditor) lets the user pick
	/// the kind of query and build it; SQL queries can also come from the SQL query form or from the repository's
	/// published queries. queryTypeHint is the caller's preferred kind; the editor offers its kinds itself (typeFilter
	/// narrows them), so the hint is not passed on.
	/// </summary>
	public static class TableQueryTypePicker
	{
		/// <summary>A new query on the connection (null: the editor asks for one); null when cancelled.</summary>
		public static ITableQuery NewQuery(WorkbookSet workbookSet, Workbook workbook, IConnection connection, int queryTypeHint = -1, IWin32Window owner = null, Guid chartGuid = default, Func<Type, bool> typeFilter = null)
		{
			ITableQuery query = null;
			FormExtensions.ShowDialog<IQueryEditor>(
				f =>
				{
					f.Connection = connection;
					f.TableGuid = chartGuid;
					f.TypeFilter = typeFilter;
				},
				f => query = f.Query,
				owner?.Handle ?? workbookSet.Hwnd);
			if (query != null)
				workbook.UpdateConnection(query);
			return query;
		}

		/// <summary>Edits the query in place; true when the user confirmed.</summary>
		public static bool EditQuery(WorkbookSet workbookSet, Workbook workbook, ITableQuery query, Guid tableGuid, int queryTypeHint = -1, Func<Type, bool> typeFilter = null, IWin32Window owner = null)
		{
			bool ok = FormExtensions.ShowDialog<IQueryEditor>(
				f =>
				{
					f.Connection = (IConnection)query.RelationalConnection ?? query.Connection;
					f.TableGuid = tableGuid;
					f.Query = query;
					f.TypeFilter = typeFilter;
				},
				null,
				owner?.Handle ?? workbookSet.Hwnd) == true;
			if (ok)
				workbook.UpdateConnection(query);
			return ok;
		}

		/// <summary>A new table on a query built in the editor; null when cancelled.</summary>
		public static Table NewTable(WorkbookSet workbookSet, Workbook workbook, IConnection connection, int queryTypeHint)
		{
			var table = new Table();
			var query = NewQuery(workbookSet, workbook, connection, queryTypeHint, null, table.Guid);
			if (query == null)
				return null;
			table.Query = query;
			return table;
		}

		/// <summary>Edits the table's query; true when the user confirmed.</summary>
		public static bool EditTable(WorkbookSet workbookSet, Workbook workbook, Table table)
		{
			return EditQuery(workbookSet, workbook, table.Query, table.Guid);
		}

		/// <summary>After a table's query was set outside the editor: the workbook takes on the query's connection.</summary>
		public static void TableEdited(Workbook workbook, Table table)
		{
			if (table?.Query != null)
				workbook.UpdateConnection(table.Query);
		}

		/// <summary>A SQL query published in the repository, picked by the user; false when cancelled.</summary>
		public static bool TryGetPublishedSql(WorkbookSet workbookSet, Workbook workbook, out SqlQuery query, IWin32Window owner = null)
		{
			query = null;
			if (RepositoryBrowserDialog.ShowSqlBrowserDialog(workbookSet, owner, out string fileXml) != DialogResult.OK || string.IsNullOrEmpty(fileXml))
				return false;
			var file = ReadPublishedSql(workbook, fileXml);
			query = file.Query;
			workbook.UpdateConnection(query);
			return query != null;
		}

		/// <summary>
		/// A new SQL query: a published one (named after its publication), or one written in the SQL query form on
		/// the default connection (with the range the user chose for its output). Null when cancelled.
		/// </summary>
		public static SqlQuery NewSqlQuery(WorkbookSet workbookSet, Workbook workbook, RelationalConnection defaultConnection, bool publishedQueriesOnly, out string name, out TalmeVio.Excel.Model.Range queryRange, int queryTypeHint)
		{
			name = null;
			queryRange = null;
			if (publishedQueriesOnly)
			{
				if (RepositoryBrowserDialog.ShowSqlBrowserDialog(workbookSet, null, out string fileXml) != DialogResult.OK || string.IsNullOrEmpty(fileXml))
					return null;
				var file = ReadPublishedSql(workbook, fileXml);
				name = file.PublicationInfo?.Name;
				workbook.UpdateConnection(file.Query);
				return file.Query;
			}
			using (var form = defaultConnection == null
				? new QueryTableForm(workbookSet, workbookSet.ActiveCell)
				: new QueryTableForm(workbookSet, defaultConnection.Type, defaultConnection.ConnectionString, defaultConnection))
			{
				if (form.ShowDialog() != DialogResult.OK)
					return null;
				queryRange = form.InsertionRange;
				return form.GetNewQuery();
			}
		}

		private static PublishedSqlQuery ReadPublishedSql(Workbook workbook, string fileXml)
		{
			var file = new PublishedSqlQuery();
			using (new TalmeVio.Xml.Serialization.UnknownElementReader(workbook.ReadCustomXml))
			{
				file.Xml = fileXml;
			}
			return file;
		}
	}
}
