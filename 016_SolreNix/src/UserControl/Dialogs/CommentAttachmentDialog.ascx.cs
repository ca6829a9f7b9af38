/*
 * Lists the attachments of one cube comment at load time. It loads the comment by CommentID
 * through a repository built on Workbook, so both must be set first. It then adds one table row
 * per attachment, holding the HTML-encoded name and a download image.
 */
using TalmeVio.Extensions;
using System;
using System.Web.UI.WebControls;
using TalmeVio.Web.Repository;
using TalmeVio.Web.Mvc.Model;
using SolreNix.UserControl;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Controller;
using TalmeVio.Model.CubeComments;
using TalmeVio.View;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web;
using TalmeVio.Collections;
using TalmeVio.Web.Site;
using TalmeVio.Web;

namespace SolreNix.UserControl.Dialogs
{
	public class CommentAttachmentDialog : TalmeVio.Web.Site.WebControls.UserControl
	{
		protected HtmlGenericControl ctrls;
		protected System.Web.UI.WebControls.Table attachments;

		public int CommentID { get; set; }
		public WebBook Workbook { get; internal set; }

		protected void Page_Load(object sender, EventArgs e)
		{
			var repository = new Repository(Workbook, null);
			var comment = repository.GetCubeComment(CommentID);

			// The comment ID and the workbook Guid sit on the table, and each row carries its
			// attachment ID, so a click can identify which file is meant.
			attachments.Attributes["cmntid"] = CommentID.ToString();
			attachments.Attributes["tabid"] = Workbook.Guid.ToString();
			foreach (var attachment in comment.Attachments)
			{
				var row = new TableRow();
				row.Attributes["attid"] = attachment.AttachmentID.ToString();

				var name = new TableCell() { Text = HttpUtility.HtmlEncode(attachment.Name) };
				row.Cells.Add(name);

				var actions = new TableCell();
				var downloadBtn = new Image() { ImageUrl = Path.CombinePath("/Images/Download.png") };
				downloadBtn.CssClass = "BtnImg";
				// The "attaction" attribute marks the image as the download action for its row.
				downloadBtn.Attributes["attaction"] = "download";
				downloadBtn.Attributes["title"] = GetString("Download");
				actions.Controls.Add(downloadBtn);

				row.Cells.Add(actions);

				attachments.Rows.Add(row);
			}
		}
	}
}
