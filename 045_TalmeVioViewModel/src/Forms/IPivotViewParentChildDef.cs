/*
 * Declares a serialisable-object form that is set up with a pivot-definition hierarchy view model
 * and a database view model.
 */
using TalmeVio.ViewModel.PivotDefinition;

namespace TalmeVio.ViewModel.Forms
{
	public interface IPivotViewParentChildDef : ISerialisableObjectForm
	{
		void SetContext(HierarchyViewModel hierarchy, DatabaseViewModel database);
	}
}
