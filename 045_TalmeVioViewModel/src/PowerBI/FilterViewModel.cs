/*
 * Edits one filter, made of a column and a value range. Replacing Filter rebuilds the column and
 * range view models from the model. AcceptEdit copies them back, turning the range into a
 * StringRangeVariableArray.
 */
using System;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Model;
using TalmeVio.Model.PowerBI;
using TalmeVio.ViewModel.Tabular;

namespace TalmeVio.ViewModel.PowerBI
{
    public class FilterViewModel : ColumnAndRangeViewModel
    {
        Model.PowerBI.Filter _filter;

        public FilterViewModel():base()
        {
            // Starts with a blank column, so TableName and ColumnName read as null instead of
            // Column being null.
            Filter = new Model.PowerBI.Filter() { Column = new TableColumn(null, null) };
        }

        public FilterViewModel(ApplicationContext ctx, Model.PowerBI.Filter filter) : base(ctx)
        {
            Filter = filter;
        }

        public Model.PowerBI.Filter Filter
        {
            get
            {
                return _filter;
            }
            private set
            {
                if (value != Filter)
                {
                    _filter = value;
                    // Written to the field, so the Column setter's notifications are not raised
                    // here.
                    _column = new ColumnViewModel( Context, _filter.Column);
                    Value = Filter == null ? null : new RangeViewModel(Context, Filter.Value, false, null, false);
                    OnPropertyChanged();
                }
            }
        }

        public override void AcceptEdit()
        {
            // A new TableColumn is built from the current names, so a column picked in the view
            // replaces the model's column.
            Filter.Column = new TableColumn(Column.TableName, Column.ColumnName);
            // Requires Value to be set, as the Filter setter ensures for a non-null model.
            Filter.Value = new StringRangeVariableArray(Value.Range);
            base.AcceptEdit();
        }
    }
}
