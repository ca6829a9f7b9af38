/*
 * Declares a form keyed by an integer comment ID, set through CommentID.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface ICubeCommentHistory : TalmeVio.ViewModel.Forms.IForm
	{
		int CommentID { get; set; }
	}
}
