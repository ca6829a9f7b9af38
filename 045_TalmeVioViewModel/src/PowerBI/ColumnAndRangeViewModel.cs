/*
 * Pairs a tabular column with a range and serves as the shared base of filter and output entries.
 * Setting Column also raises change for TableName, ColumnName and TableAndColumnCaption, because
 * those are read through it.
 */
using TalmeVio.Data.TabularDefinition;
using TalmeVio.ViewModel.Tabular;

namespace TalmeVio.ViewModel.PowerBI
{
    public class ColumnAndRangeViewModel : ViewModelBase
    {
        /// <summary>
        /// Protected so that subclasses can write it directly when their model is replaced, without
        /// going through the Column setter.
        /// </summary>
        protected ColumnViewModel _column;
        private RangeViewModel _value;

        public ColumnAndRangeViewModel() : base()
        {
        }

        public ColumnAndRangeViewModel(ApplicationContext ctx) : base(ctx)
        {
        }

        public string TableAndColumnCaption
        {
            get 
            { 
                // With no column both names are null, so the caption is just " - ".
                return TableName + " - " + ColumnName; 
            }  
        }

        public ColumnViewModel Column
        {
            get
            {
                return _column;
            }
            set
            {
                if (value != Column)
                {
                    _column = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(TableName));
                    OnPropertyChanged(nameof(ColumnName));
                    OnPropertyChanged(nameof(TableAndColumnCaption));
                }
            }
        }

        protected virtual void ColumnChanged()
        {
        }

        public string TableName
        {
            get { return Column?.TableName; }
        }

        public string ColumnName
        {
            get { return Column?.ColumnName; }
        }

        public RangeViewModel Value
        {
            get
            {
                return _value;
            }
            set
            {
                if (value != Value)
                {
                    _value = value;
                    OnPropertyChanged();
                }
            }
        }
    }
}
