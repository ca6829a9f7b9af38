/*
 * Wraps the results of all tests run on one attribute. The constructor turns each test result into
 * its own view model through AnalysisResultViewModelBase.Create. Everything else, including row
 * count and timings, reads straight through to the attribute result or the overall collection on
 * each access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using TalmeVio.Data;
using TalmeVio.View;
using TalmeVio.View.Statistics.Analysis;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.ViewModels.Analyse
{
    public class AttributeAnalysisResultCollectionViewModel : ViewModelBase
    {
        protected AnalysisResultCollection _results;
        protected AttributeAnalysisResultCollection _attrresults;

        public AttributeAnalysisResultCollectionViewModel(ApplicationContext ctx, AnalysisResultCollection results, AttributeAnalysisResultCollection attrresults)
            : base(ctx)
        {
            _results = results;
            _attrresults = attrresults;

            // The list is built once, here. Any test result of a type that Create does not handle
            // throws NotImplementedException and fails this constructor.
            TestResults = _attrresults.TestResults.Select(r => AnalysisResultViewModelBase.Create(this.Context, _results, _attrresults, r)).ToList();

            // Enabled only while the attribute result holds an Exception, which DoShowException
            // dereferences without a check.
            ShowException = new RelayCommand(DoShowException, _ => _attrresults.Exception != null); 
        }

        // Exposed Properties

        public Connection Connection
        {
            get { return _results.Connection; }
        }

        public AttributeData Data
        {
            get { return _attrresults.Data; }
        }

        public string Attribute
        {
            get { return _attrresults.Attribute; }
        }

        public string AttributeCaption
        {
            // Takes the caption of the data's key column, not the Attribute string.
            get { return this.Data.KeyColumn.Caption; }
        }

        public int RowCount
        {
            get { return this.Data.Values.Count; }
        }

        // Commands

        public ICommand ShowException { get; private set; }
        private void DoShowException(object obj)
        {
            _attrresults.Exception.MessageBox();
        }

        // Properties

        public long QueryMillisecondsTaken
        {
            get { return _attrresults.QueryMillisecondsTaken; }
        }

        public long TestsMillisecondsTaken
        {
            get { return _attrresults.TestsMillisecondsTaken; }
        }
            
        public long RScriptMillisecondsTaken
        {
            get { return _attrresults.RScriptMillisecondsTaken; }
        }

        public long TotalMillisecondsTaken
        {
            get { return _attrresults.TotalMillisecondsTaken; }
        }

        // Sub-Objects

        private List<AnalysisResultViewModelBase> _testresults;
        public List<AnalysisResultViewModelBase> TestResults
        {
            get { return _testresults;  }
            set
            {
                // The comparison is by reference, so a new list with the same items still raises
                // the notification.
                if (value != TestResults)
                {
                    _testresults = value;
                    OnPropertyChanged(nameof(TestResults));
                }
            }
        }
    }
}
