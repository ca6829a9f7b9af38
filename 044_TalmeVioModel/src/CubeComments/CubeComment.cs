/*
 * Holds one comment attached to a set of cube members, with its text in plain, RTF, HTML and MHTML
 * forms, its formatted runs, attachments, tags, and author and edit details, and turns it to and
 * from a cubecomment XML element. WriteXml emits the nested collections first and then the scalar
 * elements. ReadXml accepts the child elements in any order and stops at the closing cubecomment
 * tag. AppendComment merges another comment's text and runs into this one by shifting that
 * comment's run offsets. CubeCommentCollection is the list form of these comments.
 */
namespace TalmeVio.Model.CubeComments
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Xml;
    using TalmeVio.Xml.Serialization;

    public class CubeComment : TalmeVio.Xml.Serialization.SerialisableObject
    {
        public CubeCommentMemberCollection   Members { get; private set; }
        /// <summary>
        /// A second member set kept beside Members. When it has entries, MemberList shows it
        /// instead of Members. It is serialised under an originalmembers element.
        /// </summary>
        public CubeCommentMemberCollection   OriginalMembers { get; private set; }
        public CubeCommentFormatCollection   Formats { get; private set; }
        public CubeCommentAttachmentCollection Attachments { get; private set; }

        public string Text { get; set; }
        public string Rtf { get; set; }
        public string Html { get; set; }
        public string MHtml { get; set; }
        public string CreatedBy { get; set; }
        public DateTime Created { get; set; }
        public string EditedBy { get; set; }
        public DateTime Edited { get; set; }
        public bool   CanEdit { get; set; }

        public int CommentID { get; set; }
        public int ParentCommentID { get; set; }
        public int CreatedByID { get; set; }
        /// <summary>
        /// Neither UserImage nor InvalidMembers is written by WriteXml or set by ReadXml, so they
        /// do not survive an XML round trip.
        /// </summary>
        public Bitmap UserImage { get; set; }
        public bool InvalidMembers { get; set; }
        public string Context { get; set; }

        public List<string> Tags { get; set; }
        public CubeComment()
        {
            Members = new CubeCommentMemberCollection();
            Formats = new CubeCommentFormatCollection();
            OriginalMembers = new CubeCommentMemberCollection();
            Attachments = new CubeCommentAttachmentCollection();
            // -1 stands for no parent. ReadXml sets the same default before reading, so a comment
            // read without a parentcommentid element also ends up at -1.
            ParentCommentID = -1;
        }

        /// <summary>
        /// Example: with OriginalMembers empty and Members holding two entries, this returns
        /// Members.ToString(), which is their captions or member names ordered by hierarchy.
        /// </summary>
        public string MemberList
        {
            get
            {
                if (OriginalMembers.Count > 0)
                {
                    return OriginalMembers.ToString();
                }
                return Members.ToString();
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("cubecomment");

            Members.WriteXml(writer);
            OriginalMembers.WriteXml(writer, "originalmembers", false);
            Formats.WriteXml(writer);
            Attachments.WriteXml(writer);

            writer.WriteElementString("text", Text);
            writer.WriteElementString("createdby", CreatedBy);
            // Both dates are written in XmlConvert's UTC form. ReadXml parses them back with the
            // Local mode, so they come back as local time.
            writer.WriteElementString("createdutc", System.Xml.XmlConvert.ToString(Created, System.Xml.XmlDateTimeSerializationMode.Utc));
            writer.WriteElementString("editedby", EditedBy);
            writer.WriteElementString("editedutc", System.Xml.XmlConvert.ToString(Edited, System.Xml.XmlDateTimeSerializationMode.Utc));
            writer.WriteElementString("commentid", CommentID.ToString());
            writer.WriteElementString("parentcommentid", ParentCommentID.ToString());
            writer.WriteElementString("createdbyid", CreatedByID.ToString());
            writer.WriteElementString("context", Context);
            writer.WriteElementString("canedit", BoolToString(CanEdit));

            writer.WriteElementString("rtf", Rtf);
            writer.WriteElementString("html", Html);
            writer.WriteElementString("mhtml", MHtml);

            // Tags is written only when it is set. A comment built by the constructor has null
            // Tags, while one filled by ReadXml always has a list.
            if (Tags != null)
            {
                Tags.WriteXml(writer, "tags", "tag", false);
            }
            writer.WriteEndElement();
        }


        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "cubecomment")
            {
                throw new System.Exception("Unexpected Node");
            }

            // Rtf, Html, ParentCommentID and Tags are reset here, before the empty-element check,
            // so they never keep values from an earlier read. Every other property keeps its old
            // value when its element is absent.
            Rtf = "";
            Html = "";
            ParentCommentID = -1;
            Tags = new List<string>();

            // Captured before moving through the attributes, because IsEmptyElement reports false
            // once the reader sits on an attribute node.
            bool empty = reader.IsEmptyElement;

            // Steps over any attributes without reading them.
            while (reader.MoveToNextAttribute())
            {
            }

            if( empty )
            {   // Must not skip an empty element, doesn't advance the read pointer
                // For an empty element there are no children, so the reader moves to the following
                // node and every non-reset property stays as it was.
                reader.Read();
                return;
            }

            // From the element or its last attribute, Read moves to the first child node.
            reader.Read();
            while (true)
            {
                // Each known element is consumed with ReadElementContentAs..., which leaves the
                // reader on the following node, so continue re-examines that node. Unknown nodes
                // are skipped, and break leaves only the switch, not the loop.
                switch (reader.LocalName)
                {
                    // Reached as the closing tag. Read moves past it so the caller carries on with
                    // the next sibling.
                    case "cubecomment":
                        reader.Read();
                        return;     // Done!
                    case "createdby":
                        CreatedBy = reader.ReadElementContentAsString();
                        continue;
                    case "canedit":
                        CanEdit = IsTrue(reader.ReadElementContentAsString());
                        continue;
                    case "editedby":
                        EditedBy = reader.ReadElementContentAsString();
                        continue;
                    // A created element holding a DateTime.ToBinary value is also accepted. When
                    // both created and createdutc are present, whichever comes later wins.
                    case "created":
                        Created = System.DateTime.FromBinary(reader.ReadElementContentAsLong());
                        continue;
                    case "createdutc":
                        Created = System.Xml.XmlConvert.ToDateTime(reader.ReadElementContentAsString(), System.Xml.XmlDateTimeSerializationMode.Local);
                        continue;
                    case "editedutc":
                        Edited = System.Xml.XmlConvert.ToDateTime(reader.ReadElementContentAsString(), System.Xml.XmlDateTimeSerializationMode.Local);
                        continue;
                    case "edited":
                        Edited = System.DateTime.FromBinary(reader.ReadElementContentAsLong());
                        continue;
                    case "text":
                        Text = reader.ReadElementContentAsString();
                        continue;
                    case "rtf":
                        Rtf = reader.ReadElementContentAsString();
                        continue;
                    case "html":
                        Html = reader.ReadElementContentAsString();
                        continue;
                    case "mhtml":
                        MHtml = reader.ReadElementContentAsString();
                        continue;
                    case "commentid":
                        CommentID = reader.ReadElementContentAsInt();
                        continue;
                    case "parentcommentid":
                        ParentCommentID = reader.ReadElementContentAsInt();
                        continue;
                    case "createdbyid":
                        CreatedByID = reader.ReadElementContentAsInt();
                        continue;
                    case "cubecommentmembers":
                        // The collections receive the reader on their own start element and
                        // consume through their closing tag.
                        Members.ReadXml(reader);
                        continue;
                    case "tags":
                        Tags.ReadXml(reader, "tags", "tag");
                        continue;
                    case "originalmembers":
                        OriginalMembers.ReadXml(reader, "originalmembers", "cubecommentmember");
                        continue;
                    case "cubecommentformats":
                        Formats.ReadXml(reader);
                        continue;
                    case "attachments":
                        Attachments.ReadXml(reader);
                        continue;
                    case "context":
                        Context = reader.ReadElementContentAsString();
                        continue;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }

        /// <summary>
        /// Requires Text to be non-null. Example: Text "Hello" (5 chars) and the 6-character spacer
        /// give a spacer run at start 5, length 6, and spacerStart 11. A source run at start 0,
        /// length 3 is then added at start 11, the first character of the appended text.
        /// </summary>
        public void AppendComment(CubeComment src)
        {
            // In RTF world, we convert the text with a '--' signifying an inline annotation
            string spacerText = "\n -- \n";
            int spacerStart = Text.Length + spacerText.Length;

            // The spacer gets its own fixed black Arial 10 regular run, so it does not take on a
            // format from either comment.
            Formats.Add(new CubeCommentFormat(Text.Length, spacerText.Length, "Arial", 10, System.Drawing.Color.Black, System.Drawing.FontStyle.Regular));

            Text += spacerText + src.Text;

            // New format objects are created rather than reusing the source's, so the source
            // comment's runs keep their original offsets.
            foreach (CubeCommentFormat srcFormat in src.Formats)
            {
                CubeCommentFormat dstFormat = new CubeCommentFormat(srcFormat.Start + spacerStart, srcFormat.Length,
                                                         srcFormat.FontName, srcFormat.FontSize, srcFormat.Colour, srcFormat.FontStyle);
                Formats.Add(dstFormat);
            }
        }
    }

    /// <summary>
    /// Passes cubecomments to the base class as the collection's element name.
    /// </summary>
    public class CubeCommentCollection : TalmeVio.Xml.Serialization.SerialisableObjectCollection<CubeComment>
    {
        public CubeCommentCollection():
            base("cubecomments")
        {
        }
    }
}
