/*
 * Hosts the connection editing dialog: the constructor builds a ConnectionEditorViewModel from the
 * application context and installs it through WindowBase.InitialiseWindow, and the other members
 * read that view model back from DataContext and forward to it. Callers choose or create a
 * connection with SetConnection, NewConnection or PickNewConnection, then read the model back with
 * GetConnection.
 */
using System.Linq;
using System.Windows;
using TalmeVio.Data.Access;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for ConnectionEditor.xaml
    /// </summary>
    public partial class ConnectionEditor : Window, IConnectionEditor
    {
        public ConnectionEditor(ApplicationContext ctx)
        {
            InitializeComponent();
            WindowBase.InitialiseWindow(this, new TalmeVio.ViewModel.ConnectionEditorViewModel(ctx));
            
            // Chooses the opening tab from the new view model's recent connections: tab 0 when at
            // least one recent connection exists.
            if (!Enumerable.Any<ConnectionViewModelBase>(ConnectionEditorVm.RecentConnections))
                connectionTabs.SelectedIndex = 1; // No recents, start on connections page
            else
                connectionTabs.SelectedIndex = 0;
        }

        /// <summary>
        /// Null if DataContext does not hold a ConnectionEditorViewModel, and then every member
        /// below that uses it throws.
        /// </summary>
        ConnectionEditorViewModel ConnectionEditorVm
        {
            get { return DataContext as ConnectionEditorViewModel; }
        }

        #region IConnectionEditor Members

        public SerialisableObjectViewModelBase ViewModel
        {
            get { return ConnectionEditorVm; }
        }

        public void SetConnectionCollection(ConnectionCollectionViewModel collectionvm)
        {
            ConnectionEditorVm.DataMashupViewModel.SetConnectionCollection(collectionvm);
        }

        public void SetConnection(ConnectionViewModelBase connvm)
        {
            ConnectionEditorVm.Connection = connvm;
        }

        public void NewConnection(QueryTypes type)
        {
            ConnectionEditorVm.NewConnection(type);
        }

        /// <summary>
        /// Reads through the view model's current connection, so a connection view model must
        /// already have been set or created; otherwise this dereferences null.
        /// </summary>
        public TalmeVio.Data.IConnection GetConnection()
        {
            return ConnectionEditorVm.Connection.Connection;
        }

        public void SetConnection(TalmeVio.Data.Connection conn)
        {
            ConnectionEditorVm.Connection.Connection = conn;
        }

        public void SetConnection(TalmeVio.Data.RelationalConnection conn)
        {
            ConnectionEditorVm.Connection.Connection = conn;
        }

        #endregion

        public void PickNewConnection()
        {
            ConnectionEditorVm.PickNewConnection();
        }
    }
}
