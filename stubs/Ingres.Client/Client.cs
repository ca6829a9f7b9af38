// Stand-in for Ingres.Client (Ingres): the ADO.NET types the callers name. The vendor's client library is not here,
// so opening a connection throws IngresException, as the real provider does when the server cannot be reached.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Ingres.Client
{
	public class IngresException : DbException
	{
		public IngresException(string message) : base(message) { }
	}

	public class IngresConnectionStringBuilder : DbConnectionStringBuilder
	{
		public IngresConnectionStringBuilder() { }
		public IngresConnectionStringBuilder(string connectionString) { ConnectionString = connectionString; }
		public string Server { get { return Get("Server"); } set { this["Server"] = value; } }
		public string Database { get { return Get("Database"); } set { this["Database"] = value; } }
		public string UserID { get { return Get("User ID"); } set { this["User ID"] = value; } }
		public string Password { get { return Get("Password"); } set { this["Password"] = value; } }
		string Get(string key) { return TryGetValue(key, out var v) ? (string)v : ""; }
	}

	public class IngresConnection : DbConnection
	{
		public IngresConnection() { }
		public IngresConnection(string connectionString) { ConnectionString = connectionString; }
		public override string ConnectionString { get; set; }
		public override string Database { get { return new IngresConnectionStringBuilder(ConnectionString ?? "").TryGetValue("Database", out var d) ? (string)d : ""; } }
		public override string DataSource { get { return new IngresConnectionStringBuilder(ConnectionString ?? "").TryGetValue("Server", out var s) ? (string)s : ""; } }
		public override string ServerVersion { get { return ""; } }
		public override ConnectionState State { get { return ConnectionState.Closed; } }
		public override void ChangeDatabase(string databaseName) { throw new IngresException("Not connected."); }
		public override void Close() { }
		public override void Open() { throw new IngresException("The Ingres client library is not installed; cannot connect to " + DataSource + "."); }
		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { throw new IngresException("Not connected."); }
		protected override DbCommand CreateDbCommand() { return new IngresCommand(null, this); }
	}

	public class IngresParameter : DbParameter
	{
		public IngresParameter() { }
		public IngresParameter(string name, object value) { ParameterName = name; Value = value; }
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

	public class IngresParameterCollection : DbParameterCollection
	{
		readonly List<IngresParameter> _items = new List<IngresParameter>();
		public IngresParameter Add(IngresParameter p) { _items.Add(p); return p; }
		public IngresParameter Add(string name, object value) { return Add(new IngresParameter(name, value)); }
		public IngresParameter AddWithValue(string name, object value) { return Add(new IngresParameter(name, value)); }
		public override int Add(object value) { _items.Add((IngresParameter)value); return _items.Count - 1; }
		public override void AddRange(Array values) { foreach (var v in values) Add(v); }
		public override void Clear() { _items.Clear(); }
		public override bool Contains(object value) { return _items.Contains(value as IngresParameter); }
		public override bool Contains(string value) { return IndexOf(value) >= 0; }
		public override void CopyTo(Array array, int index) { ((ICollection)_items).CopyTo(array, index); }
		public override int Count { get { return _items.Count; } }
		public override IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
		public override int IndexOf(object value) { return _items.IndexOf(value as IngresParameter); }
		public override int IndexOf(string parameterName) { return _items.FindIndex(p => p.ParameterName == parameterName); }
		public override void Insert(int index, object value) { _items.Insert(index, (IngresParameter)value); }
		public override void Remove(object value) { _items.Remove(value as IngresParameter); }
		public override void RemoveAt(int index) { _items.RemoveAt(index); }
		public override void RemoveAt(string parameterName) { _items.RemoveAt(IndexOf(parameterName)); }
		public override object SyncRoot { get { return _items; } }
		protected override DbParameter GetParameter(int index) { return _items[index]; }
		protected override DbParameter GetParameter(string parameterName) { return _items[IndexOf(parameterName)]; }
		protected override void SetParameter(int index, DbParameter value) { _items[index] = (IngresParameter)value; }
		protected override void SetParameter(string parameterName, DbParameter value) { _items[IndexOf(parameterName)] = (IngresParameter)value; }
	}

	public class IngresCommand : DbCommand
	{
		readonly IngresParameterCollection _parameters = new IngresParameterCollection();
		public IngresCommand() { }
		public IngresCommand(string commandText, IngresConnection connection) { CommandText = commandText; DbConnection = connection; }
		public override string CommandText { get; set; }
		public override int CommandTimeout { get; set; }
		public override CommandType CommandType { get; set; } = CommandType.Text;
		public override bool DesignTimeVisible { get; set; }
		public override UpdateRowSource UpdatedRowSource { get; set; }
		protected override DbConnection DbConnection { get; set; }
		protected override DbTransaction DbTransaction { get; set; }
		public new IngresParameterCollection Parameters { get { return _parameters; } }
		protected override DbParameterCollection DbParameterCollection { get { return _parameters; } }
		public override void Cancel() { }
		/// <summary>
		/// Every Execute method here throws IngresException, whatever the connection or command
		/// text, and nothing is sent anywhere. The Ingres provider runs the command on the server
		/// over an open connection.
		/// </summary>
		public override int ExecuteNonQuery() { throw NotConnected(); }
		public override object ExecuteScalar() { throw NotConnected(); }
		public new IngresDataReader ExecuteReader() { throw NotConnected(); }
		public override void Prepare() { }
		protected override DbParameter CreateDbParameter() { return new IngresParameter(); }
		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { throw NotConnected(); }
		Exception NotConnected() { return new IngresException("Not connected: the Ingres client library is not installed."); }
	}

	/// <summary>Never made here (no command runs); declared for the callers' casts.</summary>
	public abstract class IngresDataReader : DbDataReader { }
}
