/*
 * Holds the settings of one alert subscription and stores them as an alertsubscription element
 * whose values are child elements. WriteXml writes each value as a text element, then the
 * connection if one is set, then the comment slice. ReadXml walks the children by name in any
 * order, parsing the text back into numbers, enums and flags. It lets the connection and the
 * comment slice read themselves. Values missing from the XML keep the defaults set by the
 * constructor. AlertSubscriptionCollection wraps subscriptions under an alertsubscriptions
 * element.
 */
using System;
using System.Xml;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Subscriptions
{
    public class AlertSubscription : SerialisableObject
    {
        public AlertSubscription()
            : base()
        {
            // Each new subscription gets a fresh Guid, which Link also uses. Reading a guid
            // element replaces it.
            this.Guid = System.Guid.NewGuid();
            // The three templates start with placeholder text. ReadXml replaces a default only
            // when the matching element is present.
            this.AuthorTemplate = "%createdby%";
            this.TitleTemplate = "%shorttext%";
            this.ContentTemplate = "%formattedcomment%";
            // The slice is created here with the element name commentslice, which is the child
            // name ReadXml matches. Its setter is private, so this instance is kept.
            this.CommentSlice = new SerialisableDictionary<string, string>("commentslice");
        }

        public string Name { get; set; }
        public Int32 SubscriptionId { get; set; }

        public Guid Guid { get; set; }
        public Int32 UserId { get; set; }

        /// <summary>
        /// Built on each read from a fixed relative path and the Guid's default string form, so it
        /// changes whenever Guid is replaced.
        /// </summary>
        public string Link
        {
            get
            {
                return "/subscriptions/feed.aspx?id=" + this.Guid;
            }
        }

        public bool Updated { get; set; }

        public bool IsEnabled { get; set; }
        public bool LimitResults { get; set; }
        public int ResultLimit { get; set; }

        public AlertSubscriptionType SubscriptionType { get; set; }
        public AlertCommentSubscriptionType CommentType { get; set; }
        public SerialisableDictionary<string, string> CommentSlice { get; private set; }
        public string CommentWorkbookKey { get; set; }

        public AlertType AlertType { get; set; }

        public string AuthorTemplate { get; set; }
        public string TitleTemplate { get; set; }
        public string ContentTemplate { get; set; }

        public Connection Connection { get; set; }

        public AlertRepositoryActionTypes RepositoryActions { get; set; }
        public string RepositoryPath { get; set; }
        public bool RepositoryPathIncludeSubFolders { get; set; }


        #region Reading and writing
        /// <summary>See <see cref="SerialisableObject"/>.</summary>
        public override void ReadXml(XmlReader reader)
        {
            // The reader must be on the alertsubscription start element; any other node throws
            // before any property changes.
            if (reader.LocalName != "alertsubscription")
                throw new Exception("Unexpected Node");

            // Captured before any Read, so an empty alertsubscription element is stepped over with
            // one Read.
            bool isEmpty = reader.IsEmptyElement;

            if (isEmpty)
                reader.Read(); // Skip to next node
            else
            {
                reader.Read(); // Move to child element 

                bool finished = false;
                while (!finished)
                {
                    switch (reader.LocalName)
                    {
                        // The closing alertsubscription tag ends the loop and is consumed, leaving
                        // the reader on the next node.
                        case "alertsubscription":
                            finished = true;
                            reader.Read();
                            break;
                        case "name":
                            // ReadElementContentAsString reads the text and moves the reader past
                            // the element's end tag, so these cases need no extra Read.
                            this.Name = reader.ReadElementContentAsString();
                            break;
                        case "guid":
                            // Guid.Parse throws on text that is not a Guid, which aborts the whole
                            // read.
                            this.Guid = Guid.Parse(reader.ReadElementContentAsString());
                            break;
                        case "subscriptionid":
                            // Numbers are parsed with invariant culture, matching how WriteXml
                            // formats them.
                            this.SubscriptionId = Int32.Parse(reader.ReadElementContentAsString(), System.Globalization.CultureInfo.InvariantCulture);
                            break;
                        case "updated":
                            this.Updated = IsTrue(reader.ReadElementContentAsString());
                            break;
                        case "subscriptiontype":
                            // Enum values come back as integers and are cast without a range
                            // check, so a number with no matching member is kept as it is.
                            this.SubscriptionType = (AlertSubscriptionType)Int32.Parse(reader.ReadElementContentAsString(), System.Globalization.CultureInfo.InvariantCulture);
                            break;
                        case "alerttype":
                            this.AlertType = (AlertType)Int32.Parse(reader.ReadElementContentAsString(), System.Globalization.CultureInfo.InvariantCulture);
                            break;
                        case "commenttype":
                            this.CommentType = (AlertCommentSubscriptionType)Int32.Parse(reader.ReadElementContentAsString(), System.Globalization.CultureInfo.InvariantCulture);
                            break;
                        case "commentworkbookkey":
                            this.CommentWorkbookKey = reader.ReadElementContentAsString();
                            break;
                        case "repositoryactions":
                            this.RepositoryActions = (AlertRepositoryActionTypes)Int32.Parse(reader.ReadElementContentAsString(), System.Globalization.CultureInfo.InvariantCulture);
                            break;

                        case "isenabled":
                            this.IsEnabled = IsTrue(reader.ReadElementContentAsString());
                            break;
                        case "limitresults":
                            this.LimitResults = IsTrue(reader.ReadElementContentAsString());
                            break;
                        case "resultlimit":
                            this.ResultLimit = Int32.Parse(reader.ReadElementContentAsString(), System.Globalization.CultureInfo.InvariantCulture);
                            break;
                        case "userid":
                            this.UserId = Int32.Parse(reader.ReadElementContentAsString(), System.Globalization.CultureInfo.InvariantCulture);
                            break;
                        case "authortemplate":
                            this.AuthorTemplate = reader.ReadElementContentAsString();
                            break;
                        case "titletemplate":
                            this.TitleTemplate = reader.ReadElementContentAsString();
                            break;
                        case "contenttemplate":
                            this.ContentTemplate = reader.ReadElementContentAsString();
                            break;
                        case "commentslice":
                            // The dictionary reads its own commentslice element.
                            this.CommentSlice.ReadXml(reader);
                            break;

                        case "repositorypathincludesubfolders":
                            this.RepositoryPathIncludeSubFolders = IsTrue(reader.ReadElementContentAsString());
                            break;
                        case "repositorypath":
                            this.RepositoryPath = reader.ReadElementContentAsString();
                            break;

                        case "connection":
                            // A new Connection is created for each connection element, so a later
                            // one replaces an earlier one.
                            this.Connection = new Connection();
                            this.Connection.ReadXml(reader);
                            break;

                        default:
                            // Other nodes, such as whitespace or unknown elements, advance the
                            // reader by a single node.
                            reader.Read();
                            break;
                    }

                }
            }
        }

        /// <summary>See <see cref="SerialisableObject"/>.</summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("alertsubscription");
            // Each value becomes a child element holding text, which is the form ReadXml reads
            // with ReadElementContentAsString.
            writer.WriteElementString("name", this.Name);
            // Written in the Guid's default format, which Guid.Parse in ReadXml accepts.
            writer.WriteElementString("guid", this.Guid.ToString());
            writer.WriteElementString("subscriptionid", this.SubscriptionId.ToString(System.Globalization.CultureInfo.InvariantCulture));

            // Flags are written with BoolToString and read back with IsTrue.
            writer.WriteElementString("updated", BoolToString(this.Updated));
            writer.WriteElementString("isenabled", BoolToString(this.IsEnabled));
            writer.WriteElementString("limitresults", BoolToString(this.LimitResults));
            writer.WriteElementString("resultlimit", this.ResultLimit.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Enums are written as integers in invariant culture to match the Int32.Parse calls in
            // ReadXml.
            writer.WriteElementString("subscriptiontype", ((int)this.SubscriptionType).ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("alerttype", ((int)this.AlertType).ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("commenttype", ((int)this.CommentType).ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("repositoryactions", ((int)this.RepositoryActions).ToString(System.Globalization.CultureInfo.InvariantCulture));

            writer.WriteElementString("authortemplate", this.AuthorTemplate);
            writer.WriteElementString("titletemplate", this.TitleTemplate);
            writer.WriteElementString("contenttemplate", this.ContentTemplate);

            writer.WriteElementString("userid", this.UserId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteElementString("repositorypath", this.RepositoryPath);
            writer.WriteElementString("repositorypathincludesubfolders", BoolToString(this.RepositoryPathIncludeSubFolders));
            writer.WriteElementString("commentworkbookkey", this.CommentWorkbookKey);

            // The connection element is left out when no connection is set, and ReadXml then
            // leaves Connection null.
            if (this.Connection != null)
                this.Connection.WriteXml(writer);

            // The comment slice is written unconditionally, since the constructor ensures it
            // exists.
            this.CommentSlice.WriteXml(writer);

            writer.WriteEndElement();
        }
        #endregion
    }

    public class AlertSubscriptionCollection : SerialisableObjectCollection<AlertSubscription>
    {
        public AlertSubscriptionCollection()
            : base("alertsubscriptions")
        {
            // Empty
        }
    }

}
