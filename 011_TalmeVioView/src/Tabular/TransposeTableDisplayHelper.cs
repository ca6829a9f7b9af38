using System.Collections.Generic;
using System.Drawing;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Model;

namespace TalmeVio.View.Tabular;

/// <summary>
/// Created from the TableDisplay class to handle the display of
/// transpose view queries
/// </summary>
/// <remarks>This class is only called from a <see cref="Table"/><seealso cref="Table.CreateTableDisplayHelper"/></remarks>
internal class TransposeTableDisplayHelper : TableDisplayHelper
{
    internal TransposeTableDisplayHelper(Table tbl, Worksheet sheet)
        : base(tbl, sheet)
    {
    }

    /// <summary>
    /// In a transform view we want the column values to be written as rows.
    /// As we are filling columns working over rows, this is the same as just
    /// creating an array of the correct size, ie reverse x,y.
    /// </summary>
    /// <param name="colCount">Number of columns</param>
    /// <param name="rowCount">Number of rows</param>
    /// <returns>the value array with the dimensions reversed</returns>
    protected override object[,] CreateValueArray(int colCount, int rowCount)
    {
        // The first index is the source column (the sheet row) and the second is the source row
        // (the sheet column).
        return new object[colCount, rowCount];
    }

    internal override object[,] GetValuesToInsert(List<RowsetColumn> columns, List<object[]> rows)
    {
        int ypt;
        int ymax;
        object[,] TabData;
        GetInsertLayout(columns, rows, out ypt, out ymax, out TabData);

        int tableRow = 0;

        // write the columns first, as rows
        if (WriteHeaders)
        {
            // ymax bounds the first array dimension, so columns beyond the layout's limit are
            // dropped.
            for (int TabCol = 0; TabCol < columns.Count && TabCol < ymax; TabCol++)
            {
                string s = columns[TabCol].Caption;
                // A caption beginning with "=" would be read as a formula, so that cell is left
                // empty.
                if (!string.IsNullOrEmpty(s) && s[0] == '=')
                {
                    // dont write a caption that starts with "="
                    TabData[TabCol, tableRow] = null;
                }
                else
                {
                    // The apostrophe forces the caption to be stored as text.
                    TabData[TabCol, tableRow] = "'" + s;
                }
            }
            tableRow++;
        }

        foreach (object[] rowdata in rows)
        {
            // stop when we reach the bottom
            if (tableRow >= ypt)
                break;

            for (int TabCol = 0; TabCol < rowdata.Length && TabCol < ymax; TabCol++)
            {
                TabData[TabCol, tableRow] = rowdata[TabCol];
            }

            tableRow += 1;
        }

        return TabData;
    }

    /// <summary>
    /// Cell formats are arranged per source row and column, so they are not applied to the
    /// transposed layout.
    /// </summary>
    public override void ApplyCellFormats(Rectangle rectData, List<string[]> cellFormats)
    {
    }
}
