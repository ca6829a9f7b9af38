/*
 * Declares a form that receives its connection through SetConnection, in the same way as the
 * relational writeback form.
 */
using TalmeVio.Data;

namespace TalmeVio.ViewModel.Forms;

public interface IRestWritebackConfig : IForm
{
	void SetConnection(Connection conn);
}
