/*
 * Feeds a tabular query result to a RowsetReaderHandler as headers and then typed cell values,
 * between OnBegin and OnEnd. Headers are walked even when the handler skips them, because their
 * Britevio types choose each column's converter in the data pass.
 */
using System.Linq;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.Britevio
{
    class TabularQueryDataReader : QueryDataReader
    {

        public TabularQueryDataReader(BritevioDataAccessor accessor, Connection conn) : base(accessor, conn)
        {
            
        }

        public void ReadAll(Query query, QueryData<string> data, RowsetReaderHandler handler)
        {
            ReadAll(query, data, handler, false);
        }

        /// <summary>
        /// Members mode reads only the row headers and leaves out the last value of each data row.
        /// </summary>
        public void ReadMembers(Query query, QueryData<string> data, RowsetReaderHandler handler)
        {
            ReadAll(query, data, handler, true);
        }

        private void ReadAll(Query query, QueryData<string> data, RowsetReaderHandler handler, bool isMembers)
        {
            handler.OnBegin();
            if (handler.ReadHeaders)
            {
                handler.OnBeforeHeaders();
            }
            var dataTypes = new System.Collections.Generic.List<DataTypes>();
            var britevioDataTypes = new System.Collections.Generic.List<string>();
            int i = 0;

            var headers = isMembers ? data.rowHeaders : data.rowHeaders.Cast<QueryDataFieldHeader>().Concat(data.measureHeaders);

            // Fields are matched to headers by position, rows first and then measures, the same
            // order the headers use when not in members mode.
            var fields = query.rows.Cast<Field>().Concat(query.measures).ToArray();

            foreach(var header in headers)
            {
                var dataType = BritevioDataAccessor.BritevioDataTypeToDataType (header.dataType);
                dataTypes.Add(dataType);
                britevioDataTypes.Add(header.dataType);
                if (handler.ReadHeaders)
                {
                    var fld = i < fields.Length ? fields[i] : null;
                    // A query field at the same index supplies the caption when its label equals
                    // the header label and it names a field. For example, label "Sales" with field
                    // "amt" is captioned "amt"; in every other case the header label is used.
                    var caption = fld?.label == header.label && fld.field != null ? fld.field : header.label;
                    handler.OnHeader(new BritevioRowsetColumn(i, caption, header.label, dataType, header.dataType));
                }
                i++;
            }

            if (handler.ReadHeaders)
            {
                handler.OnAfterHeaders();
            }

            if (handler.ReadData)
            {
                handler.OnBeforeData();

                var loops = data.data;
                for (int row = 0; row < loops.Length; row++)
                {
                    var dataRow = loops[row];
                    var buildTo = isMembers ? dataRow.Length - 1 : dataRow.Length;
                    for (int j = 0; j < buildTo; j++)
                    {
                        var val = dataRow[j];

                        // The Britevio type recorded for column j picks the converter, so "--" or
                        // empty becomes null, and unknown types pass the text through unchanged.
                        switch (britevioDataTypes[j])
                        {
                            case "integer":
                                handler.OnData(j, row, ConvertInt(val));
                                break;
                            case "long":
                                handler.OnData(j, row, ConvertLong(val));
                                break;
                            case "double":
                                handler.OnData(j, row, ConvertDouble(val));
                                break;
                            case "timestamp":
                            case "date":
                                handler.OnData(j, row, ConvertDateTime(val));
                                break;
                            default:
                                handler.OnData(j, row, val);
                                break;
                        }
                    }
                }

                handler.OnAfterData();
            }

            handler.OnEnd();
        }

    }
}
