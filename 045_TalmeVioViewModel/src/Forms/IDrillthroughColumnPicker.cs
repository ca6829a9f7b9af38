/*
 * Declares a form that is set up with a connection and returns the chosen ResultColumn.
 */
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition.Drillthrough;

namespace TalmeVio.ViewModel.Forms
{
	public interface IDrillthroughColumnPicker : TalmeVio.ViewModel.Forms.IForm
	{
		void SetOlapContext(Connection conn);

		ResultColumn SelectedColumn { get; }
	}
}
