/*
 * Base for rule actions that carry no data. Each action serialises as an empty element whose name
 * it passes in, and reading only checks that name and skips any content.
 */
using System;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.BusinessRules {
    public abstract class RuleActionBase : SerialisableObject, IRuleAction {
        private string _elementName;

        /// <summary>
        /// The same name drives both reading and writing, so each subclass round-trips under its
        /// own element.
        /// </summary>
        protected RuleActionBase(string elementName) {
            _elementName = elementName;
        }

        public override void ReadXml(XmlReader reader) {
            ReadEmptyXml(reader, _elementName);
        }

        public override void WriteXml(XmlWriter writer) {
            WriteEmptyXml(writer, _elementName);
        }

        protected static void WriteEmptyXml(XmlWriter writer, string name) {
            writer.WriteStartElement(name);
            writer.WriteEndElement();
        }

        protected static void ReadEmptyXml(XmlReader reader, string name) {
            if (reader.LocalName != name) {
                throw new Exception("Unexpected Node");
            }
            if (reader.IsEmptyElement) {
                reader.Read();
                return;
            }

            reader.Read();
            // Skips each child until it reaches a node with the same name, which is the end tag,
            // then reads past it.
            while (true) {
                if (reader.LocalName == name) {
                    reader.Read();
                    return;
                }
                else {
                    reader.Skip();
                }
            }
        }
    }
}
