using TalmeVio.Model;
using TalmeVio.Model.CubeComments;

namespace TalmeVio.ViewModel.Forms
{
	/// <summary>
	/// Read CommentsChanged after closing to know whether to refresh.
	/// </summary>
	public interface ICubeComments : TalmeVio.ViewModel.Forms.IForm
	{
		void SetContext(TalmeVio.Data.Connection conn, CubeCommentMemberCollection commentMembers, bool canAddComments, bool showDescendants);
		void SetContext(TalmeVio.Data.Connection conn, CubeCommentViewModel cubeComment);

		bool CommentsChanged { get; }
	}

	/// <summary>
	/// The web-view (Vue) form of the cube comments dialog.
	/// </summary>
	public interface IVueCubeComments : ICubeComments, IVueForm
	{
	}
}
