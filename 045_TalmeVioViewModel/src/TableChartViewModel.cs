/*
 * Edits a TableChart by exposing its category and series counts and limits as bindable properties
 * that write straight through to the chart. A count of zero or less means "automatic", and each
 * Auto flag is a view over the matching count, so switching a flag rewrites the count.
 */
using TalmeVio.Model;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel
{
    public class TableChartViewModel : SerialisableObjectViewModelBase
    {
        public TableChartViewModel(ApplicationContext ctx, TableChart chart) : base(ctx)
        {
            Chart = chart;
        }

        /// <summary>
        /// Reads EditingObject through 'as', so it is null if the edited object is not a
        /// TableChart.
        /// </summary>
        public TableChart Chart
        {
            get { return EditingObject as TableChart; }
            private set { EditingObject = value; }
        }

        public override string HelpUrl
        {
            get { return $"https://help.example/table-charts"; }
        }

        /// <summary>
        /// True for any count ≤ 0. Setting true stores 0 and setting false stores 1; the call goes
        /// through CategoryCount, so both properties raise change events.
        /// </summary>
        public bool CategoryCountAuto
        {
            get { return Chart.CategoryCount <= 0; }
            set
            {
                if (value != CategoryCountAuto)
                {
                    CategoryCount = value ? 0 : 1; // must be non-zero
                    OnPropertyChanged("CategoryCountAuto");
                }
            }
        }
        /// <summary>
        /// Writes go straight to the chart, and the change event is raised only when the value
        /// actually differs.
        /// </summary>
        public int CategoryCount
        {
            get { return Chart.CategoryCount; }
            set
            {

                if (value != CategoryCount)
                {
                    Chart.CategoryCount = value;
                    OnPropertyChanged("CategoryCount");
                }
            }
        }

        /// <summary>
        /// Mirrors CategoryCountAuto: a count ≤ 0 reads as automatic, and toggling stores 0 or 1
        /// through SeriesCount.
        /// </summary>
        public bool SeriesCountAuto
        {
            get { return Chart.SeriesCount <= 0; }
            set
            {
                if (value != SeriesCountAuto)
                {
                    SeriesCount = value ? 0 : 1; // must be non-zero
                    OnPropertyChanged("SeriesCountAuto");
                }
            }
        }
        public int SeriesCount
        {
            get { return Chart.SeriesCount; }
            set
            {

                if (value != SeriesCount)
                {
                    Chart.SeriesCount = value;
                    OnPropertyChanged("SeriesCount");
                }
            }
        }


        /// <summary>
        /// Like the other limits, this passes through to the chart with no range check.
        /// </summary>
        public int MaxCategoryCount
        {
            get { return Chart.MaxCategoryCount; }
            set
            {
                if (value != MaxCategoryCount)
                {
                    Chart.MaxCategoryCount = value;
                    OnPropertyChanged("MaxCategoryCount");
                }
            }
        }

        public int MaxSeriesCount
        {
            get { return Chart.MaxSeriesCount; }
            set
            {
                if (value != MaxSeriesCount)
                {
                    Chart.MaxSeriesCount = value;
                    OnPropertyChanged("MaxSeriesCount");
                }
            }
        }

    }
}
