/*
 * Declares a form that is set up in one of two ways: with a connection and a member to create
 * relative to, or with a connection and the unique name of a member to move.
 */
using TalmeVio.Data;

namespace TalmeVio.ViewModel.Forms
{
	public interface ICubeDefinitionMemberEditor : TalmeVio.ViewModel.Forms.IForm
	{
		void SetOlapContextAndCreate(TalmeVio.Data.Connection conn, string memberRelativeTo);
		void SetOlapContextAndMove(TalmeVio.Data.Connection conn, string memberUniqueName);
	}
}
