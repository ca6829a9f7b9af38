/*
 * Declares a form with a single parameterless method, GatherRequiredDependencies.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms;

public interface IWorkbookDependenciesEditor : IForm
{
	void GatherRequiredDependencies();
}
