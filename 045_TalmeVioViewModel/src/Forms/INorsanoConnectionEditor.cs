/*
 * Extends IConnectionEditor and declares again a SetConnection and a SetConnectionCollection that
 * take view models.
 */
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.Forms
{
	public interface INorsanoConnectionEditor : IConnectionEditor
	{
		void SetConnection(ConnectionViewModelBase connvm);
		void SetConnectionCollection(TalmeVio.ViewModel.ConnectionCollectionViewModel collectionvm);
	}
}
