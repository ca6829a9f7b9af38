/*
 * Declares a serialisable-object form that can be set up in three ways: for a new connection of a
 * given query type, with an existing connection, or with a connection view model. It can also be
 * given the whole connection collection view model. GetConnection returns the edited IConnection,
 * and PickNewConnection is a separate call.
 */
using TalmeVio.ViewModel;
using TalmeVio.Data;
using TalmeVio.Data.Alias;

using TalmeVio.Data.AnalysisServices;
using TalmeVio.Model;
using TalmeVio.Data.Access;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.Forms
{
	public interface IConnectionEditor : ISerialisableObjectForm
	{
		void NewConnection(QueryTypes type);
		void SetConnection(Connection conn);
		void SetConnection(ConnectionViewModelBase connvm);
		void SetConnectionCollection(ConnectionCollectionViewModel collectionvm);

		IConnection GetConnection();

		void PickNewConnection();
	}
}
