/*
 * An immediate-run item that carries a single pattern string, serialised as a pattern child inside
 * a scheduleItem element.
 */
namespace TalmeVio.Model.Scheduling
{
    using System;
    using System.Xml;
    using TalmeVio.Xml.Serialization;

    public class ScheduleImmediateRunItem : ImmediateRunItem
    {
        /// <summary>
        /// Chains to the parameterless constructor, which records the Schedule type and a new Guid.
        /// </summary>
        public ScheduleImmediateRunItem(string pattern) : this()
        {
            this.Pattern = pattern;
        }

        public ScheduleImmediateRunItem() : base(ImmediateRunItemType.Schedule)
        {
        }

        public string Pattern { get; private set; }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "scheduleItem")
            {
                throw new Exception("Unexpected Node");
            }
            // An empty scheduleItem leaves Pattern null.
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
                    // The element's own name reappearing marks its end tag. Reading past it hands
                    // the reader back positioned after the item.
                    case "scheduleItem":
                        // EndElement - don't read
                        reader.Read();
                        return;
                    case "pattern":
                        this.Pattern = reader.ReadElementContentAsString();
                        break;
                    default:
                        this.ReadUnknownImmediateRunItemElement(reader);
                        break;
                }
            }
        }

        protected override string GetXmlElementName() => "scheduleItem";

        protected override void WriteAdditionalXml(XmlWriter writer)
        {
            // A null or empty pattern is omitted and so reads back as null. The Guid is not
            // written, so a reloaded item gets a new one.
            if (!string.IsNullOrEmpty(this.Pattern))
            {
                writer.WriteElementString("pattern", this.Pattern);
            }
        }
    }
}
