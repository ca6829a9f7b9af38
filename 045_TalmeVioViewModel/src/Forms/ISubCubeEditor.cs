/*
 * Declares a form whose SetOlapContext receives the report definition it works on.
 */
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.ViewModel.Forms
{
	public interface ISubCubeEditor : IForm
	{
		void SetOlapContext(Report Report);
	}
}
