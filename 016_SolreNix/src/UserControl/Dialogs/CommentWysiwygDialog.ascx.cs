/*
 * Builds the threaded comment view for one cell or object at load time. It finds the open workbook
 * by TabID and asks its controller for the member tuple that the comment belongs to. It turns that
 * tuple into a comment key and fetches the matching comments. It sorts them by creation time in
 * the order set by AppSettings and places the new-comment box before or after the list. Each
 * top-level comment then gets a CommentSerialiser, which receives the full set so replies can be
 * rendered beneath it.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using TalmeVio.Web;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Repository;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.UserControl.SpreadsheetControls;
using TalmeVio.Web.Core;

namespace SolreNix.UserControl.Dialogs
{
	public class CommentWysiwygDialog : TalmeVio.Web.Site.WebControls.UserControl
	{
		protected HtmlGenericControl ctrls;
		protected HtmlGenericControl commentareascroller;
		protected HtmlGenericControl commentarea;
		protected HtmlTextArea newcomment;
		protected HtmlGenericControl editor;
		protected HtmlGenericControl attachments;
		protected HtmlInputFile fileupload;
		protected HtmlTable attachmentstable;
		protected HtmlInputHidden options;

		public Guid TabID { get; set; }
		public string CommentAction { get; set; }
		public string CommentType { get; set; }
		public Point Location { get; set; }
		public Guid Guid { get; set; }


		protected void Page_Load(object sender, EventArgs e)
		{
			var cs = OpenWorkbooks[TabID];

			var workbook = cs.Book;
			CubeCommentMemberCollection tuples;
			// The using block keeps the renderer helper attached only while the tuple is resolved,
			// then disposes it.
			using (RendererEventHelper.AttachRendererEventHelper(cs, null, this))
			{
				tuples = cs.Controller.GetCommentTuple(CommentType, Location, Guid);
			}

			var repository = new Repository(cs.Book, null);

			var grid = workbook.FindGrid(Guid);
			bool includeChildrenComments = false;

			// Child comments are included only when Guid names a grid whose ShowChildrenComments
			// is set; otherwise the default is false.
			if (grid != null) { includeChildrenComments = grid.ShowChildrenComments; }
			// The key is the workbook's key prefix followed by the tuple key, so the same tuple
			// can give different keys in workbooks with different prefixes.
			string commentKey = workbook.CommentsKeyToUse + CubeCommentController.GetCommentKey(tuples, includeChildrenComments);
			// Default members of the tuple are passed separately to the comment query.
			var defMems = tuples.Where(m => m.IsDefaultMember).Select(m => m.Member).ToList();
			IEnumerable<CubeComment> comments = repository.GetCubeComments(
				new List<string>() { commentKey },
				false,
				true,
				includeChildrenComments,
				defMems);
			comments = AppSettings.CommentReverseChronology ?
				comments.OrderByDescending(c => c.Created) :
				comments.OrderBy(c => c.Created);

			// The ordering flag is passed to client script as a JSON object under
			// "reversechronology".
			options.Value = "{\"reversechronology\":" + TalmeVio.JavaScript.WriteObject(AppSettings.CommentReverseChronology) + "}";

			if (AppSettings.CommentReverseChronology)
				newcomment.Attributes["style"] = "width:654px;height:120px;font-family:Calibri;";
			else
			{
				ctrls.Controls.Remove(newcomment);
				// The index is taken after the removal, so the new-comment box lands directly
				// before the scroller when the order is oldest first.
				ctrls.Controls.AddAt(ctrls.Controls.IndexOf(commentareascroller), newcomment);
				newcomment.Attributes["style"] = "width:670px;height:120px;font-family:Calibri;";
				commentareascroller.Attributes["style"] = "overflow:auto;position:absolute;top:165px;bottom:1px;left:13px;right:14px;";
			}

			// View state is turned off because the comment list is rebuilt on every load.
			commentarea.EnableViewState = false;

			// Only comments with ParentCommentID -1 start a thread; the serialiser draws their
			// replies from AllComments.
			foreach (var comment in comments.Where(c => c.ParentCommentID == -1))
			{
				var ser = new CommentSerialiser();
				ser.TabID = TabID;
				ser.Comment = comment;
				ser.ShowReplies = true;
				ser.AutoExpandReplies = true;
				ser.AllComments = comments;
				commentarea.Controls.Add(ser);
			}
		}
	}
}
