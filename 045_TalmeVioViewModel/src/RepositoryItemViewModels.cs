/*
 * Two repository list item view models, one for widget files and one for PowerPoint files, each
 * passing its file and false to the shared base with no further logic.
 */
using TalmeVio.Model.PublishedFiles;

namespace TalmeVio.ViewModel
{
    class RepositoryWidgetItemViewModel : RepositoryItemViewModelBase
    {
        public RepositoryWidgetItemViewModel(ApplicationContext ctx, RepositoryFile file) : base(ctx, file, false)
        {

        }
    }

    class RepositoryPowerpointItemViewModel : RepositoryItemViewModelBase
    {
        public RepositoryPowerpointItemViewModel(ApplicationContext ctx, RepositoryFile file) : base(ctx, file, false)
        {

        }
    }
}
