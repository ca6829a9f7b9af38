/*
 * Edits one output, a column paired with a range. It has the same shape as FilterViewModel, except
 * that AcceptEdit stores the range object itself instead of converting it.
 */
using System;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Model.PowerBI;

namespace TalmeVio.ViewModel.PowerBI
{
    public class OutputViewModel : ColumnAndRangeViewModel
    {
        Output _output;

        public OutputViewModel() : base()
        {
            Output = new Output() { Column = new TableColumn(null, null) };
        }

        public OutputViewModel(ApplicationContext ctx, Output output) : base(ctx)
        {
            Output = output;
        }

        public Output Output
        {
            get
            {
                return _output;
            }
            private set
            {
                if(value != Output)
                {
                    _output = value;
                    // Written to the field, bypassing the Column setter and its notifications.
                    _column = new Tabular.ColumnViewModel( Context, _output.Column);
                    Value = Output == null ? null : new RangeViewModel(Context, Output.Range, false, null);
                    OnPropertyChanged();
                }
            }
        }

        public override void AcceptEdit()
        {
            Output.Column = new TableColumn(Column.TableName, Column.ColumnName);
            // The range is stored as the RangeViewModel holds it.
            Output.Range = Value.Range;
            base.AcceptEdit();
        }
    }
}
