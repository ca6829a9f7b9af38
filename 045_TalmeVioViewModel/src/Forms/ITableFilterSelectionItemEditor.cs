/*
 * Declares a form that gets and sets a TableFilterSelectionItem.
 */
namespace TalmeVio.ViewModel.Forms
{
	public interface ITableFilterSelectionItemEditor : IForm
	{
		TalmeVio.Data.ReportDefinition.TableFilterSelectionItem TableFilter { get; set; }
	}
}
