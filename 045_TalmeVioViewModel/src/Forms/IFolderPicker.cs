/*
 * Declares a folder form with a folder name and a flag for a new-folder button.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IFolderPicker : TalmeVio.ViewModel.Forms.IForm
	{
		string FolderName { get; set; }
		bool ShowNewFolderButton { get; set; }
	}
}
