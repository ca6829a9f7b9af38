using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Collections.Generic;
using TalmeVio.Data.Relational;

namespace TalmeVio.Data.Sql.Ingres
{
	/// <summary>
	/// This class is responsible for accessing data held in Ingres databases.
	/// </summary>
	public class DataAccessor : TalmeVio.Data.Sql.DataAccessor
	{
		/// <summary>
		/// Constructs a new DataAccessor given an initial culture for error message formatting
		/// </summary>
		/// <param name="currentCulture"></param>
		public DataAccessor(CultureInfo currentCulture)
			: base(currentCulture)
		{ }
		
		#region Internal Connection

		/// <summary>
		/// Builds a connection string for Ingres, given the connection information stored in the Conn
		/// </summary>
		/// <param name="Conn">The connection to base the connection string upon</param>
		/// <param name="withCredentials">True to include prompted user/pass</param>
		/// <returns>A connection string for Ingres drivers</returns>
		protected override DbConnectionStringBuilder BuildConnectionString(RelationalConnection Conn, bool withCredentials)
		{
			Debug.Assert(Conn != null);
			
			// Builds the string from the stored server and database. Credentials are added only
			// when the connection prompts for them.
			global::Ingres.Client.IngresConnectionStringBuilder builder = new global::Ingres.Client.IngresConnectionStringBuilder();
			builder.Server = Conn.Server;
			// With no database named, connects to iidbdb so that the database list can still be
			// read.
			builder.Database = string.IsNullOrEmpty(Conn.Database) ? "iidbdb" : Conn.Database;
			// When PromptCredentials is false, no user or password is set here, whatever
			// withCredentials says.
			if(Conn.PromptCredentials && withCredentials)
			{
				builder.UserID = Conn.PromptedUserID;
				builder.Password = Conn.PromptedPassword;
			}
			return builder;
		}
		/// <summary>
		/// Returns the managed ADO.NET driver namespace for this provider.
		/// </summary>
		/// <param name="Conn"></param>
		/// <returns></returns>
		public override string GetManagedProviderType(RelationalConnection Conn)
		{
			return "Ingres.Client";
		}
		/// <summary>
		/// Creates a Ingres connection from the connection string for the given name
		/// </summary>
		/// <param name="conn">The provider connection info</param>
		/// <returns>Connection object for interacting with Ingres drivers</returns>
		protected override DbConnection CreateConnection(RelationalConnection conn)
		{
			// The connection string is requested with credentials included.
			return new global::Ingres.Client.IngresConnection(GetConnectionString(conn, true));
		}
		protected override DbCommand CreateCommand(RelationalConnection Conn, DbConnection conn, string strSQL)
		{
			return new global::Ingres.Client.IngresCommand(strSQL, (global::Ingres.Client.IngresConnection)conn);
		}
		protected override void AddParam(DbCommand com, string name, object paramvalue)
		{
			// A null argument is sent as DBNull so the provider receives an SQL null.
			object value = (paramvalue == null) ? System.DBNull.Value : paramvalue;
			((global::Ingres.Client.IngresCommand)com).Parameters.AddWithValue(name, value);
		}
		protected override void AddDummyParam(DbCommand com, string name, object paramvalue)
		{
			((global::Ingres.Client.IngresCommand)com).Parameters.Add(name, (object)NpgsqlTypes.NpgsqlDbType.Varchar).Value = System.DBNull.Value;
		}

		#endregion

		#region Drilling / Metadata Content

		/// <summary>
		/// Gets a list of names of the available databases
		/// </summary>
		protected override List<string> GetDatabases(RelationalConnection conn, DbConnection connection)
		{
			List<string> result = new List<string>();
			// Trims the name column so that padding is removed from each database name.
			const string sql = "select trim(\"name\") from iidatabase";
			using (var command = new global::Ingres.Client.IngresCommand(sql, (global::Ingres.Client.IngresConnection)connection))
			using (global::Ingres.Client.IngresDataReader reader = command.ExecuteReader())
			{
				while (reader.Read())
				{
					// Assumes the first column holds the database name.
					result.Add(reader[0].ToString());   // Assume first column is database name
				}
			}
			return result;
		}
		#endregion

	}
}
