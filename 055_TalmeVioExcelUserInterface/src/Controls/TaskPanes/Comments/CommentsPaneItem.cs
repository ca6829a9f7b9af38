using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using TalmeVio.Model.CubeComments;
using TalmeVio.View;
using TalmeVio.Resources;
using TalmeVio.Model;
using TalmeVio.WebServiceClient.Repository;

namespace TalmeVio.Excel.UserInterface.Controls.TaskPanes.Comments
{
    public partial class CommentsPaneItem : BaseUserControl
    {
        private Control _keepFocus;

        public CommentsPaneItem()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }
        
        public CubeComment GridComment { get; private set; }

        /// <summary>
        /// Used for cube comments. The Edit and Delete links show only when the comment allows
        /// editing. The control is not resized here; sizing waits for the first ClientSizeChanged.
        /// </summary>
        public CommentsPaneItem(CubeComment comment, Control keepFocus)
            : this()
        {
            GridComment = comment;

            txtComment.AutoSize = true;

            txtComment.GetFocus = keepFocus;

            CubeCommentsForm.FormatComment(comment, txtComment);

            CommentID = comment.CommentID;
            lblWho.Text = comment.CreatedBy;
            lblWhen.Text = CommentSerialiser.GetWhenDescription(comment.Created);
            lblWorksheet.Text = comment.MemberList;
            picUser.Image = comment.UserImage;

            // Check for commment editing
            lblParameters.Text = TextResources.GetString("Edit");
            lblParameters.Visible = comment.CanEdit;
            lblDelete.Text = TextResources.GetString("Delete");
            lblDelete.Visible = comment.CanEdit;
        }

        /// <summary>
        /// Constructor for web service comments
        /// </summary>
        /// <param name="comment"></param>
        public CommentsPaneItem(WorkbookComment comment)
            :
            this()
        {
            txtComment.Text = comment.Text;

            CommentID = comment.ID;
            // WhoImage must be non-null, because MemoryStream rejects a null buffer.
            using (var stream = new MemoryStream(comment.WhoImage))
            using (var image = Image.FromStream(stream))
                picUser.Image = new Bitmap(image);
            lblWho.Text = comment.Who;
            lblWhen.Text = CommentSerialiser.GetWhenDescription(comment.When);
            // Allow Sheet not to be set
            if (!string.IsNullOrEmpty(comment.Sheet))
            {
                lblWorksheet.Text = comment.Sheet;
                lblWorksheet.Visible = true;
            }
            else
            {
                // With the sheet hidden, UpdateControlSize measures from the comment text instead.
                lblWorksheet.Visible = false;
            }

            // Show any parameters
            if (comment.Parameters != null &&
                comment.Parameters.Count > 0)
            {
                lblParameters.Text = comment.Parameters.Select(parm => parm.Item2.ToString()).Join(", ");
                lblParameters.Visible = true;
            }
            else
            {
                lblParameters.Visible = false;
            }

            // This must run after the Visible flags are set, because the height depends on which
            // labels show.
            UpdateControlSize();
        }

        public int CommentID { get; private set; }

        /// <summary>
        /// Setting Height raises ClientSizeChanged, which would call UpdateControlSize again. This
        /// flag stops that re-entry.
        /// </summary>
        private bool _changingSize = false;

        /// <summary>
        /// Event to tell the outside world the Delete link has been clicked on
        /// </summary>
        public event EventHandler CommentDeleteLinkClicked;

        /// <summary>
        /// Event to tell the outside world the Delete link has been clicked on
        /// </summary>
        private void OnCommentDeleteLinkClicked()
        {
            // Copying the delegate first means a subscriber removed between the check and the call
            // cannot cause a null invoke.
            EventHandler handler = CommentDeleteLinkClicked;

            if (handler != null)
                handler(this, new EventArgs());

        }

        /// <summary>
        /// Event to tell the outside world a link has been followed
        /// </summary>
        public event EventHandler CommentLinkClicked;

        /// <summary>
        /// Event to tell the outside world a link has been followed
        /// </summary>
        private void OnCommentLinkClicked()
        {
            EventHandler handler = CommentLinkClicked;

            if (handler != null)
                handler(this, new EventArgs());

        }


        /// <summary>
        /// The comment height is set first, because every label below is placed from its bottom
        /// edge.
        /// </summary>
        private void UpdateControlSize()
        {
            _changingSize = true;

            UpdateCommentHeight();

            // Position associated items
            lblWhen.Left = lblWho.Left + lblWho.Width + 3;
            lblWorksheet.Top = txtComment.Top + txtComment.Height + 3;
            lblParameters.Top = lblWorksheet.Top + lblWorksheet.Height + 3;
            // Delete shares the row with the parameters link. Its Left stays where the designer
            // placed it.
            lblDelete.Top = lblWorksheet.Top + lblWorksheet.Height + 3;

            // Calc height based on what's visible
            Control lastVisiblecontrol = !lblParameters.Visible
                                        ? !lblWorksheet.Visible
                                            ? txtComment
                                            : lblWorksheet
                                        : lblParameters;

            // The picture sets a floor of 4 + 54 + 3 = 61. The 3px margin holds the separator
            // drawn in OnPaint.
            Height = Math.Max(picUser.Top + picUser.Height + 3, lastVisiblecontrol.Top + lastVisiblecontrol.Height + 3);

            _changingSize = false;
        }

        private void UpdateCommentHeight()
        {
            // Resize vertical size of the comment based on the number of lines in the comment.
            // include an offset required by the size of the control itself (border mods)
            int numberOfLines = txtComment.GetLineFromCharIndex(txtComment.TextLength) + 1;
            int controlHeightDelta = txtComment.Height - txtComment.ClientSize.Height;

            // For example, with a font height of 20, 3 lines and a delta of 0, the height is 20*3
            // + 3 = 63.
            txtComment.Height = (txtComment.Font.Height * numberOfLines) + 3 + controlHeightDelta;
        }

        /// <summary>
        /// A width change can re-wrap the text, so the layout is recomputed.
        /// </summary>
        private void CommentsPaneItem_ClientSizeChanged(object sender, EventArgs e)
        {
            if (!_changingSize)
            {
                UpdateControlSize();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            e.Graphics.DrawLine(Pens.DarkGray, 0, Height - 3, Width, Height - 3);
        }

        private void lblParameters_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            OnCommentLinkClicked();
        }

        private void lblDelete_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            OnCommentDeleteLinkClicked();            
        }

        /// <summary>
        /// Call this after subscribing. It hides any link with no subscriber, so calling it too
        /// early hides links for good.
        /// </summary>
        internal void UpdateLinks()
        {
            // Have any event handlers been defined
            if (this.CommentDeleteLinkClicked == null)
            {
                lblDelete.Visible = false; ;
            }

            // Have any event handlers been defined
            if (this.CommentLinkClicked == null)
            {
                lblParameters.Visible = false; ;
            }
        }
    }
}
