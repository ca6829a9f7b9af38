/*
 * Renders one CubeComment as a div holding an avatar, optional reply, edit, delete and attachments
 * actions, and a body with author, relative time, formatted text and member captions. When
 * ShowReplies is set and AllComments is supplied, it then renders the replies. Replies are found
 * by scanning AllComments for comments whose ParentCommentID equals this comment's CommentID. Each
 * reply is rendered by a new CommentSerialiser that gets this instance's settings through
 * CopySettings, so the tree recurses until a comment has no replies. All markup is built as child
 * controls and written by base.Render.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Web.UI.HtmlControls;
using System.Globalization;
using TalmeVio.View;
using TalmeVio.Model.CubeComments;
using TalmeVio.Resources;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.Extensions;
using TalmeVio.Xml.Serialization;
using TalmeVio.Web.Repository;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
    /// <summary>
    /// Writes html for a CubeComment. Comments can render themselves as a tree, so this will also
    /// render the children.
    /// </summary>
    public class CommentSerialiser : WebControls.UserControl
    {
        /// <summary>
        /// Must be set before rendering, since Render reads its ID, author, attachments, members
        /// and text directly.
        /// </summary>
        public CubeComment Comment { get; set; }

        /// <summary>
        /// When false, the member captions are not written even if HideCommentSlice is false.
        /// </summary>
        public bool ShowTuple { get; set; }

        public bool ShowReplies { get; set; }

        public bool AutoExpandReplies { get; set; }

        /// <summary>
        /// The full flat list of comments, searched for replies at every level; a null list means
        /// no replies are rendered.
        /// </summary>
        public IEnumerable<CubeComment> AllComments { get; set; }

        /// <summary>
        /// Defaults to true, so reply, edit and delete actions appear unless the caller turns them
        /// off.
        /// </summary>
        public bool WriteUpdateControls { get; set; } = true;

        public bool WriteAttachmentsLink { get; set; } = true;

        public bool HideUserName { get; set; }

        public bool HideTime { get; set; }

        public bool HideCommentSlice { get; set; }

        /// <summary>
        /// Written out as the tabid attribute and passed to every reply through CopySettings.
        /// </summary>
        public Guid TabID { get; set; }

        protected override void Render(System.Web.UI.HtmlTextWriter writer)
        {
            HtmlGenericControl divComment = new HtmlGenericControl("div");
            divComment.Attributes["class"] = "xl3-comment-item"; // this must match the loop in discussEnd()
            divComment.Attributes["CID"] = this.Comment.CommentID.ToString( CultureInfo.InvariantCulture ); // Used by Editor() function (JS) in Discuss.js
            divComment.Attributes["tabid"] = this.TabID.ToString(); // Used by Editor function (JS) in Discuss.js

            // One language ID, chosen from the current culture, is used for every label and for
            // the time description.
            int languageID = TextResources.GetBestMatch( DataEngine.CurrentCulture );

            HtmlGenericControl divWho = new HtmlGenericControl( "div" );
            divWho.Attributes["class"] = "xl3-comment-who";
            // The user image is fetched for every comment; an avatar is added only when names are
            // shown and an image exists, and it is embedded as a base64 PNG data URI.
            byte[] userImage = new Web.Repository.Repository().GetUserImage(this.Comment.CreatedByID);
            if (!HideUserName && userImage != null)
            {
                var imgAvatar = new HtmlImage();
                imgAvatar.Attributes["class"] = "xl3-comment-avatar";
                imgAvatar.Src = "data:image/png;base64," + Convert.ToBase64String(userImage);
                divWho.Controls.Add(imgAvatar);
            }
            divComment.Controls.Add( divWho );

            // The controls container is written only when at least one kind of action may appear,
            // although it can still end up empty when only attachments are enabled and the comment
            // has none.
            if (WriteUpdateControls || WriteAttachmentsLink)
            {
                HtmlGenericControl divControls = new HtmlGenericControl("div");
                divControls.Attributes["class"] = "xl3-comment-ctrls";
                if (WriteUpdateControls)
                {
                    var divReplyControl = new HtmlGenericControl("span");
                    divReplyControl.InnerText = WebControls.UserControl.GetString("commentReply", languageID);
                    divReplyControl.Attributes["commentaction"] = "reply";
                    divControls.Controls.Add(divReplyControl);

                    var divEditControl = new HtmlGenericControl("span");
                    divEditControl.InnerText = WebControls.UserControl.GetString("Edit", languageID);
                    divEditControl.Attributes["commentaction"] = "edit";
                    divControls.Controls.Add(divEditControl);
                    var divDeleteControl = new HtmlGenericControl("span");
                    divDeleteControl.InnerText = WebControls.UserControl.GetString("Delete", languageID);
                    divDeleteControl.Attributes["commentaction"] = "delete";
                    divControls.Controls.Add(divDeleteControl);
                }

                // The attachments action appears only when the comment has at least one
                // attachment.
                if (WriteAttachmentsLink && this.Comment.Attachments.Count > 0)
                {
                    var divAttachmentsControl = new HtmlGenericControl("span");
                    divAttachmentsControl.InnerText = WebControls.UserControl.GetString("repoAttachments", languageID);
                    divAttachmentsControl.Attributes["commentaction"] = "attachments";
                    divControls.Controls.Add(divAttachmentsControl);
                }

                divComment.Controls.Add(divControls);
            }

            HtmlGenericControl divBody = new HtmlGenericControl( "div" );
            // Hiding the user name also switches the body's class, so the body can be laid out
            // without the author line.
            if (HideUserName)
            {
                divBody.Attributes["class"] = "xl3-comment-body-no-user";
            }
            else
            {
                divBody.Attributes["class"] = "xl3-comment-body";
                HtmlGenericControl divName = new HtmlGenericControl("div");
                divName.Attributes["class"] = "xl3-comment-name";
                divName.InnerText = this.Comment.CreatedBy;
                divBody.Controls.Add(divName);
            }

            if (!HideTime)
            {
                HtmlGenericControl divWhen = new HtmlGenericControl("div");
                divWhen.Attributes["class"] = "xl3-comment-when";
                // The creation time is written as a localised relative description, not as a raw
                // timestamp.
                divWhen.InnerText = View.CommentSerialiser.GetWhenDescription(this.Comment.Created, languageID);
                divBody.Controls.Add(divWhen);
            }

            HtmlGenericControl divText = new HtmlGenericControl( "div" );
            divText.Attributes["class"] = "xl3-comment-commenttext";
            // Uses FormatComment in HTML mode, so a stored Html body is written as-is and
            // otherwise the formatted runs are HTML-encoded; it goes through InnerHtml so the span
            // markup is kept.
            divText.InnerHtml = TalmeVio.Web.Site.UserControl.SpreadsheetControls.Comment.FormatComment(this.Comment, false);
            divBody.Controls.Add(divText);

            // Member captions are joined with ", ", e.g. members captioned 2023 and Sales give
            // "2023, Sales".
            if (!HideCommentSlice && ShowTuple)
            {
                HtmlGenericControl divCommentSlice = new HtmlGenericControl("div");
                divCommentSlice.Attributes["class"] = "xl3-comment-members";
                divCommentSlice.InnerText = this.Comment.Members.Select(m => m.Caption).Join(", ");
                divBody.Controls.Add(divCommentSlice);
            }

            divComment.Controls.Add(divBody);

            // Replies are only direct children of this comment; deeper replies are rendered by the
            // child serialisers in turn.
            if (ShowReplies && AllComments != null && AllComments.Any(c => c.ParentCommentID == this.Comment.CommentID))
            {
                CubeComment[] replies = AllComments.Where(c => c.ParentCommentID == this.Comment.CommentID).ToArray();

                HtmlGenericControl divReplies = new HtmlGenericControl("div");
                // Without AutoExpandReplies the container gets an extra hide class, so replies
                // start collapsed.
                divReplies.Attributes["class"] = "xl3-comment-replies-container"+ (AutoExpandReplies ? "" : " xl3-comment-reply-toggle-hide");
                HtmlGenericControl divToggle = new HtmlGenericControl("div");
                divToggle.Attributes["class"] = "xl3-comment-reply-toggle";
                // Exactly one reply uses its own label; any other count formats the count into the
                // reply-count label, e.g. 3 gives that label with 3 filled in.
                divToggle.InnerText = replies.Length == 1
                                        ? WebControls.UserControl.GetString("commentsOneReply", languageID)
                                        : String.Format(WebControls.UserControl.GetString("commentsReplyCount", languageID), replies.Length);

                divReplies.Controls.Add(divToggle );

                HtmlGenericControl divRepliesContainer = new HtmlGenericControl("div");
                divRepliesContainer.Attributes["class"] = "xl3-comment-replies";
                divReplies.Controls.Add( divRepliesContainer );

                foreach (var child in replies)
                {
                    CommentSerialiser cs = new CommentSerialiser();
                    cs.Comment = child;
                    CopySettings( cs ); // copies relevant settings so they are recursive on grandchildren and beyond
                    divRepliesContainer.Controls.Add(cs);
                }
                
                divComment.Controls.Add(divReplies);

            }

            Controls.Add(divComment);

            base.Render(writer);
        }

        /// <summary>
        /// Passes on everything except ShowTuple and WriteAttachmentsLink, so replies keep the
        /// defaults for those two: member captions are not shown and the attachments link is
        /// enabled.
        /// </summary>
        private void CopySettings( CommentSerialiser dest )
        {
            dest.WriteUpdateControls = this.WriteUpdateControls;
            dest.ShowReplies      = this.ShowReplies;
            dest.AutoExpandReplies = this.AutoExpandReplies;
            dest.AllComments      = this.AllComments;
            dest.TabID            = this.TabID;
            dest.HideUserName     = this.HideUserName;
            dest.HideTime         = this.HideTime;
            dest.HideCommentSlice = this.HideCommentSlice;
        }
    }
}
