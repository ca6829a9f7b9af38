/*
 * Window code-behind for editing a small-multiple chart. The constructor keeps the application
 * context, and SetContext must then be called to wrap the chart in a view model and bind it to the
 * window.
 */
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for DynamicChartProperties.xaml
    /// </summary>
    public partial class DynamicChartProperties : IDynamicChartProperties
    {

        private ApplicationContext _ctx;

        public DynamicChartProperties(ApplicationContext ctx)
        {
            InitializeComponent();
            WindowBase.InitialiseWindow(this, null);
            _ctx = ctx;
        }

        public void SetContext(TalmeVio.Model.SmallMultipleChart chart)
        {
            WindowBase.InitialiseViewModel(this, new SmallMultiplePropertiesViewModel(_ctx, chart));
        }

        public SmallMultiplePropertiesViewModel ViewModel
        {
            get
            {
                // Returns null until SetContext has bound a view model, because the "as" cast
                // yields null for any other data context.
                return this.DataContext as SmallMultiplePropertiesViewModel;
            }
        }
    }
}
