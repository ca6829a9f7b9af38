/*
 * Builds plain dynamic objects that describe each spreadsheet table for serialisation: its
 * position and size, what kind of query it has, its connection and what drilling each column
 * allows. WriteTableInit goes through the tables in order and makes a TableController over
 * DataEngine for each one to get the per-column drill flags. GetColumnTypeEnum sorts each column
 * into a type. The output list keeps the input order.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using TalmeVio;
using TalmeVio.Data;
using TalmeVio.Web.Site.Data;
using TalmeVio.Data.Access;
using TalmeVio.Model;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.UserControl;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
  public partial class ScriptSerialiser : ScriptSerialiserBase
  {
    protected List<dynamic> WriteTableInit(IList<Table> Tables)
    {
      var tables = new List<dynamic>();

      for (int i = 0; i < Tables.Count; i++)
      {
        Table tab = Tables[i];
        dynamic t = new ExpandoObject();
        dynamic tb = new ExpandoObject();
        t.props = tb;
        // TID is the table's position in this call's list, so it only identifies a table within
        // this one output.
        tb.TID = i;
        tb.Guid = tab.Guid.ToString();

        Connection connection = null;
        // Query kind codes: Report is 1, TabularReport is 2, SqlQuery is 0 and anything else is
        // -1. Only the first two supply a connection.
        if (tab.Query is TalmeVio.Data.ReportDefinition.Report)
        {
          connection = ((TalmeVio.Data.ReportDefinition.Report)tab.Query).Connection;
          tb.QueryType = 1;
        }
        else if (tab.Query is TalmeVio.Data.TabularDefinition.TabularReport)
        {
          connection = ((TalmeVio.Data.TabularDefinition.TabularReport)tab.Query).Connection;
          tb.QueryType = 2;
        }
        else if (tab.Query is TalmeVio.Data.Relational.SqlQuery)
        {
          tb.QueryType = 0;
        }
        else
        {
          tb.QueryType = -1;
        }

        // When there is no connection, t has no connProps or SerialisedConnStr members at all, so
        // readers must check for them.
        if (connection != null)
        {
          dynamic conn = new ExpandoObject();
          t.connProps = conn;
          t.SerialisedConnStr = connection.Serialise();
          conn.Id = connection.Id;
        }

        var controller = new TalmeVio.Controller.TableController(DataEngine, tab);
        var cols = new List<dynamic>();
        t.Columns = cols;
        for (int j = 0; j < tab.SpreadsheetColumns.Count; j++)
        {
          RowsetColumn col = tab.SpreadsheetColumns[j];
          var c = new Dictionary<string, dynamic>();
          // Drill info is looked up by the column's position j in SpreadsheetColumns, not by
          // col.Index.
          var drillInfo = controller.GetDrillInfo(j);

          c.Add("Index", col.Index);
          c.Add("FieldName", col.FieldName);
          c.Add("Caption", col.Caption);
          c.Add("Type", GetColumnTypeEnum(col));
          c.Add("DataType", (int)col.DataType);
          c.Add("CanMemSelHeaders", drillInfo.Item1);
          c.Add("CanDrillHeaders", drillInfo.Item2);
          c.Add("CanDrillData", drillInfo.Item3);
          c.Add("CanDrillDown", drillInfo.Item4);
          c.Add("CanDrillUp", drillInfo.Item5);

          cols.Add(c);
        }

        var headerArea = tab.HeaderArea;
        var dataArea = tab.DataArea;
        var top = headerArea.Location;

        // Position comes from the header area's top-left corner, and the width comes from the
        // header area alone.
        tb.X = top.X;
        tb.Y = top.Y;
        tb.Width = headerArea.Width;
        tb.HeaderHeight = headerArea.Height;
        tb.DataHeight = dataArea.Height;
        tb.Pivoted = tab.PivotInfo.Enabled;
        tables.Add(t);
      }

      return tables;
    }

    /// <summary>
    /// Columns that are neither calculated nor pivoted default to Standard.
    /// </summary>
    private TableColumnType GetColumnTypeEnum(RowsetColumn col)
    {
      if (col is TalmeVio.Model.Table.CalculatedRowsetColumn)
        return TableColumnType.Calculated;
      else if (col is TalmeVio.Data.Access.RowsetPivotedColumn)
        return TableColumnType.Pivoted;
      else
        return TableColumnType.Standard;
    }
  }
}
