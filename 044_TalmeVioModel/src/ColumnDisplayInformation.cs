/*
 * Holds a table's column-header display settings and saves them as a coldispinfo element with one
 * nested subtotals element. The constructor sets every default, so a loaded element only needs the
 * attributes it overrides. Table.RecalcColumns reads Enabled and ColumnCount to drop that many
 * leading display columns from the spreadsheet columns. The nested SubtotalInfo is created once
 * and read into in place, while ColumnDisplayValues holds runtime values only and is neither
 * written nor read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;
using TalmeVio.Data.Access;

namespace TalmeVio.Model
{
    public partial class Table
    {
        public class ColumnDisplayInformation : SerialisableObject
        {
            public ColumnDisplayInformation()
            {
                Enabled = false;
                ColumnCount = 0;
                DisplayStyle = DisplayStyles.Concat;
                DisplayFieldName = true;
                // Stays null until it is filled at run time; WriteXml and ReadXml never touch it.
                ColumnDisplayValues = null;
                HideRepeatedValue = false;
                // Created here and never replaced, because the setter is private; ReadXml reads
                // the nested subtotals element into this same instance.
                Subtotals = new SubtotalInfo();
            }

            /// <summary>
            /// Saved as its numeric value, so Concat is 0, Rows is 1 and Columns is 2; reordering
            /// the members would change the meaning of existing saved values.
            /// </summary>
            public enum DisplayStyles
            {
                Concat,
                Rows,
                Columns
            }

            /// <summary>
            /// Pairs a rowset column with one of its values; both are fixed at construction.
            /// </summary>
            public class ColumnDisplayValue
            {
                public ColumnDisplayValue (Data.Access.RowsetColumn  col, object val)
                {
                    Column = col;
                    Value = val;
                }
                public Data.Access.RowsetColumn Column { get; private set; }
                public object Value { get; private set; }
            }

            public class SubtotalInfo : SerialisableObject
            {
                public bool Enabled
                {
                    get;
                    set;
                }

                #region Serialisation
                /// <summary>
                /// Writes only the enabled flag, as an attribute of a subtotals element that has no
                /// content.
                /// </summary>
                public override void WriteXml(XmlWriter writer)
                {
                    writer.WriteStartElement("subtotals");
                    
                    writer.WriteAttributeString("enabled", BoolToString(Enabled));
                    
                    writer.WriteEndElement();
                }
                public override void ReadXml(XmlReader reader)
                {
                    if (reader.LocalName != "subtotals")
                        throw new Exception("Unexpected Node");

                    // Taken before moving to the attributes, because afterwards IsEmptyElement
                    // reflects the current attribute and is false.
                    bool isEmptyElement = reader.IsEmptyElement;

                    while (reader.MoveToNextAttribute())
                    {
                        switch (reader.Name)
                        {
                            case "enabled":
                                Enabled = IsTrue(reader.Value);
                                break;
                        }
                    }

                    if (isEmptyElement) reader.Read();
                    else
                    {
                        // Skips any child content until the closing subtotals tag, then reads past
                        // it so the caller resumes on the following node.
                        reader.Read();
                        while (true)
                        {
                            switch (reader.LocalName)
                            {
                                case "subtotals":
                                    reader.Read();
                                    return;
                                default:
                                    reader.Skip();
                                    break;
                            }
                        }
                    }
                }
                #endregion
            }

            public bool Enabled
            {
                get;
                set;
            }

            /// <summary>
            /// The number of leading display columns that Table.RecalcColumns leaves out when
            /// Enabled is set. With ColumnCount 2 and five display columns, the spreadsheet columns
            /// are display columns 2 to 4, renumbered 0 to 2.
            /// </summary>
            public int ColumnCount
            {
                get;
                set;
            }

            public DisplayStyles DisplayStyle
            {
                get;
                set;
            }

            public bool DisplayFieldName
            {
                get;
                set;
            }

            /// <summary>
            /// Holds the display values that are concatenated with together to form the column headers
            /// </summary>
            public Dictionary<int, List<ColumnDisplayValue>> ColumnDisplayValues
            {
                get;
                set;
            }

            public SubtotalInfo Subtotals
            {
                get;
                private set;
            }

            public bool HideRepeatedValue
            {
                get;
                set;
            }

            #region Serialisation
            public override void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement("coldispinfo");

                writer.WriteAttributeString("enabled", BoolToString(Enabled));
                writer.WriteAttributeString("colcount", ColumnCount.ToString());
                // The enum is cast to int, so the attribute holds its number, and ReadXml casts
                // the parsed number back.
                writer.WriteAttributeString("displaystyle", ((int)DisplayStyle).ToString());
                writer.WriteAttributeString("displayfield", BoolToString(DisplayFieldName));
                writer.WriteAttributeString("hiderepeatedvalue", BoolToString(HideRepeatedValue));

                // Written inside coldispinfo after the attributes, so ReadXml meets it as a child
                // element.
                Subtotals.WriteXml(writer);

                writer.WriteEndElement();
            }

            public override void ReadXml(XmlReader reader)
            {
                if (reader.LocalName != "coldispinfo")
                    throw new Exception("Unexpected Node");

                bool isEmptyElement = reader.IsEmptyElement;

                while (reader.MoveToNextAttribute())
                {
                    switch (reader.Name)
                    {
                        case "enabled":
                            Enabled = IsTrue(reader.Value);
                            break;
                        case "colcount":
                            // Convert.ToInt32 throws FormatException when the attribute is not a
                            // whole number.
                            ColumnCount = Convert.ToInt32(reader.Value);
                            break;
                        case "displaystyle":
                            DisplayStyle = (DisplayStyles)Convert.ToInt32(reader.Value);
                            break;
                        case "displayfield":
                            DisplayFieldName = IsTrue(reader.Value);
                            break;
                        case "hiderepeatedvalue":
                            HideRepeatedValue = IsTrue(reader.Value);
                            break;
                    }
                }

                if (isEmptyElement) reader.Read();
                else
                {
                    // Moves from the attribute to the first child. A subtotals child is handed to
                    // the nested object, which consumes it, and anything else is skipped. The
                    // closing coldispinfo tag ends the loop.
                    reader.Read();
                    while (true)
                    {
                        switch (reader.LocalName)
                        {
                            case "coldispinfo":
                                reader.Read();
                                return;
                            case "subtotals":
                                Subtotals.ReadXml(reader);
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
