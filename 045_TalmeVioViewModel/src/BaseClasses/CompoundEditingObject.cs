using System.Linq;
using System;
using System.Xml;
using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.ViewModel.BaseClasses
{
    /// <summary>
    /// Class to handle multiple serialisable objects as a single object during serialisation.
    /// </summary>
    class CompoundEditingObject : SerialisableObject
    {
        /// <summary>
        /// Written and read by position, so the same objects in the same order must be supplied to
        /// read back.
        /// </summary>
        private ISerialisableObject[] _objects;

        /// <summary>
        /// Sets the objects to be serialised.
        /// </summary>
        /// <param name="objects"></param>
        internal CompoundEditingObject(params ISerialisableObject[] objects)
        {
            _objects = objects;
        }

        /// <summary>
        /// Serialise all stored objects into the <see cref="XmlWriter"/>.
        /// </summary>
        /// <param name="writer"></param>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("items");
            foreach (var item in _objects)
            {
                writer.WriteStartElement("item");
                ((IXmlSerializable)item).WriteXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Deserialises the stored objects in order from the <see cref="XmlReader"/>.
        /// </summary>
        /// <param name="reader"></param>
        /// <exception cref="Exception"></exception>
        public override void ReadXml(XmlReader reader)
        {
            // Pattern matching outer "items" node.
            if (reader.LocalName != "items")
                throw new Exception("Unexpected Node");
            // An empty items element holds no objects; reading past it leaves every object
            // unchanged.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            reader.Read();

            // Deserialise items in order.
            int index = 0;
            while (true)
            {
                switch (reader.LocalName)
                {
                    // Final node, read past it and return.
                    case "items":
                        reader.Read();
                        return;

                    // This is the "item" node added by WriteXml.
                    case "item":
                        // An empty item still advances the index, keeping later items aligned with
                        // their objects.
                        if (!reader.IsEmptyElement)
                        {
                            reader.Read();
                            ((IXmlSerializable)_objects[index]).ReadXml(reader);
                        }
                        // More item elements than objects makes the indexer throw.
                        ++index;
                        reader.Read();
                        break;

                    // Other
                    default:
                        // Unknown nodes are skipped whole, so extra content does not shift the
                        // item order.
                        reader.Skip();
                        break;
                }
            }
        }
    }
}
