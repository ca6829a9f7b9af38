/*
 * Records one change to a comment: a full copy of the comment before and after, an action string,
 * and who made the change and when. WriteXml wraps each copy in an oldcomment or newcomment
 * element around the comment's own cubecomment element, and ReadXml unwraps them the same way. The
 * timestamp is written as a DateTime.ToBinary number and restored with FromBinary.
 */
namespace TalmeVio.Model.CubeComments
{
    using System;
    using System.Xml;

    public class CubeCommentAudit : TalmeVio.Xml.Serialization.SerialisableObject
    {
        public CubeComment OldCubeComment { get; private set; }
        public CubeComment NewCubeComment { get; private set; }

        public string Action { get; set; }
        public int WhoID { get; set; }
        public string Who { get; set; }
        public DateTime When { get; set; }

        /// <summary>
        /// Both snapshots are created here and have private setters, so ReadXml fills them in place
        /// and WriteXml never meets a null snapshot.
        /// </summary>
        public CubeCommentAudit()
        {
            OldCubeComment = new CubeComment();
            NewCubeComment = new CubeComment();
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("cubecommentaudit");
            // The wrapper element tells the two copies apart, since both are written as
            // cubecomment elements.
            writer.WriteStartElement("oldcomment");
            OldCubeComment.WriteXml(writer);
            writer.WriteEndElement();

            writer.WriteStartElement("newcomment");
            NewCubeComment.WriteXml(writer);
            writer.WriteEndElement();
                
            writer.WriteElementString("action", Action);
            writer.WriteElementString("who", Who);
            writer.WriteElementString("whoid", WhoID.ToString());
            writer.WriteElementString("when", When.ToBinary().ToString());
            
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "cubecommentaudit")
            {
                throw new System.Exception("Unexpected Node");
            }

            // Captured before the attribute loop, since IsEmptyElement reports false on an
            // attribute node.
            bool empty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
            }

            if( empty )
            {   // Must not skip an empty element, doesn't advance the read pointer
                reader.Read();
                return;
            }

            reader.Read();
            while (true)
            {
                // Unknown children are skipped, and the loop returns only at the closing
                // cubecommentaudit tag.
                switch (reader.LocalName)
                {
                    case "cubecommentaudit":
                        reader.Read();
                        return; // Done!
                    case "who":
                        Who = reader.ReadElementContentAsString();
                        continue;
                    case "action":
                        Action = reader.ReadElementContentAsString();
                        continue;
                    case "whoid":
                        WhoID = reader.ReadElementContentAsInt();
                        continue;
                    case "when":
                        When = DateTime.FromBinary(reader.ReadElementContentAsLong());
                        continue;
                    case "oldcomment":
                        // Steps from the wrapper's start tag onto the inner cubecomment element,
                        // which CubeComment.ReadXml requires as its current node. After that
                        // method returns on the wrapper's closing tag, the second Read steps past
                        // it.
                        reader.Read();
                        OldCubeComment.ReadXml(reader);
                        reader.Read();
                        continue;
                    case "newcomment":
                        reader.Read();
                        NewCubeComment.ReadXml(reader);
                        reader.Read();
                        continue;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }
    }
}
