/*
 * Shows a worksheet's comments and all comments of its workbook in two containers, and adds a
 * new-comment box to each tab. Page_PreRender loads both lists from the repository and counts the
 * unread ones for GetNewCommentCount. It then renders each comment as a div and finally marks
 * every shown comment as read. Worksheet must be set, and its Workbook must be a WebBook.
 */
using System;

using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

using TalmeVio.Model;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Repository;
using TalmeVio.Web.Site.WebControls;
using System.Web.SessionState;
using System.Linq;
using TalmeVio.Model.WorkbookComments;
using TalmeVio.Controller;

namespace SolreNix.UserControl.Dialogs {
	public partial class BookCommentsDialog : TalmeVio.Web.Site.WebControls.UserControl {
		/// <summary>
		/// Unread counts set in Page_PreRender; they stay 0 until it runs.
		/// </summary>
		private int sheetnewcomments = 0;
		private int allnewcomments = 0;
		protected HtmlGenericControl tabs;
		protected HtmlGenericControl tabsheetcomments;
		protected HtmlGenericControl sheetcommentcontainer;
		protected HtmlGenericControl taballcomments;
		protected HtmlGenericControl allcommentcontainer;

		/// <summary>
		/// Property containing the worksheet whose comments are shown.
		/// </summary>
		public Worksheet Worksheet { get; set; }

		/// <summary>
		/// Fills the comment lists before the control is rendered.
		/// </summary>
		protected void Page_PreRender(object sender, EventArgs e) {
			// Parameters computed for this worksheet narrow the sheet query. The all-comments
			// query uses only the workbook's file path.
			var parms = new WorkbookCommentController(Worksheet.Workbook).GetParameters(Worksheet);
			var repo = new Repository();

			var sheetcomms = repo.GetWorkbookComments(((WebBook)Worksheet.Workbook).FilePath, Worksheet.Name, parms);
			var allcomms = repo.GetWorkbookComments(((WebBook)Worksheet.Workbook).FilePath);

			// The unread counts are taken before the comments are marked read below, so they
			// reflect the state before this view.
			this.sheetnewcomments = sheetcomms.Where(c => c.Read == false).Count();
			this.allnewcomments = allcomms.Where(c => c.Read == false).Count();

			foreach (var comm in sheetcomms) {
				var div = CreateComment(comm);
				this.sheetcommentcontainer.Controls.Add(div);
			}
			foreach (var comm in allcomms) {
				var div = CreateComment(comm);
				this.allcommentcontainer.Controls.Add(div);
			}

			this.tabsheetcomments.Controls.Add(CreateNewCommentInput());
			this.taballcomments.Controls.Add(CreateNewCommentInput());

			// Runs last, so the counts already computed for this render still include these
			// comments as new.
			repo.WorkbookCommentsRead(sheetcomms.Union(allcomms));
		}

		private Control CreateNewCommentInput() {
			var outerdiv = new HtmlGenericControl("div") { Attributes = { ["class"] = "xl3-bookcomment-new" } };

			var lbl = new HtmlGenericControl("label");
			lbl.Attributes["class"] = "label";
			lbl.InnerText = GetString("Add");
			outerdiv.Controls.Add(lbl);

			var input = new HtmlTextArea();
			input.Attributes["class"] = "xl3-bookcomment-newtext";
			outerdiv.Controls.Add(input);

			return outerdiv;
		}

		private HtmlGenericControl CreateComment(WorkbookComment comment) {
			var outerdiv = new HtmlGenericControl("div");
			outerdiv.Attributes["class"] = "xl3-bookcomment";
			outerdiv.Attributes["commentid"] = comment.ID.ToString();

			var whodiv = new HtmlGenericControl("div");
			whodiv.Attributes["class"] = "xl3-bookcomment-whowhen";
			// Fills the localized "CommentWhoAndWhen" template with Who as {0}, and as {1} the
			// date and time joined by a space, each in the current culture's short pattern.
			whodiv.InnerText = String.Format(GetString("CommentWhoAndWhen"), comment.Who, comment.When.ToString(CurrentCulture.DateTimeFormat.ShortDatePattern) + " " + comment.When.ToString(CurrentCulture.DateTimeFormat.ShortTimePattern));
			outerdiv.Controls.Add(whodiv);

			var textdiv = new HtmlGenericControl("div");
			textdiv.Attributes["class"] = "xl3-bookcomment-text";
			textdiv.InnerText = comment.Text;
			outerdiv.Controls.Add(textdiv);

			var buttondiv = new HtmlGenericControl("div");
			buttondiv.Attributes["class"] = "xl3-bookcomment-buttons";

			// Only comments with stored parameters get a "Go!" button with data-action "activate".
			// The buttons div is added only when it holds a control, so other comments have no
			// empty div.
			if (comment.Parameters != null && comment.Parameters.Length > 0) {
				var button = new HtmlInputButton();
				button.Attributes["class"] = "xl3button xl3-bookcomment-button";
				button.Attributes["data-action"] = "activate";
				button.Value = "Go!";
				buttondiv.Controls.Add(button);
			}

			if (buttondiv.Controls.Count > 0) {
				outerdiv.Controls.Add(buttondiv);
			}

			return outerdiv;
		}

		protected int GetNewCommentCount(string type) {
			// Any type other than "all", including null, returns the sheet's unread count.
			return (type == "all") ? this.allnewcomments : this.sheetnewcomments;
		}
	}
}
