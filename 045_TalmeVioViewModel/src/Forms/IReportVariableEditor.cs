/*
 * Declares a form whose SetVariables overloads accept either a connection or a report definition.
 */
namespace TalmeVio.ViewModel.Forms
{
	public interface IReportVariableEditor : IForm
	{
		void SetVariables(Data.Connection Conn);
		void SetVariables(Data.ReportDefinition.Report Report);
	}
}
