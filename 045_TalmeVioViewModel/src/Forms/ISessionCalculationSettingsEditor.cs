/*
 * Declares a form whose SetContext receives a connection and the SessionCalculationSettings it
 * edits.
 */
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.ViewModel.Forms
{
	public interface ISessionCalculationSettingsEditor : IForm
	{
		void SetContext(Data.Connection conn, SessionCalculationSettings settings);
	}
}
