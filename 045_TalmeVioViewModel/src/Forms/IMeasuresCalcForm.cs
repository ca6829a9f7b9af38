/*
 * Declares a form that is initialised either from metadata (a unique name and caption) or from an
 * existing SelectionItem, each time with a dimension and a connection, and returns the new
 * MemberSelection.
 */
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.ViewModel.Forms
{
	public interface IMeasuresCalcForm : TalmeVio.ViewModel.Forms.IForm
	{
		void InitialiseWithMetadata(Dimension dimension, Connection connection, string uniqueName, string caption);
		void InitialiseWithSelectionItem(Dimension dimension, Connection connection, SelectionItem item);

		MemberSelection NewMemberSelection { get; }
	}
}
