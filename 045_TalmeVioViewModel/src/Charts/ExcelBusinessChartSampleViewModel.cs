using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Controller;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using Range = TalmeVio.Model.Range;

namespace TalmeVio.ViewModel.Charts
{
    /// <summary>
    /// Picks a business chart definition and the series type to insert as an Excel chart, with
    /// sample data for it placed at DataPositionRange.
    /// </summary>
    public class ExcelBusinessChartSampleViewModel : ViewModelBase
    {
        private BusinessChart.ChartDefs? _selectedChartDef;
        private SeriesChartType _seriesChartType = SeriesChartType.Column;
        private Range _dataPositionRange;

        public ExcelBusinessChartSampleViewModel()
        {
            ChartDefs = System.Enum.GetValues(typeof(BusinessChart.ChartDefs)).Cast<BusinessChart.ChartDefs>()
                .Where(d => d != BusinessChart.ChartDefs.None && d != BusinessChart.ChartDefs.Custom)
                .ToList();
        }

        public List<BusinessChart.ChartDefs> ChartDefs { get; private set; }

        public BusinessChart.ChartDefs? SelectedChartDef
        {
            get { return _selectedChartDef; }
            set { if (_selectedChartDef != value) { _selectedChartDef = value; OnPropertyChanged(); OnPropertyChanged(nameof(SampleData)); } }
        }

        /// <summary>
        /// Column or bar: which way the sample chart's values run.
        /// </summary>
        public SeriesChartType SeriesChartType
        {
            get { return _seriesChartType; }
            set { if (_seriesChartType != value) { _seriesChartType = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// The top-left cell the sample data is written from.
        /// </summary>
        public Range DataPositionRange
        {
            get { return _dataPositionRange; }
            set { if (_dataPositionRange != value) { _dataPositionRange = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Headers in the first row and sample values under them for the picked definition; null
        /// while none is picked.
        /// </summary>
        public object[,] SampleData => SelectedChartDef.HasValue ? BusinessChartController.GetSampleData(SelectedChartDef.Value) : null;
    }
}
