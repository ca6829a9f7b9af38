/*
 * Declares a form that is set up with a connection and a hierarchy and returns one unique name.
 */
using TalmeVio.Data;

namespace TalmeVio.ViewModel.Forms
{
	public interface IMemberSinglePicker : TalmeVio.ViewModel.Forms.IForm
	{
		void SetOlapContext(Connection conn, string hierarchy);

		string UniqueName { get; }
	}
}
