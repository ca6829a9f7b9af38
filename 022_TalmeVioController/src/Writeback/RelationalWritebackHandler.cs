/*
 * Sends writeback values to a SQL stored procedure, one call per changed cell. Each call carries a
 * key for every cube hierarchy (a member name for the measures hierarchy) plus the new value. A
 * RelationalConnection comes either from a workbook connection id or from the connection's
 * writeback setting parsed into a SQL Server connection string, and the procedure name is built
 * from the database and cube names. When batch tracking is on, every call shares one generated
 * batch id and optional pre and post procedures bracket the batch. Unless disabled, each tuple is
 * then also written back through the cube accessor at its initial value, and GetSampleStatement
 * emits a matching CREATE PROCEDURE skeleton.
 */
using System;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Model;
using TalmeVio.Model.CubeDefinition;
using TalmeVio.Identity;
using ValueTuple = TalmeVio.Data.ValueTuple;

namespace TalmeVio.Controller.Writeback
{
	public class RelationalWritebackHandler : WritebackHandler
	{
    public RelationalWritebackHandler(DataEngine de, Workbook workbook)
      : base(de, workbook, null, null)
    {
    }

    public override bool WritebackCells(WritebackEventArgs e)
    {
      IAsyncResult ir;
      // The asynchronous handle is discarded; this overload reports success whenever no exception
      // escapes.
      return this.WritebackCells(e, out ir);
    }

    public override bool WritebackCells(WritebackEventArgs e, out IAsyncResult result)
    {
      RelationalConnection dbconn = CreateConnection(_workbook, e.Connection);
      this.WritebackCells(e.Connection, e.Values, dbconn);
      // The writes have already run synchronously, so there is no handle to return.
      result = null;
      
      return true;
    }

    public static RelationalConnection CreateConnection(Workbook wb, Connection conn)
    {
      switch (conn.WritebackSettingType)
      {
        case ConnectionWritebackSettingType.ConnectionString:
          return CreateConnection_ConnectionString(conn);
        case ConnectionWritebackSettingType.ConnectionId:
          return CreateConnection_ConnectionId(wb, conn);
        default:
          throw new NotImplementedException(string.Format("Connection has a {0} of {1}, which is not supported.", "WritebackSettingType", conn.WritebackSettingType));
      }     
    }

    public static RelationalConnection CreateConnection_ConnectionId(Workbook wb, Connection conn)
    {
      // A lookup that yields null is reported as an invalid id instead of being returned.
      RelationalConnection rConn = wb.RelationalConnections[conn.WritebackConnectionId];
      if (rConn is object) return rConn;
      else throw new InvalidOperationException(string.Format("Writeback requested {0}, which is not a valid connection id.", conn.WritebackConnectionId));
    }

    public static RelationalConnection CreateConnection_ConnectionString(Connection conn)
    {
      var connString = conn.WritebackSetting;
      var cb = new SqlConnectionStringBuilder();
      // Segments split on ';' and then '='; any segment without exactly two parts is dropped,
      // including empty trailing segments and values that contain '='. Provider and Network
      // Library keys are skipped. For example, "Provider=SQLOLEDB;Data Source=srv;Initial
      // Catalog=db" keeps only Data Source and Initial Catalog, and any other keyword the builder
      // does not recognize makes its indexer throw.
      string[] pairs = connString.Split(new char[] { ';' });
      for (int i = 0; i < pairs.Length; i++)
      {
        string[] tVals2 = pairs[i].Split(new char[] { '=' });
        if ((tVals2.Length == 2) && (!tVals2[0].Equals("Provider", StringComparison.InvariantCultureIgnoreCase)) && (!tVals2[0].Equals("Network Library", StringComparison.InvariantCultureIgnoreCase)))
        {
          cb[tVals2[0]] = tVals2[1];
        }
      }
      // The connection type is always SQL Server, and the command timeout comes from the
      // connection's writeback timeout.
      return new RelationalConnection(RelationalConnectionType.SQLServer, new StringVariable(cb.ConnectionString)) { CommandTimeout = conn.WritebackTimeout };
    }

    protected void WritebackCells(Connection conn, IEnumerable<ValueTuple> Writes, RelationalConnection dbconn)
		{
      string storedProcName = GetStoredProcedureNameFromConnection(conn);
			if (string.IsNullOrEmpty(storedProcName))
			{
				throw new ArgumentNullException("StoredProcedureName", "StoredProcedure Name Not Set");
			}
			Writeback(conn, Writes, dbconn, storedProcName);
		}

