/*
 * Shows the values from the first column of a query's rows as a pick list. Init runs the query and
 * builds one item per row, using the value's text as the item name. Accepting is ignored until an
 * item has been selected.
 */
namespace TalmeVio.ViewModel
{
    using TalmeVio.Data;
    using System.Collections.ObjectModel;
    using System.Linq;
    using Data.Access;

    /// <inheritdoc />
    /// <summary>
    /// ViewModel for a list item picker.
    /// </summary>
    public class ListPickerViewModel : ViewModelBase
    {
        /// <inheritdoc />
        public ListPickerViewModel(ApplicationContext ctx)
            : base(ctx)
        {
        }

        private ObservableCollection<ListItemViewModel<object>> _items;

        /// <summary>
        /// Gets or sets the list item choices.
        /// </summary>
        public ObservableCollection<ListItemViewModel<object>> Items
        {
            get
            {
                return _items;
            }

            set
            {
                if (value != Items)
                {
                    _items = value;
                    OnPropertyChanged(nameof(Items));
                }
            }
        }

        private ListItemViewModel<object> _selectedItem;

        /// <summary>
        /// Gets or sets the selected list item.
        /// </summary>
        public ListItemViewModel<object> SelectedItem
        {
            get
            {
                return _selectedItem;
            }

            set
            {
                if (value != SelectedItem)
                {
                    _selectedItem = value;
                    OnPropertyChanged(nameof(SelectedItem));
                }
            }
        }

        /// <inheritdoc />
        public override void AcceptEdit()
        {
            // Without a selection the base acceptance is skipped, so accepting an empty choice has
            // no effect.
            if (SelectedItem != null)
            {
                base.AcceptEdit();
            }
        }

        /// <summary>
        /// Runs the query synchronously through the data engine and reads only column 0. A null
        /// cell gives an item with a null name and a null value.
        /// </summary>
        public void Init(Data.ITableQuery query)
        {
            RowsetReader schemaReader = new RowsetReader();
            DataEngine.ExecuteQueryReader(query, schemaReader);

            Items = new ObservableCollection<ListItemViewModel<object>>(
                schemaReader.Rowset.Data.Select(x => new ListItemViewModel<object>(Context, x[0]?.ToString(), x[0])));
        }
    }
}
