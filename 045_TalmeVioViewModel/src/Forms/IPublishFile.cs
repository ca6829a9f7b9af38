/*
 * Declares a form that works on a settable PublishedFile.
 */
using System.IO;
using TalmeVio.Model.PublishedFiles;

namespace TalmeVio.ViewModel.Forms
{
	public interface IPublishFile : TalmeVio.ViewModel.Forms.IForm
	{
		PublishedFile File { get; set; }
	}
}
