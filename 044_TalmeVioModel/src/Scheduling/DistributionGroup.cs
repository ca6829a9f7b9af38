/*
 * Holds a named set of email recipients and roles with a culture, and round-trips it through a
 * distributiongroup XML element. WriteXml emits guid, name and culture as attributes, then the
 * roles and member address children. ReadXml reverses this: it reads the attributes first, then
 * dispatches child elements by name until the closing tag. Each instance starts with a new Guid,
 * which a guid attribute replaces on read.
 */
namespace TalmeVio.Model.Scheduling
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Xml;
    using TalmeVio.Xml.Serialization;

    public class DistributionGroup : SerialisableObject, IGuidObject
    {
        #region IGuidObject Members

        public DistributionGroup()
        {
            this.Guid = System.Guid.NewGuid();
            this.Roles = new List<string>();
            this.Members = new EmailAddressCollection();
            ParameterValues = new Dictionary<string, string>();
        }

        public Guid Guid { get; set; }

        public string Name { get; set; }

        public CultureInfo Locale { get; set; }

        public List<string> Roles { get; private set; }

        public EmailAddressCollection Members { get; private set; }

        public Guid? SourceDistributionList { get; set; }

        public Dictionary<string, string> ParameterValues { get; set; }
        #endregion

        public override string ToString()
        {
            return this.Name;
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("distributiongroup");
            writer.WriteAttributeString("guid", this.Guid.ToString());
            writer.WriteAttributeString("name", this.Name);
            writer.WriteAttributeString("culture", this.Locale.Name);
            // The roles and role names given here must match those passed to Roles.ReadXml, or the
            // list will not read back.
            Roles.WriteXml(writer, "roles", "role");
            this.Members.WriteXml(writer);
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "distributiongroup")
            {
                throw new Exception("Unexpected Node");
            }
            // Captured before the attribute loop moves the reader onto attributes. An empty
            // element has no children or end tag, so one Read past it finishes.
            bool isEngineElement = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "guid":
                        this.Guid = new System.Guid(reader.Value);
                        break;
                    case "name":
                        this.Name = reader.Value;
                        break;
                    case "culture":
                        // CreateSpecificCulture turns a neutral name such as "fr" into a specific
                        // culture such as fr-FR, so a later save may write a different name than
                        // was read.
                        this.Locale = CultureInfo.CreateSpecificCulture(reader.Value);
                        break;
                }
            }
            if (isEngineElement == true)
            {
                reader.Read();
                return;
            }
            reader.Read();
            while (true)
            {
                switch (reader.LocalName)
                {
                    // Meeting the element's own name again inside the loop means its end tag.
                    // Reading past it leaves the reader on the next node for the caller.
                    case "distributiongroup":
                        // EndElement - don't read
                        reader.Read();
                        return;
                    case "roles":
                        Roles.ReadXml(reader, "roles", "role");
                        break;
                    case "emailAddresses":
                        this.Members.ReadXml(reader);
                        break;
                    // Unrecognised elements, and whitespace nodes whose empty name matches no
                    // case, are skipped so the loop keeps advancing.
                    default:
                        reader.Skip();
                        break;
                }
            }
        }
    }
}
