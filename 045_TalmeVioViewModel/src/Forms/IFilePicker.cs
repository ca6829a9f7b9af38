/*
 * Declares a file form with a for-writing flag, a file name and a list of allowed extensions.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IFilePicker : TalmeVio.ViewModel.Forms.IForm
	{
		bool ForWriting { get; set; }
		string Filename { get; set; }
		string[] FileExtensions { get; set; }
	}
}
