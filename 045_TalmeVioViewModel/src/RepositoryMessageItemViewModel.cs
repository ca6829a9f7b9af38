/*
 * Shows a repository file as an item by passing the context, the file and false to the base class,
 * and keeps the file in _file.
 */
using System.Windows;
using System.Windows.Controls;
using TalmeVio.Model;
using TalmeVio.Model.PublishedFiles;

namespace TalmeVio.ViewModel
{
    public class RepositoryMessageItemViewModel : RepositoryItemViewModelBase
    {
        RepositoryFile _file;

        public RepositoryMessageItemViewModel(ApplicationContext ctx, RepositoryFile file) : base(ctx, file, false)
        {
            _file = file;
        }
    }
}
