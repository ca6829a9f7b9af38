/*
 * Window code-behind for editing an offline cube export. Assigning Connection builds a cube view
 * model for that connection and binds it to the window. The save button lets the user pick the
 * .cub file path, writes it back to that view model and remembers its folder in the application
 * settings.
 */
using System.Windows;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.LocalCubeExport;
using TalmeVio.Resources;
using Microsoft.Win32;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for OfflineCubeEditor.xaml
    /// </summary>
    public partial class OfflineCubeEditor : IOfflineCubeEditor
    {
        ApplicationContext _ctx;

        TreeCheckboxManager tree = new TreeCheckboxManager();

        public OfflineCubeEditor(ApplicationContext ctx)
        {
            _ctx = ctx;
            InitializeComponent();

            WindowBase.InitialiseWindow(this, null);
        }

        public Data.Connection Connection
        {
            get
            {
                return CubeViewModel?.Connection;
            }
            set
            {
                // Only a different connection rebuilds the view model, so assigning the same one
                // again keeps the current edits, while assigning null unbinds the view model.
                if (Connection != value)
                {
                    var vm = value == null ? null : new CubeViewModel(_ctx, value);
                    WindowBase.InitialiseViewModel(this, vm);
                }
            }
        }

        public CubeViewModel CubeViewModel
        {
            get
            {
                return this.DataContext as CubeViewModel;
            }
        }

        public SerialisableObjectViewModelBase ViewModel => CubeViewModel;

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "Cube File (*.cub)|*.cub";
            dlg.Title = TextResources.GetString("repSaveReport");
            dlg.FileName = CubeViewModel.Path;
            if (!_ctx.Settings.OfflineCubeDirectory.IsNullOrEmpty())
            {
                dlg.InitialDirectory = _ctx.Settings.OfflineCubeDirectory;
            }
            // Cancelling the dialog or leaving the name empty leaves both the existing path and
            // the stored directory unchanged.
            if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.FileName))
            {
                CubeViewModel.Path = dlg.FileName;
                // Stores the folder of the chosen file so the next save dialog opens there; for
                // example, C:\Cubes\sales.cub stores C:\Cubes.
                _ctx.Settings.OfflineCubeDirectory = System.IO.Path.GetDirectoryName(CubeViewModel.Path);
            }
        }
    }
}
