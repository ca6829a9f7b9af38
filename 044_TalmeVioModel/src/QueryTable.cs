using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Logging;

namespace TalmeVio.Model
{
	/// <summary>
	/// Base for a spreadsheet query table bound to a database. The static helpers choose the
	/// ADO.NET provider from the connection string alone, open their own connection unless one is
	/// passed in, and dispose it before returning.
	/// </summary>
	public abstract class QueryTable
	{
		private static TalmeVioLogger _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();

		public abstract string Name { get; set; }

		public abstract string CommandText { get; set; }

		public abstract string Connection { get; set; }
		public abstract string Sql { get; set; }

		public abstract bool AdjustColumnWidth { get; set; }

		public abstract bool EnableEditing { get; set; }

		public abstract bool EnableRefresh { get; set; }

		public abstract bool BackgroundQuery { get; set; }

		public abstract bool FieldNames { get; set; }

		public abstract bool FillAdjacentFormulas { get; set; }

		public abstract bool MaintainConnection { get; set; }

		public abstract bool PreserveColumnInfo { get; set; }

		public abstract bool PreserveFormatting { get; set; }

		public abstract QueryTableQueryType QueryType { get; }

		public abstract QueryTableCellInsertionMode RefreshStyle { get; set; }

		public abstract bool RefreshOnFileOpen { get; set; }

		public abstract bool RowNumbers { get; set; }

		public abstract bool SavePassword { get; set; }

		public abstract int DestinationColumn { get; }
		public abstract int DestinationRow { get; }

		public abstract int ResultRangeColumn { get; }
		public abstract int ResultRangeRow { get; }
		public abstract int ResultRangeColumns { get; }
		public abstract int ResultRangeRows { get; }
		public abstract Range GetResultRange(Worksheet sheet);

		public QueryTableParameterCollection Parameters { get; protected set; }

		/// <summary>
		/// Returns true only when a parameter with this name exists and its value actually changed,
		/// so callers can skip a refresh when nothing moved. An unknown name is ignored and returns
		/// false.
		/// </summary>
		public bool SetParameterValue(string name, object value)
		{
			var param = Parameters[name];
			if (param != null && !Equals(param.Value, value))
			{
				param.Value = value;
				return true;
			}
			return false;
		}

		/// <summary>
		/// The order of the checks matters. ODBC markers are tested before "provider=", so a string
		/// carrying both is treated as ODBC. Anything matching neither falls through to SQL Server.
		/// The "ODBC" and "OLEDB" prefixes are case-sensitive, while the "dsn=" and "filedsn="
		/// prefixes ignore case. A null string throws.
		/// </summary>
		public static QueryTableConnectionStringType GetConnectionType(string connstr)
		{
			// Spaces are removed before the search, so "Driver = {x}" still matches "driver=".
			if (connstr.StartsWith("ODBC") || connstr.StartsWith("dsn=", StringComparison.InvariantCultureIgnoreCase) ||
			    connstr.StartsWith("filedsn=", StringComparison.InvariantCultureIgnoreCase) || connstr.Replace(" ", "").ToLower().Contains("driver="))
			{
				return QueryTableConnectionStringType.Odbc;
			}
			if (connstr.StartsWith("OLEDB") || connstr.Replace(" ", "").ToLower().Contains("provider="))
			{
				return QueryTableConnectionStringType.Oledb;
			}
			return QueryTableConnectionStringType.MsSql;
		}

