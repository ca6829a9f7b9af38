/*
 * Declares a form that receives its connection through SetConnection.
 */
using TalmeVio.Data;

namespace TalmeVio.ViewModel.Forms;

public interface IRelationalWritebackConfig : IForm
{
	void SetConnection(Connection conn);
}
