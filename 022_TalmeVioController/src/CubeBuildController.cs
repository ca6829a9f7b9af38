/*
 * Checks a cube database whose data source is a worksheet table. CheckFields compares the
 * builder's required field names with the table's header text, or with its field-name map when
 * there are no headers. CheckExtendedRange walks the rows below the table and grows the range
 * while every required column is filled. Both cast DataSource to WorksheetTable, so any other data
 * source type throws InvalidCastException.
 */
namespace TalmeVio.Controller
{
    using TalmeVio.Model;
    using TalmeVio.Model.CubeDefinition;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Provides functionality to check the database definitions are valid, and to build cubes from databases.
    /// </summary>
    public class CubeBuildController
    {
        readonly ISpreadsheetCubeBuilder _cubeBuilder;

        public Database Database { get; private set; }

        public CubeBuildController(Database db, ISpreadsheetCubeBuilder cubeBuilder = null)
        {
            Database = db;
            // The builder is taken from the ServiceProvider when none is passed.
            _cubeBuilder = cubeBuilder ?? ServiceProvider.Current.GetInstance<ISpreadsheetCubeBuilder>();
        }

        public bool CheckFields(out IEnumerable<string> MissingFields)
        {
            IEnumerable<string> currentFields;

            var requiredFields = _cubeBuilder.GetRequiredFields(Database.Cube, true, true);
            var tbl = (WorksheetTable)Database.DataSource;
            if (tbl.HasHeaders)
            {
                // Only non-empty header cells count; without headers, field names come from map
                // entries whose column lies inside the table's column span.
                currentFields = (from cell in tbl.HeaderRange where cell.ValueType != CellValueTypes.Empty select(cell.Value.ToString()));
            } 
            else
            {
                currentFields = from col in Enumerable.Range(tbl.TableRange.Column, tbl.TableRange.ColumnCount)
                                join pair in tbl.FieldNameMap on col equals pair.Value
                                select (pair.Key);
            }

            currentFields = currentFields.ToArray();
            // The array avoids re-reading the header range for each lookup. MissingFields stays a
            // deferred query that is evaluated again whenever it is enumerated.
            MissingFields = requiredFields.Where(f => !currentFields.Contains(f));
            return !MissingFields.Any();
        }

        public bool CheckExtendedRange(out Range newRange)
        {
            var requiredFields = _cubeBuilder.GetRequiredFields(Database.Cube, true, false);
            var tbl = (WorksheetTable)Database.DataSource;
            IEnumerable<int> reqCols;
            if (tbl.HasHeaders)
            {
                var reqColList = new List<int>();
                foreach (var cell in tbl.HeaderRange)
                {
                    if (cell.ValueType != CellValueTypes.Empty && requiredFields.Contains(cell.Value.ToString()))
                        reqColList.Add(cell.Column);
                }
                reqCols = reqColList;
            }
            else
            {
                // A required field missing from the map throws KeyNotFoundException here.
                reqCols = requiredFields.Select(f => tbl.FieldNameMap[f]);
            }

            int tblLastRow = tbl.TableRange.Row + tbl.TableRange.RowCount - 1;
            int extFirstRow = tblLastRow + 1;

            // No row exists after the table, so there is nothing to extend.
            if (extFirstRow >= tbl.TableRange.Worksheet.Cells.RowCount)
            {
                newRange = null;
                return false;
            }

            int tblFirstCol = tbl.TableRange.Column;
            int tblLastCol = tblFirstCol + tbl.TableRange.ColumnCount - 1;

            // Taking the max keeps at least one row to read even when the used range ends inside
            // the table.
            int usedLastRow = Math.Max(extFirstRow, tbl.TableRange.Worksheet.UsedRange.Row + tbl.TableRange.Worksheet.UsedRange.RowCount - 1);

            // If the value isn't a two-dimensional array, lookAheadArray is null and no rows are
            // added.
            var lookAheadArray = tbl.TableRange.Worksheet.Cells[extFirstRow, tblFirstCol, usedLastRow, tblLastCol].Value as object[,];

            int newRows = 0;

            if (lookAheadArray != null)
            {
                int firstIndex0 = lookAheadArray.GetLowerBound(0);
                int lastIndex0 = lookAheadArray.GetUpperBound(0);
                int firstIndex1 = lookAheadArray.GetLowerBound(1);

                bool rowContinue = true;

                for (int i0 = firstIndex0; i0 <= lastIndex0; ++i0)
                {
                    foreach (var reqCol in reqCols)
                    {
                        // Shifts a sheet column to an array index. E.g. a table starting at column
                        // 3 with a lower bound of 1 maps column 5 to index 3. One empty required
                        // cell stops the scan at that row.
                        if (lookAheadArray[i0, (firstIndex1 - tblFirstCol) + reqCol] == null)
                        {
                            rowContinue = false;
                            break;
                        }
                    }

                    if (!rowContinue)
                        break;

                    ++newRows;
                }
            }

            // E.g. a table on rows 5–14 where rows 15 and 16 are fully filled and row 17 has a gap
            // gives newRows 2 and a range covering rows 5–16.
            int newLastRow = tblLastRow + newRows;

            if (newLastRow > tblLastRow)
            {
                newRange = tbl.TableRange.Worksheet.Cells[tbl.TableRange.Row, tbl.TableRange.Column, newLastRow, tbl.TableRange.Column + tbl.TableRange.ColumnCount - 1];
                return true;
            }
            else
            {
                newRange = null;
                return false;
            }
        }
    }
}
