/*
 * A WPF dialog that asks what to do with an XML backup, backed by a BackupXmlActionViewModel.
 * Callers read RestoreBackup and ClearBackup, which pass straight through to the view model.
 */
using System.Windows;

using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for BackupXmlActionPicker.xaml
    /// </summary>
    public partial class BackupXmlActionPicker : Window, IBackupXmlActionPicker
    {
        public BackupXmlActionPicker(ApplicationContext ctx)
        {
            InitializeComponent();
            this.InitialiseWindow(new BackupXmlActionViewModel(ctx));
        }

        private BackupXmlActionViewModel ViewModel
        {
            // A direct cast, so a DataContext of another type throws instead of giving null.
            get { return (BackupXmlActionViewModel)DataContext; }
        }

        public bool RestoreBackup
        {
            get { return ViewModel.RestoreBackup; }
        }

        public bool ClearBackup
        {
            get { return ViewModel.ClearBackup; }
        }
    }
}
