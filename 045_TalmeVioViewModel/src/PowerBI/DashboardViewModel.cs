/*
 * Wraps one Dashboard model for display and editing. Setting Dashboard calls SetupDisplayObject,
 * which rebuilds the shared filter and output collections, and then raises change for every
 * property. The Refresh command only raises RefreshRequested for whatever is listening.
 */
using TalmeVio.Model.PowerBI;

namespace TalmeVio.ViewModel.PowerBI
{
    public class DashboardViewModel : DisplayObjectViewModel
    {
        Dashboard _dash;

        public DashboardViewModel() : base()
        {
        }

        public DashboardViewModel(ApplicationContext ctx) : base(ctx)
        {
            // Only this constructor creates the command. Instances made with the parameterless
            // constructor, as DashboardsViewModel makes them, have a null Refresh.
            Refresh = new RelayCommand(_ => { RefreshDashboard(); });
        }

        /// <summary>
        /// Chains to the context constructor so that Refresh exists before the dashboard is set.
        /// </summary>
        public DashboardViewModel(ApplicationContext ctx, Dashboard dashboard) : this(ctx)
        {
            Dashboard = dashboard;
        }

        public Dashboard Dashboard
        {
            get
            {
                return _dash;
            }
            set
            {
                // A non-null value is required here, because SetupDisplayObject reads the model's
                // Filters and Outputs.
                if(_dash != value)
                {
                    _dash = value;
                    SetupDisplayObject();
                    OnPropertyChanged(null);
                }
            }
        }

        public override Model.PowerBI.DisplayObject DisplayObject
        {
            get
            {
                return Dashboard;
            }
        }

        public string ID
        {
            get
            {
                return Dashboard?.DashboardID;
            }
        }

        public string DisplayName
        {
            get
            {
                return Dashboard?.DisplayName;
            }
        }

        public void RefreshDashboard()
        {
            OnRefreshRequested();
        }

        /// <summary>
        /// Starting an edit needs no preparation for a dashboard.
        /// </summary>
        internal override void OnEdit()
        {
        }
    }
}
