/*
 * Declares a form whose SetupForm receives the Table it works against.
 */
namespace TalmeVio.ViewModel.Forms
{
	public interface IQueryStoredInDataSourcePicker : IForm
	{
		void SetupForm(TalmeVio.Model.Table table);
	}
}
