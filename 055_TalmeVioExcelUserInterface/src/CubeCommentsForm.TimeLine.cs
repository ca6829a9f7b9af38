using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Excel.UserInterface.Controls.TaskPanes.Comments;
using TalmeVio.Model.CubeComments;
using TalmeVio.WebServiceClient.Repository;

namespace TalmeVio.Excel.UserInterface
{
    public partial class CubeCommentsForm
    {
        /// <summary>
        /// Shows the comments in the panel, one item each in the list's order. The commenters'
        /// pictures come from the client where a comment has none yet. The Edit and Delete links
        /// show only where a handler is given.
        /// </summary>
        public static void UpdateCommentTimeLine(FlowLayoutPanel panel, CubeCommentCollection comments, RepositoryServerClient client, EventHandler editClicked, EventHandler deleteClicked)
        {
            panel.SuspendLayout();
            panel.Controls.ClearAndDispose();
            foreach (CubeComment comment in comments)
            {
                if (comment.UserImage == null && client != null)
                {
                    byte[] image = client.GetUserImage(comment.CreatedByID);
                    if (image != null && image.Length > 0)
                    {
                        using (var stream = new MemoryStream(image))
                        using (var picture = Image.FromStream(stream))
                            comment.UserImage = new Bitmap(picture);
                    }
                }
                var item = new CommentsPaneItem(comment, panel) { Width = panel.ClientSize.Width - SystemInformation.VerticalScrollBarWidth };
                if (editClicked != null)
                    item.CommentLinkClicked += editClicked;
                if (deleteClicked != null)
                    item.CommentDeleteLinkClicked += deleteClicked;
                item.UpdateLinks();
                panel.Controls.Add(item);
            }
            panel.ResumeLayout();
        }
    }
}
