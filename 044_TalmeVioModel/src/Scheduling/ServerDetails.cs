using System;
using System.Linq;
using System.Xml;

using TalmeVio.Collections;
using TalmeVio.Core;
using TalmeVio.Data;
using TalmeVio.Extensions;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Scheduling
{
    /// <summary>
    /// Stores the information about an SmtpServer, which is used by the emailer code.
    /// </summary>
    public class SmtpServer : SerialisableObject, IGuidObject
    {
        private const ushort DefaultPort = 25;
        private const int DefaultConnectionTimeout = 30;

        /// <summary>
        /// Initializes a new instance of the <see cref="SmtpServer" /> class.
        /// </summary>
        public SmtpServer()
        {
            // Every field is set through Clear, so a new instance always has a fresh Guid, port 25
            // and a 30 second timeout.
            Clear();
        }

        /// <summary>
        /// Cleares this instance.
        /// </summary>
        public void Clear()
        {
            // A new Guid on every reset means an element read without an id keeps a fresh identity
            // instead of the previous one.
            Guid = System.Guid.NewGuid();
            AccountName = Password = Server = null;
            Port = DefaultPort;
            ConnectionTimeout = DefaultConnectionTimeout;
            UseSSL = false;
            FromAddress = new EmailAddress("fromAddress");
        }

        /// <summary>
        /// Gets the description of the SMTP server.
        /// </summary>
        public string Description
        {
            // Built from possibly null parts, so a server with no host or account still gives a
            // string such as " ()".
            get { return Server + " (" + AccountName + ")"; }
        }

        /// <summary>
        /// Gets or sets the guid used to identify this object.
        /// </summary>
        public Guid Guid { get; set; }

        /// <summary>
        /// Gets or sets the server.
        /// </summary>
        public string Server { get; set; }

        /// <summary>
        /// Gets or sets the port.
        /// </summary>
        public ushort Port { get; set; }

        /// <summary>
        /// Gets or sets the name of the account.
        /// </summary>
        public string AccountName { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets the connection timeout.
        /// </summary>
        public int ConnectionTimeout { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance uses SSL.
        /// </summary>
        public bool UseSSL { get; set; }

        /// <summary>
        /// Gets or sets the from address.
        /// </summary>
        public EmailAddress FromAddress { get; set; }

        /// <summary>
        /// Gets or sets if we should force anonymous authentication when logging into the SMTP mail server
        /// </summary>
        public static bool ForceAnonymous { get; set; }

        /// <summary>
        /// Reads from XML.
        /// </summary>
        /// <param name="reader">The reader.</param>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "smtpServer")
                throw new Exception("Unexpected Node");

            // Clearing first means any element missing from the XML falls back to the defaults
            // rather than keeping old values.
            Clear();
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();
            // The loop only ends on the closing smtpServer tag; each case must move the reader
            // forward or it would spin forever.
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "smtpServer":
                        reader.Read();
                        return;
                    case "id":
                        // Throws if the id text is not a valid Guid, which aborts the whole read.
                        Guid = new Guid(reader.ReadElementContentAsString());
                        break;
                    case "server":
                        Server = reader.ReadElementContentAsString();
                        break;
                    case "port":
                        int val = reader.ReadElementContentAsInt();
                        // Out-of-range ports such as -1 or 70000 are ignored and the default of 25
                        // from Clear is kept.
                        if (val >= 0 && val <= ushort.MaxValue)
                            Port = (ushort)val;
                        break;
                    case "accountName":
                        AccountName = reader.ReadElementContentAsString();
                        break;
                    case "password":
                        Password = reader.ReadElementContentAsString();
                        break;
                    case "connectionTimeout":
                        ConnectionTimeout = reader.ReadElementContentAsInt();
                        // A negative timeout is replaced by the default of 30; zero is kept as
                        // read.
                        if (ConnectionTimeout < 0)
                            ConnectionTimeout = DefaultConnectionTimeout;
                        break;
                    case "useSSL":
                        UseSSL = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "fromAddress":
                        // A new address replaces the one from Clear so that its ReadXml starts
                        // from an empty object.
                        FromAddress = new EmailAddress("fromAddress");
                        FromAddress.ReadXml(reader);
                        break;
                    default:
                        // Ignore unknown elements, needed for backwards compatibility when reading from DataSource.
                        reader.Skip();
                        break;
                }
            }
        }

        /// <summary>
        /// Writes to XML.
        /// </summary>
        /// <param name="writer">The writer.</param>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("smtpServer");

            writer.WriteElementString("id", Guid.ToString());
            // Empty or null strings are not written; on reading they come back as null from Clear,
            // so an empty string round-trips to null.
            if (!string.IsNullOrEmpty(Server))
                writer.WriteElementString("server", Server);
            writer.WriteElementString("port", Port.ToString());
            if (!string.IsNullOrEmpty(AccountName))
                writer.WriteElementString("accountName", AccountName);
            if (!string.IsNullOrEmpty(Password))
                writer.WriteElementString("password", Password);
            writer.WriteElementString("connectionTimeout", ConnectionTimeout.ToString());
            writer.WriteElementString("useSSL", BoolToString(UseSSL));
            // A null FromAddress writes no element, and reading back gives the default one from
            // Clear.
            FromAddress?.WriteXml(writer);

            writer.WriteEndElement();
        }
    }

    /// <summary>
    /// A collection of SmtpServer objects.
    /// </summary>
    public class SmtpServerCollection : SerialisableObjectCollection<SmtpServer>, IGuidObjectCollection<SmtpServer>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SmtpServerCollection"/> class.
        /// </summary>
        public SmtpServerCollection() : base("smtpServers")
        {
            // Nothing to do here.
        }

        /// <summary>
        /// Gets the smtp server with the specified id.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <returns>The <see cref="SmtpServer"/>.</returns>
        public SmtpServer GetServerWithId(System.Guid id)
        {
            // Returns null when no server has this id; with duplicate ids only the first in the
            // collection is found.
            return this.FirstOrDefault(server => server.Guid == id);
        }

        /// <summary>
        /// Gets the smtp server with the specified id, or the default one.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <returns>The <see cref="SmtpServer"/>.</returns>
        public SmtpServer GetServerWithIdOrDefault(System.Guid id)
        {
            // Falls back to the first server when the id is unknown, and gives null only when the
            // collection is empty.
            return GetServerWithId(id) ?? this.FirstOrDefault();
        }

        /// <summary>
        /// Gets the <see cref="SmtpServer" /> with the specified id.
        /// </summary>
        /// <value>
        /// The <see cref="SmtpServer" />.
        /// </value>
        /// <param name="id">The id.</param>
        /// <returns></returns>
        public SmtpServer this[Guid id] => GetServerWithId(id);
    }
}
