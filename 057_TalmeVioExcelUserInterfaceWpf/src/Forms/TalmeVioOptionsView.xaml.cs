/*
 * Options dialog that binds a TalmeVioOptionsViewModel, built from the application context and its
 * Settings, at construction and exposes it through ViewModel.
 */
using System.Windows;

using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.Excel.Model;
using TalmeVio.Core;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for TalmeVioOptionsView.xaml
    /// </summary>
    public partial class TalmeVioOptionsView : Window, ITalmeVioOptions
    {
        private ApplicationContext _ctx;
        
        public TalmeVioOptionsView(ApplicationContext ctx)
        {
            this.InitializeComponent();

            _ctx = ctx;
            
            this.InitialiseWindow(new TalmeVioOptionsViewModel(ctx, ctx.Settings));
        }

        public TalmeVioOptionsViewModel ViewModel
        {
            // Returns null whenever the DataContext is anything other than a
            // TalmeVioOptionsViewModel.
            get { return DataContext as TalmeVioOptionsViewModel; }
        }
    }
}
