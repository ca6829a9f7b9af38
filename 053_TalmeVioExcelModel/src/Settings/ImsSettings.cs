/*
 * Holds an IMS user name and authentication server URL and serialises them to and from an <ims>
 * element with <username> and <authserverurl> children. WriteXml writes nothing at all when both
 * values are empty. ReadXml expects the reader to sit on the <ims> start element and leaves it
 * positioned after the matching end.
 */
using System.Linq;
using System.Xml;

using TalmeVio.Xml.Serialization;

namespace TalmeVio.Excel.Model.Settings
{
    public class ImsSettings : SerialisableObject
    {
        public string UserName
        {
            get;
            set;
        }

        public string AuthServerUrl
        {
            get;
            set;
        }

        /// <summary>
        /// True only when both values are null or empty, so a single set value is enough for the
        /// element to be written.
        /// </summary>
        private bool IsEmpty
        {
            get
            {
                return
                    string.IsNullOrEmpty(UserName) &&
                    string.IsNullOrEmpty(AuthServerUrl);
            }
        }

        public override void WriteXml(System.Xml.XmlWriter writer)
        {
            if(IsEmpty)
            {
                return;
            }

            writer.WriteStartElement("ims");

            writer.WriteElementString("username", this.UserName);
            writer.WriteElementString("authserverurl", this.AuthServerUrl);

            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if(reader.LocalName != "ims")
            {
                throw new System.Exception("Unexpected Node");
            }

            if(reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();

            // Reads child nodes until the closing </ims>, which has the same local name and is
            // consumed by the "ims" case.
            while(true)
            {
                switch(reader.LocalName)
                {
                    case "ims":
                        reader.Read();
                        return;

                    case "username":
                        // ReadElementContentAsString already moves past the element, so the loop
                        // continues without calling Skip.
                        UserName = reader.ReadElementContentAsString();
                        continue;

                    case "authserverurl":
                        AuthServerUrl = reader.ReadElementContentAsString();
                        continue;
                }

                // Unknown elements, and nodes with no local name such as whitespace, are skipped.
                reader.Skip();
            }
        }
    }
}
