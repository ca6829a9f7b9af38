/*
 * Publishes an annotated viewport's XML to a repository location chosen in an embedded
 * RepositoryViewModel, and previews message items selected there. Selection changes pass from the
 * repository's PropertyChanged event to OnSelectedItemChanged. That method loads the message,
 * builds a serialiser for ImageSource, and wraps the message in an AnnotatedViewportViewModel
 * whose own changes refresh the preview. A version counter lets only the latest load update the
 * preview and the waiting flag.
 */
using GemBox.Presentation;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using TalmeVio.Model;
using TalmeVio.View;

namespace TalmeVio.ViewModel.ViewModels.Viewports
{
    public class AnnotatedPublisherViewModel : ViewModelBase
    {
        private string _name;
        private AnnotatedViewport _viewport;

        public AnnotatedPublisherViewModel(ApplicationContext ctx, AnnotatedViewport viewport)
            : base(ctx)
        {
            Viewport = viewport;

            Repository = new RepositoryViewModel(ctx)
            {
                ItemTypes = RepositoryItemTypes.Folders | RepositoryItemTypes.Report | RepositoryItemTypes.Messages
            };

            Repository.PropertyChanged += Repository_PropertyChanged;

            // Publishing needs both a selected repository item and a viewport to send.
            Publish = new RelayCommand(_ => OnPublish(), _ => Repository.SelectedItem != null && Viewport != null);
        }

        /// <summary>
        /// Declared async void because it is an event handler, so exceptions from the load surface
        /// here rather than in a caller.
        /// </summary>
        private async void Repository_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "SelectedItem":
                    await OnSelectedItemChanged();
                    break;
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                if (Name != value)
                {
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        /// <summary>
        /// The type code sent is "F" when a folder is selected and "R" otherwise, with the item's
        /// path as the target; Wait blocks the calling thread until publishing finishes.
        /// </summary>
        void OnPublish()
        {
            var toType = Repository.SelectedItem;
            var tp = "R";
            var path = toType.Path;

            if (toType is RepositoryFolderItemViewModel)
            {
                tp = "F";
            }

            _ctx.Repository.PublishMessageAsync(Repository.ServerAddress, tp, path, Name, Viewport.Xml).Wait();
        }

        public AnnotatedViewport Viewport
        {
            get { return _viewport; }
            set
            {
                if (_viewport != value)
                {
                    _viewport = value;
                    // A null property name tells WPF bindings that every property of this object
                    // may have changed.
                    OnPropertyChanged(null);
                }
            }
        }

        public RepositoryViewModel Repository { get; private set; }

        public ICommand Publish { get; set; }

        #region Preview Generation
        bool _isWaiting;
        public bool IsWaiting
        {
            get { return _isWaiting; }
            set
            {
                if (IsWaiting != value)
                {
                    _isWaiting = value;
                    OnPropertyChanged("IsWaiting");
                }
            }
        }

        AnnotatedViewSerialiser _serialiser;
        /// <summary>
        /// Incremented at the start of each load; a load whose number no longer matches is stale.
        /// </summary>
        int _loadVersion;

        public ImageSource ImageSource
        {
            // Renders a new image on every read and returns null until a message has been loaded.
            get { return _serialiser?.RenderAsImageSource(); }
        }

        public AnnotatedViewportViewModel AnnotatedViewport { get; private set; }

        private async Task<bool> OnSelectedItemChanged()
        {
            if (Repository.SelectedItem is RepositoryMessageItemViewModel item)
            {
                IsWaiting = true;
                // For example, selecting A starts load 1 and selecting B starts load 2. When A's
                // message arrives, 1 differs from 2, so A returns without replacing the preview,
                // and its finally block leaves IsWaiting true for B.
                var version = ++_loadVersion;

                try
                {
                    if (AnnotatedViewport != null)
                    {
                        // Detaches from the previous preview so that its changes no longer refresh
                        // ImageSource.
                        AnnotatedViewport.PropertyChanged -= AnnotatedViewport_PropertyChanged;
                    }

                    var viewport = await _ctx.Repository.GetMessageAsync(Repository.ServerAddress, item.Path, _ctx.Workbook);
                    if (version != _loadVersion)
                    {
                        return true;
                    }
                    _serialiser = new AnnotatedViewSerialiser(viewport);

                    AnnotatedViewport = new AnnotatedViewportViewModel(_ctx, viewport);
                    // Edits made through the new preview model re-render the image via the handler
                    // at the end of the class.
                    AnnotatedViewport.PropertyChanged += AnnotatedViewport_PropertyChanged;

                    OnPropertyChanged("ImageSource");
                    OnPropertyChanged("AnnotatedViewport");
                }
                finally
                {
                    // Resets the flag for the latest load even if loading throws; the exception then
                    // propagates to the async void handler.
                    if (version == _loadVersion)
                    {
                        IsWaiting = false;
                    }
                }
            }

            return true;
        }

        private void AnnotatedViewport_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged("ImageSource");
        }
        #endregion
    }
}
