/*
 * Declares a form whose SetContext receives the Table it shows.
 */
using TalmeVio.Model;

using TalmeVio.Data;

namespace TalmeVio.ViewModel.Forms
{
	public interface ITableProperties : IForm
	{
		void SetContext(Table table);
	}
}
