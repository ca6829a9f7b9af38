using System;
using System.Collections.Generic;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    public partial class Table
    {
        // Class that represents an individual sort column, incorporating sort information - i.e. the
        // Columns name and the direction of that sort.
        public class SortColumn : SerialisableObject
        {
            public SortColumn()
            {
            }

            /// <summary>
            /// Initialise the sort Column object with the name and direction straight away
            /// </summary>
            /// <param name="field">The name identifier for the column - normally the RowsetColumn caption</param>
            /// <param name="dir">The sort direction</param>
            public SortColumn(string field, SortingDirection dir)
            {
                FieldName = field;
                Direction = dir;
            }

            #region Class Utilities

            /// <summary>
            /// The name identifier for the column - normally the RowsetColumn caption
            /// </summary>
            public string FieldName
            {
                get;
                set;
            }

            /// <summary>
            /// The direction of the sort - ascending/descending
            /// </summary>
            public SortingDirection Direction
            {
                get;
                set;
            }
            #endregion

            #region XML Serialisation
            /// <summary>
            /// Serialises the current Sort column.
            /// </summary>
            /// <param name="writer">The XmlWriter to write to.</param>
            public override void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement("sortcolumn");

                writer.WriteAttributeString("field", FieldName);
                writer.WriteAttributeString("dir", ((int)Direction).ToString());

                writer.WriteEndElement();
            }

            /// <summary>
            /// Deserialises an TalmeVio sort column ojbect.
            /// </summary>
            /// <param name="reader">The XmlReader to read from.</param>
            public override void ReadXml(XmlReader reader)
            {
                if (reader.LocalName != "sortcolumn")
                    throw new Exception("Unexpected Node");

                bool isEmptyElement = reader.IsEmptyElement;

                while (reader.MoveToNextAttribute())
                {
                    switch (reader.Name)
                    {
                        case "field":
                            FieldName = reader.Value;
                            break;
                        case "dir":
                            Direction = (SortingDirection)Convert.ToInt32(reader.Value);
                            break;
                    }
                }

                if (isEmptyElement)
                    reader.Read();
                else
                {
                    reader.Read();
                    while (true)
                    {
                        if (reader.LocalName == "sortcolumn")
                        {
                            reader.Read();
                            return;
                        }
                        reader.Skip();
                    }
                }
            }
            #endregion
        }

        public class SortColumnCollection : SerialisableObject
        {
            /// <summary>
            /// Constructor initialises the List class to hold the columns
            /// </summary>
            public SortColumnCollection()
            {
                _columns = new List<SortColumn>();
            }

            List<SortColumn> _columns;

            /// <summary>
            /// Returns whether the collection is empty or not
            /// </summary>
            public bool Empty
            {
                get { return _columns.Count == 0; }
            }

            /// <summary>
            /// Initalisers the collection with a column and the sort direction
            /// </summary>
            /// <param name="field">The name identifier for the column - normally the RowsetColumn Name property</param>
            /// <param name="dir">Sorting direction to be used</param>
            public void Add(string field, SortingDirection dir)
            {
                Add(new SortColumn(field, dir));
            }

            /// <summary>
            /// Adds the column to the front of the collection
            /// </summary>
            /// <param name="column">The sort column to add</param>
            public void Add(SortColumn column)
            {
                // Field names are unique in the collection: an existing entry for the field is
                // removed first, so adding it again only moves it and updates its direction.
                RemoveExisting(column);

                // Add to the front
                if (_columns.Count == 0)
                    _columns.Add(column);
                else
                    _columns.Insert(0, column);
            }

            /// <summary>
            /// Initalisers the collection with a column and the sort direction
            /// </summary>
            /// <param name="field">The name identifier for the column - normally the RowsetColumn Name property</param>
            /// <param name="dir">Sorting direction to be used</param>
            public void Append(string field, SortingDirection dir)
            {
                Append(new SortColumn(field, dir));
            }

            /// <summary>
            /// Adds the column to the end of the collection
            /// </summary>
            /// <param name="column">The sort column to add</param>
            public void Append(SortColumn column)
            {
                // Re-appending an existing field moves it to the end, making it the
                // lowest-priority key.
                RemoveExisting(column);

                // Add to the end
                _columns.Add(column);
            }

            /// <summary>
            /// Removes the given column if it exists
            /// </summary>
            /// <param name="field"></param>
            public void Remove(string field)
            {
                // Only the field name is compared, so the direction given here does not matter.
                RemoveExisting(new SortColumn(field, SortingDirection.Ascending));
            }
            /// <summary>
            /// Removes the given column if it exists
            /// </summary>
            /// <param name="column"></param>
            public void Remove(SortColumn column)
            {
                RemoveExisting(column);
            }

            void RemoveExisting(SortColumn column)
            {
                _columns.RemoveAll(delegate(SortColumn c)
                {
                    return c.FieldName == column.FieldName;
                });
            }

            /// <summary>
            /// Pointer to the List object containing the columns, in proper reading order
            /// </summary>
            public IEnumerable<SortColumn> Columns
            {
                get
                {
                    return _columns.AsReadOnly();
                }
            }

            /// <summary>
            /// Clears the column collection
            /// </summary>
            public void Clear()
            {
                _columns.Clear();
            }

            #region XML Serialisation
            /// <summary>
            /// Serialises the current sort columns.
            /// </summary>
            /// <param name="writer">The XmlWriter to write to.</param>
            public override void WriteXml(XmlWriter writer)
            {
                // An empty collection writes no element at all, and the loaded table then keeps
                // its empty default.
                if (Empty) return;

                writer.WriteStartElement("sortcolumns");

                foreach (SortColumn column in Columns)
                {
                    column.WriteXml(writer);
                }

                writer.WriteEndElement();
            }

            /// <summary>
            /// Deserialises an TalmeVio sort columns object.
            /// </summary>
            /// <param name="reader">The XmlReader to read from.</param>
            public override void ReadXml(XmlReader reader)
            {
                if (reader.LocalName != "sortcolumns")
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
                        case "sortcolumns":
                            reader.Read();
                            return;
                        case "sortcolumn":
                            SortColumn sc = new SortColumn();
                            sc.ReadXml(reader);
                            // Loaded entries are added directly without removing duplicates,
                            // keeping the saved order.
                            _columns.Add(sc);
                            break;
                        default:
                            reader.Skip();
                            break;
                    }
                }
            }
            #endregion
        }
    }
}
