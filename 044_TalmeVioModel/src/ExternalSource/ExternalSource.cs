/*
 * Describes an external location that data is imported from. It holds the kind of source, a path
 * and container, an optional connection string, tenant and site values, and, for workbook sources,
 * the sheet and table names to import. Unlike the cube classes, it stores every value as a child
 * element of externalsource rather than as an attribute. The connection string passes through
 * StringCipher on writing and reading, so only its transformed text appears in the XML.
 */
using System.Collections.Generic;
using System.Xml;
using TalmeVio.Security.Cryptography;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.ExternalSource
{
    public class ExternalSource : SerialisableObject
    {
        public ExternalSource()
        {
            // SourceSheets starts as an empty list rather than null.
            SourceSheets = new List<string>();
        }
        
        public ExternalSourceTypes Type { get; set; }
        public string Path { get; set; }
        public string Container { get; set; }
        public string ConnectionString { get; set; }
        public string Tenant { get; set; }
        public string SiteUrl { get; set; }

        /// <summary>
        /// Used for Workbooks which are external data sources
        /// List of worksheet and table names which exists in the external data source to be used to import
        /// </summary>
        public List<string> SourceSheets { get; set; }

        /// <summary>
        /// Names the source (type, path and container), e.g. for a sign-in that continues on another request.
        /// </summary>
        public string Key => Type + ":" + Path + "/" + Container;

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("externalsource");
            // Type is written as the enum member's name, so renaming a member changes the stored
            // text, while reordering members does not.
            writer.WriteElementString("type", Type.ToString());
            writer.WriteElementString("path", Path);
            writer.WriteElementString("container", Container);
            // The connectionstring element is omitted for a null or empty value; on reading, its
            // absence leaves ConnectionString as it was.
            if (!string.IsNullOrEmpty(ConnectionString))
            {
                writer.WriteElementString("connectionstring", StringCipher.Encrypt_PasswordEncoder(ConnectionString, ""));
            }
            writer.WriteElementString("tenant", Tenant);
            writer.WriteElementString("siteurl", SiteUrl);
            SourceSheets.WriteXml(writer, "sheets", "sheet", false);
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "externalsource") throw new System.Exception("Unexpected Node");

            bool isEmpty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
                switch (reader.Name)
                {
                }
            if (isEmpty)
            {
                reader.Read();
                return;
            }
            reader.Read();

            // Each recognised child is read with ReadElementContentAsString, which consumes the
            // whole element and leaves the reader on the node after its end tag, so no extra Read
            // is needed.
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "externalsource":
                        reader.Read();
                        return;

                    case "type":
                        Type = reader.ReadElementContentAsString().ParseEnum<ExternalSourceTypes>();
                        break;

                    case "path":
                        Path = reader.ReadElementContentAsString();
                        break;
                    
                    case "container":
                        Container = reader.ReadElementContentAsString();
                        break;

                    case "tenant":
                        Tenant = reader.ReadElementContentAsString();
                        break;

                    case "siteurl":
                        SiteUrl = reader.ReadElementContentAsString();
                        break;

                    case "connectionstring":
                        var connStr = reader.ReadElementContentAsString();
                        // An empty connectionstring element sets ConnectionString to null rather
                        // than to an empty string.
                        if (!string.IsNullOrEmpty(connStr))
                        {
                            ConnectionString = StringCipher.Decrypt_PasswordEncoder(connStr, "");
                        }
                        else
                        {
                            ConnectionString = null;
                        }
                        break;

                    case "sheets":
                        // Sheet names are read from the sheet children of the sheets element into
                        // the existing list.
                        SourceSheets.ReadXml(reader, "sheets", "sheet");
                        break;

                    // Any other node, such as whitespace between child elements, is passed with a
                    // single Read.
                    default:
                        reader.Read();
                        break;
                }
            }
        }

        /// <summary>
        /// Stored by member name in the type element, as WriteXml writes it.
        /// </summary>
        public enum ExternalSourceTypes
        {
            FileSystem,
            WebRequest,
            Sharepoint,
            AzureBlob
        }
    }
}
