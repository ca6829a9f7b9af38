/*
 * Models one delivered subscription item (author, description, link, title, recipient and
 * publication time) and a results list that also carries a channel name. Each SubscriptionResult
 * is written as a subscriptionresult element with one text child per value. It is read back by
 * walking those children by name until the closing tag. SubscriptionResults serialises the list
 * under a results element.
 */
using System;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Subscriptions
{
    public class SubscriptionResult : SerialisableObject
    {
        public string Author { get; set; }
        public string Description { get; set; }
        public string Link { get; set; }
        public DateTime PubDate { get; set; }
        public string Title { get; set; }
        public string Recipient { get; set; }

        #region Reading and writing
        /// <summary>See <see cref="SerialisableObject"/>.</summary>
        public override void ReadXml(XmlReader reader)
        {
            // The reader must be on the subscriptionresult start element; otherwise an exception
            // is thrown.
            if (reader.LocalName != "subscriptionresult")
                throw new Exception("Unexpected Node");

            // Captured before reading, so an empty element is stepped over with a single Read and
            // every property keeps its default.
            bool isEmpty = reader.IsEmptyElement;

            if (isEmpty)
                reader.Read(); // Skip to next node
            else
            {
                reader.Read(); // Move to child element 

                bool finished = false;
                while (!finished)
                {
                    switch (reader.LocalName)
                    {
                        case "subscriptionresult":
                            finished = true;
                            reader.Read();
                            break;
                        case "author":
                            // ReadElementContentAsString moves past the element, so these cases
                            // need no further Read. The default case advances one node at a time.
                            this.Author = reader.ReadElementContentAsString();
                            break;
                        case "description":
                            this.Description = reader.ReadElementContentAsString();
                            break;
                        case "link":
                            this.Link = reader.ReadElementContentAsString();
                            break;
                        case "title":
                            this.Title = reader.ReadElementContentAsString();
                            break;
                        case "pubdate":
                            // Parsed with invariant culture to match the format WriteXml uses;
                            // text in a format it cannot parse throws.
                            this.PubDate = DateTime.Parse(reader.ReadElementContentAsString(), System.Globalization.CultureInfo.InvariantCulture);
                            break;
                        case "recipient":
                            this.Recipient = reader.ReadElementContentAsString();
                            break;

                        default:
                            reader.Read();
                            break;
                    }

                }
            }
        }

        /// <summary>See <see cref="SerialisableObject"/>.</summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("subscriptionresult");
            writer.WriteElementString("author", this.Author);
            writer.WriteElementString("description", this.Description);
            writer.WriteElementString("link", this.Link);
            writer.WriteElementString("title", this.Title);
            writer.WriteElementString("recipient", this.Recipient);
            // Formatted with invariant culture, so ReadXml, which parses with the same culture,
            // reads it back whatever the machine's regional settings.
            writer.WriteElementString("pubdate", this.PubDate.ToString(System.Globalization.CultureInfo.InvariantCulture));

            writer.WriteEndElement();
        }
        #endregion
    }

    public class SubscriptionResults : SerialisableObjectCollection<SubscriptionResult>
    {
        /// <summary>
        /// The name passed to the base is the wrapping element used for the list of results.
        /// </summary>
        public SubscriptionResults() : base("results") { }

        public string ChannelName { get; set; }
    }
}
