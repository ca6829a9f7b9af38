/*
 * Turns a two-dimensional table held in a variable into member names or grouped selections. The
 * table's first row is the header row. GetRowset reads the headers. GetFilteredRowset keeps only
 * the data rows whose cells match the value sets in ColumnFilters. GetMembers and GetSelections
 * then read the member column, and the output column, of those rows. Row and column positions are
 * real array indices, offset by the table's own lower bounds. WriteXml and ReadXml save and
 * restore the variables and filters inside a "tablefilter" element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TalmeVio.Resources;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
    public class TableFilterSelectionItem : CustomSelectionItem
    {
        public TableFilterSelectionItem()
        {
            // Filter keys are matched case-insensitively under the current culture, the same rule
            // GetColumnIndex uses for headers, so a key "region" applies to a header "Region".
            ColumnFilters = new Dictionary<string, IVariable<object[]>>(StringComparer.CurrentCultureIgnoreCase);
            // Sorting is off unless a stored or assigned variable says otherwise.
            SortAlphabetically = new BoolVariable(false);
        }

        public override Report Report => null;

        /// <summary>
        /// The clone gets its own ColumnFilters dictionary, but through CopyFrom it shares every
        /// variable object with the source.
        /// </summary>
        public override CustomSelectionItem Clone()
        {
            TableFilterSelectionItem clone = new TableFilterSelectionItem();
            clone.CopyFrom(this);
            return clone;
        }

        public IVariable<object[,]> DataTable { get; set; }

        public IVariable<string> MemberColumnName { get; set; }
        public IVariable<string> OutputColumnName { get; set; }
        public Dictionary<string, IVariable<object[]>> ColumnFilters { get; private set; }
        public IVariable<bool> SortAlphabetically { get; set; }


        /// <summary>
        /// Assigns variable references rather than duplicating them. The filter dictionary is
        /// cleared first because Add throws when a key is already present.
        /// </summary>
        internal void CopyFrom(TableFilterSelectionItem src)
        {
            DataTable = src.DataTable;
            MemberColumnName = src.MemberColumnName;
            OutputColumnName = src.OutputColumnName;
            SortAlphabetically = src.SortAlphabetically;
            ColumnFilters.Clear();
            foreach (var kvp in src.ColumnFilters)
            {
                ColumnFilters.Add(kvp.Key, kvp.Value);
            }
        }

        public override string GetCaption()
        {
            return TextResources.GetString("TableFilterSelectionItem");
        }
        public override string ToString()
        {
            return GetCaption();
        }

        /// <summary>
        /// True only when an output column is named and its name differs from the member column by
        /// ordinal, case-sensitive comparison. For example, member "City" with output "Country"
        /// gives true, output "City" gives false, and output "city" gives true.
        /// </summary>
        public override bool UseSelections
        {
            get
            {
                if (!OutputColumnName.Value.IsNullOrEmpty() &&
                     OutputColumnName.Value != MemberColumnName.Value)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Finds the first header that equals colName ignoring case and throws
        /// InvalidOperationException when none matches. The zero-based header position is converted
        /// to an array column index by adding the column lower bound. For example, a table with
        /// lower bound 1 and the header in position 2 gives index 3.
        /// </summary>
        private int GetColumnIndex(string[] columns, object[,] data, string colName)
        {
            // Use a case insentive compare to find the column in the list.
            int columnIndex = -1;
            for (int i = 0; i < columns.Length; i++)
            {
                if (string.Equals(columns[i], colName, StringComparison.CurrentCultureIgnoreCase))
                {
                    columnIndex = i;
                    break;
                }
            }

            if (columnIndex == -1)
            {
                throw new InvalidOperationException("Could not find column " + colName);
            }
            columnIndex += data.GetLowerBound(1);
            return columnIndex;
        }
        /// <summary>
        /// Returns one string per filtered row, in row order, keeping duplicates. A null cell
        /// yields a null entry.
        /// </summary>
        public override IList<string> GetMembers()
        {
            var (columns, data, rows) = GetFilteredRowset();

            int colIndex = GetColumnIndex(columns, data, MemberColumnName.Value);
            List<string> strs = new List<string>();
            foreach (int i in rows)
            {
                strs.Add(CellDataToString(data[i, colIndex]));
            }
            if (SortAlphabetically.Value)
            {
                strs.Sort(StringComparer.CurrentCultureIgnoreCase);
            }
            return strs;
        }

        /// <summary>
        /// Groups the filtered rows by their output column value. Each group becomes an
        /// AggregateMember whose Dimension holds the distinct member captions seen in that group.
        /// For example, rows (A,X), (B,X), (A,Y), (A,X) give X with [A, B] and Y with [A]. Groups
        /// appear in first-seen order unless sorting is on.
        /// </summary>
        public override IList<SelectionItem> GetSelections()
        {
            var (columns, data, rows) = GetFilteredRowset();

            int memColIndex = GetColumnIndex(columns, data, MemberColumnName.Value);
            int outColIndex = GetColumnIndex(columns, data, OutputColumnName.Value);

            List<AggregateMember> aggMembers = new List<AggregateMember>();
            foreach (int i in rows)
            {
                var memberCap = CellDataToString(data[i, memColIndex]);
                var outputCap = CellDataToString(data[i, outColIndex]);
                // Rows with a null member cell are skipped entirely. A null output cell still
                // forms its own group with a null caption.
                if (memberCap != null)
                {
                    // Group captions are matched with ordinal ==, so "x" and "X" form separate
                    // groups even though the sort ignores case.
                    AggregateMember am = aggMembers.FirstOrDefault(a => a.Caption == outputCap);
                    if (am == null)
                    {
                        am = new AggregateMember
                        {
                            Caption = outputCap,
                            Dimension = new Dimension(),
                        };
                        aggMembers.Add(am);
                    }

                    // Stops a member that repeats within one group from being added twice.
                    if (!am.Dimension.MemberSelections.Any(s => s.Item.Caption == memberCap))
                    {
                        am.Dimension.MemberSelections.Add(new MemberSelection(
                            new Member { Caption = memberCap }, MemberSelectionType.Member, 0));
                    }
                }
            }

            if (SortAlphabetically.Value)
            {
                aggMembers.Sort((x, y) =>
                     StringComparer.CurrentCultureIgnoreCase.Compare(x.Caption, y.Caption));
            }
            return aggMembers.Cast<SelectionItem>().ToList();
        }

        /// <summary>
        /// Returns the whole header row, unaffected by the column filters.
        /// </summary>
        public string[] GetColumns()
        {
            var (columns, _) = GetRowset();
            return columns;
        }


        /// <summary>
        /// The row at the first-dimension lower bound is taken as the headers. Each header cell is
        /// converted with ToString, and a null cell stays a null header. The returned array still
        /// contains that header row.
        /// </summary>
        private (string[] columns, object[,] data) GetRowset()
        {
            object[,] dataTable = DataTable.Value;
            int rowIndex = dataTable.GetLowerBound(0);
            int colIndex = dataTable.GetLowerBound(1);

            string[] columns = new string[dataTable.GetUpperBound(1) - colIndex + 1];
            for (int i = 0; i < columns.Length; i++)
            {
                columns[i] = CellDataToString(dataTable[rowIndex, colIndex + i]);
            }
            return (columns, dataTable);
        }


        /// <summary>
        /// Data rows start one past the header row. Returned rows are actual first-dimension
        /// indices into data.
        /// </summary>
        private (string[] columns, object[,] data, IEnumerable<int> rows) GetFilteredRowset()
        {
            var (columns, data) = GetRowset();
            int rowIndex = data.GetLowerBound(0);
            int endrow = data.GetUpperBound(0);

            IEnumerable<int> rows;
            if (ColumnFilters.Count != 0)
            {
                // Create a list of filters, one for each column.
                // A null value in the list means no filter for that column.
                HashSet<string>[] filterList = new HashSet<string>[columns.Length];
                for (int i = 0; i < columns.Length; i++)
                {
                    // The null check matters because Dictionary.TryGetValue throws on a null key,
                    // and headers can be null.
                    if (columns[i] != null && ColumnFilters.TryGetValue(columns[i], out var filter))
                    {
                        // Drops null, boxed int and enum entries from the filter, then compares
                        // the rest as case-insensitive strings.
                        HashSet<string> filters = new HashSet<string>(
                            filter.Value.Where(IsValidFilterValue).Select(CellDataToString),
                            StringComparer.CurrentCultureIgnoreCase);

                        // A filter left empty after that leaves its column unfiltered instead of
                        // rejecting every row. For example, a filter holding only int values
                        // places no restriction on its column.
                        if (filters.Count > 0)
                        {
                            filterList[i] = filters;
                        }
                    }
                }

                int colIndex = data.GetLowerBound(1);

                // Check each row.
                List<int> goodRows = new List<int>();
                // A row is kept only if it passes every filtered column; within one column, any
                // listed value passes.
                for (int row = rowIndex + 1; row <= endrow; row++)
                {
                    bool filtersPass = true;
                    for (int i = 0; i < columns.Length; i++)
                    {
                        HashSet<string> filters = filterList[i];
                        if (filters != null)
                        {
                            // A null cell never passes a filter, because null values are removed
                            // from the filter set.
                            if (!filters.Contains(CellDataToString(data[row, colIndex + i])))
                            {
                                filtersPass = false;
                                break;
                            }
                        }
                    }
                    if (filtersPass)
                    {
                        goodRows.Add(row);
                    }
                }
                rows = goodRows;
            }
            else
            {
                // The count endrow - rowIndex is the number of data rows. For example, bounds 0..3
                // give Range(1, 3), that is rows 1, 2 and 3, and a header-only table gives an
                // empty range.
                rows = Enumerable.Range((rowIndex + 1), endrow - rowIndex);
            }
            return (columns, data, rows);
        }

        private bool IsValidFilterValue(object o)
        {
            if (o == null)
                return false;

            if (o is int)
                return false;

            if (o is Enum)
                return false;
            return true;
        }

        /// <summary>
        /// Null stays null instead of becoming an empty string, so an empty cell and an empty-text
        /// cell remain distinguishable.
        /// </summary>
        private static string CellDataToString(object o)
        { return o == null ? null : o.ToString(); }

        /// <summary>
        /// Null column-name and table variables are omitted, while SortAlphabetically is always
        /// written. The filters are written last.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("tablefilter");
            DataTable?.WriteXml(writer, "dataTable");
            MemberColumnName?.WriteXml(writer, "memberColumnName");
            OutputColumnName?.WriteXml(writer, "outputColumnName");
            SortAlphabetically.WriteXml(writer, "sortAlpha");

            WriteColumnFilters(writer);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes nothing when there are no filters. Otherwise each filter becomes a columnFilter
        /// element carrying the column name as an attribute and its values as a "filterValues"
        /// variable.
        /// </summary>
        private void WriteColumnFilters(XmlWriter writer)
        {
            if (ColumnFilters.Count == 0)
                return;

            writer.WriteStartElement("columnFilters");
            foreach (var kvp in ColumnFilters)
            {
                writer.WriteStartElement("columnFilter");
                writer.WriteAttributeString("columnName", kvp.Key);
                kvp.Value.WriteXml(writer, "filterValues");
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Expects the reader on the tablefilter start tag and consumes the element through its end
        /// tag. Filters are cleared so that reading into a reused instance does not merge old
        /// entries. Other child elements are read as variables and assigned by name. Unknown names
        /// are ignored, and a variable of the wrong type becomes null through the as cast. A
        /// property with no element keeps its current value.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "tablefilter")
                throw new Exception("Unexpected Node");

            ColumnFilters.Clear();
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            reader.Read();
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "tablefilter":
                        reader.Read();
                        return;

                    case "columnFilters":
                        ReadColumnFilters(reader);
                        continue;

                    default:
                        {
                            if (ReadUnknownElement(reader) is IVariable v)
                            {
                                switch (v.Name)
                                {
                                    case "dataTable":
                                        DataTable = v as IVariable<object[,]>;
                                        break;
                                    case "memberColumnName":
                                        MemberColumnName = v as IVariable<string>;
                                        break;
                                    case "outputColumnName":
                                        OutputColumnName = v as IVariable<string>;
                                        break;
                                    case "sortAlpha":
                                        SortAlphabetically = v as IVariable<bool>;
                                        break;
                                }
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Works as a small state machine. A columnFilter start tag records the column name, a
        /// filterValues child records the values, and the matching end tag stores the pair only if
        /// both are present, then resets both. Assigning through the indexer means a repeated
        /// column name replaces the earlier filter, ignoring case.
        /// </summary>
        private void ReadColumnFilters(XmlReader reader)
        {
            if (reader.LocalName != "columnFilters")
                throw new Exception("Unexpected Node");

            ColumnFilters.Clear();
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();
            string columnName = null;
            IVariable<object[]> filterVariable = null;

            while (true)
            {
                switch (reader.LocalName)
                {
                    case "columnFilters":
                        reader.Read();
                        return;

                    case "columnFilter":
                        // IsStartElement separates the opening tag, which carries the attribute,
                        // from the closing tag, which commits the pair.
                        if (reader.IsStartElement())
                        {
                            columnName = reader.GetAttribute("columnName");
                        }
                        else
                        {
                            if (columnName != null && filterVariable != null)
                            {
                                ColumnFilters[columnName] = filterVariable;
                            }
                            columnName = null;
                            filterVariable = null;
                        }
                        reader.Read();
                        break;

                    default:
                        {
                            if (ReadUnknownElement(reader) is IVariable v)
                            {
                                if (v.Name == "filterValues")
                                {
                                    filterVariable = v as IVariable<object[]>;
                                }
                            }
                        }
                        break;
                }
            }
        }
    }
}
