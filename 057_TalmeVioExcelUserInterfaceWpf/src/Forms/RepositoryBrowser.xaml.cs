/*
 * Wraps a RepositoryViewModel built from the application context in a window. It exposes the view
 * model's selected item, the selected item's XML, the folders-only flag and its configuration to
 * callers. Each member except ItemTypes reads the view model back through DataContext, and
 * ItemTypes goes to the repoView control instead.
 */
using System.Windows;
using TalmeVio.ViewModel;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for RepositoryBrowser.xaml
    /// </summary>
    public partial class RepositoryBrowser : System.Windows.Window, TalmeVio.ViewModel.Forms.IRepositoryBrowser
    {
        
        public RepositoryBrowser(TalmeVio.ViewModel.ApplicationContext ctx)
        {
            InitializeComponent();
            this.InitialiseWindow(new TalmeVio.ViewModel.RepositoryViewModel(ctx));
        }
        
        RepositoryViewModel ViewModel
        {
            get
            {
                return this.DataContext as RepositoryViewModel;
            }
        }

        public RepositoryItemViewModelBase SelectedItem
        {
            get
            {
                return this.ViewModel.SelectedItem;
            }
        }

        public string Xml
        {
            get
            {
                // Returns the view model's SelectItemXml as it stands; nothing is computed here.
                return this.ViewModel.SelectItemXml;
            }
        }
        
        public TalmeVio.Model.RepositoryItemTypes ItemTypes
        {
            get { return this.repoView.ItemTypes; }
            set { this.repoView.ItemTypes = value; }
        }

        public void SetConfig(RepositoryViewModel.Configuration config)
        {
            this.ViewModel.SetConfig(config);
        }

        public bool FoldersOnly
        {
            get
            {
                return this.ViewModel.FoldersOnly;
            }

            set
            {
                this.ViewModel.FoldersOnly = value;
            }
        }
    }
}
