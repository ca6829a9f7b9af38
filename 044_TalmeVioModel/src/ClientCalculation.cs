/*
 * Describes a user-defined calculated column that is placed beside a named linked column, and
 * saves or restores it as one clientcalculation element whose fields are all attributes. Each
 * calculation carries a Guid that the collection indexer looks up and that Table.TryGetCalculation
 * matches against a spreadsheet column's FieldName, so the Guid must come back unchanged after a
 * save and reload. Table reads and writes the collection under the clientcalculations element.
 */
using System;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    public partial class Table
    {
        public class ClientCalculation : SerialisableObject
        {
            #region Class Information

            /// <summary>
            /// The constructor sets a fresh value and the guid attribute replaces it on load; the
            /// private setter stops callers from changing the identity that spreadsheet columns
            /// refer to.
            /// </summary>
            public Guid Guid { get; private set; }

            // The column that Calculation applies to
            public string LinkedColumn { get; set; }

            // Holds the setting which specifies whether the field is inserted before or after the
            // linked column.
            public bool InsertBefore { get; set; }

            public string Title { get; set; }

            public string Formula { get; set; }
            #endregion

            #region Constructor
            /// <summary>
            /// Default constructor, creates an empty ClientCalculation.
            /// </summary>
            public ClientCalculation()
            {
                Guid = Guid.NewGuid();
            }
            #endregion

            #region XML Serialisation
            /// <summary>
            /// Serialises the current ClientCalculation to TalmeVio's proprietary file format.
            /// </summary>
            /// <param name="writer">The XmlWriter to write to.</param>
            public override void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement("clientcalculation");

                // Guid.ToString gives the default hyphenated form, which new Guid(string) accepts
                // on load, so the identity round-trips.
                writer.WriteAttributeString("guid", Guid.ToString());
                writer.WriteAttributeString("link", LinkedColumn);
                writer.WriteAttributeString("before", BoolToString(InsertBefore));
                writer.WriteAttributeString("title", Title);
                writer.WriteAttributeString("formula", Formula);


                writer.WriteEndElement();
            }

            /// <summary>
            /// Deserialises an TalmeVio ClientCalculation object.
            /// </summary>
            /// <param name="reader">The XmlReader to read from.</param>
            public override void ReadXml(XmlReader reader)
            {
                // The reader must be on the clientcalculation start element; any other node throws
                // before any property changes.
                if (reader.LocalName != "clientcalculation")
                    throw new Exception("Unexpected Node");

                // This is captured before moving onto the attributes, because once the reader sits
                // on an attribute, IsEmptyElement describes that attribute and reads false.
                bool isEmptyElement = reader.IsEmptyElement;

                while (reader.MoveToNextAttribute())
                {
                    // Attributes are matched by name in any order. Unknown ones are ignored and
                    // missing ones leave the current values, so an absent guid keeps the one the
                    // constructor made.
                    switch (reader.Name)
                    {
                        case "guid":
                            // A malformed guid string makes the Guid constructor throw
                            // FormatException.
                            Guid = new Guid(reader.Value);
                            break;
                        case "link":
                            LinkedColumn = reader.Value;
                            break;
                        case "before":
                            InsertBefore = IsTrue(reader.Value);
                            break;
                        case "title":
                            Title = reader.Value;
                            break;
                        case "formula":
                            Formula = reader.Value;
                            break;
                    }
                }

                if (isEmptyElement)
                    reader.Read();
                else
                {
                    // Read moves from the attribute past the start tag into the content. The loop
                    // then skips each child until the closing clientcalculation tag and reads past
                    // it, so the caller resumes on the next sibling.
                    reader.Read();
                    while (true)
                    {
                        if (reader.LocalName == "clientcalculation")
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

        public class ClientCalculationCollection : SerialisableObjectCollection<ClientCalculation>
        {
            /// <summary>
            /// The name given to the base matches the clientcalculations element that Table.ReadXml
            /// hands to this collection.
            /// </summary>
            public ClientCalculationCollection()
                : base("clientcalculations")
            {

            }

            public ClientCalculation this[Guid guid]
            {
                get
                {
                    // Returns the first calculation whose Guid matches, or null when none does.
                    return this.FirstOrDefault(c => c.Guid == guid);
                }
            }
        }
    }
}
