/*
 * Declares a form that is initialised from an ITableQuery and returns one untyped selected value.
 */
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.Forms
{
	public interface IListPicker : TalmeVio.ViewModel.Forms.IForm
	{
		void Init(ITableQuery query);

		object SelectedValue { get; }
	}
}
