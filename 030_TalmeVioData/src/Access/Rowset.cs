/*
 * Holds a tabular result in memory and moves it between XML, handler callbacks and ADO.NET
 * readers. Rowset keeps column descriptions, rows as object arrays indexed by column position, and
 * optional per-row format strings. It writes the columns and rows as compact XML (rowset, cs/c for
 * columns, rs/r/d for rows) through IXmlSerializable, and the SerialisableObject helpers give
 * string and file access to that XML. RowsetWcf surrounds the same XML with an extra wrapper
 * element. RowsetCacheReplayer walks a Rowset, raising RowsetReaderHandler events, with
 * overridable hooks to reorder or trim rows, and can also expose the Rowset as an IDataReader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Globalization;
using TalmeVio.Xml.Serialization;
namespace TalmeVio.Data.Access
{
    public class Rowset : ISerialisableObject, IXmlSerializable
    {
        public Rowset()
        {
            Columns = new List<RowsetColumn>();
            Data = new List<object[]>();
            CellFormats = new List<string[]>();
        }

        public List<RowsetColumn> Columns
        {
            get;
            private set;
        }

        public List<object[]> Data
        {
            get;
            private set;
        }

        /// <summary>
        /// Holds one string array per row, matched to Data by position; the XML methods neither
        /// write nor read it.
        /// </summary>
        public List<string[]> CellFormats
        {
            get;
            internal set;
        }

        /// <summary>
        /// Takes the row first, then the column position; bad indexes throw from the List or the
        /// array.
        /// </summary>
        public object this[int row, int col]
        {
            get
            {
                return Data[row][col]; 
            }
        }


        public string Xml
        {
            get { return SerialisableObject.GetXml(this); }
            set { SerialisableObject.SetXml(this, value); }
        }

        public void LoadXml(string Path)
        {
            SerialisableObject.LoadXml(this, Path);
        }

        public void SaveXml(string Path)
        {
            SerialisableObject.SaveXml(this, Path);
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Expects the reader on the rowset start element, and the loop ends only at the rowset end
        /// tag. "cs" must come before "rs", because each row array is sized from Columns.Count, so
        /// a row with more d elements than columns throws IndexOutOfRangeException. Other elements
        /// are skipped. When cs or rs is absent, the current list is kept.
        /// </summary>
        public virtual void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "rowset") throw new Exception("Unexpected Node");

            // An empty rowset element has no end tag, so the reader only moves past it and both
            // lists stay as they are.
            if (reader.IsEmptyElement) { reader.Read(); return; }
            reader.Read();

            while (true)
            {
                switch (reader.LocalName)
                {
                    case "rowset":
                        reader.Read();
                        return;
                    case "cs":
                        Columns = new List<RowsetColumn>();
                        if (!reader.IsEmptyElement)
                        {
                            reader.Read();
                            // Each c element is read from its attributes alone and must be empty,
                            // since a single Read moves on to the next sibling. The Read after the
                            // loop skips the cs end tag.
                            while (reader.LocalName == "c")
                            {
                                int Index = int.Parse(reader.GetAttribute("i"));
                                string FieldName = reader.GetAttribute("n");
                                string Caption = reader.GetAttribute("c");
                                // The data type travels as the enum's integer value, matching what
                                // WriteXml writes; the last constructor argument is always 0 here.
                                DataTypes DataType = (DataTypes)int.Parse(reader.GetAttribute("d"));

                                RowsetColumn nsc = new RowsetColumn(Index, FieldName, Caption, DataType, 0);

                                Columns.Add(nsc);
                                reader.Read();
                            }
                            reader.Read();
                        }
                        else
                            reader.Read();
                        break;
                    case "rs":
                        this.Data = new List<object[]>();
                        if (!reader.IsEmptyElement)
                        {
                            reader.Read();
                            while (reader.LocalName == "r")
                            {
                                object[] arr = new object[this.Columns.Count];
                                int i = 0;
                                reader.Read();
                                while (reader.LocalName == "d")
                                {
                                    string datatype = reader.GetAttribute("ot");
                                    string stringdata = reader.GetAttribute("os");
                                    // Each cell is rebuilt from its type tag and text by the
                                    // GetObject extension, the counterpart of GetObjectString in
                                    // WriteXml. If a row has fewer d elements than columns, the
                                    // remaining cells stay null.
                                    arr[i] = stringdata.GetObject(datatype);
                                    reader.Read();
                                    i++;
                                }
                                reader.Read();
                                this.Data.Add(arr);
                            }
                            reader.Read();
                        }
                        else
                            reader.Read();
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }

        /// <summary>
        /// Writes columns before rows so that ReadXml can size each row. Null or empty lists are
        /// left out entirely.
        /// </summary>
        public virtual void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("rowset");

            if (Columns != null && Columns.Count > 0)
            {
                writer.WriteStartElement("cs");
                foreach (RowsetColumn c in Columns)
                {
                    writer.WriteStartElement("c");

                    writer.WriteAttributeString("i", c.Index.ToString(CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("n", c.FieldName);
                    writer.WriteAttributeString("c", c.Caption);
                    writer.WriteAttributeString("d", ((int)c.DataType).ToString(CultureInfo.InvariantCulture));

                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }

            if (this.Data != null && this.Data.Count > 0)
            {
                writer.WriteStartElement("rs");
                // Writes each cell in array order, with its type tag in "ot" and its text in "os",
                // so the position of each value is kept.
                foreach (object[] arr in this.Data)
                {
                    writer.WriteStartElement("r");
                    foreach (object data in arr)
                    {
                        writer.WriteStartElement("d");

                        string datatype;
                        string stringdata = TalmeVio.Xml.Serialization.Extensions.GetObjectString(data, out datatype);
                        writer.WriteAttributeString("ot", datatype);
                        writer.WriteAttributeString("os", stringdata);

                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

    }

    /// <summary>
    /// Used where the serializer expects an outer element around the payload. ReadXml consumes that
    /// outer element and a wrapper element before the rowset, and both end tags after it. WriteXml
    /// adds only the wrapper, following the IXmlSerializable convention that the caller writes the
    /// outer element.
    /// </summary>
    public class RowsetWcf : Rowset
    {

        public override void ReadXml(XmlReader reader)
        {
            // The first Read moves from the outer element to wrapper and the second from wrapper
            // to rowset, where base.ReadXml needs the reader. Whitespace nodes between these
            // elements would leave the reader on text instead.
            reader.Read();
            reader.Read();
            base.ReadXml(reader);
            reader.ReadEndElement();
            reader.ReadEndElement();
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("wrapper");
            base.WriteXml(writer);
            writer.WriteEndElement();
        }
    }

    /// <summary>
    /// Replays a Rowset as a sequence of RowsetReaderHandler callbacks, as if it were being read
    /// live. Subclasses override ProcessData to reorder or filter rows and SliceData to take part
    /// of the result.
    /// </summary>
    public class RowsetCacheReplayer
    {
        private RowsetReaderHandler _handler;

        public RowsetCacheReplayer(RowsetReaderHandler handler, Rowset rowset)
        {
            _handler = handler;
            Rowset = rowset;
        }

        public Rowset Rowset
        {
            get;private set;
        }

        private List<string[]> CellFormats => Rowset.CellFormats;

        protected IEnumerable<object[]> Data
        {
            get 
            {
                // Runs ProcessData and then SliceData on every access, so ExecuteReader enumerates
                // the pipeline once for the cells and again through DataCellFormats.
                return SliceData(ProcessData(Rowset));
            }
        }

        protected IEnumerable<string[]> DataCellFormats
        {
            get
            {
                if (!(CellFormats?.Count > 0)) return null;
                return ProcessAndSliceCellFormats();
            }
        }

        /// <summary>
        /// Maps each row array back to its original position by reference, since arrays use
        /// reference equality, so formats stay with their rows after ProcessData reorders them or
        /// SliceData drops some. If Data yields rows 2 and 0, the result is CellFormats[2] then
        /// CellFormats[0]. ToDictionary throws if the same array instance appears twice in
        /// Rowset.Data. A row whose position is past the end of CellFormats gets null.
        /// </summary>
        private IEnumerable<string[]> ProcessAndSliceCellFormats()
        {
            var currOrder = Rowset.Data
                            .Select((row, idx) => new { row, idx })
                            .ToDictionary(pair => pair.row, pair => pair.idx);

            foreach(var row in Data)
            {
                currOrder.TryGetValue(row, out var idx);
                var style = (idx == -1 || idx >= CellFormats.Count) ? null : CellFormats[idx];
                yield return style;
            }
        }

        protected virtual IEnumerable<object[]> ProcessData(Rowset rowset)
        {
            return rowset.Data;
        }
        
        protected virtual IEnumerable<object[]> SliceData(IEnumerable<object[]> data)
        {
            return data;
        }
        /// <summary>
        /// Raises OnBegin, then the header events when ReadHeaders is set, then the data events
        /// when ReadData is set, and then OnEnd. OnBegin and OnEnd are raised whatever the flags
        /// are.
        /// </summary>
        public void ExecuteReader()
        {
            _handler.OnBegin();

            if (_handler.ReadHeaders)
            {
                _handler.OnBeforeHeaders();

                foreach (RowsetColumn col in Rowset.Columns)
                {
                    _handler.OnHeader(col);
                }

                _handler.OnAfterHeaders();
            }

            if (_handler.ReadData)
            {
                _handler.OnBeforeData();

                int r = 0;
                // Rows come from the processed and sliced Data, and r counts the rows actually
                // replayed, not their positions in Rowset.Data. Each row must have at least
                // Columns.Count elements.
                foreach (object[] arr in Data)
                {
                    for (int c = 0; c < Rowset.Columns.Count; c++)
                    {
                        // The column's declared type picks the callback overload. The as-casts
                        // unbox only an exact type match, so in a Numeric column a boxed int or
                        // decimal reaches the handler as null, just as a real null does. The
                        // continue statements move on to the next column, which here has the same
                        // effect as break.
                        switch (Rowset.Columns[c].DataType)
                        {
                            case DataTypes.Numeric:
                                _handler.OnData(c, r, arr[c] as double?);
                                continue;
                            case DataTypes.DateTime:
                                _handler.OnData(c, r, arr[c] as DateTime?);
                                continue;
                            case DataTypes.Boolean:
                                _handler.OnData(c, r, arr[c] as bool?);
                                continue;
                            default:
                                {
                                    // For other column types, a string goes through as it is. A
                                    // non-string value that is a double, DateTime or bool uses the
                                    // matching typed overload, and any other type is passed as a
                                    // null string.
                                    string s = arr[c] as string;
                                    // if s == null then we have a null object of not string, might be nullable, primitive
                                    if (s == null && arr[c] != null)
                                    {
                                        if(arr[c] is double?)
                                        {
                                            _handler.OnData(c, r, (double?)arr[c]);
                                        }
                                        else if (arr[c] is DateTime?)
                                        {
                                            _handler.OnData(c, r, (DateTime?)arr[c]);
                                        }
                                        else if (arr[c] is bool?)
                                        {
                                            _handler.OnData(c, r, (bool?)arr[c]);
                                        }
                                        else
                                        {
                                            _handler.OnData(c, r, s);
                                        }  
                                    }
                                    else
                                    {
                                        _handler.OnData(c, r, s);
                                    }
                                }
                                break;
                        }
                    }
                    r++;
                }
                // Receives one format array per replayed row in replay order, or null when the
                // Rowset has no cell formats.
                _handler.OnDataFormat(DataCellFormats?.ToList());
                _handler.OnAfterData();
            }

            _handler.OnEnd();
        }

        public System.Data.IDataReader ToDataReader()
        {
            return new RowsetDataReader(this);
        }

        /// <summary>
        /// A forward-only IDataReader over the cached Rowset. It reads Rowset.Data directly, so
        /// ProcessData and SliceData overrides do not apply, and Close and Dispose do nothing.
        /// </summary>
        private class RowsetDataReader : System.Data.IDataReader
        {
            private RowsetCacheReplayer _cache;
            private int _row;
            private Dictionary<string, int> _fieldmap;

            internal RowsetDataReader(RowsetCacheReplayer cache)
            {
                _cache = cache;
                // Starts before the first row, so Read must be called once before any field is
                // accessed.
                _row = -1;
                _fieldmap = new Dictionary<string, int>();
                // Maps field names to each column's Index, which the indexers use as the position
                // in the row array, so Index must equal that position. When two columns share a
                // name, the later one wins.
                foreach (RowsetColumn column in _cache.Rowset.Columns)
                    _fieldmap[column.FieldName] = column.Index;
            }

            #region IDataReader Members

            public void Close()
            {
            }

            public int Depth
            {
                get { return 0; }
            }

            public System.Data.DataTable GetSchemaTable()
            {
                return RowsetSchema.ToSchemaTable(_cache.Rowset.Columns);
            }

            public bool IsClosed
            {
                get { return false; }
            }

            public bool NextResult()
            {
                return false;
            }

            /// <summary>
            /// Advances and reports whether the new position holds a row; past the last row it
            /// keeps returning false while the counter grows.
            /// </summary>
            public bool Read()
            {
                ++_row;
                return _row < _cache.Rowset.Data.Count;
            }

            public int RecordsAffected
            {
                get { return -1;  }
            }

            #endregion

            #region IDataRecord Members

            public int FieldCount
            {
                get { return _cache.Rowset.Columns.Count; }
            }

            public bool GetBoolean(int i)
            {
                return (bool)this[i];
            }

            /// <summary>
            /// Each numeric getter converts through ReaderHelper.GetNumber with the invariant
            /// culture and then casts. A stored 3.7 read with GetInt32 gives 3, and a string "42"
            /// gives 42. A null cell becomes DBNull, for which GetNumber returns null, so reading
            /// Value throws InvalidOperationException.
            /// </summary>
            public byte GetByte(int i)
            {
                return (byte)ReaderHelper.GetNumber(this[i]).Value;
            }

            public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
            {
                throw new System.NotSupportedException();
            }

            public char GetChar(int i)
            {
                return (char)this[i];
            }

            public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
            {
                throw new System.NotSupportedException();
            }

            public System.Data.IDataReader GetData(int i)
            {
                throw new System.NotSupportedException();
            }

            /// <summary>
            /// Returns the DataTypes name, such as "Numeric", not a database type name.
            /// </summary>
            public string GetDataTypeName(int i)
            {
                return _cache.Rowset.Columns[i].DataType.ToString();
            }

            public DateTime GetDateTime(int i)
            {
                return (DateTime)this[i];
            }

            public decimal GetDecimal(int i)
            {
                return (decimal)ReaderHelper.GetNumber(this[i]).Value; 
            }

            public double GetDouble(int i)
            {
                return ReaderHelper.GetNumber(this[i]).Value;
            }

            public Type GetFieldType(int i)
            {
                throw new System.NotSupportedException();
            }

            public float GetFloat(int i)
            {
                return (float)ReaderHelper.GetNumber(this[i]).Value;
            }

            public Guid GetGuid(int i)
            {
                return (Guid)this[i];
            }

            public short GetInt16(int i)
            {
                return (short)ReaderHelper.GetNumber(this[i]).Value;
            }

            public int GetInt32(int i)
            {
                return (int)ReaderHelper.GetNumber(this[i]).Value;
            }

            public long GetInt64(int i)
            {
                return (long)ReaderHelper.GetNumber(this[i]).Value;
            }

            public string GetName(int i)
            {
                return _cache.Rowset.Columns[i].FieldName;
            }

            /// <summary>
            /// Tries an exact, case-sensitive match first, then a case-insensitive scan over all
            /// names, and returns -1 when neither finds the name instead of throwing.
            /// </summary>
            public int GetOrdinal(string name)
            {
                int index = -1;
                if (!_fieldmap.TryGetValue(name, out index))
                {
                    foreach (var pair in _fieldmap)
                    {
                        if (String.Equals(name, pair.Key, StringComparison.OrdinalIgnoreCase))
                        {
                            index = pair.Value;
                            break;
                        }
                    }
                }

                return index;
            }

            public string GetString(int i)
            {
                return (string)this[i];
            }

            public object GetValue(int i)
            {
                return this[i];
            }

            public int GetValues(object[] values)
            {
                throw new System.NotSupportedException();
            }

            /// <summary>
            /// Reads the raw cell, so both a stored null and a stored DBNull count as null.
            /// </summary>
            public bool IsDBNull(int i)
            {
                var value = _cache.Rowset.Data[_row][i];
                return value == null || value == DBNull.Value;
            }

            /// <summary>
            /// Uses an exact-case lookup only, so an unknown name throws KeyNotFoundException,
            /// unlike GetOrdinal.
            /// </summary>
            public object this[string name]
            {
                get { return this[_fieldmap[name]]; }
            }

            public object this[int i]
            {
                get { return ConvertNull(_cache.Rowset.Data[_row][i]); }
            }

            /// <summary>
            /// ADO.NET readers report missing values as DBNull, so every null cell read through the
            /// indexers is converted here.
            /// </summary>
            private static object ConvertNull(object o)
            {
                return (o != null) ? o : DBNull.Value;
            }

            #endregion

            #region IDisposable Members

            public void Dispose()
            {
            }

            #endregion
        }
    }

}
