/*
 * Renders a floating comment frame as nested divs that the base FloatingObjectSerialiser positions
 * on the sheet. Render builds an outer div with an optional styled title and an inner frame div.
 * When the new portal is enabled, the inner div gets an empty placeholder keyed by the frame's
 * Guid; otherwise it gets one CommentSerialiser per top-level comment in RetrievedComments. The
 * markup is added to Controls only after position attributes are applied, and base.Render then
 * writes it.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Globalization;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Core;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
    public class CommentFrameSerialiser : FloatingObjectSerialiser
    {
        /// <summary>
        /// The frame being rendered; the base class reads it through FloatingObject to place the
        /// output.
        /// </summary>
        CommentFrame _commentFrame;
        int _commentFrameIndex;

        /// <summary>
        /// The zoom is passed to the base class along with the book.
        /// </summary>
        public CommentFrameSerialiser(WebBook book, int zoom, CommentFrame cf, int commentFrameIndex)
            : base(book, zoom)
        {
            _commentFrame = cf;
            _commentFrameIndex = commentFrameIndex;
        }

        protected override IFloatingWebObject FloatingObject { get { return _commentFrame; } }

        public bool WriteInteractiveElements { get; set; }

        public string BaseUrl { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            HtmlGenericControl divOuter = new HtmlGenericControl("div");
            divOuter.Attributes["class"] = "xl3-comment-outer-frame";

            // Only frames with ShowTitle get a title bar, and its text is set through InnerText,
            // so it is written encoded.
            if (_commentFrame.ShowTitle)
            {
                HtmlGenericControl divTitle = new HtmlGenericControl("div");
                divTitle.Attributes["class"] = "title borderbox";
                HtmlGenericControl divTitleText = new HtmlGenericControl("div");
                divTitleText.Attributes["class"] = "titlelabel";
                divTitle.Controls.Add(divTitleText);

                divTitleText.InnerText = _commentFrame.Title;

                // The title's cell format is looked up using the title text, and the CSS writer
                // turns it into inline styles on the title div.
                TalmeVio.Model.CellFormat titleStyle = Book.GridFormats.GetDimensionSlicerHighlight(_commentFrame.Title).TitleFormat;

                var css = new TalmeVio.View.CssWriter();
                css.WriteCss(titleStyle, divTitle.Style);
                // Display and width are set after the CSS writer has run, so they override
                // anything it wrote for these two properties.
                divTitle.Style["display"] = "inline-block";
                divTitle.Style["width"] = "100%";
                divOuter.Controls.Add(divTitle);
            }

            HtmlGenericControl divFrame = new HtmlGenericControl("div");
            divFrame.Attributes["class"] = "xl3-comment-frame";
            divOuter.Controls.Add(divFrame);

            // A border is written only when both a positive width and a non-empty colour are set,
            // so a frame with a width but no colour has no border.
            if (_commentFrame.BorderWidth > 0 && _commentFrame.BorderColor != System.Drawing.Color.Empty)
            {
                divFrame.Style["border-style"] = "solid";
                // Invariant culture keeps the decimal point fixed, so a width of 1.5 is written as
                // 1.5pt even under cultures that use a comma.
                divFrame.Style["border-width"] = _commentFrame.BorderWidth.ToString(CultureInfo.InvariantCulture) + "pt";
                divFrame.Style["border-color"] = System.Drawing.ColorTranslator.ToHtml(_commentFrame.BorderColor);
            }

            if (AppSettings.UseNewPortal)
            {
                // Rather than loop through all these comments, generate a marker attached to where the frame will be displayed.
                // This combined with the guid we can retrieve the comments using WebAPI and inject the html directly into the div.
                // The div class bounding-box ensures the div is rendered at the full size of the comment once the component loads.
                HtmlGenericControl vueDiv = new HtmlGenericControl("div");
                vueDiv.Attributes["class"] = "xl3-vue-comment-frame";
                // The id is the frame's Guid prefixed with "v-", giving client code a key for the
                // frame.
                vueDiv.Attributes["id"] = "v-" + _commentFrame.Guid.ToString();
                divFrame.Controls.Add(vueDiv);
            }
            else
            {
                if (_commentFrame.RetrievedComments != null)
                {
                    // Write the comments grouped by thread. Ie whatever you pass to CommentSerialiser will show its immediate children
                    foreach (var commentThread in _commentFrame.RetrievedComments.Where(c => c.ParentCommentID == -1))
                    {
                        CommentSerialiser cs = new CommentSerialiser();
                        cs.Comment = commentThread;
                        // Threads in a frame show their member captions and never show reply, edit
                        // or delete actions.
                        cs.ShowTuple = true;
                        cs.WriteUpdateControls = false;
                        if (_commentFrame.ShowReplies)
                        {
                            cs.ShowReplies = true;
                            cs.AutoExpandReplies = _commentFrame.AutoExpandReplies;
                            cs.AllComments = _commentFrame.RetrievedComments; // CommentSerialiser will subset into its children from this
                        }
                        // The display flags are copied onto each top-level serialiser, and
                        // CopySettings passes them down to the replies.
                        cs.HideUserName = _commentFrame.HideUserName;
                        cs.HideTime = _commentFrame.HideTime;
                        cs.HideCommentSlice = _commentFrame.HideCommentSlice;

                        divFrame.Controls.Add(cs);
                    }
                }
            }

            // Position attributes go on the outer div so the title and the frame move together.
            AddPositionAttributes(divOuter);

            Controls.Add(divOuter);

            // The control tree is filled before the base render, which then writes the children.
            base.Render(writer);
        }
    }
}
