/*
 * Declares a form that is set up with the application context, an IClientSorting and a report, and
 * afterwards exposes its ClientSortingEditorViewModel.
 */
using TalmeVio.Model;
using TalmeVio.Model.DataModel;
using TalmeVio.ViewModel.ViewModels.AdvancedMemberSelections;

namespace TalmeVio.ViewModel.Forms
{
	public interface IClientSortingEditor : IForm
	{
		void SetContext(ApplicationContext ctx, IClientSorting sort, TalmeVio.Data.ReportDefinition.Report report);
		ClientSortingEditorViewModel ViewModel { get; }
	}
}
