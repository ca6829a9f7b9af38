/*
 * Window code-behind that edits session calculation settings for a connection; SetContext binds a
 * view model over the given settings.
 */
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for SessionCalculationSettingsEditor.xaml
    /// </summary>
    public partial class SessionCalculationSettingsEditor : ISessionCalculationSettingsEditor
    {
        public SessionCalculationSettingsEditor()
        {
            InitializeComponent();
            WindowBase.InitialiseWindow(this, null);
        }

        public SessionCalculationSettingsViewModel ViewModel
        {
            get
            {
                return this.DataContext as SessionCalculationSettingsViewModel;
            }
        }

        public void SetContext(TalmeVio.Data.Connection conn, SessionCalculationSettings settings)
        {
            var vm = new SessionCalculationSettingsViewModel(conn, settings);
            WindowBase.InitialiseViewModel(this, vm);

            // Auto-detection runs only when the supplied settings are empty, so settings a caller
            // has already filled in are kept. It must follow InitialiseViewModel because ViewModel
            // reads the data context.
            if (ViewModel.CalcSettings.IsEmpty)
            {
                ViewModel.AutoDetectSettings();
            }
        }
    }
}
