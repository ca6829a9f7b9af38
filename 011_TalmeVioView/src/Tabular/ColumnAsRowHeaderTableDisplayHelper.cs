/*
 * Turns a rowset whose leading ColumnDisplayInfo.ColumnCount columns act as section keys into a
 * layout where each change of those keys writes header rows above the remaining data columns,
 * optionally closed by numeric subtotal rows. GetValuesToInsert must run first: it sets _isvalid,
 * rebuilds _tbl.ColumnDisplayInfo.ColumnDisplayValues keyed by output row index, and fills
 * _subtotalrows, and the other overrides read that state. When sectioning does not apply, most
 * overrides fall back to the TableDisplayHelper base or do nothing. The format-rectangle methods,
 * IsCustomRow, PostFillFormula and ApplyCellFormats use the recorded row indices to tell header,
 * subtotal and data rows apart on the sheet.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Model;

namespace TalmeVio.View.Tabular;

/// <summary>
/// Created from the TableDisplay class to handle the display of
/// view queries that wish the row header to be displayed as a column
/// </summary>
/// <remarks>This class is only called from a <see cref="Table"/><seealso cref="Table.CreateTableDisplayHelper"/></remarks>
internal class ColumnAsRowHeaderTableDisplayHelper : TableDisplayHelper
{
    /// <summary>
    /// Data columns only: the incoming columns with the leading section columns skipped, handed to
    /// the base class as the column set.
    /// </summary>
    private List<RowsetColumn> _columns;
    /// <summary>
    /// Output rows in sheet order: header rows, data rows trimmed of their section values, and
    /// subtotal rows; their indices are the keys used in ColumnDisplayValues and _subtotalrows.
    /// </summary>
    private List<object[]> _rows;
    /// <summary>
    /// Full column list as passed in, kept so the formatting lookups can reach the section columns'
    /// captions and field names.
    /// </summary>
    private List<RowsetColumn> _originalcolumns;
    /// <summary>
    /// Set only by Validate during GetValuesToInsert; the other overrides read it, so they reflect
    /// the most recent call.
    /// </summary>
    private bool _isvalid;
    /// <summary>
    /// Output row indices of subtotal rows, which ApplyCellFormats skips because they have no entry
    /// in the format list.
    /// </summary>
    private readonly HashSet<int> _subtotalrows = new();

    internal ColumnAsRowHeaderTableDisplayHelper(Table tbl, Worksheet sheet)
        : base(tbl, sheet)
    {
    }

    private void Validate(List<RowsetColumn> columns)
    {
        // Sectioning applies only when at least one column is a section column and at least one
        // data column remains; for example, 5 columns with ColumnCount 2 is valid, while
        // ColumnCount 5 is not.
        _isvalid = _tbl.ColumnDisplayInfo.ColumnCount > 0 && _tbl.ColumnDisplayInfo.ColumnCount < columns.Count;
    }

    internal override object[,] GetValuesToInsert(List<RowsetColumn> columns, List<object[]> rows)
    {
        // Cleared before validation so that an invalid layout leaves no stale subtotal indices
        // behind.
        _subtotalrows.Clear();
        Validate(columns);
        if (!_isvalid)
        {
            return base.GetValuesToInsert(columns, rows);
        }

        _originalcolumns = columns;
        // Rebuilt on each call; keys are output row indices of header rows and values are the
        // section column and value pairs shown on that row.
        _tbl.ColumnDisplayInfo.ColumnDisplayValues = new Dictionary<int, List<Table.ColumnDisplayInformation.ColumnDisplayValue>>();

        _columns = new(columns.Count - _tbl.ColumnDisplayInfo.ColumnCount);
        _rows = new(rows.Count * 2);

        _columns.AddRange(columns.Skip(_tbl.ColumnDisplayInfo.ColumnCount));

        // rowAdd tracks the output row index of the next row appended to _rows and serves as the
        // key for header and subtotal bookkeeping.
        int rowAdd = 0;
        // currentLine counts the data rows of the current section, which AddTotalRow needs to find
        // them at the end of _rows.
        int currentLine = 0;
        object[] prow = null;

        for (int i = 0; i < rows.Count; i++)
        {
            object[] row = rows[i];
            object[] sectionRow = row.Take(_tbl.ColumnDisplayInfo.ColumnCount).ToArray();
            // A new section starts on the first row, or when the comparison of the previous and
            // current section values reports a difference.
            if (prow == null || !IList.Equals(prow, sectionRow))
            {
                //add total row
                if (currentLine > 1 && _tbl.ColumnDisplayInfo.Subtotals.Enabled)
                {
                    // The previous section is closed with a subtotal before the new header is
                    // written; a section with a single data row gets none, since currentLine must
                    // exceed 1.
                    AddTotalRow(currentLine, row.Length, rowAdd);
                    rowAdd++;
                }

                string sectionHeader = null;
                string sectionHeaderSep = null;
                List<Table.ColumnDisplayInformation.ColumnDisplayValue> sectioHeaderValues = null;
                // Once one section column is shown, hasSection forces every later column to be
                // shown too, so with HideRepeatedValue a previous key (A, X) followed by (A, Y)
                // shows only Y, while (B, X) shows both.
                bool hasSection = false;

                for (int j = 0; j < _tbl.ColumnDisplayInfo.ColumnCount; j++)
                {
                    var val = sectionRow[j];

                    if (hasSection || !_tbl.ColumnDisplayInfo.HideRepeatedValue || prow == null || !Equals(prow[j], sectionRow[j]))
                    {
                        hasSection = true;

                        if (columns[j].DataType == DataTypes.DateTime)
                        {
                            // DateTime section values are converted before captioning so the
                            // caption is built from a date value.
                            val = ReaderHelper.GetDateTime(val);
                        }

                        string sectionCaption = TabularCaptionHelper.GetCaption(_currentCulture, val);
                        //In the case of missing caption, there is no need to incorporate the value by including a leading apostrophe
                        if (!string.IsNullOrEmpty(sectionCaption) && sectionCaption[0] == '\'')
                        {
                            // The apostrophe is stripped because each header cell gets one
                            // prefixed when it is written below.
                            sectionCaption = sectionCaption.Substring(1);
                        }

                        // With DisplayFieldName, a caption Region and a value North give the text
                        // Region - North.
                        string tuple = _tbl.ColumnDisplayInfo.DisplayFieldName ? columns[j].Caption + " - " +
                            sectionCaption : sectionCaption;

                        switch (_tbl.ColumnDisplayInfo.DisplayStyle)
                        {
                            case Table.ColumnDisplayInformation.DisplayStyles.Concat:
                                // Concat joins every shown column into one header text, for
                                // example Region - North, Type - A.
                                sectionHeader += sectionHeaderSep + tuple;
                                //separate with commas
                                sectionHeaderSep = ", ";
                                if (sectioHeaderValues == null)
                                    sectioHeaderValues = new List<Table.ColumnDisplayInformation.ColumnDisplayValue>();
                                sectioHeaderValues.Add(new(columns[j], val));
                                break;

                            case Table.ColumnDisplayInformation.DisplayStyles.Columns:
                                //we need to create the line and add the header
                                List<Table.ColumnDisplayInformation.ColumnDisplayValue> _values = new();
                                _values.Add(new(columns[j], val));
                                // Columns style writes one single-cell header row per shown
                                // section column, each with its own ColumnDisplayValues entry.
                                _rows.Add(new object[] { "'" + tuple });
                                _tbl.ColumnDisplayInfo.ColumnDisplayValues.Add(rowAdd, _values);
                                rowAdd++;
                                break;

                            case Table.ColumnDisplayInformation.DisplayStyles.Rows:
                                if (sectioHeaderValues == null)
                                {
                                    sectioHeaderValues = new();
                                    // Rows style writes one header row ColumnCount wide, holding
                                    // each shown column at its own position j; the row is created
                                    // when the first shown column is reached.
                                    _rows.Add(new object[_tbl.ColumnDisplayInfo.ColumnCount]);
                                }
                                // as width is ColumnCount
                                _rows[_rows.Count - 1][j] = "'" + tuple;
                                sectioHeaderValues.Add(new(columns[j], val));
                                break;

                            default:
                                // Any display style other than the three handled here throws.
                                throw new NotImplementedException();
                        }
                    }
                }

                if (_tbl.ColumnDisplayInfo.DisplayStyle == Table.ColumnDisplayInformation.DisplayStyles.Concat)
                {
                    // The Concat header row is written once, after all section columns have been
                    // joined.
                    _rows.Add(new object[] { "'" + sectionHeader });
                    _tbl.ColumnDisplayInfo.ColumnDisplayValues.Add(rowAdd, sectioHeaderValues);
                    rowAdd++;
                }
                else if (_tbl.ColumnDisplayInfo.DisplayStyle == Table.ColumnDisplayInformation.DisplayStyles.Rows)
                {
                    // The Rows-style header row was already appended inside the loop, so only its
                    // bookkeeping and the index advance remain.
                    _tbl.ColumnDisplayInfo.ColumnDisplayValues.Add(rowAdd, sectioHeaderValues);
                    rowAdd++;
                }

                // The new section key becomes the comparison base and the data row counter
                // restarts.
                prow = sectionRow;
                currentLine = 0;
            }

            var newrow = CreateSectionlessRow(row.Length);

            //take out the section fields
            Array.Copy(row, _tbl.ColumnDisplayInfo.ColumnCount, newrow, 0, newrow.Length);

            // Each data row advances both the output index and the size of its section.
            _rows.Add(newrow);
            rowAdd++;
            currentLine++;
        }

        //add total row for the last section
        if (currentLine > 1 && _tbl.ColumnDisplayInfo.Subtotals.Enabled)
        {
            // rows is non-empty here, because currentLine can exceed 1 only after the loop has
            // run; the last input row's length sets the subtotal width.
            AddTotalRow(currentLine, rows[rows.Count - 1].Length, rowAdd);
            rowAdd++;
        }

        return base.GetValuesToInsert(_columns, _rows);
    }

    private void AddTotalRow(int currentLine, int rowLength, int rowAdd)
    {
        // The last currentLine rows of _rows are the current section's data rows, since a subtotal
        // is added before the next header is written.
        var modifiableRows = _rows.TakeLast(currentLine).ToArray();
        var totalRow = CreateSectionlessRow(rowLength);

        for (int j = 0; j < totalRow.Length; j++)
        {
            // QueryColumns is offset by ColumnCount because totalRow holds only the data columns.
            if (_tbl.QueryColumns[_tbl.ColumnDisplayInfo.ColumnCount + j].DataType == DataTypes.Numeric)
            {
                // Only boxed double values are summed and other entries are skipped, so 1.5, null
                // and 2.0 give 3.5; non-numeric columns stay null.
                totalRow[j] = modifiableRows.Where(sr => sr[j] is double).Select(sr => (double)sr[j]).Sum();
            }
        }

        _rows.Add(totalRow);
        // rowAdd is the index this row takes in _rows; the caller advances it afterwards.
        _subtotalrows.Add(rowAdd);
    }

    private object[] CreateSectionlessRow(int rowLength)
    {
        // Width excludes the section columns, for example 7 values with ColumnCount 2 give 5.
        return new object[rowLength - _tbl.ColumnDisplayInfo.ColumnCount];
    }

    /// <summary>
    /// When sectioning applies, the width is at least ColumnCount because a Rows-style header row
    /// is ColumnCount wide and can be wider than the data columns; 3 section columns with 2 columns
    /// passed give width 3.
    /// </summary>
    protected override int GetTableWidth(List<RowsetColumn> columns)
    {
        if (!_isvalid)
        {
            return base.GetTableWidth(columns);
        }

        //we have the section caption as the first column, so we need to remove the one that is used as text
        return Math.Max(columns.Count, _tbl.ColumnDisplayInfo.ColumnCount);
    }

    internal override void PostFillFormula(Point pt)
    {
        if (!_isvalid)
        {
            return;
        }

        // Each output row index that has header bookkeeping gets its first-column cell at pt
        // cleared, while data and subtotal rows are left untouched.
        for (int i = 0; i < _tbl.DataHeight; i++)
        {
            if (_tbl.ColumnDisplayInfo.ColumnDisplayValues.ContainsKey(i))
                _sheet.Cells[pt.Y + i, pt.X].ClearContents();
        }
    }

    /// <summary>
    /// Returns the display rectangles available for applying custom format for the input columnName
    /// If there are none available, it will return null rather than an empty collection
    /// </summary>
    /// <param name="columnName">the name identifying the matching column</param>
    /// <param name="rectData">the full data rectangle on the sheet</param>
    /// <param name="customrects">the returned collection of display rectangles</param>
    /// <returns>indicates if the display rectangles have been created</returns>
    public override bool TryGetCustomFormatRectangles(string columnName, Rectangle rectData, out IEnumerable<Rectangle> customrects)
    {
        if (!_isvalid)
        {
            customrects = null;
            return false;
        }

        List<Rectangle> everything = new();

        for (int i = 0; i < _tbl.ColumnDisplayInfo.ColumnCount; i++)
        {
            if (WildcardHelper.IsMatch(_originalcolumns[i].Caption, columnName, true))
            {
                string fieldname = _originalcolumns[i].FieldName;

                foreach (var column in _tbl.ColumnDisplayInfo.ColumnDisplayValues)
                {
                    // index is the position of the field within that header row's value list.
                    int index = column.Value.FindIndex(headInfo => headInfo.Column.FieldName == fieldname);
                    if (index > -1)
                    {
                        // Rows style marks one cell at offset index; the other styles mark the
                        // whole header row across the data width.
                        if (_tbl.ColumnDisplayInfo.DisplayStyle == Table.ColumnDisplayInformation.DisplayStyles.Rows)
                            everything.Add(new Rectangle(rectData.X + index, rectData.Y + column.Key, 1, 1));
                        else
                            everything.Add(new Rectangle(rectData.X, rectData.Y + column.Key, rectData.Width, 1));
                    }
                };
            }
        }

        // An empty result becomes null, so the method returns true only when at least one
        // rectangle was found.
        customrects = everything.Count == 0 ? null : everything;

        return customrects?.Any() ?? false;
    }

    /// <summary>
    /// Returns the display rectangles available for applying custom format for the input GridSliceHighlight
    /// If there are none available, it will return null rather than an empty collection
    /// </summary>
    /// <param name="highlight">the highlight identifying the match</param>
    /// <param name="rectData">the full data rectangle on the sheet</param>
    /// <param name="customrects">the returned collection of display rectangles</param>
    /// <returns>indicates if the display rectangles have been created</returns>
    public override bool TryGetCustomFormatRectangles(GridSliceHighlight highlight, Rectangle rectData, out IEnumerable<Rectangle> customrects)
    {
        if (!_isvalid)
        {
            customrects = null;
            return false;
        }

        List<Rectangle> everything = new();
        // Only a highlight with exactly one dimension and one member is handled; anything else
        // yields no rectangles.
        if (highlight.DimensionList.Count == 1 && highlight.MemberList.Count == 1)
        {
            string columnName = highlight.DimensionList[0];
            string valueName = highlight.MemberList[0];
            for (int i = 0; i < _tbl.ColumnDisplayInfo.ColumnCount; i++)
            {
                if (WildcardHelper.IsMatch(_originalcolumns[i].Caption, columnName, true))
                {
                    string fieldname = _originalcolumns[i].FieldName;

                    foreach (var column in _tbl.ColumnDisplayInfo.ColumnDisplayValues)
                    {
                        // Header entries with a null value never match; the others match when
                        // their text wildcard-matches the member name.
                        int index = column.Value.FindIndex(headInfo => headInfo.Column.FieldName == fieldname
                                                                       && headInfo.Value != null
                                                                       && WildcardHelper.IsMatch(headInfo.Value.ToString(), valueName, true));
                        if (index > -1)
                        {
                            if (_tbl.ColumnDisplayInfo.DisplayStyle == Table.ColumnDisplayInformation.DisplayStyles.Rows)
                                everything.Add(new Rectangle(rectData.X + index, rectData.Y + column.Key, 1, 1));
                            else
                                everything.Add(new Rectangle(rectData.X, rectData.Y + column.Key, rectData.Width, 1));
                        }
                    }
                }
            }
        }

        customrects = everything.Count == 0 ? null : everything;

        return customrects?.Any() ?? false;
    }

    public override bool IsCustomRow(int row)
    {
        if (!_isvalid)
        {
            return base.IsCustomRow(row);
        }

        // Header rows are the keys recorded in ColumnDisplayValues; subtotal rows are not reported
        // here.
        return _tbl.ColumnDisplayInfo.ColumnDisplayValues.ContainsKey(row);
    }

    public override void ApplyCellFormats(Rectangle rectData, List<string[]> cellFormats)
    {
        if (cellFormats == null)
            return;
        int idx = 0;
        int textOffset = _tbl.ColumnDisplayInfo.ColumnCount;
        // idx advances only over data rows, because cellFormats holds entries for data rows only.
        // A null entry still advances idx, so later formats stay on their own rows.
        for (int i = 0; i < rectData.Height; i++)
        {
            // Header and subtotal rows are skipped without using up a format entry.
            if (!IsCustomRow(i) && !_subtotalrows.Contains(i))
            {
                string[] row = cellFormats[idx];
                if (row != null)
                {
                    // Format entries are indexed by original column, so they start at textOffset
                    // and are shifted left by the same amount on the sheet; with 2 section
                    // columns, format index 3 lands at rectData.X + 1.
                    for (int j = textOffset; j < row.Length; j++)
                    {
                        string fmt = row[j];
                        if (fmt != null)
                        {
                            // A format that the sheet rejects is ignored, so the remaining cells
                            // are still formatted.
                            try
                            {
                                _sheet.Cells[rectData.Y + i, rectData.X + j - textOffset].NumberFormat = fmt;
                            }
                            catch
                            { }
                        }
                    }
                }
                idx++;
            }
        }
    }
}
