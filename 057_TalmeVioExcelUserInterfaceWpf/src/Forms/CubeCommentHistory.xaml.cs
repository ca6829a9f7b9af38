/*
 * Shows the edit history of one cube comment, identified by an integer ID. Setting CommentID
 * builds a new CubeCommentHistoryViewModel from the stored application context and that ID;
 * reading it returns the ID held by the current view model.
 */
using System.Windows;
using System.Windows.Controls;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using static TalmeVio.Excel.UserInterface.Wpf.WindowBase;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for CubeCommentHistory.xaml
    /// </summary>
    public partial class CubeCommentHistory : Window, ICubeCommentHistory
    {
        private ApplicationContext _ctx;
        public CubeCommentHistory(ApplicationContext ctx)
        {
            InitializeComponent();
            _ctx = ctx;
            this.InitialiseWindow();
        }

        public CubeCommentHistoryViewModel ViewModel
        {
            get { return DataContext as CubeCommentHistoryViewModel; }
        }

        public int CommentID
        {
            // Read this only once a view model is in place; otherwise ViewModel is null here.
            get { return ViewModel.CommentID; }
            set { this.InitialiseViewModel(new CubeCommentHistoryViewModel(_ctx, value)); }
        }
    }
}
