/*
 * Declares a form that is set up with a connection and a hierarchy given as a Dimension.
 */
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.ViewModel.Forms
{
	public interface IHierarchyInformationView : TalmeVio.ViewModel.Forms.IForm
	{
		void SetContext(Connection connection, Dimension hierarchy);
	}
}
