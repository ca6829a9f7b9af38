/*
 * Holds a hierarchy caption and its ordered levels. It is stored as a hierarchy element with a
 * caption attribute and a nested levels element; ReadXml fills the existing Levels collection and
 * skips any other child.
 */
using System;
using System.Diagnostics;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.CubeDefinition
{
    [DebuggerDisplay("{Caption}")]
    public class Hierarchy : SerialisableObject
    {
        public Hierarchy()
        {
            // Levels is created here and only here, since its setter is private, so ReadXml and
            // callers always work on this one instance.
            this.Levels = new LevelCollection();
        }

        public string Caption { get; set; }

        public LevelCollection Levels { get; private set; }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("hierarchy");
            writer.WriteAttributeString("caption", Caption);
            this.Levels.WriteXml(writer);
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "hierarchy") throw new Exception("Unexpected Node");

            // Captured before reading attributes, because IsEmptyElement reports false once the
            // reader is on an attribute.
            bool isEmpty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
                switch (reader.Name)
                {
                    case "caption":
                        Caption = reader.Value;
                        break;
                }
            if (isEmpty)
            {
                reader.Read();
                return;
            }
            reader.Read();

            while (true)
            {
                switch (reader.LocalName)
                {
                    // Reaching the hierarchy end tag ends the loop, and the Read positions the
                    // reader after it.
                    case "hierarchy":
                        reader.Read();
                        return;

                    case "levels":
                        this.Levels.ReadXml(reader);
                        break;

                    default:
                        reader.Skip();
                        break;
                }
            }
        }
    }
}
