/*
 * Hosts a template-picking dialog whose state lives in a BusinessTableTemplatePickerViewModel held
 * in DataContext. The constructor only stores the application context and prepares the window;
 * SetContext later builds the view model from that context and hands it to the WindowBase helper.
 * A double-click in the list accepts the edit through the view model.
 */
using System.Windows;
using System.Windows.Input;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using static TalmeVio.Excel.UserInterface.Wpf.WindowBase;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for BusinessTableTemplatePicker.xaml
    /// </summary>
    public partial class BusinessTableTemplatePicker : Window, IBusinessTableTemplatePicker
    {
        private ApplicationContext _ctx;
        public BusinessTableTemplatePicker(ApplicationContext ctx)
        {
            _ctx = ctx;
            InitializeComponent();
            this.InitialiseWindow();
        }

        /// <summary>
        /// Cast with as, so this is null whenever DataContext holds another type.
        /// </summary>
        public BusinessTableTemplatePickerViewModel ViewModel => DataContext as BusinessTableTemplatePickerViewModel;

        /// <summary>
        /// Dereferences ViewModel, so a view model must already be in DataContext.
        /// </summary>
        public PredfinedTemplate SelectedTemplate => ViewModel.SelectedTemplate;

        public void SetContext()
        {
            var vm = new BusinessTableTemplatePickerViewModel(_ctx);
            this.InitialiseViewModel(vm);
        }

        private void ListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ViewModel.AcceptEdit();
        }
    }
}
