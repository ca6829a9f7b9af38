using System;
using System.Windows.Forms;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.ViewModel.Forms;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// Publishes a file (grid, table, SQL query) to the repository through the publish form (IPublishFile), owned by
	/// Excel's window.
	/// </summary>
	public class PublishFile : IDisposable
	{
		private readonly WorkbookSet _workbookSet;
		private readonly PublishedFile _file;

		public PublishFile(WorkbookSet workbookSet, PublishedFile file)
		{
			_workbookSet = workbookSet;
			_file = file;
		}

		/// <summary>OK when the file was published.</summary>
		public DialogResult ShowDialog()
		{
			return FormExtensions.ShowDialog<IPublishFile>(f => f.File = _file, owner: _workbookSet.Hwnd) == true ? DialogResult.OK : DialogResult.Cancel;
		}

		public void Dispose()
		{
		}
	}
}
