/*
 * Pushes rows of OData entries into a RowsetReaderHandler in a fixed order: OnBegin, then the
 * header block if the handler asks for headers, then the data block if it asks for data, then
 * OnEnd. Each row is a name-to-value dictionary. Every schema column is read from it in schema
 * order and converted by the column's DataType before it reaches OnData.
 */
using System;
using System.Collections.Generic;
using Simple.OData.Client;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.OData
{
    class DataReader
    {
        RowsetSchema _schema;
        RowsetReaderHandler _handler;
        IEnumerable<IDictionary<String, Object>> _rows;

        public DataReader(RowsetSchema schema, RowsetReaderHandler handler, IEnumerable<IDictionary<String, Object>> rows)
        {
            _schema = schema;
            _handler = handler;
            _rows = rows;
        }

        public void ReadAll()
        {
            _handler.OnBegin();

            if (_handler.ReadHeaders)
            {
                _handler.OnBeforeHeaders();

                foreach (RowsetSchemaColumn schemaCol in _schema)
                    _handler.OnHeader(schemaCol);

                _handler.OnAfterHeaders();
            }

            if (_handler.ReadData)
            {
                _handler.OnBeforeData();

                // A zero-based row counter, advanced once per enumerated row; the row sequence is
                // enumerated here, once for each ReadAll call.
                Int32 row = 0;

                foreach (IDictionary<String, Object> dataRow in _rows)
                {
                    // The column index is the schema position, not the dictionary order, so every
                    // row reports the same number of cells.
                    for (Int32 dataColI = 0; dataColI < _schema.Count; ++dataColI)
                    {
                        RowsetSchemaColumn schemaCol = _schema[dataColI];
                        
                        ReadValueFor(dataColI, row, dataRow, schemaCol);
                    }

                    ++row;
                }

                _handler.OnAfterData();
            }

            _handler.OnEnd();
        }

        void ReadValueFor(Int32 col, Int32 row, IDictionary<String, Object> dataRow, RowsetSchemaColumn schemaCol)
        {
            // A key absent from the row leaves val null, and that null is still passed to the
            // ReaderHelper converter rather than skipped.
            dataRow.TryGetValue(schemaCol.FieldName, out var val);

            switch (schemaCol.DataType)
            {
                case DataTypes.Numeric:
                    _handler.OnData(col, row, ReaderHelper.GetNumber(val));
                    break;
                case DataTypes.DateTime:
                    _handler.OnData(col, row, ReaderHelper.GetDateTime(val));
                    break;
                case DataTypes.Boolean:
                    _handler.OnData(col, row, ReaderHelper.GetBoolean(val));
                    break;
                default:
                    _handler.OnData(col, row, ReaderHelper.GetString(val));
                    break;
            }
        }
    }
}
