/*
 * A read-only row that pairs an attribute name with one measure's summary statistics: minimum,
 * quartiles, median, mean, maximum and NACount. Every getter reads straight from the wrapped
 * result and no change notifications are raised, so showing a different result needs a new
 * instance.
 */
using System;
using TalmeVio.View.Statistics.Analysis;

namespace TalmeVio.ViewModel.ViewModels.Analyse
{
    public class SummaryMeasureResultViewModel : ViewModelBase
    {
        private string _attribute;
        private SummaryMeasureResult _result;

        public SummaryMeasureResultViewModel(ApplicationContext ctx, string attribute, SummaryMeasureResult result) : base(ctx)
        {
            _attribute = attribute;
            _result = result;
        }


        public string Attribute { get { return _attribute; } }

        public string Measure { get { return _result.Measure; } }

        public double Minimum { get { return _result.Minimum; } }

        public double Quartile1 { get { return _result.Quartile1; } }

        public double Median { get { return _result.Median; } }

        public double Mean { get { return _result.Mean; } }

        public double Quartile3 { get { return _result.Quartile3; } }

        public double Maximum { get { return _result.Maximum; } }

        public int NACount { get { return _result.NACount; } }
    }
}
