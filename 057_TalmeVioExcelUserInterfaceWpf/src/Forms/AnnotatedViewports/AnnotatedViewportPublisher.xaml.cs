/*
 * Hosts the publishing window for an annotated viewport around one view model that is shared by
 * every instance of the window. SetContext points that shared model at the viewport to publish,
 * and tree selection in the window is pushed into the model's repository.
 */
using System.Windows;
using System.Windows.Controls;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels.Viewports;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms.AnnotatedViewports
{
    /// <summary>
    /// Interaction logic for AnnotatedViewportPublisher.xaml
    /// </summary>
    public partial class AnnotatedViewportPublisher : Window, IAnnotatedViewportPublisher
    {
        ApplicationContext _ctx;
        /// <summary>
        /// Static, so it is created with the context of the first window built and reused
        /// afterwards. State such as the viewport and the selected repository item carries over
        /// from one opening to the next.
        /// </summary>
        static AnnotatedPublisherViewModel _viewModel;

        public AnnotatedViewportPublisher(ApplicationContext ctx)
        {
            InitializeComponent();
            _ctx = ctx;
            if (_viewModel == null)
            {
                _viewModel = new AnnotatedPublisherViewModel(ctx, null);
            }
            WindowBase.InitialiseWindow(this, _viewModel);
        }
        
        public void SetContext(AnnotatedViewport viewport)
        {
            ViewModel.Viewport = viewport;
        }

        public AnnotatedPublisherViewModel ViewModel => this.DataContext as AnnotatedPublisherViewModel;

        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Any tree node that is not a RepositoryItemViewModelBase clears the selection to null
            // through the as-cast.
            this.ViewModel.Repository.SelectedItem = e.NewValue as RepositoryItemViewModelBase;
        }
    }
}
