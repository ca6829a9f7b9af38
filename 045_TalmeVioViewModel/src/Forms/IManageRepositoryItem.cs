/*
 * Declares a form that is set up with a web server, an item path and a folder flag.
 */
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.Forms
{
	public interface IManageRepositoryItem : TalmeVio.ViewModel.Forms.IForm
	{
		void SetupForm(string webserver, string itemPath, bool isFolder);
	}
}
