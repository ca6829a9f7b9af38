/*
 * Shows the attachments of a cube comment: the caller supplies an existing CubeCommentViewModel
 * through the property setter, which hands it to the WindowBase helper, and the getter reads it
 * back from DataContext.
 */
using System.Windows;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using static TalmeVio.Excel.UserInterface.Wpf.WindowBase;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for CubeCommentAttachments.xaml
    /// </summary>
    public partial class CubeCommentAttachments : Window, ICubeCommentAttachments
    {
        private ApplicationContext _ctx;
        public CubeCommentAttachments(ApplicationContext ctx)
        {
            InitializeComponent();
            _ctx = ctx;
            this.InitialiseWindow();
        }

        public CubeCommentViewModel CubeCommentViewModel
        {
            get { return DataContext as CubeCommentViewModel; }
            // The view model is taken as given, not built here.
            set { this.InitialiseViewModel(value); }
        }
    }
}
