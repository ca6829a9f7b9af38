/*
 * Declares a form that is set up with a connection and a tuple given as an array of strings.
 */
using TalmeVio.Data;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface ICellHistory : TalmeVio.ViewModel.Forms.IForm
	{
		void SetOlapContext(Connection conn, string[] tuple);
	}
}
