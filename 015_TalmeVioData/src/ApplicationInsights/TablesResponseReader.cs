/*
 * Feeds one table of a tabular response to a rowset handler. ReadAll takes the table at TableIndex
 * and derives column types from the declared type names. It then calls the handler in a fixed
 * order: begin, headers, data cell by cell, end. Headers and data are each skipped when the
 * handler's ReadHeaders or ReadData flag is off.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.ApplicationInsights
{
  internal class TablesResponseReader
  {
    private DataAccessor _accessor;
    private Connection _conn;
    private RowsetReaderHandler _handler;
    /// <summary>
    /// Selects which table ReadAll reads. It starts at 0 and must be set before ReadAll.
    /// </summary>
    internal int TableIndex { get; set; }
    private TablesResponse _results;
    private TablesResponse.Table _table;

    internal TablesResponseReader(DataAccessor accessor, Connection conn, RowsetReaderHandler handler, TablesResponse results)
    {
      _accessor    = accessor;
      _conn        = conn;
      _handler     = handler;
      _results     = results;
      this.TableIndex = 0;
    }

    internal void ReadAll()
    {
      var cols = new List<RowsetColumn>();
      _table = _results.Tables[TableIndex];

      _handler.OnBegin();

      // Read all of the column headers.
      var idx = 0;
      foreach (var col in _table.Columns)
      {
        cols.Add(new RowsetColumn(idx++, col.ColumnName, col.ColumnName, GetDataType(col)));
      }

      if (_handler.ReadHeaders)
      {
        _handler.OnBeforeHeaders();

        foreach (var rsCol in cols)
        {
          _handler.OnHeader(rsCol);
        }

        _handler.OnAfterHeaders();
      }

      // Read all of the data.
      if (_handler.ReadData)
      {
        _handler.OnBeforeData();

        int curRow = 0;
        curRow = 0;
        // Data types come from cols, which is filled whether or not headers are read.
        while (curRow < _table.Rows.Length)
        {
          var row = _table.Rows[curRow];
          for (int i = 0; i < row.Length; i++)
          {
            // Cells are converted according to their column type. A cell whose type is none of
            // these four cases is never passed to the handler.
            switch (cols[i].DataType)
            {
            case DataTypes.String:
              _handler.OnData(i, curRow, ReaderHelper.GetString(row[i])); break;
            case DataTypes.Numeric:
              _handler.OnData(i, curRow, ReaderHelper.GetNumber(row[i])); break;
            case DataTypes.DateTime:
              _handler.OnData(i, curRow, ReaderHelper.GetDateTime(row[i])); break;
            case DataTypes.Boolean:
              _handler.OnData(i, curRow, ReaderHelper.GetBoolean(row[i])); break;
            }
          }

          curRow++;
        }

        _handler.OnAfterData();
      }

      _handler.OnEnd();
    }

    /// <summary>
    /// "int" and "real" both map to Numeric, and any other name falls through to the general column
    /// type lookup.
    /// </summary>
    private static DataTypes GetDataType(TablesResponse.Column col)
    {
      switch (col.DataType)
      {
      case "string":
        return DataTypes.String;
      case "int":
      case "real":
        return DataTypes.Numeric;
      case "datetime":
        return DataTypes.DateTime;
      }

      return TalmeVio.Data.Properties.Column.GetDataType(col.DataType);
    }
  }
}
