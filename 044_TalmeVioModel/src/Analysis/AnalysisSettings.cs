/*
 * Saves and restores one analysis's settings as an "analysissettings" element: the scalar settings
 * as attributes, then a levels list and a "tests" element with one child per test. ReadXml expects
 * the reader on the start tag and consumes the whole element, end tag included, so the caller's
 * reader ends up on the following node. Tests are rebuilt through AnalysisTest.Create from their
 * element names. An unknown child element or an unknown test name is skipped rather than failing.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Analysis
{
    /// <summary>
    /// A named set of analysis tests for one connection, with the attributes (levels) to run
    /// them over. Saved in the workbook as an "analysissettings" element.
    /// </summary>
    public class AnalysisSettings : SerialisableObject, IGuidObject
    {
        public enum AttributeSelectionTypes
        {
            Automatic,
            Manual
        }

        /// <summary>
        /// A new object gets a fresh Guid, and ReadXml replaces it from the "guid" attribute, so an
        /// object read back keeps its saved identity.
        /// </summary>
        public Guid Guid { get; set; } = Guid.NewGuid();

        public string Caption { get; set; }

        public int ConnectionID { get; set; }

        public AttributeSelectionTypes AttributeSelectionType { get; set; }

        public bool OnlyQueryDistinctAttributes { get; set; }

        /// <summary>
        /// The levels analysed when AttributeSelectionType is Manual.
        /// </summary>
        public List<string> Levels { get; private set; } = new List<string>();

        public List<AnalysisTest> Tests { get; private set; } = new List<AnalysisTest>();

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("analysissettings");
            writer.WriteAttributeString("guid", Guid.ToString());
            // A null Caption is written as an empty attribute, so it reads back as "" rather than
            // null.
            writer.WriteAttributeString("caption", Caption);
            writer.WriteAttributeString("connid", ConnectionID.ToString());
            writer.WriteAttributeString("attrselection", AttributeSelectionType.ToString());
            writer.WriteAttributeString("distinctattrs", BoolToString(OnlyQueryDistinctAttributes));
            // Levels are written whatever the selection type, so a Manual list survives a switch
            // to Automatic and back.
            Levels.WriteXml(writer, "levels", "level");
            writer.WriteStartElement("tests");
            // The "tests" element is written even with no tests; with no content the writer closes
            // it as a self-closing element, which the noTests branch in ReadXml handles.
            foreach (var test in Tests)
                test.WriteXml(writer);
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "analysissettings") throw new Exception("Unexpected Node");
            // Captured before moving onto the attributes, because IsEmptyElement is false while
            // the reader sits on an attribute.
            bool isEmpty = reader.IsEmptyElement;
            // A missing attribute keeps its default (new Guid, null caption, connection 0,
            // Automatic, false), and an unknown one is ignored; a malformed guid or connid throws.
            while (reader.MoveToNextAttribute())
                switch (reader.Name)
                {
                    case "guid": Guid = new Guid(reader.Value); break;
                    case "caption": Caption = reader.Value; break;
                    case "connid": ConnectionID = int.Parse(reader.Value); break;
                    case "attrselection": AttributeSelectionType = reader.Value.ParseEnum<AttributeSelectionTypes>(); break;
                    case "distinctattrs": OnlyQueryDistinctAttributes = IsTrue(reader.Value); break;
                }
            // From an attribute, Read moves past the start tag to the first child, or to the next
            // node when the element is empty.
            reader.Read();
            // An empty element has no end tag, so reading on would consume the sibling that
            // follows.
            if (isEmpty) return;

            while (reader.NodeType != XmlNodeType.EndElement)
            {
                switch (reader.LocalName)
                {
                    case "levels":
                        Levels.ReadXml(reader, "levels", "level");
                        break;
                    case "tests":
                        bool noTests = reader.IsEmptyElement;
                        reader.Read();
                        if (noTests) break;
                        while (reader.NodeType != XmlNodeType.EndElement)
                        {
                            // Whitespace, comments and unknown test names give null and are
                            // skipped; a test is added only after its ReadXml returns.
                            var test = reader.NodeType == XmlNodeType.Element ? AnalysisTest.Create(reader.LocalName) : null;
                            if (test == null)
                            {
                                reader.Skip();
                                continue;
                            }
                            test.ReadXml(reader);
                            Tests.Add(test);
                        }
                        // Consumes the end tag of "tests".
                        reader.Read();
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
            // Consumes this element's own end tag.
            reader.Read();
        }
    }

    public class AnalysisSettingsCollection : SerialisableObjectCollection<AnalysisSettings>
    {
        public AnalysisSettingsCollection() : base("analysissettingscollection") { }
    }
}
