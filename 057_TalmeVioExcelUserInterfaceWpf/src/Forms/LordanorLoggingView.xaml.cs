namespace TalmeVio.Excel.UserInterface.Wpf.Forms {
    using System.Drawing;
    using System.Windows;
    using TalmeVio.Excel.Model;
    using TalmeVio.ViewModel;
    using TalmeVio.ViewModel.Forms;
    using TalmeVio.ViewModel.ViewModels.Lordanor;

    /// <summary>
    /// Interaction logic for LordanorLoggingView.xaml
    /// </summary>
    public partial class LordanorLoggingView : Window, ILordanorLogging {
        private ApplicationContext _ctx;

        /// <summary>
        /// The log text box gets the fixed-width font from the service provider before the view
        /// model is bound.
        /// </summary>
        public LordanorLoggingView(ApplicationContext ctx, WorkbookSet wbs) {
            this.InitializeComponent();

            UserControlExtension.SetFont(this.LogTextbox, ServiceProvider.Current.GetInstance<Font>("FixedWidthFont"));

            _ctx = ctx;
            _wbs = wbs;

            this.InitialiseWindow(new LordanorLoggingViewModel(ctx));
        }
    }
}
