/*
 * Dialog for choosing a tenant. The constructor installs a LordanorTenantPickerViewModel built
 * from the application context. Its two getters read the repository's server address and the
 * selected tenant back from that view model.
 */
using System.Windows;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for LordanorTenantPicker.xaml
    /// </summary>
    public partial class LordanorTenantPicker : ILordanorTenantPicker
    {
        public LordanorTenantPicker(ApplicationContext ctx)
        {
            InitializeComponent();
            WindowBase.InitialiseWindow(this, new LordanorTenantPickerViewModel(ctx));
        }

        /// <summary>
        /// Used for testing purposes only
        /// </summary>
        public LordanorTenantPickerViewModel ViewModel
        {
            get
            {
                return this.DataContext as LordanorTenantPickerViewModel;
            }
        }

        public string Server
        {
            get
            {
                // Reads through Repository, so both the view model and its Repository have to be
                // non-null here.
                return ViewModel.Repository.ServerAddress;
            }
        }

        public string Tenant
        {
            get
            {
                return ViewModel.SelectedTenant;
            }
        }
    }
}
