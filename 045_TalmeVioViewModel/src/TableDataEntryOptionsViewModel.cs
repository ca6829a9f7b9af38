/*
 * Edits the table data entry settings of a table: table and row validation, whether rows may be
 * added or deleted, and one TableDataEntryColumnSettingsViewModel per column. The outer view model
 * builds the columns, matching saved column settings by name ignoring case or creating defaults.
 * It marks key and read-only columns from the option lists and gives each column the calculated
 * column names. Its AcceptEdit rebuilds those lists, writes or clears validation, and then runs
 * each column's AcceptEdit. Only the settings of columns that are not read-only are kept. A column
 * can hold validation, a list of allowed items, or a dimension slicer. A new slicer can be created
 * only when the query is a SqlQuery on a SqlServer or SapHana connection.
 */
using System.Linq;
using System.Collections.Generic;
using System.Windows.Input;
using TalmeVio.Data;
using TalmeVio.Data.Relational;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.ViewModel.BaseClasses;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel
{
    /// <summary>
    /// Settings for an individual column used in a TDE feature
    /// </summary>
    public class TableDataEntryColumnSettingsViewModel : ObjectPropertiesBaseViewModel
    {
        /// <summary>
        /// Used only by OnEditSlicer to decide whether a new slicer may be created and on which
        /// connection.
        /// </summary>
        private ITableQuery _query;
        private bool _isKey;
        private bool _isReadonly;
        private bool _isSlicerMenuOpen = false;

        /// <summary>
        /// Caption is also the column's Name, the key used when the outer view model rebuilds its
        /// key and read-only lists.
        /// </summary>
        public TableDataEntryColumnSettingsViewModel(ApplicationContext ctx, string name, bool isKey, bool isReadOnly, TableDataEntryColumnOptions columnOptions, ITableQuery query) 
            : base(ctx, columnOptions)
        {
            this.Caption = name;
            this.IsKey = isKey;
            this.IsReadonly = isReadOnly;
            this.ColumnOptions = columnOptions;
            // Options and ColumnOptions refer to the same object; the slicer code uses
            // ColumnOptions and AcceptEdit uses Options.
            this.Options = columnOptions;

            ValidateCheck = new BoolRangeViewModel(ctx, Options.ValidateCheck);
            ValidateMessage = new StringRangeViewModel(ctx, Options.ValidateMessage, true);
            ValidateOutput = new RangeViewModel(ctx, Options.ValidateOutput, false, null);
            ListItems = new StringRangeViewModel(ctx, Options.ListItems, false);
            
            CalculatedColumns = new List<string>();

            EditSlicer = new RelayCommand(_ => OnEditSlicer());
            // Reset can run only while a slicer is set; clearing it also closes the slicer menu.
            ResetSlicer = new RelayCommand(_ => OnResetSlicer(), canExecute: _ => ColumnOptions.Slicer != null);

            _query = query;
        }

        public TableDataEntryColumnOptions Options { get; private set; }

        private void OnResetSlicer()
        {
            ColumnOptions.Slicer = null;
            OnPropertyChanged("SlicerCaption");
            IsSlicerMenuOpen = false;
        }

        private void OnEditSlicer()
        {
            // With no slicer yet, a new one is created only for a SqlQuery whose connection type
            // is SqlServer or SapHana; for any other query nothing happens. The result is stored
            // only when the dialog returns true.
            if (ColumnOptions.Slicer == null)
            {
                if (_query is SqlQuery qry && (qry.Connection?.Type == ConnectionType.SqlServer || qry.Connection?.Type == ConnectionType.SapHana))
                {
                    DimensionSlicer result = null;
                    if (FormExtensions.ShowDialog<IDimensionSlicerEditor>(
                                f =>
                                {
                                    f.NewSlicer(qry.Connection, true);
                                },
                                f =>
                                {
                                    result = f.Slicer;
                                }) == true)
                    {
                        ColumnOptions.Slicer = result;
                        OnPropertyChanged("SlicerCaption");
                    }
                }
            }
            else
            {
                // An existing slicer is opened in the editor as is; no result handler is passed
                // and the dialog's return value is not checked.
                FormExtensions.ShowDialog<IDimensionSlicerEditor>(
                                f =>
                                {
                                    f.Slicer = ColumnOptions.Slicer;
                                });
            }
        }

        public override string ToString()
        {
            return Caption;
        }

        public string Caption { get; private set; }
        public string Name => Caption;

        public TableDataEntryColumnOptions ColumnOptions { get; private set; }

        /// <summary>
        /// Copy the edited values back to the model
        /// </summary>
        public override void AcceptEdit()
        {
            base.AcceptEdit();
            // When validation is off, all three values are set to null, so the model keeps no
            // leftover validation settings.
            if (IsValidated)
            {
                Options.ValidateOutput = ValidateOutput.Range;
                Options.ValidateMessage = ValidateMessage.GetVariable();
                Options.ValidateCheck = ValidateCheck.GetVariable();
            }
            else
            {
                Options.ValidateOutput = null;
                Options.ValidateMessage = null;
                Options.ValidateCheck = null;
            }

            if (IsListItems)
            {
                // A range becomes a StringRangeVariableArray over that range. Plain text becomes a
                // one-item array, so the value "A" is stored as { "A" }.
                var variable = ListItems.GetVariable();
                if (variable is RangeVariable rangeVariable)
                {
                    // IMPORTANT: the underlying range needs to contain a reference to the dimension member, not the displayed text
                    // see DynamicInput::GetValueSinceActiveReport.
                    Options.ListItems = new StringRangeVariableArray(rangeVariable.Range);
                }
                else
                {
                    Options.ListItems = new StringArrayVariable(new string[] { variable.Value });
                }
            }
            else
            {
                Options.ListItems = null;
            }
        }

        public List<string> CalculatedColumns { get; private set; }

        /// <summary>
        /// Allow the calculated columns to update while the dialog is open
        /// </summary>
        internal void UpdateCalcColumns(IEnumerable<string> calcColumns)
        {
            // The list is cleared and refilled rather than replaced, so anything holding this same
            // list instance sees the new names.
            CalculatedColumns.Clear();
            CalculatedColumns.AddRange(calcColumns);
        }

        public TableDataEntryColumnOptions.TableDataEntryRestrictionType RestrictionType
        {
            get => GetValue<TableDataEntryColumnOptions.TableDataEntryRestrictionType>();
            set
            {
                // Unlike the other setters, the four notices are raised even when the value did
                // not change.
                SetValue(value);

                OnPropertyChanged("IsRestricted");
                OnPropertyChanged("UseCalculation");
                OnPropertyChanged("IsSlicer");
                OnPropertyChanged("IsListItems");
            }
        }

        public bool IsRestricted => RestrictionType != TableDataEntryColumnOptions.TableDataEntryRestrictionType.None;

        public bool UseCalculation => RestrictionType == TableDataEntryColumnOptions.TableDataEntryRestrictionType.Calculation;

        public bool IsListItems => RestrictionType == TableDataEntryColumnOptions.TableDataEntryRestrictionType.List;

        public bool IsSlicer => RestrictionType == TableDataEntryColumnOptions.TableDataEntryRestrictionType.Slicer;

        public StringRangeViewModel ListItems { get; set; }

        public StringRangeViewModel ValidateMessage { get; set; }
        public BoolRangeViewModel ValidateCheck { get; set; }
        public RangeViewModel ValidateOutput { get; set; }

        public bool IsValidated
        {
            get => GetValue<bool>();
            set { SetValue(value); }
        }

        public string CalculationColumn
        {
            get => GetValue<string>();
            set { SetValue(value); }
        }

        public string SlicerColumn
        {
            get => GetValue<string>();
            set { SetValue(value); }
        }

        public string SlicerValueSource
        {
            get => GetValue<string>();
            set { SetValue(value); }
        }

        public bool IsKey
        {
            get => _isKey;
            set
            {
                if (IsKey != value)
                {
                    _isKey = value;
                    OnPropertyChanged("IsKey");
                }
            }
        }

        public bool IsReadonly
        {
            get => _isReadonly;
            set
            {
                if (IsReadonly != value)
                {
                    _isReadonly = value;
                    OnPropertyChanged("IsReadonly");
                }
            }
        }

        public ICommand EditSlicer { get; set; }

        public ICommand ResetSlicer { get; set; }

        public bool IsSlicerMenuOpen 
        {
            get => _isSlicerMenuOpen;
            set 
            {
                if (IsSlicerMenuOpen != value)
                {
                    _isSlicerMenuOpen = value;
                    OnPropertyChanged("IsSlicerMenuOpen");
                }
            }
        }

        public string SlicerCaption
        {
            get
            {
                // Returns an empty string when there is no slicer. Without a caption of its own it
                // uses the dimension caption plus the localised word for slicer.
                if (ColumnOptions.Slicer==null)
                {
                    return "";
                }
                if (string.IsNullOrEmpty(ColumnOptions.Slicer.Caption))
                {
                    return ColumnOptions.Slicer.SlicerDimension.Caption + " " + TextResources.GetString("Slicer");
                }
                else
                {
                    return ColumnOptions.Slicer.Caption;
                }
            }            
        }
    }

    /// <summary>
    /// Top-level view model for the whole table: it owns the column list and the table and row
    /// validation settings.
    /// </summary>
    public class TableDataEntryOptionsViewModel : ObjectPropertiesBaseViewModel
    {
        private TableDataEntryColumnSettingsViewModel _selectedColumn;

        public TableDataEntryOptionsViewModel(ApplicationContext ctx, TableDataEntryOptions options, IEnumerable<string> columnNames, IEnumerable<string> calcColumns, ITableQuery query)
            : base(ctx,options)
        {
            Options = options;

            // Saved settings are matched by lower-cased name, and settings with a null name never
            // match; so settings saved for "Amount" apply to column "AMOUNT". Key and read-only
            // flags come from Contains on the option lists with the name as given.
            Columns = new List<TableDataEntryColumnSettingsViewModel>(columnNames.Select(c => new TableDataEntryColumnSettingsViewModel(ctx, c, options.KeyColumns.Contains(c), options.ReadonlyColumns.Contains(c), options.ColumnSettings.FirstOrDefault(col => col.Name?.ToLower() == c.ToLower()) ?? new TableDataEntryColumnOptions(c),query)));
            Columns.ForEach(col => col.UpdateCalcColumns(calcColumns));
            // The first column is selected at start; SelectedColumn is null when there are no
            // columns.
            SelectedColumn = Columns.FirstOrDefault();

            ValidateTableCheck = new BoolRangeViewModel(ctx, Options.ValidateTableCheck);
            ValidateTableMessage = new StringRangeViewModel(ctx, Options.ValidateTableMessage, true);

            ValidateRowCheck = new BoolRangeViewModel(ctx, Options.ValidateRowCheck);
            ValidateRowMessage = new StringRangeViewModel(ctx, Options.ValidateRowMessage, true);
            ValidateRowOutput = new RangeViewModel(ctx, Options.ValidateRowOutput, false, null);
        }

        public TableDataEntryOptions Options { get; private set; }

        public StringRangeViewModel ValidateRowMessage { get; set; }
        public BoolRangeViewModel ValidateRowCheck { get; set; }
        public RangeViewModel ValidateRowOutput { get; set; }

        public StringRangeViewModel ValidateTableMessage { get; set; }
        public BoolRangeViewModel ValidateTableCheck { get; set; }

        public bool IsTableValidated
        {
            get => GetValue<bool>();
            set { SetValue(value); }
        }

        public bool IsRowValidated
        {
            get => GetValue<bool>();
            set { SetValue(value); }
        }
        public bool AllowAddRows
        {
            get => GetValue<bool>();
            set { SetValue(value); }
        }

        public bool AllowDeleteRows
        {
            get => GetValue<bool>();
            set { SetValue(value); }
        }

        public bool ValidateRowStopOnFirstFailure
        {
            get => GetValue<bool>();
            set { SetValue(value); }
        }
        public bool ValidateRowInlineComment
        {
            get => GetValue<bool>();
            set { SetValue(value); }
        }

        public bool ValidateRowMessageBox
        {
            get => GetValue<bool>();
            set { SetValue(value); }
        }

        public string Table
        {
            get => GetValue<string>();
            set { SetValue(value); }
        }

        public List<TableDataEntryColumnSettingsViewModel> Columns { get; private set; }

        public TableDataEntryColumnSettingsViewModel SelectedColumn
        {
            get => _selectedColumn;
            set
            {
                if (_selectedColumn != value)
                {
                    _selectedColumn = value;
                    OnPropertyChanged("SelectedColumn");
                }
            }
        }

        /// <summary>
        /// Write the changes back to the model
        /// </summary>
        public override void AcceptEdit()
        {
            base.AcceptEdit();

            // Both lists are rebuilt from the current flags, so the order follows the Columns
            // list.
            Options.KeyColumns.Clear();
            Options.KeyColumns.AddRange(Columns.Where(c => c.IsKey).Select(c => c.Name));

            Options.ReadonlyColumns.Clear();
            Options.ReadonlyColumns.AddRange(Columns.Where(c => c.IsReadonly).Select(c => c.Name));

            if (IsRowValidated)
            {
                Options.ValidateRowOutput = ValidateRowOutput.Range;
                Options.ValidateRowMessage = ValidateRowMessage.GetVariable();
                Options.ValidateRowCheck = ValidateRowCheck.GetVariable();
            }
            else
            {
                Options.ValidateRowOutput = null;
                Options.ValidateRowMessage = null;
                Options.ValidateRowCheck = null;
            }

            // Table validation has a check and a message but no output range, unlike row
            // validation.
            if (IsTableValidated)
            {
                Options.ValidateTableMessage = ValidateTableMessage.GetVariable();
                Options.ValidateTableCheck = ValidateTableCheck.GetVariable();
            }
            else
            {
                Options.ValidateTableMessage = null;
                Options.ValidateTableCheck = null;
            }

            // Every column runs AcceptEdit, but a read-only column's settings are not added back
            // after the Clear, so they are dropped from the model.
            Options.ColumnSettings.Clear();
            foreach (var col in Columns)
            {
                col.AcceptEdit();

                if (!col.IsReadonly)
                {
                    Options.ColumnSettings.Add(col.Options);
                }
            }
        }
    }
}
