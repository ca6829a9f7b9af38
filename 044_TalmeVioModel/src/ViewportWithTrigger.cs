/*
 * Pairs a viewport with a trigger range and an optional title variable, and saves them in a
 * viewportwithtrigger element. The viewport is created once in the constructor through the
 * overridable NewViewport. Loading reads into that same object, so a subclass's viewport type
 * survives a read.
 */
using System;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    public partial class ViewportWithTrigger : SerialisableObject
    {
        #region Properties

        /// <summary>
        /// Viewport information
        /// </summary>
        public Viewport Viewport { get; protected set; }

        /// <summary>
        /// If this range changes at update time this viewport will be refreshed / refreshed if active
        /// </summary>
        public Range TriggerRange { get; set; }

        /// <summary>
        /// Returns the title text of the viewport
        /// </summary>
        public IVariable<string> Title { get; set; }

        #endregion

        #region Construction

        public ViewportWithTrigger()
        {
            // NewViewport is virtual and called here, so an override runs before any subclass
            // constructor body has set its fields.
            Viewport = this.NewViewport();
            Viewport.Type = Viewport.Types.Scrollable;
        }
		#endregion

        /// <summary>
        /// Makes the viewport this trigger holds; subclasses return their device's viewport.
        /// </summary>
        protected virtual Viewport NewViewport()
        {
            return new Viewport();
        }
		#region Serialise / Deserialise
		public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("viewportwithtrigger");

            // The viewport is always written, while the trigger range and title are omitted when
            // null.
            Viewport.WriteXml(writer);

            if (this.TriggerRange != null)
                Workbook.WriteRangeElementWithName(writer, this.TriggerRange, "triggerrange");

            if (this.Title != null)
                Title.WriteXml(writer, "title");   

            writer.WriteEndElement();

        }

        public override void ReadXml(XmlReader reader)
        {
            string elName = reader.LocalName;
            if (elName != "viewportwithtrigger")
                throw new System.Exception("Unexpected Node");

            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read(); // read into the element

            while (true)
            {
                elName = reader.LocalName;

                switch (elName)
                {
                    case "viewportwithtrigger":

                        reader.Read();
                        return;

                    case "viewport":
                        // Reads into the existing viewport instead of creating a new one.
                        this.Viewport.ReadXml(reader);
                        break;

                    case "triggerrange":
                        this.TriggerRange = Workbook.ReadRangeElementWithName(reader, "triggerrange", ReadUnknownElement);
                        break;

                    default:
                        // Any other element is read generically; only a variable named title is
                        // kept, and everything else is discarded.
                        var v = ReadUnknownElement(reader) as IVariable;
                        if (v != null)
                        {
                            // A title variable that is not an IVariable<string> leaves Title null.
                            if (v.Name == "title")
                                Title = v as IVariable<string>;
                        }
                        break;
                }
            }
        }
        #endregion
    }
}
