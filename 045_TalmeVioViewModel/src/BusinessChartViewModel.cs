namespace TalmeVio.ViewModel
{
    using System;
    using System.Windows.Input;
    using TalmeVio.Model;

    /// <summary>
    /// A Business Chart
    /// </summary>
    /// <seealso cref="TalmeVio.ViewModel.ResizeableControlViewModel" />
    public class BusinessChartViewModel : ResizeableControlViewModel
    {
        /// <summary>
        /// Gets or sets the chart.
        /// </summary>
        /// <value>
        /// The chart.
        /// </value>
        public BusinessChart Chart { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="BusinessChartViewModel"/> class.
        /// </summary>
        /// <param name="ctx">The CTX.</param>
        /// <param name="businesschart">The businesschart.</param>
        public BusinessChartViewModel(ApplicationContext ctx, BusinessChart businesschart) : base(ctx)
        {
            Chart = businesschart;
            // The caption is copied once here, so a later change to the chart title does not
            // update it.
            Caption = Chart.Title;

            //refresh command
            Refresh = new RelayCommand(delegate (object param) { OnRefresh(); });
        }

        /// <summary>
        /// Raised when refresh is required
        /// </summary>
        public event EventHandler RefreshRequired;

        /// <summary>
        /// Gets or sets the refresh.
        /// </summary>
        /// <value>
        /// The refresh.
        /// </value>
        public ICommand Refresh { get; set; }

        internal void OnRefresh()
        {
            // Raising this event does nothing when no handler is attached. The command parameter
            // is ignored.
            RefreshRequired?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Ask for edit
        /// </summary>
        internal override void OnEdit()
        {
        }
    }
}
