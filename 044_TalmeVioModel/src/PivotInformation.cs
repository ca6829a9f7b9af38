/*
 * Holds how a table picks its pivot row, either by field name or by index, together with grouping
 * and column-visibility flags, and saves them as a pivotinfo element made only of attributes.
 * IsValid checks that the identifier the chosen mode needs is present. WriteXml stores only the
 * identifier that UseFieldName selects, so after a reload the other one holds the constructor
 * default. Table writes and reads this object under the pivotinfo name.
 */
using System;
using System.Linq;
using System.Xml;
using TalmeVio.Data.Access;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    public partial class Table
    {
        /// <summary>
        /// Class to represent information about pivot columns
        /// </summary>
        public class PivotInformation : SerialisableObject
        {
            public PivotInformation()
            {
                Enabled = false;
                UseFieldName = false;
                // -1 marks that no index is chosen; in index mode, IsValid treats any Index below
                // 0 as unset.
                Index = -1;
                FieldName = null;
                GroupColumnsByMeasure = false;

                ShowAllPivotQueryColumns = false;
                ShowOnlyPivotQueryColumns = false;
            }

            /// <summary>
            /// Gets or sets whether pivot information is on or not
            /// </summary>
            public bool Enabled
            {
                get;
                set;
            }

            /// <summary>
            /// Gets or sets whether to use the field name or the index to identify the pivot row
            /// </summary>
            public bool UseFieldName
            {
                get;
                set;
            }
            /// <summary>
            /// Gets or sets the index used to identify the pivot row
            /// </summary>
            public int Index
            {
                get;
                set;
            }
            /// <summary>
            /// Gets or sets the field name used to identify the pivot row
            /// </summary>
            public string FieldName
            {
                get;
                set;
            }

            public bool ShowAllPivotQueryColumns
            {
                get;
                set;
            }

            public bool ShowOnlyPivotQueryColumns
            {
                get;
                set;
            }
            /// <summary>
            /// Checks whether the pivot information is valid for pivot columns
            /// </summary>
            /// <returns>True if the current information is valid</returns>
            public bool IsValid
            {
                get
                {
                    // Enabled plays no part in this check. With UseFieldName true and FieldName
                    // "Region", the result is true even if Index is -1. With UseFieldName false
                    // and Index 0, it is true even if FieldName is null. UseFieldName true with an
                    // empty FieldName gives false.
                    return (UseFieldName && !string.IsNullOrEmpty(FieldName)) || (!UseFieldName && Index > -1);
                }
            }

            /// <summary>
            /// Gets or sets whether columns are grouped by measure
            /// </summary>
            public bool GroupColumnsByMeasure
            {
                get;
                set;
            }

            #region Serialisation
            public override void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement("pivotinfo");

                writer.WriteAttributeString("enabled", BoolToString(Enabled));
                writer.WriteAttributeString("usefield", BoolToString(UseFieldName));

                // Only the active identifier is written. For example, a table in index mode with
                // Index 3 and a FieldName saves idx only, so reading it into a new object leaves
                // FieldName null.
                if (UseFieldName)
                    writer.WriteAttributeString("field", FieldName);
                else
                    writer.WriteAttributeString("idx", Index.ToString());

                writer.WriteAttributeString("groupbymeasure", BoolToString(GroupColumnsByMeasure));
                writer.WriteAttributeString("showallquerycols", BoolToString(ShowAllPivotQueryColumns));
                writer.WriteAttributeString("showonlyquerycols", BoolToString(ShowOnlyPivotQueryColumns));

                writer.WriteEndElement();
            }

            public override void ReadXml(XmlReader reader)
            {
                if (reader.LocalName != "pivotinfo")
                    throw new Exception("Unexpected Node");

                // Captured before the attribute loop, because IsEmptyElement reads false on an
                // attribute node.
                bool isEmptyElement = reader.IsEmptyElement;

                // Attributes may come in any order. usefield and the two identifiers are set
                // independently, so a file that carries both field and idx restores both values.
                while (reader.MoveToNextAttribute())
                {
                    switch (reader.Name)
                    {
                        case "enabled":
                            Enabled = IsTrue(reader.Value);
                            break;
                        case "usefield":
                            UseFieldName = IsTrue(reader.Value);
                            break;
                        case "field":
                            FieldName = reader.Value;
                            break;
                        case "idx":
                            // Convert.ToInt32 throws FormatException for an idx that is not
                            // numeric.
                            Index = Convert.ToInt32(reader.Value);
                            break;
                        case "groupbymeasure":
                            GroupColumnsByMeasure = IsTrue(reader.Value);
                            break;
                        case "showallquerycols":
                            ShowAllPivotQueryColumns = IsTrue(reader.Value);
                            break;
                        case "showonlyquerycols":
                            ShowOnlyPivotQueryColumns = IsTrue(reader.Value);
                            break;
                    }
                }

                if (isEmptyElement) reader.Read();
                else
                {
                    // The element has no children of its own, so each child node is skipped until
                    // the closing pivotinfo tag, which is read past.
                    reader.Read();
                    while (true)
                    {
                        switch (reader.LocalName)
                        {
                            case "pivotinfo":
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
    }
}
