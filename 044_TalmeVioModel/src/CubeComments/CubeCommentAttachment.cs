/*
 * Describes one file attached to a comment: its id, name, the Created string, the CreatedID number
 * and a creation time. It converts to and from a cubecommentattachment XML element. The creation
 * time is stored as a DateTime.ToBinary number rather than an XML date, and ReadXml restores it
 * with FromBinary.
 */
namespace TalmeVio.Model.CubeComments
{
    public class CubeCommentAttachment : TalmeVio.Xml.Serialization.SerialisableObject
    {
        public string Name { get; set; }
        public int CreatedID { get; set; }
        public string Created { get; set; }
        public int AttachmentID { get; set; }
        public System.DateTime WhenCreated { get; set; }

        public CubeCommentAttachment()
        {
        }
        public override void WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteStartElement("cubecommentattachment");
            writer.WriteElementString("attachmentid", AttachmentID.ToString());
            writer.WriteElementString("name", Name);
            writer.WriteElementString("created", Created);
            writer.WriteElementString("createdid", CreatedID.ToString());
            // ToBinary packs both the ticks and the DateTimeKind into one long, and FromBinary in
            // ReadXml reverses that.
            writer.WriteElementString("whencreated", WhenCreated.ToBinary().ToString());
            writer.WriteEndElement();
        }
   
        public override void ReadXml(System.Xml.XmlReader reader)
        {
            if (reader.LocalName != "cubecommentattachment")
            {
                throw new System.Exception("Unexpected Node");
            }

            // Captured before the attribute loop, because IsEmptyElement is false once the reader
            // sits on an attribute.
            bool empty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
            }

            // An empty element leaves every property at its current value. Read still advances
            // past it so the caller does not see it again.
            if( empty )
            {   // Must not skip an empty element, doesn't advance the read pointer
                reader.Read();
                return;
            }

            reader.Read();
            while (true)
            {
                // Child elements may come in any order. Unknown ones are skipped, and the loop
                // ends only at the closing cubecommentattachment tag.
                switch (reader.LocalName)
                {
                    case "cubecommentattachment":
                        reader.Read();
                        return;     // Done!
                    case "attachmentid":
                        AttachmentID = reader.ReadElementContentAsInt();
                        continue;
                    case "name":
                        Name = reader.ReadElementContentAsString();
                        continue;
                    case "created":
                        Created = reader.ReadElementContentAsString();
                        continue;
                    case "createdid":
                        CreatedID = reader.ReadElementContentAsInt();
                        continue;
                    case "whencreated":
                        WhenCreated = System.DateTime.FromBinary(reader.ReadElementContentAsLong());
                        continue;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }
    }
}