		/// <summary>
		/// Executes the specified command against a connection.
		/// </summary>
		/// <param name="connstr">The predefined connection to use.</param>
		/// <param name="commandtext">The SQL command.</param>
		public static void ExecuteCommand(string connstr, string commandtext)
		{
			// Creating the command does not open the connection. It is opened only after the
			// command is built, so the open time is logged on its own.
			using (DbConnection conn = GetConnection(connstr))
			using (DbCommand comm = conn.CreateCommand())
			{
				comm.CommandType = CommandType.Text;
				comm.CommandText = commandtext;
				_logger.Verbose("Executing command {commandtext} on {connstr}", commandtext, connstr.SanitiseConnectionString());
				using (_logger.VerboseTimer("conn.Open()"))
				{
					conn.Open();
				}
				using (_logger.DebugTimer("cmd.ExecuteNonQuery()").WithTarget(conn))
				{
					comm.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Executes the specified command against a connection.
		/// </summary>
		/// <param name="connstr">The predefined connection to use.</param>
		/// <param name="procname">The procedure name to act on.</param>
		/// <param name="parameters">The parameters for the procedure.</param>
		public static void ExecuteCommand(string connstr, string procname, IEnumerable<object> parameters)
		{
			using (DbConnection conn = GetConnection(connstr))
			using (DbCommand comm = conn.CreateCommand())
			{
				comm.CommandType = CommandType.StoredProcedure;
				comm.CommandText = procname;
				// Parameters are positional and unnamed, so their order must match the procedure's
				// signature. A null value is sent as DBNull.
				foreach (var t in parameters)
				{
					DbParameter p = comm.CreateParameter();
					p.Value = t ?? DBNull.Value;
					comm.Parameters.Add(p);
				}
				// The connection string is sanitised before it is logged so that credentials in it
				// are not written to the log.
				_logger.Verbose("Executing command proc {procname} on {connstr} with {parameters}", procname, connstr.SanitiseConnectionString(), parameters);
				using (_logger.VerboseTimer("conn.Open()"))
				{
					conn.Open();
				}
				using (_logger.DebugTimer("cmd.ExecuteNonQuery()").WithTarget(conn))
				{
					comm.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Executes the supplied SQL statement against the specified connection.
		/// </summary>
		/// <param name="connstr">The predefined connection to use.</param>
		/// <param name="strSQL">The SQL command that is to be run.</param>
		/// <param name="parameters">A 2 dimensional array containing the parameters.</param>
		/// <returns>A DataTable containing the results.</returns>
		/// <remarks>Note that the parameters passed onto this function do not have a name associated with them just a value only</remarks>
		public static DataTable ExecuteSql(string connstr, string strSQL, object[,] parameters, Action<DbConnection> configureConn = null)
		{
			using (var conn = GetConnection(connstr))
			{
				// The configure callback runs before Open, which lets it change connection
				// settings that can only be set while the connection is closed.
				if (configureConn != null)
				{
					configureConn(conn);
				}

				using (DbCommand comm = conn.CreateCommand())
				{
					comm.CommandType = CommandType.Text;
					comm.CommandText = strSQL;

					if (parameters != null)
					{
						// The array is flattened row by row into unnamed positional parameters.
						// For example, {{a,b},{c,d}} is sent as a, b, c, d. Non-zero lower bounds
						// are honoured here.
						int rowsUpperBound = parameters.GetUpperBound(0);
						int colsUpperBound = parameters.GetUpperBound(1);

						for (int rowIndex = parameters.GetLowerBound(0); rowIndex <= rowsUpperBound; rowIndex++)
						{
							for (int colIndex = parameters.GetLowerBound(1); colIndex <= colsUpperBound; colIndex++)
							{
								object parameterValue = parameters[rowIndex, colIndex];
								DbParameter p = comm.CreateParameter();
								p.Value = parameterValue ?? DBNull.Value;
								comm.Parameters.Add(p);
							}
						}
					}

					_logger.Verbose("Executing SQL {sql} on {connstr} with {parameters}", strSQL, connstr.SanitiseConnectionString(), parameters);
					using (_logger.VerboseTimer("conn.Open()"))
					{
						conn.Open();
					}
					var returnTable = new DataTable();
					using (_logger.DebugTimer("cmd.ExecuteReader()").WithTarget(conn))
					{
						// The table is fully loaded before the connection is disposed, so the
						// returned table has no live link to the database.
						returnTable.Load(comm.ExecuteReader());
					}
					return returnTable;
				}
			}
		}

		// Used to drill back via an existing connection
		public static DataTable ExecuteSql(DbConnection connection, string strSQL)
		{
			var dt = new DataTable();
			using (DbCommand comm = connection.CreateCommand())
			{
				comm.CommandType = CommandType.Text;
				comm.CommandText = strSQL;
				_logger.Verbose("Executing SQL {sql} on DbConnection {connstr}", strSQL, connection.ConnectionString.SanitiseConnectionString());
				using (_logger.DebugTimer("cmd.ExecuteReader()").WithTarget(connection))
				{
					dt.Load(comm.ExecuteReader());
				}
			}
			return dt;
		}

		/// <summary>
		/// Executes the supplied stored procedure against the specified connection.
		/// </summary>
		/// <param name="connstr">The predefined connection to use.</param>
		/// <param name="procName">The stored procedure to run.</param>
		/// <param name="parameters">A 2 dimensional array containing the parameters.</param>
		/// <returns>A DataTable containing the results.</returns>
		/// <remarks>Note that the parameters passed onto this function do not have a name associated with them just a value only</remarks>
		public static DataTable ExecuteProcedure(string connstr, string procName, object[,] parameters)
		{
			return ExecuteProcedure(connstr, procName, parameters, null);
		}

		/// <summary>
		/// Executes the supplied stored procedure against the specified connection.
		/// </summary>
		/// <param name="connstr">The predefined connection to use.</param>
		/// <param name="procName">The stored procedure to run.</param>
		/// <param name="parameters">A 2 dimensional array containing the parameters.</param>
		/// <param name="tableName">The name of the table to return.</param>
		/// <returns>A DataTable containing the results.</returns>
		/// <remarks>Note that the parameters passed onto this function do not have a name associated with them just a value only</remarks>
		public static DataTable ExecuteProcedure(string connstr, string procName, object[,] parameters, string tableName, Action<DbConnection> configureConn = null)
		{
			var dt = new DataTable();
			if (!string.IsNullOrEmpty(tableName))
			{
				dt.TableName = tableName;
			}
			// The reader is consumed inside the callback while the helper still holds the
			// connection open. Loading the table afterwards would fail because the connection is
			// disposed by then.
			ExecuteCommand(connstr, procName, parameters, cmd =>
			{
				using (_logger.DebugTimer("cmd.ExecuteReader()").WithTarget(cmd.Connection))
				{
					dt.Load(cmd.ExecuteReader());
				}
			}, configureConn);
			return dt;
		}

		// Used to drill back via an existing connection
		public static DataTable ExecuteProcedure(DbConnection connection, string procName, object[,] parameters)
		{
			var dt = new DataTable();
			CreateAndExecute(procName, parameters, cmd =>
			{
				using (_logger.DebugTimer("cmd.ExecuteReader()").WithTarget(cmd.Connection))
				{
					dt.Load(cmd.ExecuteReader());
				}
			}, connection);
			return dt;
		}

		private static void ExecuteCommand(string connstr, string procName, object[,] parameters, Action<DbCommand> action, Action<DbConnection> configureConn = null)
		{
			using (var conn = GetConnection(connstr))
			{
				if (configureConn != null)
				{
					configureConn(conn);
				}
				using (_logger.VerboseTimer("conn.Open()"))
				{
					conn.Open();
				}
				CreateAndExecute(procName, parameters, action, conn);
			}
		}

		/// <summary>
		/// Each row of the array holds a name in column 0 and a value in column 1. When the array
		/// has only one column, no parameters are added at all. Columns beyond index 1 are ignored,
		/// and a null name throws.
		/// </summary>
		private static void CreateAndExecute(string procName, object[,] parameters, Action<DbCommand> action, DbConnection conn)
		{
			using (DbCommand cmd = conn.CreateCommand())
			{
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.CommandText = procName;

				if (parameters != null)
				{
					for (int rowIndex = 0; rowIndex < parameters.GetLength(0); rowIndex++)
					{
						// This check does not depend on the row, so for an array with one column
						// every row is skipped.
						if (parameters.GetLength(1) > 1)
						{
							string parameterName = parameters[rowIndex, 0].ToString();
							object parameterValue = parameters[rowIndex, 1];
							// Check to see if the value is null and clear it out
							if (parameterValue == null)
							{
								parameterValue = DBNull.Value;
							}
							DbParameter p = cmd.CreateParameter();
							p.ParameterName = parameterName;
							p.Value = parameterValue;
							cmd.Parameters.Add(p);
						}
					}
				}

				_logger.Verbose("CreateAndExecuting {procName} on DbConnection {connstr} with {parameters}", procName, conn.ConnectionString.SanitiseConnectionString(), parameters);
				action(cmd);
			}
		}

		/// <summary>
		/// The return-value parameter is added after the caller's parameters and read only after
		/// execution. The cast requires a SQL Server connection, so an ODBC or OLE DB connection
		/// string makes it throw InvalidCastException.
		/// </summary>
		public static int ExecuteProcedureWithResult(string connstr, string procName, object[,] parameters, Action<DbConnection> configureConn = null)
		{
			int returnValue = 0;
			ExecuteCommand(connstr, procName, parameters, cmd =>
			{
				var resultParam = ((SqlCommand)cmd).Parameters
					.Add("@returnvalue", SqlDbType.Int);
				resultParam.Direction = ParameterDirection.ReturnValue;
				using (_logger.DebugTimer("cmd.ExecuteNonQuery()").WithTarget(cmd.Connection))
				{
					cmd.ExecuteNonQuery();
				}
				// The value is unboxed straight to int, so a procedure that returns no value
				// (DBNull) would throw here.
				returnValue = (int)cmd.Parameters[resultParam.ParameterName].Value;
			}, configureConn);
			return returnValue;
		}

		/// <summary>
		/// Returns an appropriate connection object depending upon how we can connect.
		/// </summary>
		/// <param name="connstr">Connection string</param>
		/// <returns>An appropriate connection object</returns>
		public static DbConnection GetConnection(string connstr)
		{
			switch (GetConnectionType(connstr))
			{
				case QueryTableConnectionStringType.Odbc:
					return new OdbcConnection(connstr);
				case QueryTableConnectionStringType.Oledb:
					return new OleDbConnection(connstr);
				default:
					return new SqlConnection(connstr);
			}
		}
	}

	/// <summary>
	/// Items are identified by Name rather than by reference, so two tables with the same name
	/// count as the same item.
	/// </summary>
	public abstract class QueryTableCollection : IList<QueryTable>
	{
		public abstract void Add(QueryTable item);
		public abstract void Clear();
		public abstract void CopyTo(QueryTable[] array, int arrayIndex);
		public bool Contains(QueryTable item)
		{
			return IndexOf(item) != -1;
		}

		public abstract int Count { get; }

		public abstract IEnumerator<QueryTable> GetEnumerator();

		/// <summary>
		/// Reports read-only even though Add, Insert and RemoveAt are abstract members that
		/// implementations provide.
		/// </summary>
		public bool IsReadOnly => true;

		public bool Remove(QueryTable item)
		{
			int curIndex = IndexOf(item);
			if (curIndex == -1)
				return false;
			RemoveAt(curIndex);
			return true;
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public int IndexOf(QueryTable item)
		{
			for (int i = 0; i < Count; i++)
				if (item.Name == this[i].Name)
					return i;
			return -1;
		}

		public abstract void Insert(int index, QueryTable item);

		public abstract void RemoveAt(int index);

		protected abstract QueryTable GetItemAtIndex(int index);

		public QueryTable this[int index]
		{
			get { return GetItemAtIndex(index); }
			// Replacing an item by index is not supported. Use RemoveAt followed by Insert
			// instead.
			set { throw new NotSupportedException(); }
		}
	}

	/// <summary>
	/// A single query-table parameter, which can be converted to a DbType or to a literal for SQL
	/// text.
	/// </summary>
	public abstract class QueryTableParameter
	{
		public abstract string Name { get; set; }
		public abstract QueryTableParameterType Type { get; }
		public abstract QueryTableParameterDataType DataType { get; set; }
		public abstract object Value { get; set; }
		public abstract bool RefreshOnChange { get; set; }
		public abstract string PromptString { get; }
		public abstract string SourceRangeAddress { get; }

		/// <summary>
		/// <para>This method simply looks up the Data type and returns a corresponding
		/// DB compatible data type .</para>
		/// </summary>
		public DbType GetDbDataType()
		{
			switch (DataType)
			{
				case QueryTableParameterDataType.Char:
				case QueryTableParameterDataType.WChar:
				case QueryTableParameterDataType.VarChar:
					return DbType.String;
				case QueryTableParameterDataType.Date:
				case QueryTableParameterDataType.Time:
				case QueryTableParameterDataType.Timestamp:
					return DbType.DateTime;
				case QueryTableParameterDataType.Integer:
					return DbType.Int32;
				case QueryTableParameterDataType.Double:
					return DbType.Double;
			}
			// Types without a mapping, XChar among them, fall back to DbType.Object.
			return DbType.Object;
		}

		/// <summary>
		/// Gets the parameter value as a SQL compatible value.
		/// </summary>
		public string GetValueAsSqlStatementCompatible()
		{
			// A null value becomes an empty string. For example, a null VarChar yields '' and a
			// null Integer yields '0'.
			var val = Value ?? "";

			switch (DataType)
			{
				case QueryTableParameterDataType.XChar:
				case QueryTableParameterDataType.WChar:
				case QueryTableParameterDataType.Char:
				case QueryTableParameterDataType.VarChar:
					// Single quotes are doubled so the value stays one SQL string literal. For
					// example, O'Neil becomes 'O''Neil'.
					return "'" + val.ToString().Replace("'", "''") + "'";

				case QueryTableParameterDataType.Date:
				case QueryTableParameterDataType.Time:
				case QueryTableParameterDataType.Timestamp:
					// The text is parsed with the current culture but written with the invariant
					// culture. Input that cannot be parsed throws FormatException.
					return "'" + DateTime.Parse(val.ToString()).ToString(System.Globalization.CultureInfo.InvariantCulture) + "'";
				case QueryTableParameterDataType.Double:
					// Numbers are written with the invariant culture so the decimal separator is
					// always '.', whatever the machine's locale.
					return "'" + Convert.ToDouble(Value).ToString(System.Globalization.CultureInfo.InvariantCulture) + "'";
				case QueryTableParameterDataType.Integer:
					return "'" + Convert.ToInt32(Value).ToString(System.Globalization.CultureInfo.InvariantCulture) + "'";
			}

			// Return anything else as it is
			return Convert.ToString(val);
		}
	}

	public abstract class QueryTableParameterCollection : IList<QueryTableParameter>
	{
		public abstract void Add(QueryTableParameter item);
		public abstract void Clear();
		public abstract void CopyTo(QueryTableParameter[] array, int arrayIndex);

		/// <summary>
		/// Lookup by name ignores case and returns null when no parameter matches. IndexOf, below,
		/// compares names with case.
		/// </summary>
		public QueryTableParameter this[string name] => this.FirstOrDefault(p => String.Compare(p.Name, name, StringComparison.InvariantCultureIgnoreCase) == 0);

		public bool Contains(QueryTableParameter item)
		{
			return IndexOf(item) != -1;
		}

		public abstract int Count { get; }

		public abstract IEnumerator<QueryTableParameter> GetEnumerator();

		public bool IsReadOnly => true;

		public bool Remove(QueryTableParameter item)
		{
			int curIndex = IndexOf(item);
			if (curIndex == -1)
				return false;
			RemoveAt(curIndex);
			return true;
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public int IndexOf(QueryTableParameter item)
		{
			for (int i = 0; i < Count; i++)
				if (item.Name == this[i].Name)
					return i;
			return -1;
		}

		public abstract void Insert(int index, QueryTableParameter item);

		public abstract void RemoveAt(int index);

		protected abstract QueryTableParameter GetItemAtIndex(int index);

		public QueryTableParameter this[int index]
		{
			get { return GetItemAtIndex(index); }
			set { throw new NotSupportedException(); }
		}
	}
}