		private void Writeback(Connection conn, IEnumerable<ValueTuple> Writes, RelationalConnection dbconn, string StoredProcedureName)
		{
			// The measures hierarchy name decides whether a member is passed by name or by key.
			string MeasuresHierUName = _de.GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
			// One id per batch, shared by the pre call, every write and the post call.
			string writebackbatchId = Guid.NewGuid().ToString();
      var user = ServiceProvider.Current.GetInstance<IdentityProviderUser>();
      if (!string.IsNullOrEmpty(user.SQLContext))
      {
        // The user's SQL context is attached to the database connection under a fixed key.
        dbconn.Context.Add("talmevio_context", user.SQLContext, true);
      }
      var instructions = new SqlInstructionList();
			// The pre procedure goes first in the same instruction list, so it runs in the same
			// ExecuteNonQuery as the writes. The post procedure runs separately after the cube
			// writeback.
			StoredProcedureInstruction preProc = ExecutePreOrPostWritebackEvent(conn, writebackbatchId, true);
      if (preProc != null) instructions.Add(preProc);
			foreach (ValueTuple tuple in Writes)
			{
				StoredProcedureInstruction proc = ExecuteRelationalWriteback(conn, StoredProcedureName, MeasuresHierUName, tuple, writebackbatchId);
        instructions.Add(proc);
      }
      _de.ExecuteNonQuery(dbconn, instructions);
      // Writes is enumerated a second time here, so it must be re-enumerable.
      if (!conn.NoDummyRelationalWriteback)
      {
        foreach (ValueTuple tuple in Writes)
        {
          this.ExecuteFakeASWriteback(conn, tuple);
        }
      }
      StoredProcedureInstruction postProc = ExecutePreOrPostWritebackEvent(conn, writebackbatchId, false);
      if (postProc != null) _de.ExecuteNonQuery(dbconn, postProc);
		}

		private StoredProcedureInstruction ExecuteRelationalWriteback(Connection conn, string procName, string MeasuresHier, ValueTuple tuple, string writebackBatchID)
		{
      var proc = new StoredProcedureInstruction() { CommandType=CommandType.StoredProcedure, ProcedureName = procName };
			// Keyed by hierarchy unique name, so parameters come out sorted by that name, the same
			// order GetSampleStatement uses. A tuple naming one hierarchy twice makes Add throw.
			var task = new SortedList<string, (string name, object value)>();
			foreach (string member in tuple.Tuple)
			{	
        string memberHier = _de.GetMemberProp(conn, member, "HIERARCHY_UNIQUE_NAME");
        string prop = (memberHier == MeasuresHier) ? "MEMBER_NAME" : "MEMBER_KEY";
        string memberHierKey = _de.GetMemberProp(conn, member, prop);
				var param = CreateParameter(memberHier, memberHierKey);
        task.Add(memberHier, param);
      }

      // Not all hierarchies may have been touched; the remaining ones use their default member.
			foreach (var hier in _de.GetHierarchies(conn))
			{
				string unique = hier["HIERARCHY_UNIQUE_NAME"];
				if (!task.ContainsKey(unique))
				{
          string def = hier["DEFAULT_MEMBER"];
          string prop = (unique != MeasuresHier) ? "MEMBER_KEY" : "MEMBER_NAME";
          string defValue = _de.GetMemberProp(conn, def, prop);
					var param = CreateParameter(unique, defValue);
					task.Add(unique, param);
				}
			}

      // Parameter order is the sorted hierarchy parameters, then @Value, then the batch id when
      // tracking is on.
      foreach (var param in task.Values)
      {
        proc.ParameterNames.Add(param.name);
        proc.ParameterValues.Add(param.value);
      }
      proc.ParameterNames.Add("@Value");
      // A null new value is sent as a database null.
      proc.ParameterValues.Add((tuple.NewValue == null) ? DBNull.Value : tuple.NewValue);
      if (conn.TrackWritebackBatches)
      {
        AddWritebackBatchParameter(proc, writebackBatchID);
      }
      return proc;
		}

