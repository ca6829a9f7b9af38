/*
 * Writes changed cells into a worksheet that acts as the cube's writeback source, then rebuilds
 * the cube from that sheet. Each numeric value becomes a delta against the cell's initial value
 * and goes into a row holding member keys and captions for every level up each hierarchy in the
 * tuple. Tuples with identical member columns share one row, with one column per measure. Rows are
 * appended below the last filled cell of column 0, the used range becomes the new writeback
 * source, and the cube is rebuilt and existing connections updated. The column map comes from the
 * existing sheet's header row or, for a new sheet, from the cube builder's layout.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;

using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Model;
using TalmeVio.Model.CubeDefinition;
using TalmeVio.Data.ReportDefinition;
using ValueTuple = TalmeVio.Data.ValueTuple;

namespace TalmeVio.Controller.Writeback
{
  public class WorksheetWritebackHandler: WritebackHandler
  {
    /// <summary>
    /// Null when no workbook database uses the connection; IsConnectionWriteable then reports
    /// false.
    /// </summary>
    private readonly Database _db = null;
    /// <summary>
    /// Maps header text to column index; once built, it is reused on later writebacks.
    /// </summary>
    private Dictionary<string, int> _fieldColumns;
    private Connection Connection => _db?.Cube.Connection;
    private readonly ISpreadsheetCubeBuilder _cubeBuilder;

    public WorksheetWritebackHandler(DataEngine de, Workbook workbook, Connection conn, ISpreadsheetCubeBuilder cubeBuilder = null)
      : base(de, workbook, null, null)
    {
      _db = workbook.Databases.Where(d => d.Cube.Connection == conn).FirstOrDefault();
      _cubeBuilder = cubeBuilder ?? ServiceProvider.Current.GetInstance<ISpreadsheetCubeBuilder>();

    }


    /// <summary>
    /// Writeback here always runs synchronously.
    /// </summary>
    public override bool AllowsAsync => false;

    public override bool WritebackCells(WritebackEventArgs e)
    {
      string writebackName = Connection.Cube.Value + " Writeback";

      WorksheetTable dataTable = _db.WritebackSource as WorksheetTable;
      Worksheet agWorksheet;
      // With no valid worksheet source, a sheet is created or reused and its header and column map
      // are laid out fresh.
      if (dataTable == null || !dataTable.TableRange.IsValid)
      {
        agWorksheet = CreateWritebackWorksheet(writebackName);
      }
      else
      {
        agWorksheet = dataTable.TableRange.Worksheet;
        if (_fieldColumns == null)
        {
          _fieldColumns = new Dictionary<string, int>();
          for (int f = 0; f < dataTable.DataRange.ColumnCount; ++f)
          {
            // Header texts are read from row 0 of the source sheet.
            _fieldColumns[dataTable.DataRange.Worksheet.Cells[0, f].Text] = f;
          }
        }
      }

      // Each entry pairs member columns and their texts with measure columns and their numbers.
      List<Tuple<Dictionary<int,string>, Dictionary<int, double>>> rows = new List<Tuple<Dictionary<int, string>, Dictionary<int,double>>>();

      foreach (ValueTuple vt in e.Values)
      {
        // Only double values are written; any other value is skipped entirely.
        if (vt.NewValue is double)
        {
          double value = (double)vt.NewValue;

          if (vt.InitialValue == null)
          {
            // Initial value was not provided; fetch it.
            vt.InitialValue = GetInitialValue(Connection, vt);
          }

          if (vt.InitialValue != null)
          {
            double newValue = 0.0;
            if (vt.InitialValue is double)
              newValue = (double)vt.InitialValue;
            else if (vt.InitialValue is double?)
            {
              double? initialValue = (double?)vt.InitialValue;
              newValue = initialValue ?? 0;
            }

            // The sheet stores deltas: initial 100 and new 130 write 30. Without an initial value,
            // the full new value is written.
            value -= newValue;
          }

          var row = new Dictionary<int, string>();

          Measure measure = null;
          foreach (string member in vt.Tuple)
          {
            var memberProps = _de.GetMemberProps(Connection, member);
            string memberCap = memberProps["MEMBER_CAPTION"];
            string hierarchyUniqueName = memberProps["HIERARCHY_UNIQUE_NAME"];
            string hierarchyCap = _de.GetHierProp(Connection, hierarchyUniqueName, "HIERARCHY_CAPTION");
            string dimensionType = _de.GetHierProp(Connection, hierarchyUniqueName, "DIMENSION_TYPE");

            // Type "2" selects the measure by caption. Type "1" writes key and caption columns per
            // level, and any other type writes caption columns only.
            switch (dimensionType)
            {
              case "2":
                measure = _db.Cube.Measures.Where(m => m.Caption == memberCap).FirstOrDefault();
                break;
              case "1":
                {
                  Hierarchy hier = _db.Cube.Dimensions.SelectMany(d => d.Hierarchies, (d, h) => new { d, h }).Where(pair => pair.h.Caption == hierarchyCap).Select(pair => pair.h).FirstOrDefault();
                  if (hier == null)
                    throw new Exception("Could not find hierarchy " + hierarchyUniqueName);

                  // An All level at the top is never given a column.
                  int minLevel = hier.Levels[0].Type == TalmeVio.Model.CubeDefinition.Level.LevelTypes.All ? 1 : 0;
                  int lvlNum = Convert.ToInt32(memberProps["LEVEL_NUMBER"]);
                  string memberKey = memberProps["MEMBER_KEY"];
                  // Walks up through parents. For example, with an All level, a member at level 3
                  // fills levels 3, 2 and 1 and stops once the parent is at level 0.
                  while (lvlNum >= minLevel)
                  {
                    int keyColumn = _cubeBuilder.GetWritebackWorksheetColumn(_fieldColumns, hier, lvlNum);
                    row[keyColumn] = memberKey;
                    int captionColumn = _cubeBuilder.GetWritebackWorksheetColumn(_fieldColumns, hier, lvlNum, out _);
                    // The leading apostrophe keeps the caption stored as text.
                    row[captionColumn] = "'" + memberCap;
                    string parent = memberProps["PARENT_UNIQUE_NAME"];
                    memberProps = _de.GetMemberProps(Connection, parent);
                    memberCap = memberProps["MEMBER_CAPTION"];
                    memberKey = memberProps["MEMBER_KEY"];
                    lvlNum = Convert.ToInt32(memberProps["LEVEL_NUMBER"]);
                  }
                }
                break;
              default:
                {
                  Hierarchy hier = _db.Cube.Dimensions.SelectMany(d => d.Hierarchies, (d, h) => new { d, h }).Where(pair => pair.h.Caption == hierarchyCap).Select(pair => pair.h).FirstOrDefault();
                  if (hier == null)
                    throw new Exception("Could not find hierarchy " + hierarchyUniqueName);
                  int minLevel = hier.Levels[0].Type == TalmeVio.Model.CubeDefinition.Level.LevelTypes.All ? 1 : 0;
                  int lvlNum = Convert.ToInt32(memberProps["LEVEL_NUMBER"]);
                  while (lvlNum >= minLevel)
                  {
                    int keyColumn = _cubeBuilder.GetWritebackWorksheetColumn(_fieldColumns, hier, lvlNum);

                    row[keyColumn] = "'" + memberCap;

                    string parent = memberProps["PARENT_UNIQUE_NAME"];
                    memberProps = _de.GetMemberProps(Connection, parent);
                    memberCap = memberProps["MEMBER_CAPTION"];
                    lvlNum = Convert.ToInt32(memberProps["LEVEL_NUMBER"]);
                  }
                }
                break;
            }
          }

          Tuple<Dictionary<int, string>, Dictionary<int, double>> row2 = null;
          // A match on member columns reuses that row, so several measures for one cell coordinate
          // land in one row.
          foreach(var row_i in rows)
          {
            if (CompareDictionaries(row_i.Item1, row))
            {
              row2 = row_i;
            }
          }
          if (row2 == null)
          {
            row2 = new Tuple<Dictionary<int, string>, Dictionary<int, double>>(row, new Dictionary<int, double>());
            rows.Add(row2);
          }

          // A later value for the same measure in the same row overwrites the earlier one.
          row2.Item2[_cubeBuilder.GetWritebackWorksheetColumn(_fieldColumns, measure)] = value;
        }
      }

      // Row 0 holds headers. Filled rows are counted from row 1 down to the first empty cell in
      // column 0, so five filled rows give 6.
      int lRow = 1;

      object[,] v = agWorksheet.Cells[1, 0, agWorksheet.UsedRange.Row + agWorksheet.UsedRange.RowCount, 0].Value as object[,];

      if (v != null)
      {
        int l2 = v.GetLowerBound(1);
        for (int l = v.GetLowerBound(0); l <= v.GetUpperBound(0); ++l)
        {
          if (v[l, l2] == null)
            break;

          lRow++;
        }
      }

      foreach (var row in rows)
      {
        foreach (var keyValuePair in row.Item1)
        {
          agWorksheet.Cells[lRow, keyValuePair.Key].Value = keyValuePair.Value;
        }

        foreach (var keyValuePair in row.Item2)
        {
          agWorksheet.Cells[lRow, keyValuePair.Key].Value = keyValuePair.Value;
        }
        lRow++;
      }

      // The whole used range, now including the new rows, replaces the writeback source.
      WorksheetTable newDataSource = new WorksheetTable();
      newDataSource.HasHeaders = true;
      newDataSource.TableRange = agWorksheet.UsedRange;
      _db.WritebackSource = newDataSource;
      RebuildCube();

      return true;
    }

    private void RebuildCube()
    {
      // Connections are closed and finalizers forced before the cube is rebuilt.
      _de.CheckAndCloseConnections();
      GC.Collect();
      GC.WaitForPendingFinalizers();
      GC.Collect();

      Connection dbconn = _cubeBuilder.BuildCube(_de, _workbook, _db);

      _cubeBuilder.UpdateExistingConnections(dbconn, _workbook);
    }

    private Worksheet CreateWritebackWorksheet(string sheetname)
    {
      // An existing sheet with this name is reused. Otherwise the new sheet goes right after the
      // database's source sheet when there is one, or is appended.
      Worksheet ws = _workbook.Worksheets[sheetname];
      if (ws == null)
      {
        var wst = _db.DataSource as WorksheetTable;
        if (wst == null)
        {
          ws = _workbook.Worksheets.Add(sheetname);
        }
        else
        {
          int sheetIndex = _workbook.Worksheets.IndexOf(wst.TableRange.Worksheet);
          ws = _workbook.Worksheets.Insert(sheetIndex + 1, sheetname);
        }
      }

      // The column map and header row are rewritten even when the sheet already existed.
      _fieldColumns = _cubeBuilder.GetWritebackWorksheetLayout(_db.Cube);

      foreach (var keyValuePair in _fieldColumns)
      {
        ws.Cells[0, keyValuePair.Value].Value = keyValuePair.Key;
      }

      Model.Range range1 = ws.Cells[0, 0, 0, _fieldColumns.Count - 1];
      range1.Bold = CellFormat.DoFormatting.On;
      range1.VerticalAlignment = CellFormat.VerticalAlignments.Top;
      return ws;
    }
    
    /// <summary>
    /// Equal only when both have the same keys with the same values; entry order does not matter.
    /// </summary>
    private bool CompareDictionaries(Dictionary<int, string> dict1, Dictionary<int, string> dict2)
    {
      if (dict1.Count != dict2.Count)
      {
        return false;
      }


      foreach (KeyValuePair<int, string> kvp in dict1)
      {
        if (!dict2.TryGetValue(kvp.Key, out string value) || kvp.Value != value)
        {
          return false;
        }
      }
      return true;
    }


    public override bool IsConnectionWriteable(Connection connection)
    {
      return _db != null;
    }
  }
}
