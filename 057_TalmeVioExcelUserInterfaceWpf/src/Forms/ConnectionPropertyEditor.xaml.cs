/*
 * Shows a connection's properties for editing. The window opens with no view model, so ViewModel
 * returns null until one of the Init overloads runs. Each Init builds a
 * ConnectionPropertiesEditorViewModel from the stored context and a property dictionary, then
 * attaches the connection.
 */
using System.Windows;
using TalmeVio.Data;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.BaseClasses;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for ConnectionPropertyEditor.xaml
    /// </summary>
    public partial class ConnectionPropertyEditor : Window, IConnectionPropertyEditor
    {
        ApplicationContext _ctx;

        public ConnectionPropertyEditor(ApplicationContext ctx)
        {
            InitializeComponent();

            _ctx = ctx;

            WindowBase.InitialiseWindow(this, null);
        }

        public ConnectionPropertiesEditorViewModel ViewModel
        {
            get { return DataContext as ConnectionPropertiesEditorViewModel; }
        }

        public void Init(TalmeVio.Data.IConnection Connection, SyncedDictionaryCollection<string, string> Properties)
        {
            WindowBase.InitialiseViewModel(this, new ConnectionPropertiesEditorViewModel(_ctx, Properties));
            // Relies on InitialiseViewModel having made the new view model the DataContext, since
            // ViewModel reads it from there.
            ViewModel.Connection = Connection;
        }

        public void Init(TalmeVio.Data.Connection Connection, SyncedDictionaryCollection<string, IVariable<string>> Properties)
        {
            WindowBase.InitialiseViewModel(this, new ConnectionPropertiesEditorViewModel(_ctx, Properties));
            ViewModel.Connection = Connection;
        }
    }
}
