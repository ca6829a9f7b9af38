namespace TalmeVio.ViewModel
{
    /// <summary>
    /// A repository tree item that stands for a schedule stored on the server.
    /// </summary>
    public class RepositoryScheduleItemViewModel : RepositoryItemViewModelBase
    {
        public RepositoryScheduleItemViewModel(ApplicationContext ctx, TalmeVio.Model.PublishedFiles.RepositoryFile file) : base(ctx, file, false)
        {
        }

        /// <summary>
        /// The Guid of the schedule this item refers to
        /// </summary>
        public string Guid
        {
            get
            {
                // The schedule's Guid is taken from the item's file name, without its extension.
                return System.IO.Path.GetFileNameWithoutExtension(_file.Path);
            }
        }
    }
}
