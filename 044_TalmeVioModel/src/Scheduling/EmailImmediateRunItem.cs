/*
 * An immediate-run item that carries an email to send: recipient, SMTP server settings, subject
 * and body. The base WriteXml wraps the WriteAdditionalXml output in an emailItem element. ReadXml
 * parses that element's children by name, so their order does not matter. The Guid is neither
 * written nor read, so a loaded item keeps the new Guid its constructor assigned.
 */
namespace TalmeVio.Model.Scheduling
{
    using System;
    using System.Xml;
    using TalmeVio.Xml.Serialization;

    public class EmailImmediateRunItem : ImmediateRunItem
    {
        /// <summary>
        /// Chains to the parameterless constructor, so the base records the Email type and assigns
        /// a Guid before the fields are set.
        /// </summary>
        public EmailImmediateRunItem(string emailAddress, SmtpServer smtpServer, string subject, string bodyText) : this()
        {
            this.EmailAddress = emailAddress;
            this.Subject = subject;
            this.BodyText = bodyText;
            this.SmtpServer = smtpServer;
        }

        public EmailImmediateRunItem() : base(ImmediateRunItemType.Email)
        {
        }

        public string EmailAddress { get; private set; }
        public SmtpServer SmtpServer { get; private set; }
        public string Subject { get; private set; }
        public string BodyText { get; private set; }
        public string FromAddress { get; set; }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "emailItem")
            {
                throw new Exception("Unexpected Node");
            }
            // Only the element name is checked and no attributes are read. An empty emailItem
            // leaves every property null.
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
                    case "emailItem":
                        // EndElement - don't read
                        reader.Read();
                        return;
                    case "emailAddress":
                        this.EmailAddress = reader.ReadElementContentAsString();
                        break;
                    case "smtpServer":
                        // SmtpServer.ReadXml receives the reader positioned on this element and
                        // has to leave it past the element's end for the loop to continue.
                        SmtpServer server = new SmtpServer();
                        server.ReadXml(reader);
                        this.SmtpServer = server;
                        break;
                    case "subject":
                        this.Subject = reader.ReadElementContentAsString();
                        break;
                    case "bodyText":
                        this.BodyText = reader.ReadElementContentAsString();
                        break;
                    default:
                        this.ReadUnknownImmediateRunItemElement(reader);
                        break;
                }
            }
        }

        protected override string GetXmlElementName()
        {
            // Must match the name ReadXml checks and the name ImmediateRunCollection.New maps to
            // this type.
            return "emailItem";
        }

        protected override void WriteAdditionalXml(XmlWriter writer)
        {
            // Each field is written only when set, so an empty string reads back as null.
            if (!string.IsNullOrEmpty(this.EmailAddress))
            {
                writer.WriteElementString("emailAddress", this.EmailAddress);
            }
            if (this.SmtpServer != null)
            {
                // ReadXml recognises this content only if SmtpServer writes its element as
                // smtpServer.
                this.SmtpServer.WriteXml(writer);
            }
            if (!string.IsNullOrEmpty(this.Subject))
            {
                writer.WriteElementString("subject", this.Subject);
            }
            if (!string.IsNullOrEmpty(this.BodyText))
            {
                writer.WriteElementString("bodyText", this.BodyText);
            }
        }
    }
}
