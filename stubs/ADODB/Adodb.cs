// Stand-in for the ADODB COM interop assembly (Microsoft ActiveX Data Objects). There are no COM OLE DB providers
// here, so opening a connection throws COMException ("Provider cannot be found"), as ADO does when the provider is not
// registered; the other objects are never reached and hold only what they are given.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ADODB
{
	public enum ObjectStateEnum { adStateClosed = 0, adStateOpen = 1, adStateConnecting = 2, adStateExecuting = 4, adStateFetching = 8 }

	public enum CommandTypeEnum { adCmdUnspecified = -1, adCmdText = 1, adCmdTable = 2, adCmdStoredProc = 4, adCmdUnknown = 8 }

	public enum SchemaEnum
	{
		adSchemaCatalogs = 1, adSchemaCubes = 32, adSchemaDimensions = 33, adSchemaHierarchies = 34, adSchemaLevels = 35,
		adSchemaMeasures = 36, adSchemaProperties = 37, adSchemaMembers = 38, adSchemaActions = 41, adSchemaSets = 43
	}

	public enum DataTypeEnum
	{
		adEmpty = 0, adSmallInt = 2, adInteger = 3, adSingle = 4, adDouble = 5, adCurrency = 6, adDate = 7, adBSTR = 8,
		adIDispatch = 9, adError = 10, adBoolean = 11, adVariant = 12, adIUnknown = 13, adDecimal = 14, adTinyInt = 16,
		adUnsignedTinyInt = 17, adUnsignedSmallInt = 18, adUnsignedInt = 19, adBigInt = 20, adUnsignedBigInt = 21,
		adFileTime = 64, adGUID = 72, adBinary = 128, adChar = 129, adWChar = 130, adNumeric = 131, adUserDefined = 132,
		adDBDate = 133, adDBTime = 134, adDBTimeStamp = 135, adChapter = 136, adDBFileTime = 137, adPropVariant = 138, adVarNumeric = 139,
		adVarChar = 200, adLongVarChar = 201, adVarWChar = 202, adLongVarWChar = 203, adVarBinary = 204, adLongVarBinary = 205
	}

	public class Property
	{
		public string Name { get; set; }
		public object Value { get; set; }
		public DataTypeEnum Type { get; set; }
	}

	public class Properties : IEnumerable
	{
		private readonly List<Property> _items = new List<Property>();
		public int Count { get { return _items.Count; } }
		/// <summary>
		/// A name not in the list gives null here, and a number out of range throws
		/// ArgumentOutOfRangeException; ADO raises a COM error for an item it cannot find.
		/// </summary>
		public Property this[object index] { get { return index is string s ? _items.Find(p => p.Name == s) : _items[Convert.ToInt32(index)]; } }
		public IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
	}

	public class Field : Property
	{
		public int DefinedSize { get; set; }
	}

	public class Fields : IEnumerable
	{
		private readonly List<Field> _items = new List<Field>();
		public int Count { get { return _items.Count; } }
		/// <summary>
		/// As with Properties, a missing name gives null here instead of the COM error ADO raises.
		/// </summary>
		public Field this[object index] { get { return index is string s ? _items.Find(f => f.Name == s) : _items[Convert.ToInt32(index)]; } }
		public IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
	}

	public class Recordset
	{
		public Fields Fields { get; } = new Fields();
		/// <summary>
		/// EOF and BOF are fixed at true, as ADO reports for an empty recordset, so a loop that
		/// reads until EOF never reads a row.
		/// </summary>
		public bool EOF { get { return true; } }
		public bool BOF { get { return true; } }
		public int State { get; private set; }
		public object GetRows(int rows = -1) { throw new COMException("Either BOF or EOF is True, or the current record has been deleted.", unchecked((int)0x800A0BCD)); }
		public void MoveNext() { throw new COMException("Either BOF or EOF is True, or the current record has been deleted.", unchecked((int)0x800A0BCD)); }
		public Recordset NextRecordset(out object recordsAffected) { recordsAffected = 0; return null; }
		public void Close() { State = (int)ObjectStateEnum.adStateClosed; }
	}

	public class Connection
	{
		internal static COMException NoProvider()
		{
			return new COMException("Provider cannot be found. It may not be properly installed.", unchecked((int)0x800A0E7A));
		}

		public string ConnectionString { get; set; }
		public int CommandTimeout { get; set; } = 30;
		public int ConnectionTimeout { get; set; } = 15;
		/// <summary>
		/// State is fixed at closed, even after Open is called, since Open always throws.
		/// </summary>
		public int State { get { return (int)ObjectStateEnum.adStateClosed; } }
		public Properties Properties { get; } = new Properties();

		public void Open(string connectionString = "", string userID = "", string password = "", int options = -1)
		{
			ConnectionString = connectionString;
			throw NoProvider();
		}

		public int BeginTrans() { throw NoProvider(); }
		public void CommitTrans() { throw NoProvider(); }
		public void RollbackTrans() { throw NoProvider(); }
		public void Cancel() { }
		/// <summary>
		/// Throws without returning a schema, whereas ADO returns a recordset of schema rows from
		/// the provider.
		/// </summary>
		public Recordset OpenSchema(SchemaEnum schema, object restrictions, object schemaID) { throw NoProvider(); }
		public void Close() { }
	}

	public class ConnectionClass : Connection { }

	public class Command
	{
		public string CommandText { get; set; }
		public CommandTypeEnum CommandType { get; set; }
		public Connection ActiveConnection { get; set; }
		public int CommandTimeout { get; set; } = 30;
		public void Cancel() { }
		public Recordset Execute(out object recordsAffected, ref object parameters, int options)
		{
			recordsAffected = null;
			throw Connection.NoProvider();
		}
	}
}
