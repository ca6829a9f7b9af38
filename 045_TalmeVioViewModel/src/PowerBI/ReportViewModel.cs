/*
 * Wraps one Report model for display and editing, in the same way DashboardViewModel wraps a
 * dashboard. Setting Report rebuilds the filter and output collections and raises change for all
 * properties. Refresh only raises RefreshRequested.
 */
using TalmeVio.Model.PowerBI;

namespace TalmeVio.ViewModel.PowerBI
{
    public class ReportViewModel : DisplayObjectViewModel
    {
        Report _report;

        public ReportViewModel() : base()
        {
        }

        public ReportViewModel(ApplicationContext ctx) : base(ctx)
        {
            // Only this constructor creates Refresh. Instances made with the parameterless
            // constructor, as ReportsViewModel makes them, have none.
            Refresh = new RelayCommand(_ => { RefreshReport(); });
        }

        public ReportViewModel(ApplicationContext ctx, Report report) : this(ctx)
        {
            Report = report;
        }

        public Report Report
        {
            get
            {
                return _report;
            }
            set
            {
                // The value must not be null, because SetupDisplayObject reads its Filters and
                // Outputs.
                if(_report != value)
                {
                    _report = value;
                    SetupDisplayObject();
                    OnPropertyChanged(null);
                }
            }
        }

        public override Model.PowerBI.DisplayObject DisplayObject
        {
            get
            {
                return Report;
            }
        }

        public string ID
        {
            get
            {
                return Report?.ReportID;
            }
        }

        public string ReportName
        {
            get
            {
                return Report?.ReportName;
            }
        }

        public void RefreshReport()
        {
            OnRefreshRequested();
        }

        /// <summary>
        /// Starting an edit needs no preparation for a report.
        /// </summary>
        internal override void OnEdit()
        {
        }
    }
}
