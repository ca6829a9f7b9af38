/*
 * Keeps the last grid of values read for a query, together with the filter and axis member lists
 * that label its rows and columns, and saves and restores both as XML. The static helpers reshape
 * object[,] grids and member lists when the layout changes. ReadXml walks the children of a
 * lastreaddata element and hands each known child to a reader expected to consume that whole
 * element, so the loop resumes on the next sibling. WriteXml emits the same element names and tags
 * every cell with its runtime type name, so ParseValueByType can rebuild the value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data
{
    public class LastReadData : SerialisableObject
    {
        /// <summary>
        /// A single shared instance: its lists and Data are the same objects for every caller that
        /// uses it.
        /// </summary>
        public static readonly LastReadData Empty = new LastReadData();
        
        public LastReadData()
        {
            FilterDimensions = new List<string>();
            FilterMembers = new List<string>();
            ColumnMembers = new List<MemberInfoList>();
            RowMembers = new List<MemberInfoList>();
        }

        public List<string> FilterDimensions { get; private set; }
        public List<string> FilterMembers { get; private set; }
        public List<MemberInfoList> ColumnMembers { get; private set; }
        public List<MemberInfoList> RowMembers { get; private set; }
        public object[,] Data { get; set; }
        
        /// <summary>
        /// Builds a newRows by newCols grid. Old cells before rowOffset and colOffset keep their
        /// index, and later ones shift by the size change, so growth opens space at the offset; the
        /// rectangle is then written there. Example: 3 old rows, newRows 5 and rowOffset 1 give a
        /// shift of 2, so old rows 0, 1 and 2 land at 0, 3 and 4, and a 2-row rectangle fills rows
        /// 1 and 2. With discardOldData or null oldData, only the rectangle is placed, on an
        /// all-null grid.
        /// </summary>
        public static object[,] MergeRectangle(object[,] oldData, object[,] rectangle, int rowOffset, int colOffset, int newRows, int newCols, bool discardOldData)
        {
            var merged = new object[newRows, newCols];

            if (!discardOldData && oldData != null)
            {
                int oldRows = oldData.GetLength(0);
                int oldCols = oldData.GetLength(1);
                int rowDelta = newRows - oldRows;
                int colDelta = newCols - oldCols;

                for (int r = 0; r < oldRows; r++)
                {
                    int targetRow = (r < rowOffset) ? r : r + rowDelta;
                    // Cells shifted outside the new bounds are dropped rather than throwing.
                    if (targetRow < 0 || targetRow >= newRows)
                        continue;

                    for (int c = 0; c < oldCols; c++)
                    {
                        int targetCol = (c < colOffset) ? c : c + colDelta;
                        if (targetCol < 0 || targetCol >= newCols)
                            continue;

                        merged[targetRow, targetCol] = oldData[r, c];
                    }
                }
            }

            // The rectangle is written after the old cells, so it wins wherever the two overlap;
            // parts beyond the new bounds are clipped.
            if (rectangle != null)
            {
                int rectRows = rectangle.GetLength(0);
                int rectCols = rectangle.GetLength(1);

                for (int r = 0; r < rectRows; r++)
                {
                    int targetRow = rowOffset + r;
                    if (targetRow < 0 || targetRow >= newRows)
                        continue;

                    for (int c = 0; c < rectCols; c++)
                    {
                        int targetCol = colOffset + c;
                        if (targetCol < 0 || targetCol >= newCols)
                            continue;

                        merged[targetRow, targetCol] = rectangle[r, c];
                    }
                }
            }

            return merged;
        }

        /// <summary>
        /// A negative offset is treated as 0, and count is cut to the rows that exist. If nothing
        /// is left to remove, the same array is returned rather than a copy. Example: 5 rows,
        /// offset 3 and count 4 trim count to 2 and keep rows 0 to 2; offset 7 makes count negative
        /// and returns data unchanged.
        /// </summary>
        public static object[,] RemoveRows(object[,] data, int offset, int count)
        {
            if (data == null) return null;

            int oldRows = data.GetLength(0);
            int cols = data.GetLength(1);

            if (offset < 0) offset = 0;
            if (offset + count > oldRows) count = oldRows - offset;
            if (count <= 0) return data;

            int newRows = oldRows - count;
            var result = new object[newRows, cols];

            for (int r = 0; r < oldRows; r++)
            {
                if (r >= offset && r < offset + count) continue;
                // Rows after the removed band move up by count to close the gap.
                int newR = r < offset ? r : r - count;
                for (int c = 0; c < cols; c++) result[newR, c] = data[r, c];
            }

            return result;
        }

        /// <summary>
        /// Uses the same clamping and same-array return as RemoveRows, applied to the second
        /// dimension.
        /// </summary>
        public static object[,] RemoveColumns(object[,] data, int offset, int count)
        {
            if (data == null) return null;

            int rows = data.GetLength(0);
            int oldCols = data.GetLength(1);

            if (offset < 0) offset = 0;
            if (offset + count > oldCols) count = oldCols - offset;
            if (count <= 0) return data;

            int newCols = oldCols - count;
            var result = new object[rows, newCols];

            for (int c = 0; c < oldCols; c++)
            {
                if (c >= offset && c < offset + count) continue;
                int newC = c < offset ? c : c - count;
                for (int r = 0; r < rows; r++) result[r, newC] = data[r, c];
            }

            return result;
        }
        
        /// <summary>
        /// Expands collapsed tuple members back to their full length, filling gaps with the placeholder
        /// </summary>
        public static List<MemberInfoList> AlignToData(List<MemberInfoList> members, IEnumerable<int> gapIndexes, int length, MemberInfo placeholder)
        {
            // Null members give a new empty list; with no gaps, the same list instance is
            // returned, not a copy.
            if (members == null) return new List<MemberInfoList>();

            var gaps = new HashSet<int>(gapIndexes ?? Enumerable.Empty<int>());
            if (gaps.Count == 0)
                return members; // already aligned

            var aligned = new List<MemberInfoList>(members.Count);

            foreach (var dim in members)
            {
                var alignedDim = new MemberInfoList(dim.UniqueName, dim.Properties, length);
                int sourceIndex = 0;

                // Gap indexes take the placeholder, and other indexes take the next source member;
                // gap indexes at or beyond length are never visited. When the source runs out the
                // loop stops, so trailing gaps are not filled: members [A, B], gaps {1} and length
                // 4 give A, placeholder, B, which is three entries, not four.
                for (int targetIndex = 0; targetIndex < length; targetIndex++)
                {
                    if (gaps.Contains(targetIndex))
                    {
                        alignedDim.Add(placeholder);
                    }
                    else
                    {
                        if (sourceIndex >= dim.Count)
                            break;

                        alignedDim.Add(dim[sourceIndex++]);
                    }
                }

                aligned.Add(alignedDim);
            }

            return aligned;
        }


        /// <summary>
        /// Gives each dimension a new list carrying the same UniqueName, Properties and items, so
        /// the copy can be grown or shrunk without changing the source. Null gives an empty list.
        /// </summary>
        public static List<MemberInfoList> CopyMembers(List<MemberInfoList> members)
        {
            if (members == null)
                return new List<MemberInfoList>();
            
            return members.Select(dim =>
            {
                var copy = new MemberInfoList(dim.UniqueName, dim.Properties, dim.Count);
                copy.AddRange(dim);
                return copy;
            }).ToList();
        }
        
        /// <summary>
        /// Stores the given lists themselves, not copies, so later changes by the caller show here.
        /// WriteXml enumerates ColumnMembers and RowMembers, so those two must not be null.
        /// </summary>
        public void SetTuples(List<string> filterDimensionUniqueNames, List<string> filterMembersUniqueNames, List<MemberInfoList> columns, List<MemberInfoList> rows)
        {
            FilterDimensions = filterDimensionUniqueNames;
            FilterMembers = filterMembersUniqueNames;
            ColumnMembers = columns;
            RowMembers = rows;
        }
        
        /// <summary>
        /// The reader must sit on the lastreaddata start element, or an exception is thrown.
        /// Children may come in any order, and unknown ones are skipped. Data keeps its previous
        /// value when no Data element is present, and reading ends after the closing tag.
        /// </summary>
        public override void ReadXml(System.Xml.XmlReader reader)
        {
            if (reader.LocalName != "lastreaddata")
                throw new Exception("Unexpected Node");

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
                    case "lastreaddata":
                        reader.Read();
                        return;

                    case "Data":
                        ReadData(reader);
                        break;

                    case "FilterDimensions":
                        FilterDimensions.ReadXml(reader, "FilterDimensions", "FilterDimension");
                        break;

                    case "FilterMembers":
                        FilterMembers.ReadXml(reader, "FilterMembers", "FilterMember");
                        break;

                    case "ColumnMembers":
                        ReadAxisMembers(reader, ColumnMembers);
                        break;

                    case "RowMembers":
                        ReadAxisMembers(reader, RowMembers);
                        break;

                    default:
                        reader.Skip();
                        break;
                }
            }
        }

        /// <summary>
        /// Writes the filters, then the column and row members, then the grid. The grid element is
        /// left out entirely when Data is null, and ReadXml then leaves Data untouched.
        /// </summary>
        public override void WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteStartElement("lastreaddata");
            FilterDimensions.WriteXml(writer, "FilterDimensions", "FilterDimension", true);
            FilterMembers.WriteXml(writer, "FilterMembers", "FilterMember", true);
                    
            writer.WriteStartElement("ColumnMembers");
            foreach (var m in ColumnMembers)
                m.WriteXml(writer);
            writer.WriteEndElement();
                    
            writer.WriteStartElement("RowMembers");
            foreach (var m in RowMembers)
                m.WriteXml(writer);
            writer.WriteEndElement();
            
            this.WriteData(writer);
            
            writer.WriteEndElement();
        }
        
        /// <summary>
        /// Clears target first, so reading replaces rather than appends. The end element name comes
        /// from the current element, which lets one method serve both ColumnMembers and RowMembers.
        /// Each memberinfolist child is read by MemberInfoList.ReadXml, which must leave the reader
        /// past that child.
        /// </summary>
        private void ReadAxisMembers(System.Xml.XmlReader reader, List<MemberInfoList> target)
        {
            target.Clear();

            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            string endElementName = reader.LocalName;
            reader.Read();

            while (true)
            {
                if (reader.LocalName == "memberinfolist")
                {
                    var memberList = new MemberInfoList();
                    memberList.ReadXml(reader);
                    target.Add(memberList);
                }
                else if (reader.LocalName == endElementName)
                {
                    reader.Read();
                    return;
                }
                else
                {
                    reader.Skip();
                }
            }
        }

        /// <summary>
        /// Collects possibly ragged rows first and copies them into a zero-based array once the
        /// closing Data tag is reached. An empty Data element, or one with no Row, leaves Data
        /// unchanged.
        /// </summary>
        private void ReadData(System.Xml.XmlReader reader)
        {
            var rows = new List<List<object>>();
    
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
                    case "Data":
                        // Convert rows to 2D array
                        if (rows.Count > 0)
                        {
                            // The array is as wide as the longest row, so shorter rows end in
                            // nulls: rows of 3 and 1 cells give a 2 by 3 array with [1, 1] and [1,
                            // 2] null.
                            int maxRowLength = rows.Max(r => r.Count);
                            Data = new object[rows.Count, maxRowLength];
                            for (int i = 0; i < rows.Count; i++)
                            {
                                for (int j = 0; j < rows[i].Count; j++)
                                {
                                    Data[i, j] = rows[i][j];
                                }
                            }
                        }
                        reader.Read();
                        return;

                    case "Row":
                        ReadDataRow(reader, rows);
                        break;

                    default:
                        reader.Skip();
                        break;
                }
            }
        }

        /// <summary>
        /// A self-closing Row, which WriteData produces for a grid with no columns, is added as an
        /// empty row.
        /// </summary>
        private void ReadDataRow(System.Xml.XmlReader reader, List<List<object>> rows)
        {
            var row = new List<object>();
    
            if (reader.IsEmptyElement)
            {
                reader.Read();
                rows.Add(row);
                return;
            }

            reader.Read();
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "Row":
                        reader.Read();
                        rows.Add(row);
                        return;

                    case "Cell":
                        // The type attribute must be read before ReadElementContentAsString, which
                        // moves the reader past the whole Cell. That move is also why this case
                        // needs no separate Read.
                        string typeName = reader.GetAttribute("type");
                        string value = reader.ReadElementContentAsString();
                        object convertedValue = ParseValueByType(value, typeName);
                        row.Add(convertedValue);
                        break;

                    default:
                        reader.Skip();
                        break;
                }
            }
        }

        /// <summary>
        /// Empty text gives null whatever the type, so a null cell, written with no type and no
        /// content, reads back as null, and so does an empty string. A missing type, an unlisted
        /// name such as "Int16" or "String", or text that fails to parse comes back as the raw
        /// string: a short 5 is restored as "5".
        /// </summary>
        private object ParseValueByType(string valueString, string typeName)
        {
            if (string.IsNullOrEmpty(valueString))
                return null;

            if (string.IsNullOrEmpty(typeName))
                return valueString;

            switch (typeName)
            {
                case "Int32":
                    if (int.TryParse(valueString, NumberStyles.Any, CultureInfo.InvariantCulture, out int intVal))
                        return intVal;
                    break;
                case "Int64":
                    if (long.TryParse(valueString, NumberStyles.Any, CultureInfo.InvariantCulture, out long longVal))
                        return longVal;
                    break;
                case "Double":
                    if (double.TryParse(valueString, NumberStyles.Any, CultureInfo.InvariantCulture, out double doubleVal))
                        return doubleVal;
                    break;
                case "Single":
                    if (float.TryParse(valueString, NumberStyles.Any, CultureInfo.InvariantCulture, out float floatVal))
                        return floatVal;
                    break;
                case "Decimal":
                    if (decimal.TryParse(valueString, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal decimalVal))
                        return decimalVal;
                    break;
                case "Boolean":
                    if (bool.TryParse(valueString, out bool boolVal))
                        return boolVal;
                    break;
                case "DateTime":
                    // RoundtripKind keeps the Utc, Local or Unspecified kind recorded by the "o"
                    // format that WriteData uses.
                    if (DateTime.TryParse(valueString, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime dateVal))
                        return dateVal;
                    break;
            }

            return valueString; // Fallback to string
        }

        /// <summary>
        /// Every cell is written, nulls included, so cell positions survive. Doubles use G17 and
        /// floats G9 so that parsing yields the identical value, and DateTime uses the "o"
        /// round-trip form. Other formattable values use the invariant culture, to match the
        /// invariant parsing in ParseValueByType.
        /// </summary>
        private void WriteData(System.Xml.XmlWriter writer)
        {
            if (Data == null) return;

            writer.WriteStartElement("Data");

            int upperBound0 = Data.GetUpperBound(0);
            int upperBound1 = Data.GetUpperBound(1);

            for (int i = Data.GetLowerBound(0); i <= upperBound0; ++i)
            {
                writer.WriteStartElement("Row");
                for (int j = Data.GetLowerBound(1); j <= upperBound1; ++j)
                {
                    var value = Data[i, j];
                    writer.WriteStartElement("Cell");
                    
                    if (value != null)
                    {
                        // ParseValueByType switches on this short CLR type name, such as "Double"
                        // or "Int32".
                        writer.WriteAttributeString("type", value.GetType().Name);
                        
                        if (value is double d)
                            writer.WriteString(d.ToString("G17", CultureInfo.InvariantCulture));
                        else if (value is float f)
                            writer.WriteString(f.ToString("G9", CultureInfo.InvariantCulture));
                        else if (value is DateTime dt)
                            writer.WriteString(dt.ToString("o", CultureInfo.InvariantCulture));
                        else if (value is IFormattable formattable)
                            writer.WriteString(formattable.ToString(null, CultureInfo.InvariantCulture));
                        else
                            writer.WriteString(value.ToString());
                    }
                    
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            
            writer.WriteEndElement();
        }
    }
}
