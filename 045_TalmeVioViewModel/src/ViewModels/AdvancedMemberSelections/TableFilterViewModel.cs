using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.ViewModels.AdvancedMemberSelections
{
    /// <summary>
    /// View Model for defining Table Filter
    /// </summary>
    public class TableFilterViewModel : SerialisableObjectViewModelBase
    {
        /// <summary>
        /// Help page for defining a table filter
        /// </summary>
        /// <returns></returns>
        public override string HelpUrl => "https://help.example/filter-table-data-0af6703f-3351-46b0-85f5-201249f2ea73";

        /// <summary>
        /// Pulls out the underlying table filter
        /// </summary>
        public TableFilterSelectionItem TableFilter
        {
            get => EditingObject as TableFilterSelectionItem;
            set => EditingObject = value;
        }

        /// <summary>
        /// Holds the view model for the data table ranges control
        /// </summary>
        public RangeViewModel DataTableRange { get; private set; }

        /// <summary>
        /// Holds the view model for the selected column range control
        /// </summary>
        public RangeViewModel SelectedOutputColumnRange { get; private set; }

        /// <summary>
        /// Constructs the Table Filter view model
        /// </summary>
        /// <param name="ctx">Access to the application context</param>
        /// <param name="value">SelectionItem provided to allow the TableFilterViewModel to know how to open the view</param>
        public TableFilterViewModel(ApplicationContext ctx, TableFilterSelectionItem value)
            : base(ctx)
        {
            // The editing object must be set first; every range and column lookup below reads it
            // through TableFilter.
            TableFilter = value;

            DataTableRange = new RangeViewModel(
                Context,
                (TableFilter.DataTable as IRangeVariable)?.Range,
                false, 
                OnDataTableRangeChanged
            );

            SelectedOutputColumnRange = new RangeViewModel(
                Context,
                (TableFilter.OutputColumnName as IRangeVariable)?.Range,
                true,
                OnOutputColumnRangeChanged
            );


            // An output column held as a range selects range mode; a plain string or null selects
            // string mode.
            IsOutputColumnRange = TableFilter.OutputColumnName is IRangeVariable;
            
            // Runs after both range view models exist so the default column picks can be made
            // against the current data table.
            PopulateColumns();
        }

        /// <summary>
        /// Sorting order of the returned member is based on order in the data table
        /// </summary>
        public bool SortDataOrder 
        {
            // Stored as the inverse of SortAlphabetically, so the two radio options can never both
            // be true.
            get => !TableFilter.SortAlphabetically.Value;
            set
            {
                if (SortDataOrder != value)
                {
                    // A new BoolVariable replaces the stored one rather than mutating it; the
                    // paired property is raised so both radio buttons refresh.
                    TableFilter.SortAlphabetically = new BoolVariable(!value);
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(SortAlphabetically));
                }
            }
        }

        /// <summary>
        /// Sorting order of the returned member is based on the alphabetical order of the member names
        /// </summary>
        public bool SortAlphabetically 
        { 
            get => TableFilter.SortAlphabetically.Value;
            set
            {
                if (SortAlphabetically != value)
                {
                    TableFilter.SortAlphabetically = new BoolVariable(value);
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(SortDataOrder));
                }
            }
        }

        private List<ListItemViewModelBase> _columns;

        private void OnDataTableRangeChanged(Model.Range range)
        {
            // A new data table can change the column set, so columns and their filters are rebuilt
            // straight away.
            TableFilter.DataTable = new ObjectRangeVariable2DArray(range);
            PopulateColumns();
        }

        private void OnOutputColumnRangeChanged(Model.Range rng)
        {
            TableFilter.OutputColumnName = new StringRangeVariable(rng);
            // The output column is now a range, so any list-based selection no longer matches and
            // the combo box must re-query.
            OnPropertyChanged(nameof(SelectedOutputColumn));
        }

        private void PopulateColumns()
        {
            if (TableFilter.DataTable == null)
            {
                // With no data table there are no columns, but filters are still rebuilt below so
                // stale ones are cleared.
                Columns = new List<ListItemViewModelBase>();               
            }
            else
            {
                // Null column names are dropped so the name comparisons in the selection getters
                // never meet a null item.
                Columns = TableFilter.GetColumns().Where(c => c != null).Select(c => new ListItemViewModelBase(Context, c)).ToList();

                // An existing selection is kept only if its name still appears in the new columns;
                // otherwise the first column is taken, or null if none.
                if (SelectedMemberColumn == null)
                {
                    SelectedMemberColumn = Columns.FirstOrDefault();
                }

                if (SelectedOutputColumn == null)
                {
                    SelectedOutputColumn = Columns.FirstOrDefault();
                }
            }

            // Always last, because column filters are built from the Columns list set above.
            PopulateColumnFilters();
        }

        /// <summary>
        /// List of valid columns in the Data Table
        /// </summary>
        public List<ListItemViewModelBase> Columns 
        { 
            get => _columns; 
            set
            {
                // The selected items are looked up in Columns by name, so they are raised again
                // whenever the list changes.
                if(CompareAndUpdate(ref _columns, value))
                {
                    OnPropertyChanged(nameof(SelectedMemberColumn));
                    OnPropertyChanged(nameof(SelectedOutputColumn));
                }
            }
        }

        private bool _isOutputColumnString;

        /// <summary>
        /// If true, output column type must be a string
        /// </summary>
        public bool IsOutputColumnString
        {
            get => _isOutputColumnString;
            set
            {
                if (CompareAndUpdate(ref _isOutputColumnString, value))
                {
                    OnPropertyChanged(nameof(IsOutputColumnRange));
                }
            }
        }

        /// <summary>
        /// If true, output column is taken from a range
        /// </summary>
        public bool IsOutputColumnRange
        {
            // Shares one field with IsOutputColumnString, so exactly one of the two is true at any
            // time.
            get => !_isOutputColumnString;
            set
            {
                if (CompareAndUpdate(ref _isOutputColumnString, !value))
                {
                    OnPropertyChanged(nameof(IsOutputColumnString));
                }
            }
        }

        /// <summary>
        /// Name of the selected filter column
        /// </summary>
        public ListItemViewModelBase SelectedMemberColumn 
        { 
            // Matched by name against the stored column name, so a column missing from the current
            // table reads as null.
            get => Columns?.FirstOrDefault(c => c.Name == TableFilter.MemberColumnName?.Value); 
            set 
            {
                if (TableFilter.MemberColumnName?.Value != value?.Name)
                {
                    // Null clears the stored name; otherwise only the column name is kept, not the
                    // item.
                    TableFilter.MemberColumnName = value == null ? null : new StringVariable(value?.Name);
                    OnPropertyChanged();
                }
            } 
        }

        /// <summary>
        /// Name of the selected valued column
        /// </summary>
        public ListItemViewModelBase SelectedOutputColumn 
        {
            get => Columns?.FirstOrDefault(c => c.Name == TableFilter.OutputColumnName?.Value);
            set
            {
                if (TableFilter.OutputColumnName?.Value != value?.Name)
                {
                    // Picking a column here replaces a range-based output column with a plain
                    // string name.
                    TableFilter.OutputColumnName = value == null ? null : new StringVariable(value?.Name);
                    OnPropertyChanged();
                }
            }
        }

        #region ColumnFilter
        /// <summary>
        /// Helper class to wrap up column and filter into a nice view model
        /// </summary>
        public class ColumnFilter : ListItemViewModelBase 
        {
            private TableFilterSelectionItem _tableFilter;
            internal ColumnFilter(
                ApplicationContext ctx, 
                TableFilterSelectionItem tableFilter, 
                string name, string caption = null) 
                : base(ctx, name, caption)
            {
                _tableFilter = tableFilter;
                // A missing key leaves value null, so the range control starts empty for columns
                // without a filter.
                _tableFilter.ColumnFilters.TryGetValue(name, out var value);

                FilterRange = new RangeViewModel(
                    Context, 
                    (value as IRangeVariable)?.Range, 
                    false, 
                    OnFilterRangeChanged
                ); 

                ClearFilter = new RelayCommand(OnClearFilter);
            }

            /// <summary>
            /// View model for the control for storing the filter ranges
            /// </summary>
            public RangeViewModel FilterRange { get; private set; }

            private void OnFilterRangeChanged(Model.Range rng)
            {
                // Writes straight into the shared filter dictionary, so edits take effect without
                // a separate accept step.
                _tableFilter.ColumnFilters[Name] = new ObjectRangeVariableArray(rng);
            }

            /// <summary>
            /// Clears the assoicated filter ranges from the file
            /// </summary>
            public System.Windows.Input.ICommand ClearFilter { get; private set; }

            private void OnClearFilter(object o)
            {
                // Goes through the range control so its change callback rewrites the dictionary
                // entry with a null range.
                FilterRange.SetRange(null);
            }
        }
        #endregion

        private List<ColumnFilter> _columnFilters;
        private void PopulateColumnFilters()
        {
            // Each rebuild makes fresh wrappers that re-read their ranges from ColumnFilters, so
            // filters survive a column refresh by name.
            ColumnFilters = Columns.Select(
                c => new ColumnFilter(Context, TableFilter, c.Name)
            ).ToList();
        }

        /// <summary>
        /// List of columns (and filters) for users to set filters on
        /// </summary>
        public List<ColumnFilter> ColumnFilters
        {
            get => _columnFilters;
            set
            {
                CompareAndUpdate(ref _columnFilters, value);
            }
        } 
    }
}
