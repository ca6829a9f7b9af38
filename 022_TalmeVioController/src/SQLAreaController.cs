/*
 * Keeps a SqlArea's DataTable and the worksheet cells it is drawn into in step, in both
 * directions. OutputResults runs the query when asked, rebuilds the ColumnIndexes and RowIndexes
 * maps from the output range, and writes table values into the cells. ValueChanged and
 * CheckEditedCell use those maps to push cell edits back into the table, and SubmitChanges writes
 * the table to the database through OleDb and can then run a follow-up statement.
 * CheckAreaNeedsRunning chooses a full rerun, a redraw or nothing by comparing the
 * GetParametersKey output and the row offset with what OutputResults stored. GetArea hands out one
 * shared SqlArea per formula cell.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Drawing;
using System.Linq;
using TalmeVio.Model;
using TalmeVio.Model.SqlArea;

namespace TalmeVio.Controller
{
    /// <summary>
    /// Holds no state of its own beyond the SqlArea passed in, so several controllers built over
    /// the same area see and change the same table and maps.
    /// </summary>
    public class SQLAreaController
    {
        private SqlArea _area;

        public SQLAreaController(SqlArea area)
        {
            _area = area;
        }


        /// <summary>
        /// Copies one edited cell into the DataTable. The cell's position in ColumnIndexes gives
        /// the table column. Its position in RowIndexes, shifted by RowOffset, gives the table row:
        /// with RowIndexes [5, 6, 7] and RowOffset 10, an edit on sheet row 6 lands in table row
        /// 11. Edits are ignored until the area has run, and whenever HandleUpdates is off.
        /// </summary>
        public void ValueChanged(Model.Range targetRange, bool skipErrors)
        {
            if (!_area.HandleUpdates || !_area.HasRun)
                return;

            var datacolumn = _area.ColumnIndexes.IndexOf(targetRange.Column);
            var datarow = _area.RowIndexes.IndexOf(targetRange.Row) + _area.RowOffset;

            // A cell whose row is unmapped, or whose shifted row is past the end of the table,
            // starts a new table row. The sheet row is appended to RowIndexes so that later edits
            // on it resolve to this same row.
            if (datarow >= _area.DataTable.Rows.Count || datarow == -1 || _area.RowIndexes.IndexOf(targetRange.Row) == -1)
            {
                var newrow = _area.DataTable.NewRow();
                foreach (DataColumn column in _area.DataTable.Columns)
                {
                    // Columns that refuse nulls get a placeholder so that Rows.Add does not fail
                    // on the constraint: the current time for DateTime columns and 0 otherwise.
                    if (!column.AllowDBNull)
                    {
                        if (column.DataType == typeof (DateTime))
                        {
                            newrow[column] = DateTime.Now;
                        }
                        else
                        {
                            newrow[column] = 0;
                        }
                    }
                }

                _area.DataTable.Rows.Add(newrow);
                _area.RowIndexes.Add(targetRange.Row);

                // The new row is the last one, so its index replaces whatever the offset
                // arithmetic produced.
                datarow = _area.DataTable.Rows.Count - 1;
            }

            UpdateTableValue(targetRange.Value, skipErrors, datacolumn, datarow);


            // Columns listed in FormulaBasedColumns are filled by sheet formulas that may depend
            // on the edited cell, so their current values in the same sheet row are read back into
            // the table too. A name not found in the table, or one beyond the mapped columns, is
            // skipped.
            foreach (var columnname in _area.FormulaBasedColumns)
            {
                var index = _area.DataTable.Columns.IndexOf(columnname);

                if (index >= 0 && _area.ColumnIndexes.Count > index)
                {
                    var rcolumn = _area.ColumnIndexes[index];
                    var v = targetRange.Worksheet.Cells[targetRange.Row, rcolumn].Value;
                    UpdateTableValue(v, skipErrors, index, datarow);
                }
            }
        }

        /// <summary>
        /// Writes one value into the table. If the assignment throws, for instance on a conversion
        /// the column rejects, the error is rethrown unless skipErrors is set. When skipErrors is
        /// set, the previous value is written back and the edit is dropped without notice.
        /// </summary>
        private void UpdateTableValue(object newValue, bool skipErrors, int datacolumn, int datarow)
        {
            var oldValue = _area.DataTable.Rows[datarow][datacolumn];
            try
            {
                _area.DataTable.Rows[datarow][datacolumn] = newValue;
            }
            catch (Exception ex)
            {
                if (!skipErrors)
                {
                    throw ex;
                }
                _area.DataTable.Rows[datarow][datacolumn] = oldValue;
            }
        }

        /// <summary>
        /// Draws the area into outputAddress on outputSheet. Only a Rerun executes strSql with the
        /// parameters and replaces DataTable; any other refresh type reuses the existing table. The
        /// run state is recorded every time, so CheckAreaNeedsRunning can compare against it later.
        /// </summary>
        public void OutputResults(SqlAreaRefreshType refreshType, Worksheet outputSheet,
            string outputAddress, string ConnectionString, string strSql, object[,] parameters)
        {
            _area.OutputRange = outputSheet.EvaluateRange(outputAddress);

            if (refreshType == SqlAreaRefreshType.Rerun)
            {
                _area.DataTable = QueryTable.ExecuteSql(ConnectionString, strSql, parameters);
                if (_area.OutputRowCount != null)
                {
                    _area.OutputRowCount.Value = _area.DataTable.Rows.Count;
                }
            }


            // CheckAreaNeedsRunning compares these three values on its next call.
            _area.HasRun = true;
            _area.LastRunParameters = GetParametersKey(parameters);
            _area.LastRunRowOffset = _area.RowOffset;

            if (_area.OutputRange != null && _area.OutputRange.IsValid)
            {
                // The maps are rebuilt from scratch because the output range may have moved or
                // changed size since the last draw.
                _area.ColumnIndexes = new List<int>();
                _area.RowIndexes = new List<int>();

                foreach (Model.Range c in _area.OutputRange)
                {
                    if (!_area.ColumnIndexes.Contains(c.Column))
                    {
                        _area.ColumnIndexes.Add(c.Column);
                    }

                    if (!_area.RowIndexes.Contains(c.Row))
                    {
                        // Sheet rows are mapped only while table rows remain, so range rows beyond
                        // the data stay unmapped. For example, with RowOffset 0, a three-row range
                        // over a two-row table leaves the third row at index -1, and its cells are
                        // cleared to an empty string.
                        if (_area.RowIndexes.Count < _area.DataTable.Rows.Count)
                        {
                            _area.RowIndexes.Add(c.Row);
                        }
                    }

                    var datarow = _area.RowIndexes.IndexOf(c.Row) + _area.RowOffset;
                    var datacolumn = _area.ColumnIndexes.IndexOf(c.Column);

                    // Cells in formula-based columns are never overwritten, whether or not data
                    // exists for them, so their sheet formulas survive each redraw.
                    var formulaBased = false;
                    if (datacolumn != -1 && _area.DataTable.Columns.Count > datacolumn)
                    {
                        formulaBased = _area.FormulaBasedColumns.Contains(_area.DataTable.Columns[datacolumn].ColumnName);
                    }


                    if (datarow != -1 && _area.DataTable.Rows.Count > datarow &&
                        _area.DataTable.Columns.Count > datacolumn)
                    {
                        if (!formulaBased)
                        {
                            c.Value = _area.DataTable.Rows[datarow][datacolumn];
                        }
                    }
                    else
                    {
                        if (!formulaBased)
                        {
                            c.Value = "";
                        }
                    }
                }
            }

            // After a rerun, when UpdateTableSql names a table, that table's schema is read with
            // key information. Columns the database reports as read-only are locked in the
            // DataTable, and key column names are collected into KeyColumns, which is cleared
            // first so that keys from an earlier run do not remain.
            if (refreshType == SqlAreaRefreshType.Rerun)
            {
                _area.KeyColumns.Clear();
                if (!String.IsNullOrEmpty(_area.UpdateTableSql))
                {
                    using (var schemaconn = new OleDbConnection(_area.ConnectionString))
                    {
                        using (var schemadapt = new OleDbDataAdapter())
                        {
                            schemadapt.SelectCommand = new OleDbCommand();
                            schemadapt.SelectCommand.CommandText = _area.UpdateTableSql;
                            // With TableDirect, the command text is taken as a table name rather
                            // than as a SQL statement.
                            schemadapt.SelectCommand.CommandType = CommandType.TableDirect;
                            schemadapt.SelectCommand.Connection = schemaconn;
                            schemaconn.Open();

                            using (
                                var reader = schemadapt.SelectCommand.ExecuteReader(CommandBehavior.KeyInfo)
                                )
                            {
                                DataTable schemaTable = reader.GetSchemaTable();
                                foreach (DataRow row in schemaTable.Rows)
                                {
                                    var columnname = row["ColumnName"].ToString();
                                    var isreadonly = (bool) row["IsReadOnly"];
                                    var iskey = (bool) row["IsKey"];

                                    // Schema columns absent from the query result are ignored.
                                    if (_area.DataTable.Columns.Contains(columnname))
                                    {
                                        _area.DataTable.Columns[columnname].ReadOnly = isreadonly;

                                        if (iskey)
                                        {
                                            _area.KeyColumns.Add(columnname);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes pending DataTable changes to the database. The OleDbCommandBuilder derives the
        /// insert, update and delete commands from the adapter's select command. That command is
        /// the area's own SQL, or the table named by UpdateTableSql when that is set.
        /// </summary>
        public void SubmitChanges(Worksheet postUpdateSheet, string strPostUpdateSQL, string postParametersAddress,
            object[,] parameters, System.Action calculateAction)
        {
            using (var sqlconn = new OleDbConnection(_area.ConnectionString))
            using (var sqladapt = new OleDbDataAdapter())
            using (var sqlbuilder = new OleDbCommandBuilder(sqladapt))
            {
                if (String.IsNullOrEmpty(_area.UpdateTableSql))
                {
                    sqladapt.SelectCommand = new OleDbCommand(_area.SQL, sqlconn);
                }
                else
                {
                    sqladapt.SelectCommand = new OleDbCommand();
                    sqladapt.SelectCommand.CommandText = _area.UpdateTableSql;
                    sqladapt.SelectCommand.CommandType = CommandType.TableDirect;
                    sqladapt.SelectCommand.Connection = sqlconn;
                }

                sqlconn.Open();

                if (!String.IsNullOrEmpty(_area.UpdateTableSql))
                {
                    // Errors are recorded on the failing rows instead of aborting the batch, so
                    // every row is attempted. Rows that failed keep their Modified state and are
                    // picked up by GetChanges below.
                    sqladapt.ContinueUpdateOnError = true;

                    sqladapt.Update(_area.DataTable);

                    // Modified rows that updated nothing are inserted as new rows
                    DataTable modified = _area.DataTable.GetChanges(DataRowState.Modified);
                    if (modified != null)
                    {
                        foreach (DataRow row in modified.Rows)
                        {
                            // An update that affects zero rows found no matching database row.
                            // Clearing the change state and marking the row Added makes the
                            // builder send an insert for it instead.
                            var count = sqladapt.Update(new[] {row});
                            if (count == 0)
                            {
                                row.AcceptChanges();
                                row.SetAdded();
                                sqladapt.Update(new[] {row});
                            }
                        }
                    }
                }
                else
                {
                    sqladapt.Update(_area.DataTable);
                }
            }

            // The parameters argument is used only to rerun the area query into its existing
            // output range, using the area's own connection string and SQL, between the two runs
            // of the post-update statement.
            if (!String.IsNullOrEmpty(strPostUpdateSQL))
            {
                RunPostProc(postUpdateSheet, strPostUpdateSQL, postParametersAddress);

                OutputResults(SqlAreaRefreshType.Rerun, _area.OutputRange.Worksheet, _area.OutputRange.GetAddress(), 
                    _area.ConnectionString, _area.SQL, parameters);

                //Area output has been refreshed by the outputResults but the parameters are based
                //on the updated data so refresh the calc to ensure the parameters are also updated
                calculateAction();

                // Now re-run post proc with new values
                RunPostProc(postUpdateSheet, strPostUpdateSQL, postParametersAddress);
            }
        }

        /// <summary>
        /// Executes the post-update SQL. Parameter values are read from the cells at
        /// postParametersAddress, in the range's enumeration order, into a single-column array.
        /// With no address, the statement runs with null parameters.
        /// </summary>
        private void RunPostProc(Worksheet postUpdateSheet, string strPostUpdateSQL, string postParametersAddress)
        {
            object[,] postparameters = null;
            if (!String.IsNullOrEmpty(postParametersAddress))
            {
                var postparaRange = postUpdateSheet.EvaluateRange(postParametersAddress);
                postparameters = new object[postparaRange.Count, 1];
                var index = 0;
                foreach (var p in postparaRange)
                {
                    postparameters[index++, 0] = p.Value;
                }
            }

            QueryTable.ExecuteSql(_area.ConnectionString, strPostUpdateSQL, postparameters);
        }

        /// <summary>
        /// Fills each command parameter from the source row's column of the same name, or with
        /// DBNull when the table has no such column.
        /// </summary>
        private static void SetupParameters(OleDbCommand command, DataTable sourcetable, DataRow sourcerow)
        {
            foreach (OleDbParameter param in command.Parameters)
            {
                if (sourcetable.Columns.Contains(param.ParameterName))
                {
                    param.Value = sourcerow[param.ParameterName];
                }
                else
                {
                    param.Value = DBNull.Value;
                }
            }
        }

        /// <summary>
        /// Returns the SqlArea for the formula cell at formulaPoint, creating and registering one
        /// on first use. Lookup and insert both happen under a lock on the workbook's SQLAreas, so
        /// two concurrent callers for the same cell share a single area.
        /// </summary>
        public static SqlArea GetArea(Workbook book, string sheet, Point formulaPoint)
        {
            var range = book.Worksheets[sheet].Cells[formulaPoint];
            lock (book.SQLAreas)
            {
                SqlArea area = null;
                if (book.SQLAreas.Contains(range))
                {
                    area = book.SQLAreas[range];
                }
                else
                {
                    area = new SqlArea(range);
                    book.SQLAreas.Add(area);
                }

                return area;
            }
        }

        /// <summary>
        /// A forced refresh, an area that has never run, or any change in the parameter key reruns
        /// the query. A changed row offset on its own only redraws from the existing table.
        /// Anything else needs no work.
        /// </summary>
        public static SqlAreaRefreshType CheckAreaNeedsRunning(SqlArea area, bool bnRefreshFlag, object[,] parameters)
        {
            if (bnRefreshFlag || !area.HasRun)
            {
                return SqlAreaRefreshType.Rerun;
            }
            else
            {
                if (area.LastRunParameters != GetParametersKey(parameters))
                {
                    return SqlAreaRefreshType.Rerun;
                }

                if (area.LastRunRowOffset != area.RowOffset)
                {
                    return SqlAreaRefreshType.Redraw;
                }
            }

            return SqlAreaRefreshType.None;
        }

        /// <summary>
        /// Flattens the parameter array into a comparison string by appending "^" and each non-null
        /// value's ToString, in row-major order. For example, {{1},{"x"}} gives "^1^x". A null
        /// array, or one holding only nulls, gives an empty string.
        /// </summary>
        private static string GetParametersKey(object[,] parameters)
        {
            var key = "";
            if (parameters != null)
            {
                var ubound1 = parameters.GetUpperBound(0);
                var ubound2 = parameters.GetUpperBound(1);
                for (var i = parameters.GetLowerBound(0); i <= ubound1; i++)
                {
                    for (var j = parameters.GetLowerBound(1); j <= ubound2; j++)
                    {
                        var v = parameters[i, j];
                        if (v != null)
                        {
                            key += "^" + parameters[i, j].ToString();
                        }
                    }
                }
            }

            return key;
        }

        /// <summary>
        /// Sends each cell of targetRange to the first area whose valid output range is on the same
        /// worksheet and contains that cell; cells outside every area are ignored. Because
        /// skipErrors is false, a value the table column rejects propagates to the caller.
        /// </summary>
        public static void CheckEditedCell(Workbook book, Model.Range targetRange)
        {
            foreach (Model.Range target in targetRange)
            {
                var area = book.SQLAreas.FirstOrDefault(area1 => area1.OutputRange != null && area1.OutputRange.IsValid &&
                                                                 area1.OutputRange.Worksheet == target.Worksheet &&
                                                                 area1.OutputRange.ContainsPoint(target.Location));
                if (area != null)
                {
                    var areaController = new SQLAreaController(area);
                    areaController.ValueChanged(target, false);
                }
            }
        }
    }
}
