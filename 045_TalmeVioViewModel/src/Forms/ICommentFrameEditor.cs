/*
 * Declares a form that works on a CommentFrameViewModel through a read-write property.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface ICommentFrameEditor : TalmeVio.ViewModel.Forms.IForm
	{
		CommentFrameViewModel CommentFrame { get; set; }
	}
}
