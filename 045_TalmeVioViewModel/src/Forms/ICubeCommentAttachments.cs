/*
 * Declares a form that works on the CubeCommentViewModel assigned to its read-write property.
 */
namespace TalmeVio.ViewModel.Forms
{
	public interface ICubeCommentAttachments : TalmeVio.ViewModel.Forms.IForm
	{
		CubeCommentViewModel CubeCommentViewModel { get; set; }
	}
}
