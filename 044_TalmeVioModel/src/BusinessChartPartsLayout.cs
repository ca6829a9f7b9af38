using System;
using TalmeVio.Xml.Serialization;
using System.Xml;
using System.Globalization;

namespace TalmeVio.Model
{
    /// <summary>
    /// Holds the layout of the charts within a business chart.
    /// </summary>
    public class BusinessChartPartsLayout : SerialisableObject
    {
        /// <summary>
        /// Gets or sets the direction.
        /// </summary>
        /// <value>
        /// The direction.
        /// </value>
        public Directions Direction
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the items.
        /// </summary>
        /// <value>
        /// The items.
        /// </value>
        public LayoutItemCollection Items
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BusinessChartPartsLayout"/> class.
        /// </summary>
        public BusinessChartPartsLayout()
        {
            // Horizontal is the default, and it is kept when a saved layout has no direction
            // element.
            Direction = Directions.Horizontal;
            Items = new LayoutItemCollection();
        }

        /// <summary>
        /// Reads the XML for this object.
        /// </summary>
        /// <param name="reader">The reader.</param>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "layout")
                throw new Exception("Unexpected Node");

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
                    case "layout":
                        reader.Read();
                        return;
                    case "direction":
                        // The direction is stored as its integer value, and the cast does not
                        // check that the number is a defined member of Directions.
                        Direction = (Directions)reader.ReadElementContentAsInt();
                        break;
                    case "items":
                        // Items.ReadXml is expected to consume the whole items element, so the
                        // loop can continue.
                        Items.ReadXml(reader);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }

        /// <summary>
        /// Creates the XML for this object in the <see cref="XmlWriter"/>
        /// </summary>
        /// <param name="writer">The XML Writer.</param>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("layout");
            writer.WriteElementString("direction", ((int)Direction).ToString(CultureInfo.InvariantCulture));
            Items.WriteXml(writer);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Collection of <see cref="LayoutItem"/>s.
        /// </summary>
        public class LayoutItemCollection : SerialisableObjectCollection<LayoutItem>
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="LayoutItemCollection"/> class.
            /// </summary>
            public LayoutItemCollection()
                : base("items")
            {
            }
        }

        /// <summary>
        /// Used to specify the size and unique identifier of a chart part
        /// </summary>
        public class LayoutItem : SerialisableObject
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="LayoutItem"/> class.
            /// </summary>
            public LayoutItem() { }

            /// <summary>
            /// Initializes a new instance of the <see cref="LayoutItem"/> class.
            /// </summary>
            /// <param name="guid">The unique identifier.</param>
            /// <param name="size">The size.</param>
            public LayoutItem(Guid guid, int size)
            {
                // The guid is expected to be that of a BusinessChartPart, which links this layout
                // entry to that part.
                Guid = guid;
                Size = size;
            }

            /// <summary>
            /// Gets or sets the GUID.
            /// </summary>
            /// <value>
            /// The GUID.
            /// </value>
            public Guid Guid
            {
                get;
                set;
            }

            /// <summary>
            /// Gets or sets the size.
            /// </summary>
            /// <value>
            /// The size.
            /// </value>
            public int Size
            {
                get;
                set;
            }

            /// <summary>
            /// Reads the XML for this object
            /// </summary>
            /// <param name="reader">The reader.</param>
            public override void ReadXml(XmlReader reader)
            {
                if (reader.LocalName != "item")
                    throw new Exception("Unexpected Node");

                // This must be read before the attribute loop, because once the reader is on an
                // attribute, IsEmptyElement no longer describes the item element.
                bool isEmpty = reader.IsEmptyElement;

                while (reader.MoveToNextAttribute())
                {

                    switch (reader.Name)
                    {
                        case "guid":
                            // A missing guid leaves Guid.Empty, which matches no part made by the
                            // BusinessChartPart constructor.
                            Guid = new Guid(reader.Value);
                            break;
                        case "size":
                            Size = int.Parse(reader.Value, CultureInfo.InvariantCulture);
                            break;
                    }
                }

                if (isEmpty)
                {
                    reader.Read();
                    return;
                }

                reader.Read();

                while (true)
                {
                    // An item normally has no children, so anything inside it is skipped until the
                    // closing item tag.
                    if (reader.LocalName == "item")
                    {
                        reader.Read();
                        return;
                    }
                    reader.Skip();
                }

            }

            /// <summary>
            /// Writes the item XML to the stream
            /// </summary>
            /// <param name="writer">The writer.</param>
            public override void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement("item");
                writer.WriteAttributeString("guid", Guid.ToString());
                writer.WriteAttributeString("size", Size.ToString(CultureInfo.InvariantCulture));
                writer.WriteEndElement();
            }
        }
    }
}
