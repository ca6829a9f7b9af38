using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

using TalmeVio.Data;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels.Writeback;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms.Writeback
{
    /// <summary>
    ///     Interaction logic for RestWritebackOptionsEditor.xaml
    /// </summary>
    public partial class RestWritebackOptionsEditor : Window, IRestWritebackConfig
    {
        private readonly ApplicationContext _ctx;

        /// <summary>
        ///     Constructor
        /// </summary>
        public RestWritebackOptionsEditor(ApplicationContext ctx)
        {
            // Kept because the view model cannot be built until SetConnection supplies the
            // connection.
            _ctx = ctx;
            InitializeComponent();
            // No view model yet, so DataContext stays empty and ViewModel is null until
            // SetConnection is called.
            this.InitialiseWindow(null);
        }

        /// <summary>
        ///     Gets the view model.
        /// </summary>
        /// <value>The view model.</value>
        private RestWritebackOptionsViewModel ViewModel
        {
            get { return DataContext as RestWritebackOptionsViewModel; }
        }

        /// <summary>
        ///     Sets the connection to use - this will create a Rest Url.
        /// </summary>
        /// <param name="conn">The connection.</param>
        public void SetConnection(Connection conn)
        {
            // Each call builds a new view model, discarding any state from an earlier connection.
            var vm = new RestWritebackOptionsViewModel(_ctx, conn);
            this.InitialiseViewModel(vm);
        }
    }
}
