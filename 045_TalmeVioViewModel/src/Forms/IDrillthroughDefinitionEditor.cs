/*
 * Declares a form that is set up with a connection and a ResultsetDefinition to work on.
 */
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.ReportDefinition.Drillthrough;

namespace TalmeVio.ViewModel.Forms
{
	public interface IDrillthroughDefinitionEditor : TalmeVio.ViewModel.Forms.IForm
	{
		void SetOlapContext(Connection conn, ResultsetDefinition definition);
	}
}
