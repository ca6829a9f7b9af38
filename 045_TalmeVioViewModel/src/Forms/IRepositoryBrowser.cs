/*
 * Declares a browser form that is configured by SetConfig and filtered by ItemTypes and
 * FoldersOnly, and that exposes a read-only SelectedItem and an Xml string.
 */
using System;

namespace TalmeVio.ViewModel.Forms
{
	public interface IRepositoryBrowser : IForm
	{
		TalmeVio.Model.RepositoryItemTypes ItemTypes { get; set; }

		RepositoryItemViewModelBase SelectedItem { get; }
		String Xml { get; }

        void SetConfig(RepositoryViewModel.Configuration config);

        bool FoldersOnly { get; set; }
	}
}
