/*
 * A WPF window for editing a data connection, built around a ConnectionEditorViewModel created in
 * the constructor. Each method forwards to that view model. One SetConnection overload swaps the
 * connection inside the current connection view model, and the other replaces the connection view
 * model itself. GetConnection reads the connection back out, and SetConnectionCollection passes a
 * collection to the view model's data mashup part. NewConnection and PickNewConnection hand off
 * creating and picking a connection.
 */
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using System.Windows;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
	/// <summary>
	/// Interaction logic for NorsanoConnectionEditor.xaml
	/// </summary>
    public partial class NorsanoConnectionEditor : Window, INorsanoConnectionEditor
    {
        public NorsanoConnectionEditor(ApplicationContext ctx)
        {
            InitializeComponent();

            this.InitialiseWindow(new ConnectionEditorViewModel(ctx));
        }

        public SerialisableObjectViewModelBase ViewModel
        {
            get { return ConnectionEditorVm; }
        }

        private ConnectionEditorViewModel ConnectionEditorVm
        {
            get { return DataContext as ConnectionEditorViewModel; }
        }

        public void SetConnection(Connection conn)
        {
            ConnectionEditorVm.Connection.Connection = conn;
        }
        public void SetConnection(ConnectionViewModelBase connvm)
        {
            ConnectionEditorVm.Connection = connvm;
        }
        public void SetConnectionCollection(ConnectionCollectionViewModel collectionvm)
        {
            ConnectionEditorVm.DataMashupViewModel.SetConnectionCollection(collectionvm);
        }

        public void NewConnection(QueryTypes type)
        {
            ConnectionEditorVm.NewConnection(type);
        }

        public IConnection GetConnection()
        {
            return ConnectionEditorVm.Connection.Connection;
        }

        public void PickNewConnection()
        {
            ConnectionEditorVm.PickNewConnection();
        }
    }
}
