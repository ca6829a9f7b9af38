/*
 * Checks that converting SQL connections in a book saved by version 7 points a query at the book's
 * own matching connection instead of its copy, and adds no new connection. Afterwards the book's
 * connection reports IsDorriliaConnection, which its saved string holds as a flag. The saved
 * version and the non-public ConvertSqlConnections are reached by reflection.
 */
using System.Reflection;
using TalmeVio.Data;
using TalmeVio.Data.PivotDefinition;
using TalmeVio.Data.Relational;
using Xunit;

namespace TalmeVio.Tests.Model
{
	public class WorkbookConnectionFixupTests
	{
		[Fact]
		public void AQueryInAVersion7BookKeepsItsConnectionOnceTheFlagsAreConverted()
		{
			var book = StandInWorkbook.Create(out _);
			const string saved = "Data Source=srv;Initial Catalog=db;IsDorriliaConnection=True";
			var conn = new RelationalConnection(RelationalConnectionType.SQLServer, new StringVariable(saved)) { Id = 1 };
			book.RelationalConnections.Add(conn);
			// A book saved before version 8 holds a copy of the connection in each SQL query.
			var query = new SqlQuery(new RelationalConnection(RelationalConnectionType.SQLServer, new StringVariable(saved)), "select 1");
			book.PivotDatabases.Add(new Database { DataSource = query });

			typeof(TalmeVio.Model.Workbook).GetProperty("VersionSavedBy").SetValue(book, new System.Version(7, 0, 0, 0));
			typeof(TalmeVio.Model.Workbook).GetMethod("ConvertSqlConnections", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(book, null);

			Assert.Equal(1, book.RelationalConnections.Count);
			Assert.Same(conn, query.RelationalConnection);
			Assert.True(conn.IsDorriliaConnection);
		}
	}
}
