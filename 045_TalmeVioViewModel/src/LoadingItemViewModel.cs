using TalmeVio.Resources;

namespace TalmeVio.ViewModel
{
    /// <summary>
    /// Represents a dummy item in the treeview, displaying the 'Loading' prompt until the data has been loaded.
    /// </summary>
    public class LoadingItemViewModel : ListItemViewModelBase
    {
        /// <summary>
        /// The caption is the localised loading text; no name is passed.
        /// </summary>
        public LoadingItemViewModel(ApplicationContext ctx)
          : base(ctx, TextResources.GetString("loadingprompt"), null)
        {
        }
    }
}
