/*
 * Base view model for a report, dashboard or tile shown in a resizable control. Subclasses expose
 * their model as DisplayObject and call SetupDisplayObject whenever the model changes. That makes
 * the model the edit target and wraps its filter and output lists in synced collections.
 * DisplayOption and the pane flags read and write the model directly. Refresh and RefreshRequested
 * let a view ask for a reload without knowing how the reload is done.
 */
using System;
using System.Windows.Input;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Model;
using TalmeVio.Model.PowerBI;
using TalmeVio.ViewModel.Tabular;

namespace TalmeVio.ViewModel.PowerBI
{
    public abstract class DisplayObjectViewModel : ResizeableControlViewModel
    {
        public DisplayObjectViewModel() : base()
        {
        }

        public DisplayObjectViewModel(ApplicationContext ctx) : base(ctx)
        {
        }

        /// <summary>
        /// Set only by subclass constructors that take a context, so it can be null.
        /// </summary>
        public ICommand Refresh { get; set; }

        public event EventHandler RefreshRequested;

        protected void OnRefreshRequested()
        {
            // Does nothing when no handler is attached.
            RefreshRequested?.Invoke(this, EventArgs.Empty);
        }

        public abstract TalmeVio.Model.PowerBI.DisplayObject DisplayObject { get; }

        public SyncedSerialisableObservableCollection<Model.PowerBI.Filter, FilterViewModel> Filters { get; protected set; }
        public SyncedSerialisableObservableCollection<Model.PowerBI.Output, OutputViewModel> Outputs { get; protected set; }

        /// <summary>
        /// Must run after the subclass has stored its model, because DisplayObject is read here.
        /// Filters and Outputs raise no change themselves, so the subclasses raise change for all
        /// properties after this call.
        /// </summary>
        protected void SetupDisplayObject()
        {
            EditingObject = DisplayObject;
            // Each Filter model is wrapped in a FilterViewModel and read back through its Filter
            // property. Outputs follow the same pattern below.
            Filters = new SyncedSerialisableObservableCollection<Model.PowerBI.Filter, FilterViewModel>(DisplayObject.Filters, f=> new FilterViewModel( Context, f), f => f.Filter);
            Outputs = new SyncedSerialisableObservableCollection<Model.PowerBI.Output, OutputViewModel>(DisplayObject.Outputs, o => new OutputViewModel(Context, o), o => o.Output);
        }

        public DisplayOptions DisplayOption
        {
            get
            {
                // Requires a model. Only ContainerName tolerates a missing one.
                return DisplayObject.DisplayOption;
            }
            set
            {
                if(DisplayOption != value)
                {
                    DisplayObject.DisplayOption = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool FilterPaneEnabled
        {
            get
            {
                return DisplayObject.FilterPaneEnabled;
            }
            set
            {
                if (FilterPaneEnabled != value)
                {
                    DisplayObject.FilterPaneEnabled = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool NavContentPaneEnabled
        {
            get
            {
                return DisplayObject.NavContentPaneEnabled;
            }
            set
            {
                if (NavContentPaneEnabled != value)
                {
                    DisplayObject.NavContentPaneEnabled = value;
                    OnPropertyChanged();
                }
            }
        }

        public string ContainerName
        {
            get
            {
                return DisplayObject?.Name;
            }
            set
            {
                // Without a model, a new name is ignored.
                if (DisplayObject != null && ContainerName != value)
                {
                    DisplayObject.Name = value;
                    OnPropertyChanged();
                }
            }
        }
    }
}
