/*
 * Adapts the ADOMD.NET client to the project's XMLA interfaces. The factory builds thin wrappers
 * that each hold an ADOMD connection, command or restriction object and forward calls to it. The
 * wrappers reach each other's inner ADOMD objects through internal fields, so a connection or
 * restriction collection passed back in must be one these wrappers created. The command keeps its
 * own property collection and copies it onto the ADOMD command just before each execution. Member
 * lists are read by running an MDX query with the set on rows and parsing the XML result with the
 * project's query reader.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml;
using Microsoft.AnalysisServices.AdomdClient;
using TalmeVio.Data.AnalysisServices.Xmla;
using TalmeVio.Data.PowerPivot.AdomdXmla;
using TalmeVio.Data.Readers;

namespace TalmeVio.Data.AnalysisServices.AdomdClient.AdomdXmla
{
	/// <summary>
	/// The XMLA provider over the ADOMD.NET client from NuGet: its connection and command behind the
	/// project's IXmlaConnection/IXmlaCommand.
	/// </summary>
	public sealed class AdomdXmlaProviderFactory : IXmlaProviderFactory
	{
		/// <summary>
		/// One shared instance is enough because the factory has no fields; every call returns new
		/// wrappers.
		/// </summary>
		public static AdomdXmlaProviderFactory Instance { get; } = new AdomdXmlaProviderFactory();

		/// <summary>
		/// The ADOMD connection starts without a connection string, so ConnectionString must be set
		/// before Open.
		/// </summary>
		public IXmlaConnection CreateConnection() => new AdomdXmlaConnection(new AdomdConnection());

		public IXmlaConnection CreateConnection(string connectionString) => new AdomdXmlaConnection(new AdomdConnection(connectionString));

		/// <summary>
		/// The connection must be an AdomdXmlaConnection from this factory, because the cast
		/// unwraps its ADOMD connection; any other IXmlaConnection throws InvalidCastException.
		/// </summary>
		public IXmlaCommand CreateCommand(string commandText, IXmlaConnection connection)
			=> new AdomdXmlaCommand(new AdomdCommand(commandText, ((AdomdXmlaConnection)connection)._conn), (AdomdXmlaConnection)connection);

		public IXmlaProperty CreateProperty(string name, string propertyNamespace, object propertyValue) => new XmlaProperty(name, propertyNamespace, propertyValue);

		/// <summary>
		/// The ADOMD collection is wrapped so that GetSchemaDataSet can unwrap it again through the
		/// internal field.
		/// </summary>
		public IXmlaRestrictionCollection CreateRestrictionCollection() => new AdomdXmlaRestrictionCollection(new AdomdRestrictionCollection());

		public IXmlaRestriction CreateRestriction(string name, object value) => new AdomdXmlaRestriction(new AdomdRestriction(name, value));

		/// <summary>
		/// This is the version of the loaded ADOMD.NET assembly, not the server version.
		/// </summary>
		public Version GetProviderVersion() => typeof(AdomdConnection).Assembly.GetName().Version;
	}

	internal sealed class AdomdXmlaConnection : IXmlaConnection
	{
		/// <summary>
		/// Internal so that the factory and the commands can hand the raw ADOMD connection to new
		/// AdomdCommand objects.
		/// </summary>
		internal AdomdConnection _conn;

		internal AdomdXmlaConnection(AdomdConnection conn) { _conn = conn; }

		public string ConnectionString { get => _conn.ConnectionString; set => _conn.ConnectionString = value; }
		public int ConnectionTimeout => _conn.ConnectionTimeout;
		public string Database => _conn.Database;
		public ConnectionState State => _conn.State;
		public string ServerVersion => _conn.ServerVersion;
		public string SessionID { get => _conn.SessionID; set => _conn.SessionID = value; }

		public IDbTransaction BeginTransaction() => new AdomdXmlaTransaction(_conn.BeginTransaction());
		public IDbTransaction BeginTransaction(IsolationLevel il) => new AdomdXmlaTransaction(_conn.BeginTransaction(il));
		public void ChangeDatabase(string databaseName) => _conn.ChangeDatabase(databaseName);
		public void Open() => _conn.Open();
		public void Close() => _conn.Close();
		public void Close(bool endSession) => _conn.Close(endSession);
		public IDbCommand CreateCommand() => new AdomdXmlaCommand(_conn.CreateCommand(), this);
		public void Dispose() => _conn.Dispose();

		/// <summary>
		/// The restrictions must come from CreateRestrictionCollection; the cast unwraps the ADOMD
		/// collection, and other implementations throw InvalidCastException.
		/// </summary>
		public DataSet GetSchemaDataSet(string schemaName, IXmlaRestrictionCollection restrictions)
			=> _conn.GetSchemaDataSet(schemaName, ((AdomdXmlaRestrictionCollection)restrictions)._restrictions);

		public DataSet GetSchemaDataSet(Guid schema, object[] restrictions) => _conn.GetSchemaDataSet(schema, restrictions);

		/// <summary>ADOMD connects by itself; there is no underlying connection to hand over.</summary>
		public void SetUnderlyingConnection(IXmlaConnection c) => throw new NotSupportedException();

		/// <summary>
		/// Turns the member into an MDX set expression. For example, "[Product].[All]" becomes
		/// "[Product].[All].Children", which is then read by GetMembers.
		/// </summary>
		public IEnumerable<Dictionary<string, string>> GetMemberChildren(string UniqueName, long start, long count, string[] props)
			=> GetMembers(UniqueName + ".Children", start, count);

		public IEnumerable<Dictionary<string, string>> GetLevelMembers(string UniqueName, long start, long count)
			=> GetMembers(UniqueName + ".Members", start, count);

		/// <summary>Reads the members of a set from a query that puts it on the rows.</summary>
		private IEnumerable<Dictionary<string, string>> GetMembers(string setMdx, long start, long count)
		{
			// Paging is added only when it narrows the set. For example, start 10 and count 50
			// give "Subset([Product].[All].Children, 10, 50)", while start 0 with count
			// int.MaxValue keeps the whole set.
			if (start > 0 || count < int.MaxValue)
				setMdx = string.Format(CultureInfo.InvariantCulture, "Subset({0}, {1}, {2})", setMdx, start, count);
			// The cube name comes from the "Cube" key of the connection string, parsed with the
			// generic builder. When that key is missing, TryGetValue leaves cube null.
			new System.Data.Common.DbConnectionStringBuilder { ConnectionString = _conn.ConnectionString }.TryGetValue("Cube", out var cube);
			// Axis 0 is empty so the result carries only the row members and no cells. A "]"
			// inside the cube name is doubled so it stays inside the bracketed identifier.
			string mdx = "select {} on 0, " + setMdx + " on 1 from [" + (cube as string)?.Replace("]", "]]") + "]";
			var handler = new MemberInfoReader();
			// The query runs on this wrapper's own ADOMD connection, so the connection must
			// already be open.
			using (var cmd = new AdomdCommand(mdx, _conn))
			using (var reader = cmd.ExecuteXmlReader())
			{
				// ReadAll feeds the whole XML result to the handler while the reader is still
				// open; the using blocks dispose of it only afterwards.
				new QueryReader(CultureInfo.InvariantCulture, reader, new Connection(), new Alias.ConnectionAliasCollection()) { Handler = handler }.ReadAll();
			}
			// A result with no rows axis, or an empty one, gives an empty list rather than null.
			if (!handler.AxisMembers.TryGetValue(ReportDefinition.Axes.Rows, out var mems) || mems.Count == 0)
				return new List<Dictionary<string, string>>();
			// Each member becomes one row keyed by schema-rowset column names.
			// CHILDREN_CARDINALITY is only a 1/0 flag, not a count, and MEMBER_TYPE is always the
			// regular type.
			return mems[0].Select(mem => new Dictionary<string, string>
			{
				["MEMBER_UNIQUE_NAME"] = mem.UniqueName,
				["MEMBER_CAPTION"] = mem.Caption,
				["CHILDREN_CARDINALITY"] = (mem.HasChildren ? 1 : 0).ToString(CultureInfo.InvariantCulture),
				["LEVEL_NUMBER"] = mem.LevelNumber.ToString(CultureInfo.InvariantCulture),
				["LEVEL_UNIQUE_NAME"] = mem.LevelName,
				["MEMBER_TYPE"] = ((int)TalmeVio.View.MemberType.MDMEMBER_TYPE_REGULAR).ToString(CultureInfo.InvariantCulture)
			}).ToList();
		}
	}

	internal sealed class AdomdXmlaCommand : IXmlaCommand
	{
		private readonly AdomdCommand _cmd;
		/// <summary>
		/// Not readonly because the Connection setter replaces it.
		/// </summary>
		private AdomdXmlaConnection _conn;

		internal AdomdXmlaCommand(AdomdCommand cmd, AdomdXmlaConnection conn) { _cmd = cmd; _conn = conn; }

		/// <summary>
		/// The properties live on the wrapper, not on the ADOMD command, until CopyProperties runs.
		/// </summary>
		public IXmlaPropertyCollection Properties { get; } = new XmlaPropertyCollection();

		public string CommandText { get => _cmd.CommandText; set => _cmd.CommandText = value; }
		public int CommandTimeout { get => _cmd.CommandTimeout; set => _cmd.CommandTimeout = value; }
		public CommandType CommandType { get => _cmd.CommandType; set => _cmd.CommandType = value; }
		public IDbConnection Connection
		{
			get => _conn;
			// Keeps the wrapper and the ADOMD command on the same connection; setting null clears
			// both. A value that is not an AdomdXmlaConnection throws InvalidCastException.
			set { _conn = (AdomdXmlaConnection)value; _cmd.Connection = _conn?._conn; }
		}
		public IDataParameterCollection Parameters => _cmd.Parameters;
		/// <summary>
		/// Only the inner ADOMD transaction of an AdomdXmlaTransaction is passed on; any other
		/// value sets it to null.
		/// </summary>
		public IDbTransaction Transaction { get => null; set => ((IDbCommand)_cmd).Transaction = (value as AdomdXmlaTransaction)?._txn; }
		public UpdateRowSource UpdatedRowSource { get => _cmd.UpdatedRowSource; set => _cmd.UpdatedRowSource = value; }

		public void Cancel() => _cmd.Cancel();
		public IDbDataParameter CreateParameter() => _cmd.CreateParameter();
		public void Prepare() => _cmd.Prepare();
		/// <summary>
		/// Every Execute method copies the properties first, so changes made between runs take
		/// effect on the next run.
		/// </summary>
		public int ExecuteNonQuery() { CopyProperties(); return _cmd.ExecuteNonQuery(); }
		public IDataReader ExecuteReader() { CopyProperties(); return _cmd.ExecuteReader(); }
		public IDataReader ExecuteReader(CommandBehavior behavior) { CopyProperties(); return _cmd.ExecuteReader(behavior); }
		public object ExecuteScalar() { CopyProperties(); return ((IDbCommand)_cmd).ExecuteScalar(); }
		public XmlReader ExecuteXmlReader() { CopyProperties(); return _cmd.ExecuteXmlReader(); }
		public void Dispose() => _cmd.Dispose();

		/// <summary>The command properties set on this wrapper go to the ADOMD command before it runs.</summary>
		private void CopyProperties()
		{
			// Clearing first makes the ADOMD command hold exactly the wrapper's current
			// properties, including removals since the last run.
			_cmd.Properties.Clear();
			foreach (var p in Properties)
				_cmd.Properties.Add(p.Name, p.Namespace, p.Value);
		}
	}
}