		private (string name, object value) CreateParameter(string Hier, string Arg)
		{
			// Example: "[Date].[Year]" loses its brackets and its dot becomes '_', giving
			// "@Date_Year".
			string name = "@" + HierarchyNameToParameterName(Hier);
			string value = Arg;
			return (name, value);
		}

		private StoredProcedureInstruction ExecutePreOrPostWritebackEvent(Connection conn, string writebackBatchID, bool isPre)
    {
      // Without batch tracking there is no pre or post call, and callers skip the null.
      if (!conn.TrackWritebackBatches) return null;
      string EventName = isPre ? "Pre" : "Post";
      // With event "Pre" this gives a name such as "[dbo].[XL3_Db_Cube_PreWriteback]".
      string procName = GetStoredProcedureNameFromConnection(conn, EventName);
      var proc = new StoredProcedureInstruction() { CommandType = System.Data.CommandType.StoredProcedure, ProcedureName = procName };
      AddWritebackBatchParameter(proc, writebackBatchID);
      return proc;
    }

		private static void AddWritebackBatchParameter(StoredProcedureInstruction proc, string writebackBatchID)
		{
      AddParameter(proc, "@XL3WritebackBatchID", writebackBatchID);
		}

    private static void AddParameter(StoredProcedureInstruction proc, string name, object value)
    {
      proc.ParameterNames.Add(name);
      proc.ParameterValues.Add(value);
    }

    public string GetSampleStatement(Connection conn)
		{
			// Columns are keyed and sorted by hierarchy unique name, so the generated parameter
			// list matches the call order. Every hierarchy becomes nvarchar(255) and the value
			// becomes float.
			SortedList<string, string> headers = new SortedList<string, string>();
			foreach (var hier in _de.GetHierarchies(conn))
			{
				string unique = hier["HIERARCHY_UNIQUE_NAME"];
				if (!headers.ContainsKey(unique))
				{
					string argument = HierarchyNameToParameterName(unique);
					headers.Add(unique, argument);
				}
			}

      string StoredProcedureName = GetStoredProcedureNameFromConnection(conn);
      var vSb = new StringBuilder();
      vSb.Append("CREATE PROCEDURE ");
      vSb.AppendLine(StoredProcedureName);
			foreach (string key in headers.Values)
			{
        vSb.AppendLine("\t@" + key + " nvarchar(255),");
			}
      // The trailing comma appears only when the batch id parameter follows.
      vSb.AppendLine("\t@Value float" + (conn.TrackWritebackBatches ? "," : ""));
      if (conn.TrackWritebackBatches) vSb.AppendLine("\t@XL3WritebackBatchID nvarchar(255)");
      vSb.AppendLine("AS");
      vSb.AppendLine();
      vSb.AppendLine("/* Implementation */");
      vSb.AppendLine();
      vSb.AppendLine("GO");
			return vSb.ToString();
		}

		private void ExecuteFakeASWriteback(Connection conn, ValueTuple tuple)
		{
      // A missing initial value counts as 0. It is written as both the initial and the new value
      // with NO_ALLOCATION.
      double? initialValue = GetInitialValue(conn, tuple);
      if (!initialValue.HasValue) initialValue = 0;
      var newValues = new ValueTuple(initialValue, initialValue, tuple.Tuple, "NO_ALLOCATION", null);
      _de.GetAccessor(conn).ExecuteWriteback(conn, new List<ValueTuple>() { newValues }, new TalmeVio.Data.WritebackOptions());
		}

		private static string HierarchyNameToParameterName(string Hier)
		{
			return FixDBChars(Hier);
		}

    protected string GetStoredProcedureNameFromConnection(Connection connection, string eventName = null)
    {
      // A null eventName concatenates as empty. For example, database "Sales DB" and cube "Budget"
      // give "[dbo].[XL3_Sales_DB_Budget_Writeback]".
      return "[dbo].[XL3_" 
        + FixDBChars(connection.Database.Value) + "_" 
        + FixDBChars(connection.Cube.Value) + "_"
        + eventName + "Writeback]";
    }

    public static string FixDBChars(string str)
		{
			// \W matches every non-word character. Square brackets are removed and any other such
			// character becomes '_'.
			return Regex.Replace(str, @"\W", delegate (Match m)
			{
				return (m.Value == "[" || m.Value == "]") ? "" : "_";
			});
		}
	}
}
