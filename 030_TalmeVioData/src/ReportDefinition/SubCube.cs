/*
 * Holds a selection axis, a flag for reusing the report's where clause and an optional nested
 * subcube, so subcubes can form a chain. WriteXml and ReadXml recurse through that chain, wrapping
 * each inner subcube in a "nestedsubcube" element.
 */
namespace TalmeVio.Data.ReportDefinition
{
    using System.Xml;
    using TalmeVio.Xml.Serialization;

    public class SubCube : SerialisableObject
    {
        public SubCube()
        {
            // Selections is always built on the Columns axis and cannot be replaced, only filled
            // by ReadXml.
            this.Selections = new Axis(Axes.Columns);
        }

        public Axis Selections
        {
            get;
            private set;
        }

        public bool UseReportWhereClause
        {
            get;
            set;
        }

        public SubCube NestedSubCube
        {
            get;
            set;
        }

        /// <summary>
        /// Only the selection dimensions count; a subcube with no dimensions but a nested subcube
        /// or the flag set still reports empty.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return this.Selections.Dimensions.Count == 0;
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("subcube");

            // The flag is written as a child element, not an attribute, which is why ReadXml reads
            // it with ReadElementContentAsString.
            writer.WriteElementString("usereportwhereclause",  SerialisableObject.BoolToString(this.UseReportWhereClause));
        
            this.Selections.WriteXml(writer);
            
            if (this.NestedSubCube != null)
            {
                // The wrapper lets ReadXml tell a nested subcube apart from this subcube's own
                // closing tag.
                writer.WriteStartElement("nestedsubcube");
                this.NestedSubCube.WriteXml(writer);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "subcube")
                throw new System.Exception("Unexpected Node");

            if (reader.IsEmptyElement)
            {
                reader.Read(); // Move to the Attribute up a level
                return;
            }

            // Read the subcube element
            reader.Read();
            while (true)
            {
                switch (reader.LocalName)
                {
                    // Inner subcubes are consumed by their own ReadXml, so a "subcube" name
                    // reached here is this element's end tag.
                    case "subcube":
                        {
                            
                            reader.Read(); // Move to the Attribute up a level
                            return;
                        }
                    case "usereportwhereclause":
                        this.UseReportWhereClause = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "axis":
                        this.Selections.ReadXml(reader);
                        break;
                    case "nestedsubcube":
                        // Three steps: move onto the inner "subcube" start, let the new object
                        // read through its end tag, then read past the "nestedsubcube" end tag.
                        reader.Read(); // Move onto the subcube after the current element
                        this.NestedSubCube = new SubCube();
                        this.NestedSubCube.ReadXml(reader);
                        reader.Read();
                        break;
                    default:
                        reader.Skip(); // Ignore unknown Child elements
                        break;
                }
            }
        }
    }
}
