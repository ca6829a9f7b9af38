/*
 * Identifies one cube member a comment refers to by hierarchy and member name, with an optional
 * display caption and a default-member flag. It converts to and from a cubecommentmember XML
 * element. Caption is set by neither constructor, only by callers or by ReadXml.
 */
namespace TalmeVio.Model.CubeComments
{
    using System;
    using System.Linq;
    using System.Xml;

    public class CubeCommentMember : TalmeVio.Xml.Serialization.SerialisableObject
    {
        public string Hierarchy { get; set; }
        public string Member { get; set; }
        public string Caption { get; set; }
        public bool IsDefaultMember { get; set; }

        public CubeCommentMember()
        {
        }

        /// <summary>
        /// Caption stays null here, so CubeCommentMemberCollection.ToString shows Member for this
        /// entry.
        /// </summary>
        public CubeCommentMember(string hierarchy, string member, bool isdefaultmember):
            this()
        {
            Hierarchy = hierarchy;
            Member = member;
            IsDefaultMember = isdefaultmember;
        }
        
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("cubecommentmember");
            writer.WriteElementString("hierarchy", Hierarchy);
            writer.WriteElementString("member", Member);
            writer.WriteElementString("caption", Caption);

            // The flag is written through BoolToString and read back through IsTrue in ReadXml.
            writer.WriteElementString("isdefaultmember", BoolToString(IsDefaultMember));
 
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "cubecommentmember")
            {
                throw new System.Exception("Unexpected Node");
            }

            // Captured before the attribute loop, since IsEmptyElement reports false once the
            // reader is on an attribute.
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
                // Children may arrive in any order. Unknown ones are skipped, and the loop returns
                // at the closing cubecommentmember tag, leaving the reader on the next node.
                switch (reader.LocalName)
                {
                    case "cubecommentmember":
                        reader.Read();
                        return;     // Done!
                    case "hierarchy":
                        Hierarchy = reader.ReadElementContentAsString();
                        continue;
                    case "member":
                        Member = reader.ReadElementContentAsString();
                        continue;
                    case "caption":
                        Caption = reader.ReadElementContentAsString();
                        continue;
                    case "isdefaultmember":
                        IsDefaultMember = IsTrue(reader.ReadElementContentAsString());
                        continue;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }

    }
}
