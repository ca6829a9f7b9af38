// Stand-in for Sap.Data.Hana (SAP HANA): the ADO.NET types the callers name. The vendor's client library is not here,
// so opening a connection throws HanaException, as the real provider does when the server cannot be reached.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Sap.Data.Hana
{
	public class HanaException : DbException
	{
		public HanaException(string message) : base(message) { }
	}

	public class HanaConnectionStringBuilder : DbConnectionStringBuilder
	{
		public HanaConnectionStringBuilder() { }
		public HanaConnectionStringBuilder(string connectionString) { ConnectionString = connectionString; }
		public string Server { get { return Get("Server"); } set { this["Server"] = value; } }
		public string Database { get { return Get("Database"); } set { this["Database"] = value; } }
		public string UserName { get { return Get("UserName"); } set { this["UserName"] = value; } }
		public string Password { get { return Get("Password"); } set { this["Password"] = value; } }
		string Get(string key) { return TryGetValue(key, out var v) ? (string)v : ""; }
	}

	public class HanaConnection : DbConnection
	{
		public HanaConnection() { }
		public HanaConnection(string connectionString) { ConnectionString = connectionString; }
		public override string ConnectionString { get; set; }
		public override string Database { get { return new HanaConnectionStringBuilder(ConnectionString ?? "").TryGetValue("Database", out var d) ? (string)d : ""; } }
		public override string DataSource { get { return new HanaConnectionStringBuilder(ConnectionString ?? "").TryGetValue("Server", out var s) ? (string)s : ""; } }
		public override string ServerVersion { get { return ""; } }
		public override ConnectionState State { get { return ConnectionState.Closed; } }
		public override void ChangeDatabase(string databaseName) { throw new HanaException("Not connected."); }
		public override void Close() { }
		/// <summary>
		/// Open throws on every call, whatever the connection string holds, so State stays Closed;
		/// the real provider opens a session with the server and then reports Open.
		/// </summary>
		public override void Open() { throw new HanaException("The SAP HANA client library is not installed; cannot connect to " + DataSource + "."); }
		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { throw new HanaException("Not connected."); }
		protected override DbCommand CreateDbCommand() { return CreateCommand(); }
		public new HanaCommand CreateCommand() { return new HanaCommand(null, this); }
		/// <summary>
		/// ClearAllPools does nothing in this stub, where no connection is ever opened or pooled;
		/// the real provider empties its connection pools.
		/// </summary>
		public static void ClearAllPools() { }
	}

	public class HanaParameter : DbParameter
	{
		public HanaParameter() { }
		public HanaParameter(string name, HanaDbType type) { ParameterName = name; HanaDbType = type; }
		public HanaDbType HanaDbType { get; set; }
		public HanaParameter(string name, object value) { ParameterName = name; Value = value; }
		public override DbType DbType { get; set; }
		public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
		public override bool IsNullable { get; set; }
		public override string ParameterName { get; set; }
		public override string SourceColumn { get; set; }
		public override bool SourceColumnNullMapping { get; set; }
		public override object Value { get; set; }
		public override int Size { get; set; }
		public override void ResetDbType() { DbType = DbType.String; }
	}

	public class HanaParameterCollection : DbParameterCollection
	{
		readonly List<HanaParameter> _items = new List<HanaParameter>();
		public HanaParameter Add(HanaParameter p) { _items.Add(p); return p; }
		public HanaParameter Add(string name, object value) { return Add(new HanaParameter(name, value)); }
		public HanaParameter AddWithValue(string name, object value) { return Add(new HanaParameter(name, value)); }
		public override int Add(object value) { _items.Add((HanaParameter)value); return _items.Count - 1; }
		public override void AddRange(Array values) { foreach (var v in values) Add(v); }
		public override void Clear() { _items.Clear(); }
		public override bool Contains(object value) { return _items.Contains(value as HanaParameter); }
		public override bool Contains(string value) { return IndexOf(value) >= 0; }
		public override void CopyTo(Array array, int index) { ((ICollection)_items).CopyTo(array, index); }
		public override int Count { get { return _items.Count; } }
		public override IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
		public override int IndexOf(object value) { return _items.IndexOf(value as HanaParameter); }
		public override int IndexOf(string parameterName) { return _items.FindIndex(p => p.ParameterName == parameterName); }
		public override void Insert(int index, object value) { _items.Insert(index, (HanaParameter)value); }
		public override void Remove(object value) { _items.Remove(value as HanaParameter); }
		public override void RemoveAt(int index) { _items.RemoveAt(index); }
		public override void RemoveAt(string parameterName) { _items.RemoveAt(IndexOf(parameterName)); }
		public override object SyncRoot { get { return _items; } }
		protected override DbParameter GetParameter(int index) { return _items[index]; }
		protected override DbParameter GetParameter(string parameterName) { return _items[IndexOf(parameterName)]; }
		protected override void SetParameter(int index, DbParameter value) { _items[index] = (HanaParameter)value; }
		protected override void SetParameter(string parameterName, DbParameter value) { _items[IndexOf(parameterName)] = (HanaParameter)value; }
	}

	public class HanaCommand : DbCommand
	{
		readonly HanaParameterCollection _parameters = new HanaParameterCollection();
		public HanaCommand() { }
		public HanaCommand(string commandText, HanaConnection connection) { CommandText = commandText; DbConnection = connection; }
		public override string CommandText { get; set; }
		public override int CommandTimeout { get; set; }
		public override CommandType CommandType { get; set; } = CommandType.Text;
		public override bool DesignTimeVisible { get; set; }
		public override UpdateRowSource UpdatedRowSource { get; set; }
		protected override DbConnection DbConnection { get; set; }
		protected override DbTransaction DbTransaction { get; set; }
		public new HanaParameterCollection Parameters { get { return _parameters; } }
		protected override DbParameterCollection DbParameterCollection { get { return _parameters; } }
		public override void Cancel() { }
		/// <summary>
		/// Every execute method throws in this stub, where the real command runs its text over the
		/// open connection.
		/// </summary>
		public override int ExecuteNonQuery() { throw NotConnected(); }
		public override object ExecuteScalar() { throw NotConnected(); }
		public override void Prepare() { }
		protected override DbParameter CreateDbParameter() { return new HanaParameter(); }
		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { throw NotConnected(); }
		Exception NotConnected() { return new HanaException("Not connected: the SAP HANA client library is not installed."); }
	}

	/// <summary>Never made here (no command runs); declared for the callers' casts.</summary>
	public abstract class HanaDataReader : DbDataReader { }

	public enum HanaDbType { AlphaNum, BigInt, Blob, Boolean, Char, Clob, Date, Decimal, Double, Integer, NChar, NClob, NVarChar, Real, SecondDate, SmallInt, Time, TimeStamp, TinyInt, VarBinary, VarChar }

	public class HanaDataAdapter : DbDataAdapter
	{
		public HanaDataAdapter(HanaCommand selectCommand) { SelectCommand = selectCommand; }
	}

	public struct HanaDecimal
	{
		readonly decimal _value;
		public HanaDecimal(decimal value) { _value = value; }
		public decimal ToDecimal() { return _value; }
		public override string ToString() { return _value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
	}

	/// <summary>Client-side SQL tracing; the options are kept, with no client library there is nothing to trace.</summary>
	public static class HanaSqlTrace
	{
		static readonly Dictionary<string, string> _options = new Dictionary<string, string>();
		public static bool Enabled { get; private set; }
		public static void SetTraceOption(string option, string value) { _options[option] = value; }
		public static void Enable() { Enabled = true; }
		public static void Disable() { Enabled = false; }
	}
}
