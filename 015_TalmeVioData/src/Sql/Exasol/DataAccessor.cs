/*
 * Lists schema names for an Exasol connection. When the connection is an OdbcConnection, it reads
 * the ODBC "Tables" and "Views" schema collections and merges their TABLE_SCHEM values into one
 * sorted list with duplicates removed. Any other connection gets the single entry "Database".
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Linq;
using System.Data.Common;
using System.Globalization;
using TalmeVio.Data.Relational;

namespace TalmeVio.Data.Sql.Exasol
{
	public class DataAccessor : TalmeVio.Data.Sql.DataAccessor
	{
		public DataAccessor(CultureInfo currentCulture)
			: base(currentCulture)
		{ }


		protected override List<string> GetDatabases(RelationalConnection conn, DbConnection connection)
		{
			var odbcConnection = connection as OdbcConnection;
			if (odbcConnection != null)
			{
				DataTable schema = odbcConnection.GetSchema("Tables");
				DataTable schemaV = odbcConnection.GetSchema("Views");
				var result = new List<string>();
				// The column check means a schema table without TABLE_SCHEM adds nothing, rather
				// than throwing on the missing column.
				if (schema.Columns.Cast<DataColumn>().Any(c => c.ColumnName == "TABLE_SCHEM"))
				{
					result.AddRange(schema.Rows.Cast<DataRow>().Select(dr => (dr["TABLE_SCHEM"]) as string));
				}
				if (schemaV.Columns.Cast<DataColumn>().Any(c => c.ColumnName == "TABLE_SCHEM"))
				{
					result.AddRange(schemaV.Rows.Cast<DataRow>().Select(dr => (dr["TABLE_SCHEM"]) as string));
				}
				return result.Distinct().OrderBy(db => db).ToList();
			}
			return new List<string>() { "Database" };
		}
	}
}
