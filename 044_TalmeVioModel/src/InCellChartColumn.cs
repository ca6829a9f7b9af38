/*
 * Describes which table column shows an in-cell chart, the chart type as a number and a list of
 * string parameters, and saves each entry as an incellchartcolumn element holding a params list.
 * The collection, which Table stores under incellchartcolumns, finds an entry by the column's
 * caption string. Loading fills the existing Parameters list from the params child.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Xml.Serialization;
using System.Xml;
using System.Linq;

namespace TalmeVio.Model
{
    public partial class Table
    {
        public class InCellChartColumnCollection : SerialisableObjectCollection<InCellChartColumn>
        {
            public InCellChartColumnCollection()
                : base("incellchartcolumns")
            {

            }

            /// <summary>
            /// Returns the InCellChartColumn for the column with caption = <c>Column</c>
            /// or null if not found.
            /// </summary>
            public InCellChartColumn this[string Column]
            {
                get
                {
                    // The string comparison here is ordinal and case-sensitive, and the first
                    // match wins if captions repeat.
                    return this.FirstOrDefault(c => c.Column == Column);
                }
            }
        }

        /// <summary>
        /// Represents an individual In Cell Chart Column
        /// </summary>
        public class InCellChartColumn : SerialisableObject
        {
            #region Class Information
            /// <summary>
            /// The caption string to use to identify the column
            /// </summary>
            public string Column
            {
                get;
                set;
            }

            /// <summary>
            /// The chart type
            /// </summary>
            public int ChartType
            {
                get;
                set;
            }

            /// <summary>
            /// Created in the constructor; the private setter means ReadXml fills this same list.
            /// </summary>
            public List<string> Parameters { get; private set; }

            #endregion

            public InCellChartColumn()
            {
                Parameters = new List<string>();
            }

            #region XML Serialisation
            /// <summary>
            /// Serialises the current column onto the given XmlWriter.
            /// </summary>
            /// <param name="writer">The XmlWriter to write to.</param>
            public override void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement("incellchartcolumn");

                writer.WriteAttributeString("column", Column);
                // The chart type is written as a plain integer and parsed back with
                // Convert.ToInt32, which throws FormatException on any other text.
                writer.WriteAttributeString("charttype", ChartType.ToString());
                // Parameters are nested inside the element under the params and param names, and
                // ReadXml must use the same names.
                Parameters.WriteXml(writer, "params", "param");

                writer.WriteEndElement();
            }

            /// <summary>
            /// Deserialises an In Cell Chart column.
            /// </summary>
            /// <param name="reader">The XmlReader to read from.</param>
            public override void ReadXml(XmlReader reader)
            {
                if (reader.LocalName != "incellchartcolumn")
                    throw new Exception("Unexpected Node");

                // Read before the attribute loop, because IsEmptyElement is false once the reader
                // is on an attribute.
                bool isEmptyElement = reader.IsEmptyElement;

                // Unknown attributes are ignored. A missing column or charttype leaves the current
                // value, which is null or 0 for a new object.
                while (reader.MoveToNextAttribute())
                {
                    switch (reader.Name)
                    {
                        case "column":
                            Column = reader.Value;
                            break;
                        case "charttype":
                            ChartType = Convert.ToInt32(reader.Value);
                            break;
                    }
                }

                if (isEmptyElement)
                    reader.Read();
                else
                {
                    // Walks the children: params goes to the parameter list, other children are
                    // skipped, and the closing incellchartcolumn tag is read past before
                    // returning.
                    reader.Read();
                    while (true)
                    {
                        switch (reader.LocalName)
                        {
                            case "incellchartcolumn":
                                reader.Read();
                                return;
                            case "params":
                                Parameters.ReadXml(reader, "params", "param");
                                break;
                            default:
                                reader.Skip();
                                break;
                        }
                    }

                }
            }
            #endregion
        }
    }
}
