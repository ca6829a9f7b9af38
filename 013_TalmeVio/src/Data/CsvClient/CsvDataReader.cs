/*
 * Reads the lines of a delimited text file and exposes them through the DbDataReader API as the
 * columns of a parsed SELECT. The constructor loads the CSV schema from the connection's schema
 * path. It then resolves each selected column either to a schema column, by following names down
 * the select levels, or to a constant literal, sets up distinct filtering if requested, and opens
 * a TextFieldParser with the schema's encoding and delimiter. Read loads one line of raw strings
 * into _current. Each getter converts the string for its ordinal through GetValue, so values are
 * parsed on every access and never cached.
 */
namespace TalmeVio.Data.CsvClient
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Globalization;
    using System.Linq;
    using System.Text;

    using Microsoft.SqlServer.Management.SqlParser.SqlCodeDom;
    using Microsoft.VisualBasic.FileIO;

    public class CsvDataReader : DbDataReader
    {
        private CsvSchema _schema;
        private TextFieldParser _reader;
        /// <summary>
        /// Raw fields of the current line as the parser split them. They are indexed by schema
        /// column index, not by result ordinal.
        /// </summary>
        private String[] _current;

        /// <summary>
        /// At most one of the two distinct sets is created, and only for SELECT DISTINCT. With one
        /// selected column it is a plain value set; otherwise it is a set of value arrays using
        /// ArrayEqualityComparer.
        /// </summary>
        private HashSet<Object> _columnDistinct;
        private HashSet<Object[]> _columnsDistinct;
        private SelectColumn[] _selectColumns;
        /// <summary>
        /// Result column names in ordinal order, used by GetOrdinal.
        /// </summary>
        private String[] _selectColumnNames;
        /// <summary>
        /// Only Dispose sets this flag; Close does not.
        /// </summary>
        private bool _isClosed;

        internal CsvDataReader(CsvConnection conn, SelectVisitor selectDef)
        {
            _schema = new CsvSchema();
            _schema.Load(conn.SchemaPath);

            // Level 0 of the select lists gives the result columns and their order. Deeper levels
            // are used only to resolve names.
            var selectColumns = selectDef.SelectColumns[0];
            // Each output name is the entry's alias or the last part of its identifier. A literal
            // without an alias therefore throws NotImplementedException here.
            var realNames = selectColumns.Select(GetColumnName).ToArray();
            _selectColumns = new SelectColumn[selectColumns.Count];

            for (int i = 0; i < _selectColumns.Length; i++)
            {
                var col = GetSelectColumn(selectDef, i);
                // A resolved column has no name of its own, so the level-0 name is attached to it
                // here.
                col.name = realNames[i];
                _selectColumns[i] = col;
            }

            _selectColumnNames = _selectColumns.Select(c => c.name).ToArray();

            if (selectDef.IsDistinct)
            {
                if (_selectColumns.Length == 1)
                    _columnDistinct = new HashSet<Object>();
                else
                    _columnsDistinct = new HashSet<Object[]>(new TalmeVio.Collections.ArrayEqualityComparer<Object[], Object>());
            }

            // CharacterSet may be a numeric code page such as 65001 or an encoding name such as
            // utf-8. With none set, TextFieldParser uses its default encoding.
            if (string.IsNullOrEmpty(_schema.CharacterSet))
                _reader = new TextFieldParser(conn.DataSource);
            else
            {
                if (int.TryParse(_schema.CharacterSet, NumberStyles.Integer, CultureInfo.InvariantCulture, out int codepage))
                    _reader = new TextFieldParser(conn.DataSource, Encoding.GetEncoding(codepage));
                else
                    _reader = new TextFieldParser(conn.DataSource, Encoding.GetEncoding(_schema.CharacterSet));
            }

            _reader.TextFieldType = FieldType.Delimited;
            // Only one delimiter is set. No line is skipped, so every line of the file, the first
            // included, is returned as a data row.
            _reader.SetDelimiters(new[] { _schema.Delimiter.ToString() });
        }

        /// <summary>
        /// Gives a select entry's visible name: its alias when present, or for a column reference
        /// the last part of the dotted name, so t.Price is named Price.
        /// </summary>
        private string GetColumnName(SqlSelectScalarExpression expr)
        {
            if (expr.Alias != null)
                return expr.Alias.Value;

            if (expr.Expression is SqlScalarRefExpression valExpr)
                return valExpr.MultipartIdentifier.Last().Value;

            throw new NotImplementedException("Could not get name for " + expr.Sql);
        }

        class SelectColumn
        {
            public string name;
            public Types type;
            public CsvSchemaColumn column;
            public Object literalValue;

            internal enum Types
            {
                Column,
                Literal
            }
        }


        /// <summary>
        /// Resolves one result column. A column reference starts a name chase at level 1. A literal
        /// is fixed as a constant here and never read from the file.
        /// </summary>
        private SelectColumn GetSelectColumn(SelectVisitor selectDef, int colIdx)
        {
            var selEntry = selectDef.SelectColumns[0][colIdx];
            if (selEntry.Expression is SqlScalarRefExpression valExpr)
            {
                var colName = valExpr.MultipartIdentifier.Last().Value;
                return GetSelectColumn(selectDef, colIdx, 1, colName);
            }
            if (selEntry.Expression is SqlLiteralExpression litExpr)
            {
                return new SelectColumn() { type = SelectColumn.Types.Literal, literalValue = GetLiteralValue(litExpr) };
            }
            throw new NotImplementedException("Unknown col.Expression " + selEntry.Expression.GetType().FullName);
        }

        /// <summary>
        /// Follows a name down the select levels. Example with two levels: level 0 holds x AS a, so
        /// the chase starts with x. At depth 1 the entry named x, say b AS x, refers to b. Depth 2
        /// equals the level count, so b is looked up among the schema columns. A literal found
        /// along the way ends the chase as a constant.
        /// </summary>
        private SelectColumn GetSelectColumn(SelectVisitor selectDef, int colIdx, int depth, string colName)
        {
            if (depth == selectDef.SelectColumns.Count)
            {
                // Schema column names are compared with exact, case-sensitive equality, and the
                // first match wins.
                var schemaCol = _schema.Columns.FirstOrDefault(c => c.Name == colName);
                if (schemaCol == null)
                    throw new InvalidOperationException("Could not find schema column " + colName);
                return new SelectColumn() { type = SelectColumn.Types.Column, column = schemaCol };
            }

            var selEntry = selectDef.SelectColumns[depth].FirstOrDefault(c => GetColumnName(c) == colName);
            if (selEntry == null)
                throw new InvalidOperationException("Could not find column with alias " + colName);

            if (selEntry.Expression is SqlScalarRefExpression valExpr)
            {
                var nextColumnName = valExpr.MultipartIdentifier.Last().Value;
                return GetSelectColumn(selectDef, colIdx, depth + 1, nextColumnName);
            }
            if (selEntry.Expression is SqlLiteralExpression litExpr)
            {
                return new SelectColumn() { type = SelectColumn.Types.Literal, literalValue = GetLiteralValue(litExpr) };
            }
            throw new NotImplementedException("Unknown col.Expression " + selEntry.Expression.GetType().FullName);
        }

        /// <summary>
        /// Integer literals become Int32; Money, Numeric and Real literals become Double; all
        /// others keep their text. An integer outside Int32 range throws OverflowException.
        /// </summary>
        private object GetLiteralValue(SqlLiteralExpression litExpr)
        {
            switch (litExpr.Type)
            {
                case LiteralValueType.Integer:
                    return Int32.Parse(litExpr.Value, CultureInfo.InvariantCulture);
                case LiteralValueType.Money:
                case LiteralValueType.Numeric:
                case LiteralValueType.Real:
                    return Double.Parse(litExpr.Value, CultureInfo.InvariantCulture);
                default:
                    return litExpr.Value;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Marks the reader closed, then releases the parser. A repeated call finds _reader
            // null and skips it.
            _isClosed = true;

            _reader?.Dispose();
            _reader = null;

            base.Dispose(disposing);
        }

        public override Object this[Int32 ordinal] { get { return GetValue(_current, ordinal); } }

        /// <summary>
        /// Converts one raw field for a result ordinal. Literal columns ignore the row. An empty
        /// field gives DBNull for every type. Otherwise the schema TypeName selects the parse,
        /// always with the invariant culture, and an unknown type name returns the string
        /// unchanged.
        /// </summary>
        private Object GetValue(String[] values, int ordinal)
        {
            var col = _selectColumns[ordinal];
            if (col.type == SelectColumn.Types.Literal)
                return col.literalValue;

            var colVal = values[col.column.Index];
            if (string.IsNullOrEmpty(colVal))
                return DBNull.Value;

            switch (col.column.TypeName)
            {
                case "Double":
                    return Double.Parse(colVal, CultureInfo.InvariantCulture);
                case "Int32":
                    return Int32.Parse(colVal, CultureInfo.InvariantCulture);
                case "DateTime":
                    // With a DateTimeFormat set, the value must match it exactly. Without one, the
                    // switch breaks out to the general DateTime.Parse below.
                    if (!string.IsNullOrEmpty(_schema.DateTimeFormat))
                        return DateTime.ParseExact(colVal, _schema.DateTimeFormat, CultureInfo.InvariantCulture);
                    break;
                case "Bit":
                    // Only 1 is true; 0 or 2 give false, and text such as true throws
                    // FormatException.
                    return (Int32.Parse(colVal, CultureInfo.InvariantCulture) == 1);
                default:
                    return colVal;
            }
            return DateTime.Parse(colVal, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// An unknown name gives ordinal -1, which then fails as an array index.
        /// </summary>
        public override Object this[String name] => this[GetOrdinal(name)];
        public override Int32 Depth => 0;
        public override Int32 FieldCount => _selectColumns.Length;
        /// <summary>
        /// Tracks unread lines in the file. With DISTINCT it can be true even when every remaining
        /// line is a duplicate and Read will return false.
        /// </summary>
        public override Boolean HasRows => !_reader.EndOfData;
        public override Boolean IsClosed => _isClosed;
        public override Int32 RecordsAffected => -1;
        /// <summary>
        /// Typed getters convert the boxed value, so a DBNull field makes Convert throw
        /// InvalidCastException.
        /// </summary>
        public override Boolean GetBoolean(Int32 ordinal) => Convert.ToBoolean(this[ordinal]);
        public override Byte GetByte(Int32 ordinal)
        {
            throw new NotImplementedException();
        }

        public override long GetBytes(Int32 ordinal, long dataOffset, Byte[] buffer, Int32 bufferOffset, Int32 length)
        {
            throw new NotImplementedException();
        }

        public override Char GetChar(Int32 ordinal)
        {
            throw new NotImplementedException();
        }

        public override long GetChars(Int32 ordinal, long dataOffset, Char[] buffer, Int32 bufferOffset, Int32 length)
        {
            throw new NotImplementedException();
        }
        public override string GetDataTypeName(Int32 ordinal) => GetFieldType(ordinal).Name;
        public override DateTime GetDateTime(Int32 ordinal) => Convert.ToDateTime(this[ordinal]);
        public override Decimal GetDecimal(Int32 ordinal) => Convert.ToDecimal(this[ordinal]);
        public override Double GetDouble(Int32 ordinal) => Convert.ToDouble(this[ordinal]);
        public override IEnumerator GetEnumerator()
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// For a literal, the type is that of the parsed value: Int32, Double or String. For a file
        /// column it is the schema column's Type, which is a separate property from the TypeName
        /// that GetValue switches on.
        /// </summary>
        public override Type GetFieldType(Int32 ordinal)
        {
            var col = _selectColumns[ordinal];
            if (col.type == SelectColumn.Types.Column)
                return col.column.Type;

            return col.literalValue.GetType();
        }
        public override Single GetFloat(Int32 ordinal) => Convert.ToSingle(this[ordinal]);
        /// <summary>
        /// Parses the string form, so the field must hold GUID text.
        /// </summary>
        public override Guid GetGuid(Int32 ordinal) => new Guid(this.GetString(ordinal));
        public override Int16 GetInt16(Int32 ordinal) => Convert.ToInt16(this[ordinal]);
        public override Int32 GetInt32(Int32 ordinal) => Convert.ToInt32(this[ordinal]);
        public override Int64 GetInt64(Int32 ordinal) => Convert.ToInt64(this[ordinal]);
        public override string GetName(Int32 ordinal)
        {
            return _selectColumns[ordinal].name;
        }
        public override Int32 GetOrdinal(String name) => Array.IndexOf(_selectColumnNames, name);
        /// <summary>
        /// A DBNull value becomes an empty string here rather than null.
        /// </summary>
        public override string GetString(Int32 ordinal) => this[ordinal]?.ToString();
        public override Object GetValue(Int32 ordinal) => this[ordinal];
        /// <summary>
        /// Copies as many values as both the reader and the array can hold and returns that count.
        /// </summary>
        public override Int32 GetValues(object[] values)
        {
            for (var i = 0; i < FieldCount && i < values.Length; ++i)
                values[i] = this[i];
            return Math.Min(FieldCount, values.Length);
        }
        public override Boolean IsDBNull(Int32 ordinal) => this[ordinal] == DBNull.Value;
        public override Boolean NextResult() => false;

        /// <summary>
        /// Returns false at end of file, or when distinct filtering has consumed the remaining
        /// lines; in that case _current is set to null.
        /// </summary>
        public override Boolean Read()
        {
            if (_reader.EndOfData)
                return false;
            _current = ReadNextRow();
            return _current != null;
        }

        private String[] ReadNextRow()
        {
            var values = _reader.ReadFields();
            if (_columnDistinct != null)
                values = CheckNextDistinctColumnValue(values);
            else if (_columnsDistinct != null)
                values = CheckNextDistinctRow(values);

            return values;
        }

        /// <summary>
        /// Skips lines whose converted first result value has already been returned, so for an
        /// Int32 column 1 and 01 count as equal. Example, SELECT DISTINCT 5 over three lines: the
        /// first call adds 5 and returns line one. The next call finds 5 in the set, reads line
        /// three, which is still a duplicate, reaches end of data and returns null.
        /// </summary>
        private String[] CheckNextDistinctColumnValue(String[] values)
        {
            var v = GetValue(values, 0);
            while (values != null && _columnDistinct.Contains(v))
            {
                if (_reader.EndOfData)
                    values = null;
                else
                {
                    values = _reader.ReadFields();
                    v = GetValue(values, 0);
                }
            }

            // When the loop ends at end of data, this adds the last duplicate again, which leaves
            // the set unchanged.
            _columnDistinct.Add(v);
            return values;
        }

        private String[] CheckNextDistinctRow(String[] values)
        {
            var count = FieldCount;

            // Converts the whole row to result values, so rows are compared by converted values,
            // literals included.
            Object[] GetValues(String[] strvalues)
            {
                var ret = new Object[count];
                for (var i = 0; i < count; i++)
                    ret[i] = GetValue(strvalues, i);
                return ret;
            }

            var v = GetValues(values);
            while (values != null && _columnsDistinct.Contains(v))
            {
                if (_reader.EndOfData)
                    values = null;
                else
                {
                    values = _reader.ReadFields();
                    v = GetValues(values);
                }
            }

            _columnsDistinct.Add(v);
            return values;
        }

        public override void Close()
        {
            // Releases the parser. IsClosed is set by Dispose, not here.
            _reader?.Close();
            _reader = null;
            base.Close();
        }

        /// <summary>
        /// Builds the standard schema table with one row per result column. Size, precision, scale
        /// and provider code are fixed values per CLR type. Only String, Int32, Double, Boolean and
        /// DateTime are handled; any other type throws. Each column is reported as nullable and not
        /// a key, with no base catalog, schema, table or column name.
        /// </summary>
        public override DataTable GetSchemaTable()
        {
            var schema = new DataTable("SchemaTable")
            {
                Locale = CultureInfo.InvariantCulture,
                MinimumCapacity = FieldCount
            };

            schema.Columns.Add("ColumnName", typeof(string));
            schema.Columns.Add("ColumnOrdinal", typeof(int));
            schema.Columns.Add("ColumnSize", typeof(int));
            schema.Columns.Add("NumericPrecision", typeof(short));
            schema.Columns.Add("NumericScale", typeof(short));
            schema.Columns.Add("DataType", typeof(object));
            schema.Columns.Add("ProviderType", typeof(int));
            schema.Columns.Add("IsLong", typeof(bool));
            schema.Columns.Add("AllowDBNull", typeof(bool));
            schema.Columns.Add("IsReadOnly", typeof(bool));
            schema.Columns.Add("IsRowVersion", typeof(bool));
            schema.Columns.Add("IsUnique", typeof(bool));
            schema.Columns.Add("IsKey", typeof(bool));
            schema.Columns.Add("IsAutoIncrement", typeof(bool));
            schema.Columns.Add("BaseCatalogName", typeof(string));
            schema.Columns.Add("BaseSchemaName", typeof(string));
            schema.Columns.Add("BaseTableName", typeof(string));
            schema.Columns.Add("BaseColumnName", typeof(string));

            // Columns become read-only once defined; rows can still be added.
            foreach (DataColumn c in schema.Columns)
                c.ReadOnly = true;

            for (int i = 0; i < FieldCount; i++)
            {
                Int32 providerType, udtMaxLen, precision, scale;
                var type = this.GetFieldType(i);

                if (type == typeof(string))
                {
                    providerType = 0;
                    udtMaxLen = 510;
                    precision = 255;
                    scale = 0;
                }
                else if (type == typeof(Int32))
                {
                    providerType = 1;
                    udtMaxLen = 4;
                    precision = 10;
                    scale = 0;
                }
                else if (type == typeof(Double))
                {
                    providerType = 2;
                    udtMaxLen = 8;
                    precision = 25;
                    scale = 5;
                }
                else if (type == typeof(Boolean))
                {
                    providerType = 3;
                    udtMaxLen = 4;
                    precision = 1;
                    scale = 255;
                }
                else if (type == typeof(DateTime))
                {
                    providerType = 4;
                    udtMaxLen = 8;
                    precision = 23;
                    scale = 3;
                }
                else
                {
                    throw new NotImplementedException();
                }

                // Values follow the column order defined above: name, ordinal, size, precision,
                // scale, type, provider code, then the seven flags and the four base names.
                schema.Rows.Add(GetName(i), i, udtMaxLen, precision, scale, type, providerType, false, true, false, false, false, false, false, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value);
            }

            return schema;
        }
    }
}
