using System;
using System.Windows.Forms;
using TalmeVio.Excel.UserInterface.Controls.Repository;
using TalmeVio.ViewModel.Forms;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// Manages a repository item (its permissions, versions and comments) through the repository item form
	/// (IManageRepositoryItem) of the web site it lives on.
	/// </summary>
	public class ManageRepositoryItem : IDisposable
	{
		private readonly string _website;
		private readonly RepositoryTree.RepositoryNode _node;
		private readonly WorkbookSet _workbookSet;

		public ManageRepositoryItem(string website, RepositoryTree.RepositoryNode node, WorkbookSet workbookSet)
		{
			_website = website;
			_node = node;
			_workbookSet = workbookSet;
		}

		public DialogResult ShowDialog(IWin32Window owner)
		{
			bool? ok = FormExtensions.ShowDialog<IManageRepositoryItem>(
				f => f.SetupForm(_website, _node.Path, _node is RepositoryTree.FolderNode),
				null,
				owner?.Handle ?? _workbookSet.Hwnd);
			return ok == true ? DialogResult.OK : DialogResult.Cancel;
		}

		public void Dispose()
		{
		}
	}
}
