using System.Windows.Controls;
using System.Windows.Data;
using TalmeVio.Model;
using TalmeVio.ViewModel;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls
{
    /// <summary>
    /// The repository's folder tree in the repository browser; it shows the window's RepositoryViewModel (its DataContext).
    /// </summary>
    public class RepositoryView : UserControl
    {
        public RepositoryView()
        {
            var tree = new TreeView();
            tree.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(RepositoryViewModel.RootContents)));
            Content = tree;
        }

        /// <summary>
        /// The kinds of item listed; None until the view model is bound.
        /// </summary>
        public RepositoryItemTypes ItemTypes
        {
            get { return (DataContext as RepositoryViewModel)?.ItemTypes ?? RepositoryItemTypes.None; }
            set
            {
                if (DataContext is RepositoryViewModel vm)
                    vm.ItemTypes = value;
            }
        }
    }
}
