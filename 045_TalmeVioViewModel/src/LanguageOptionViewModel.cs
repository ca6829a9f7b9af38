/*
 * Exposes the name, description and language ID of a PublishDetail as bindable properties. They
 * read and write the wrapped object directly and raise a notification only when a value differs.
 * Edits other code makes to Detail skip these setters and so raise no notification.
 */
using TalmeVio.Model;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.ViewModel;

namespace TalmeVio.ViewModel
{
    public class LanguageOptionViewModel : ViewModelBase
    {
        /// <summary>
        /// Used when no arguments are given: takes the ApplicationContext from the current service
        /// provider and starts with a fresh, empty PublishDetail.
        /// </summary>
        public LanguageOptionViewModel()
            : this(ServiceProvider.Current.GetInstance<ApplicationContext>(), new PublishDetail())
        {
        }

        public LanguageOptionViewModel(ApplicationContext ctx, PublishDetail detail)
            : base(ctx)
        {
            Detail = detail;
        }

        public PublishDetail Detail { get; private set; }

        public string Name
        {
            get { return Detail.Name; }
            set
            {
                // Comparing through the getter keeps the check in step with whatever Detail
                // currently holds.
                if (Name != value)
                {
                    Detail.Name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        public string Description
        {
            get { return Detail.Description; }
            set
            {
                if (Description != value)
                {
                    Detail.Description = value;
                    OnPropertyChanged("Description");
                }
            }
        }

        public string LanguageID
        {
            get { return Detail.LanguageID; }
            set
            {
                if (LanguageID != value)
                {
                    Detail.LanguageID = value;
                    OnPropertyChanged("LanguageID");
                }
            }
        }
    }
}
