using System.Windows.Input;

namespace TalmeVio.ViewModel.ViewModels
{
    /// <summary>
    /// Asks what to do with a backup of the workbook's settings that was found on opening:
    /// restore it or clear it. Either choice closes the dialog with OK; cancel leaves both false.
    /// </summary>
    public class BackupXmlActionViewModel : ViewModelBase
    {
        public BackupXmlActionViewModel(ApplicationContext ctx) : base(ctx)
        {
            Restore = new RelayCommand(_ => { RestoreBackup = true; AcceptEdit(); });
            Clear = new RelayCommand(_ => { ClearBackup = true; AcceptEdit(); });
        }

        public bool RestoreBackup { get; private set; }

        public bool ClearBackup { get; private set; }

        public ICommand Restore { get; private set; }

        public ICommand Clear { get; private set; }
    }
}
