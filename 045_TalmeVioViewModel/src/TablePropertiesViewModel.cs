/*
 * Presents a spreadsheet table's settings in an editable properties dialog and writes them back
 * when the edit is accepted. InitViewModel reads the Table and builds child view models for pivot,
 * column display, column order, report options and query. It also builds the named-range list, the
 * tabular-report options and the query-text mode. Many simple properties go through the base
 * class's GetValue/SetValue keyed by property name, while the relational-drill and template
 * properties write straight to the Table at once. AcceptEdit first sets the derived values
 * (inserted-value handling, custom query text), then calls the base and child AcceptEdit methods,
 * then copies the DAX options onto every tabular report. OnLoadDefaults cancels pending edits,
 * copies stored defaults into the Table and reruns InitViewModel to rebuild everything.
 */
using TalmeVio.Data.AnalysisServices;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows.Input;
using System.Linq;
using System.Windows;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.ViewModel.BaseClasses;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Tabular;
using TalmeVio.ViewModel.ViewModels;
using TalmeVio.ViewModel.ViewModels.Options;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Xml.Serialization;
using System.Windows.Input;

namespace TalmeVio.ViewModel
{
    public class TablePropertiesViewModel : ObjectPropertiesBaseViewModel
    {
        private TableController tableController;
        /// <summary>
        /// Builds all state from the given table through InitViewModel, so the Table property must
        /// be assigned before that call.
        /// </summary>
        public TablePropertiesViewModel(ApplicationContext ctx, Table table) : base(ctx, table)
        {
            Table = table;
            if (table.Report != null)
                Table.Report = table.Report;

            InitViewModel();

            // InCellChartsEnabled has no backing field and is only computed from InCellCharts, so
            // nothing raises a change for it while initialising; it is raised once here.
            OnPropertyChanged(nameof(InCellChartsEnabled));
        }

        /// <summary>
        /// Rebuilds every child view model, command and derived flag from Table alone.
        /// OnLoadDefaults calls it again after copying defaults in, so each step replaces earlier
        /// objects instead of adding to them.
        /// </summary>
        private void InitViewModel()
        {
            // Column selection is offered only for tables without a business table template; the
            // template view model below is created only in the opposite case.
            CanHaveColumnDisplayInfo = !Table.HasBusinessTableTemplate;
            PivotInfo = new PivotInformationViewModel(_ctx, Table.PivotInfo);
            ColumnDisplayInfo = new ColumnDisplayInformationViewModel(_ctx, Table.ColumnDisplayInfo);
            ColumnOrderInfo = new ColumnOrderInformationViewModel(_ctx, Table.ColumnOrderInfo);
            if (Table.Report != null) ReportOptions = new ReportOptionsViewModel(_ctx, Table.Report);


            UpdateNamedRanges();

            EditNamedRange = new RelayCommand(r => OnEditNamedRange(r as ListItemViewModelBase));
            DeleteNamedRange = new RelayCommand(r => OnDeleteNamedRange(r as ListItemViewModelBase));
            AddNamedRange = new RelayCommand(_ => OnAddNamedRange());

            Query = new QueryViewModel(_ctx, Table.Query);

            // The chart stored under the column key "*" is the one the dialog edits; if this
            // yields null, GetInCellChartDef later creates a Bar chart for "*".
            _editingincellchart = InCellCharts["*"];

            // Remembers whether charts existed when the dialog opened, so RefreshInCellCharts can
            // switch them back on later.
            _firstRunInCellCharts = InCellCharts.Count > 0;

            SetupTabularReport();

            SetRowAndColumnShiftSelection();

            SetReferenceStyles();

            SaveDefaults = new RelayCommand(_ => OnSaveDefaults());
            LoadDefaults = new RelayCommand(_ => OnLoadDefaults());
            ApplyAllTables = new RelayCommand(_ => OnApplyAllTables());
            // The micro-chart configuration command can execute only while in-cell charts are
            // enabled.
            ConfigPivotGroupByValue = new RelayCommand(_ => OnConfigPivotGroupByValue(), _ => InCellChartsEnabled);

            if (CanHaveColumnDisplayInfo)
            {
                SetupColumnsDisplay();
            }

            // Maps the table's inserted-value handling onto a checkbox: Shift becomes true and any
            // other value false. AcceptEdit writes back Shift or NoShift.
            FillFormatting = Table.InsertedValueHandling == InsertedValueHandling.Shift;

            // Must run after Query is created above, because the mode setters it triggers call
            // SetupQueryText, which reads Query.
            SetupCustomQuery();

            if (Table.HasBusinessTableTemplate)
            {
                _businessTableTemplate = new BusinessTableTemplatePropsViewModel(Table.BusinessTableTemplate);
            }

            ClearRelationalDrills = new RelayCommand(_ => ClearRelationalDrillsExec());
            ExpandByDefault = new RelayCommand(_ => ExpandByDefaultExec());
            CollapseByDefault = new RelayCommand(_ => CollapseByDefaultExec());

            _relationalDrillingSettings = Table.RelationalDrillInfo.Xml;
            // A second TableController over the same table; ShowCubeOptions reads its
            // multidimensional reports.
            tableController = new TableController(_ctx.DataEngine, Table);
        }

        /// <summary>
        /// Creates one entry per query column and marks as shown those named in
        /// ColumnOrderInfo.VisibleColumns. For example, query columns A, B, C with VisibleColumns
        /// [C, A] give entries A (shown), B, C (shown).
        /// </summary>
        private void SetupColumnsDisplay()
        {
            ColumnsDisplayViewModel = new ColumnsDisplayViewModel();

            ColumnsDisplayViewModel.Children = new ObservableCollection<ColumnDisplayViewModel>(Table.QueryColumns.Select(x => new ColumnDisplayViewModel
            {
                Caption = x.Caption,
                FieldName = x.FieldName,
                Parent = ColumnsDisplayViewModel
            }));

            foreach (var column in ColumnOrderInfo.VisibleColumns)
            {
                // Visible names that match no query column are ignored, so they drop out the next
                // time VisibleColumns is rebuilt.
                var model = ColumnsDisplayViewModel.Children.FirstOrDefault(x => x.FieldName == column);
                if (model != null)
                {
                    model.ShowColumn = true;
                }
            }

            // Every later change from the column list rewrites VisibleColumns through
            // ColumnsDisplayViewModel_ColumnsUpdated.
            ColumnsDisplayViewModel.ColumnsUpdates += ColumnsDisplayViewModel_ColumnsUpdated;

        }


        private string _queryDisplayText = "";

        /// <summary>
        /// Sets the tabular flags from the table's tabular reports and loads the DAX options from
        /// the first report only, while AcceptEdit writes them to all reports. For example, with
        /// two reports whose NonBlank is true and false, the dialog shows true, and accepting sets
        /// both to true.
        /// </summary>
        private void SetupTabularReport()
        {
            _daxCtrl = new TableController(_ctx.DataEngine, Table);

            IsTabularReport = _daxCtrl.TabularReports.Any();

            // A report counts only when it has a connection; reports with a null Connection are
            // skipped by these two checks but still count for IsTabularReport.
            IsSsasTabularReport = _daxCtrl.TabularReports.Any(r => r.Connection != null && r.Connection.Type.IsAnalysisServices());

            IsBritevioTabularReport = _daxCtrl.TabularReports.Any(r => r.Connection != null && r.Connection.Type == ConnectionType.Britevio);

            if (IsTabularReport)
            {
                var firstReport = _daxCtrl.TabularReports.First();
                SummarizeColumnsUseTableFilters = firstReport.SummarizeColumnsUseTableFilters;
                SummarizeColumnsUseTreatAs = firstReport.SummarizeColumnsUseTreatAs;
                UseInInsteadOfOr = firstReport.UseInInsteadOfOr;
                UseVariables = firstReport.UseVariables;
                UseDynamicMeasureFormats = firstReport.UseDynamicMeasureFormats;
                NonBlank = firstReport.NonBlank;
                RemoveZeros = firstReport.RemoveZeros;
                // Both drop-down lists are built only when a tabular report exists, so
                // DaxSelectedType and DaxSelectedCompatibility stay null otherwise. AcceptEdit
                // reads them only under the same IsTabularReport condition.
                DaxTypeItems = EnumViewModelHelper.CreateEnumCollection<TabularReport.SelectTypes>();

                // This is a subset of the DAX select types: only Basic and Summarize are offered
                // for Britevio connections.
                BritevioTypeItems = DaxTypeItems.Where(item => item.Value == TabularReport.SelectTypes.Crossjoin ||
                                                              item.Value == TabularReport.SelectTypes.Summarize).ToList();

                DaxSelectedType = EnumViewModelHelper.SetSelectedItem(DaxTypeItems, firstReport.SelectType);

                DaxCompatibilityItems = EnumViewModelHelper.CreateEnumCollection<TabularReport.DaxCompatibilities>();
                DaxSelectedCompatibility = EnumViewModelHelper.SetSelectedItem(DaxCompatibilityItems, firstReport.DaxCompatibility);
                // A MaxRows of zero or less means no limit: the checkbox starts off, and
                // AcceptEdit writes 0 back whenever the checkbox is off.
                HasMaxRows = firstReport.MaxRows > 0;
                MaxRows = firstReport.MaxRows;

                // Any non-zero requested type turns the checkbox on, but AcceptEdit writes back
                // exactly Sorting | Paging. For example, a report requesting only Sorting shows
                // checked and is saved with both flags.
                PushdownDbOps = firstReport.PushDownOperations != null && firstReport.PushDownOperations.RequestedTypes != 0;
            }
        }

        private bool _hasMaxRows;
        public bool HasMaxRows
        {
            get { return _hasMaxRows; }
            set { this.CompareAndUpdate(ref _hasMaxRows, value, nameof(HasMaxRows)); }
        }

        private int _maxRows;
        public int MaxRows
        {
            get { return _maxRows; }
            set { this.CompareAndUpdate(ref _maxRows, value, nameof(MaxRows)); }
        }

        private bool _pushdownDbOps;
        public bool PushdownDbOps
        {
            get => _pushdownDbOps;
            set { this.CompareAndUpdate(ref _pushdownDbOps, value, nameof(PushdownDbOps)); }

        }

        public bool EnableDataEntry
        {
            get => GetValue<bool>(nameof(EnableDataEntry));
            set { SetValue(value, nameof(EnableDataEntry)); }
        }

        private TableDataEntryOptionsViewModel _dataEntryOptions;
        public TableDataEntryOptionsViewModel DataEntryOptions
        {
            get => _dataEntryOptions;
            set
            {
                if (_dataEntryOptions != value)
                {
                    _dataEntryOptions = value;
                    OnPropertyChanged(nameof(DataEntryOptions));
                }
            }
        }



        /// <summary>
        /// Chooses one of three query modes (automatic, cell range, or typed custom text) from the
        /// table's stored custom query. Each mode setter below refreshes the displayed text, so the
        /// order of these assignments decides what text ends up shown.
        /// </summary>
        private void SetupCustomQuery()
        {
            // The query starts in no mode with this reset; every branch below then sets a mode or
            // the text.
            DisplayHasCustomQueryText = false;

            if (Table.Query.SupportsCustomQueryText)
            {
                DisplayHasCustomQueryText = HasCustomQueryText;

                if (HasCustomQueryText)
                {
                    // A range-backed custom query is handled apart from plain text; a
                    // StringRangeVariable without a Range leaves both the automatic and range
                    // flags off.
                    var svar = Table.CustomQueryText as StringRangeVariable;
                    if (svar != null)
                    {
                        // Setting IsRangeMDX first makes its setter create an empty range view
                        // model and refresh the text from it. The next lines replace that with a
                        // view model over the stored variable and set the text from the stored
                        // range.
                        IsRangeMDX = svar.Range != null;

                        if (IsRangeMDX)
                        {
                            RangeMDX = new StringRangeViewModel(Context, svar, true, RangeMDXChanged);

                            QueryDisplayText = svar.Range.Value.ToString();
                        }
                    }
                    else
                    {
                        IsAutoMDX = false;
                        // In text mode the setter above leaves the text unchanged, so the stored
                        // custom query is copied in afterwards.
                        _queryDisplayText = CustomQueryText.Value;
                    }
                }
                else
                {
                    // A query that supports custom text but has none falls back to the generated
                    // query.
                    IsAutoMDX = true;
                }
            }
            else
            {
                IsAutoMDX = true;
            }
        }

        private bool _firstRunInCellCharts;

        private TableController _daxCtrl;

        /// <summary>
        /// Refreshes QueryDisplayText for the current mode and always raises its change at the end.
        /// Any exception during this is caught, and its message is shown as the query text.
        /// </summary>
        private void SetupQueryText()
        {
            try
            {
                if (_isAutoMDX)
                {
                    if (Query.SupportsCustomQueryText)
                    {
                        // Automatic mode drops any custom text from both the query and this view
                        // model, so the text shown is generated.
                        Query.SetCustomQueryText(null);
                        CustomQueryText = null;
                    }
                    // The object from PrepareQueryForSerialisation is disposed as soon as
                    // GetCommandText has read the command text.
                    using (ServiceProvider.Current.GetInstance<TalmeVio.View.Tabular.TableSerialiser.CreateInstance>()(Table.Location.Worksheet, Table).PrepareQueryForSerialisation())
                    {
                        QueryDisplayText = DataEngine.GetCommandText(Query.Query);
                    }
                }

                else if (_isRangeMDX)
                {
                    // In range mode the custom query is rebuilt from the selected range; with no
                    // range selected, the custom query is cleared and the text is empty.
                    if (RangeMDX != null && RangeMDX.Range != null)
                    {
                        var svar = new StringRangeVariable(RangeMDX.Range);
                        CustomQueryText = svar;
                        QueryDisplayText = svar.Value;
                    }
                    else
                    {
                        CustomQueryText = null;
                        QueryDisplayText = "";
                    }
                }
            }
            catch (Exception ex)
            {
                QueryDisplayText = ex.Message;
            }

            OnPropertyChanged(nameof(QueryDisplayText));
        }

        /// <summary>
        /// Re-enables in-cell charts only if the table had charts when the dialog opened.
        /// </summary>
        public void RefreshInCellCharts()
        {
            if (_firstRunInCellCharts) InCellChartsEnabled = true;
        }


        /// <summary>
        /// Rebuilds VisibleColumns in query-column order, not in the previous visible order. For
        /// example, with [C, A] before and C and A still ticked, the result is [A, C].
        /// </summary>
        private void ColumnsDisplayViewModel_ColumnsUpdated(object sender, EventArgs e)
        {
            ColumnOrderInfo.VisibleColumns = ColumnsDisplayViewModel.Children.Where(x => x.ShowColumn).Select(x => x.FieldName).ToList();
        }

        public ColumnsDisplayViewModel ColumnsDisplayViewModel { get; private set; }

        /// <summary>
        /// Each selection is the drop-down entry whose value equals the table's current setting, or
        /// null when none matches.
        /// </summary>
        private void SetRowAndColumnShiftSelection()
        {

            ShiftRangeItems = EnumViewModelHelper.CreateEnumCollection<ShiftCells>();
            ShiftRowsSelection = ShiftRangeItems.Where(x => x.Value == Table.ShiftRows).FirstOrDefault();
            ShiftColumnsSelection = ShiftRangeItems.Where(x => x.Value == Table.ShiftColumns).FirstOrDefault();

        }

        private void SetReferenceStyles()
        {
            SerialisationReferenceStyles = EnumViewModelHelper.CreateEnumCollection<ReferenceStyles>();
            SelectedSerialisationReferenceStyle = SerialisationReferenceStyles.Where(x => x.Value == Table.SerialisationReferenceStyle).FirstOrDefault();
        }


        public bool HasReportOptions => ReportOptions != null;



        /// <summary>
        /// A new range is added to the table only when the editor dialog returns true; a null
        /// result counts as false through GetValueOrDefault.
        /// </summary>
        private void OnAddNamedRange()
        {
            var nr = new LinkedNamedRange<Table.NamedRangeTypes>();

            if (FormExtensions.ShowDialog<ITableNamedRangeEditor>(f => { f.SetContext(Table, nr); }).GetValueOrDefault())
            {
                Table.NamedRanges.Add(nr);

                UpdateNamedRanges();
            }
        }

        public bool IsLordanorBackend => Controller.WhiteLabelController.IsLordanorBackend(_ctx.LicenseCheck.WhiteLabelType);

        private void UpdateNamedRanges()
        {
            // NamedRanges mirrors Table.NamedRanges one-to-one in the same order, so an item's
            // index in this list is its index in the table. This is why the list is rebuilt after
            // every add, edit or delete.
            NamedRanges = new ObservableCollection<ListItemViewModelBase>(Table.NamedRanges.Select(m => new ListItemViewModelBase(_ctx, m.Name, ServiceProvider.Current.GetInstance<ICaptionProvider>().GetCaption(m, DataEngine, Table.Query.Connection, Table))));
            OnPropertyChanged(nameof(NamedRanges));
        }

        private void OnEditNamedRange(ListItemViewModelBase r)
        {
            // Finds the model range by the clicked item's position in the mirrored list.
            if (FormExtensions.ShowDialog<ITableNamedRangeEditor>(f => { f.SetContext(Table, Table.NamedRanges[NamedRanges.IndexOf(r)]); }).GetValueOrDefault())
            {
                UpdateNamedRanges();
            }
        }

        private void OnDeleteNamedRange(ListItemViewModelBase r)
        {
            if (FormExtensions.MessageBox(TextResources.GetString("deleteNamedRangeCheck")).GetValueOrDefault())
            {
                // Removes from the table at the mirrored index, then rebuilds the list so the
                // indexes line up again.
                Table.NamedRanges.RemoveAt(NamedRanges.IndexOf(r));

                UpdateNamedRanges();
            }
        }

        public ICommand AddNamedRange { get; set; }
        public ICommand EditNamedRange { get; set; }
        public ICommand DeleteNamedRange { get; set; }



        /// <summary>
        /// Commits the dialog's pending edits into Table, copies the table, report and query
        /// settings into a fresh table, stores that as the table defaults and saves the settings.
        /// </summary>
        private void OnSaveDefaults()
        {
            var tmpTable = new Table();
            tmpTable.Report = new Report();
            UpdateTableSettings();
            TableController.CopySettings(Table, Table.Report, Table.Query, tmpTable, tmpTable.Report, tmpTable.Query);
            _ctx.Settings.TableDefaults = tmpTable;
            _ctx.Settings.SaveSettings();

        }

        /// <summary>
        /// CloseAction is cleared for the duration of AcceptEdit and restored after it. The commit
        /// therefore runs with no close action set, and the dialog keeps its original one
        /// afterwards.
        /// </summary>
        private void UpdateTableSettings()
        {
            var close = CloseAction;
            CloseAction = null;
            AcceptEdit();
            CloseAction = close;

        }

        public bool IsTabularReport { get; private set; }

        public bool IsSsasTabularReport { get; private set; }
        public bool IsBritevioTabularReport { get; private set; }

        /// <summary>
        /// Cube options show when the table has any multidimensional report or any tabular report
        /// on an Analysis Services connection.
        /// </summary>
        public bool ShowCubeOptions => tableController.MultiDimensionalReports.Any() || IsSsasTabularReport;

        public bool NonBlank { get; set; }

        public bool RemoveZeros { get; set; }

        public EnumViewModelHelper.EnumDropDownItemViewModel<TabularReport.SelectTypes> DaxSelectedType { get; set; }

        public List<EnumViewModelHelper.EnumDropDownItemViewModel<TabularReport.SelectTypes>> DaxTypeItems { get; private set; }
        public List<EnumViewModelHelper.EnumDropDownItemViewModel<TabularReport.SelectTypes>> BritevioTypeItems { get; private set; }

        public EnumViewModelHelper.EnumDropDownItemViewModel<TabularReport.DaxCompatibilities> DaxSelectedCompatibility { get; set; }


        public List<EnumViewModelHelper.EnumDropDownItemViewModel<TabularReport.DaxCompatibilities>> DaxCompatibilityItems { get; private set; }

        public bool SummarizeColumnsUseTableFilters { get; set; }

        public bool SummarizeColumnsUseTreatAs { get; set; }

        public bool UseInInsteadOfOr { get; set; }

        public bool UseVariables { get; set; }

        public bool UseDynamicMeasureFormats { get; set; }

        private TablePropertiesViewModel.BusinessTableTemplatePropsViewModel _businessTableTemplate;
        private EnumViewModelHelper.EnumDropDownItemViewModel<ReferenceStyles> _selectedSerialisationReferenceStyle;

        /// <summary>
        /// When no defaults are stored yet, a fresh table is initialised with
        /// TableController.InitTableDefaults and kept in memory; it is not saved here.
        /// </summary>
        private void OnLoadDefaults()
        {
            if (_ctx.Settings.TableDefaults == null)
            {
                var table = new Table();
                table.Report = new Report();
                TableController.InitTableDefaults(table);
                _ctx.Settings.TableDefaults = table;
            }
            // Pending edits are discarded before the defaults are copied in, so values typed in
            // the dialog are lost rather than mixed with the defaults.
            CancelEdit();

            // The query settings come from the tabular defaults, not from the defaults table's own
            // query.
            TableController.CopySettings(_ctx.Settings.TableDefaults, _ctx.Settings.TableDefaults.Report, _ctx.Settings.TabularDefaults, Table, Table.Report, Table.Query);

            InitViewModel();
            // Passing null raises a change for every property, because InitViewModel has replaced
            // the child view models and the lists.
            OnPropertyChanged(null);
        }

        /// <summary>
        /// Commits the current edits into Table without closing the dialog, the same way
        /// OnSaveDefaults does.
        /// </summary>
        private void OnApplyAllTables()
        {
            UpdateTableSettings();
        }

        /// <summary>
        /// Opens the micro-chart editor on the chart being edited. On OK, it stores the chosen type
        /// and parameters and makes that chart the only one in InCellCharts.
        /// </summary>
        private void OnConfigPivotGroupByValue()
        {
            var chart = GetInCellChartDef();
            var currentParameters = chart.Xml;


            MicroChartTypes MicroChartType = 0;
            List<string> MicroChartParameters = null;


            var wbs = ServiceProvider.Current.GetInstance<WorkbookSet>();

            // Don't pass this object, because ShowDialog-ing can fire Binding updates to XMl property.
            var paramCopy = new List<string>(chart.Parameters);
            if (FormExtensions.ShowDialog<IMicrochartConfigForm>(f =>
            {
                f.SetContext(wbs, (MicroChartTypes)chart.ChartType, paramCopy);
            }, f =>
            {
                MicroChartParameters = f.MicroChartParameters;
                MicroChartType = f.MicroChartType;
            }).GetValueOrDefault())
            {
                // The dialog's chosen type and parameters are read in the second callback and
                // applied only when the dialog returns true.
                chart.ChartType = (int)MicroChartType;
                chart.Parameters.Clear();
                chart.Parameters.AddRange(MicroChartParameters);

                InCellCharts.Clear();
                InCellCharts.Add(chart);
            }
        }

        /// <summary>
        /// Writes the dialog state back to the table, report and tabular reports.
        /// </summary>
        public override void AcceptEdit()
        {
            Table.InsertedValueHandling = FillFormatting ? InsertedValueHandling.Shift : InsertedValueHandling.NoShift;


            // The custom query follows the mode: automatic stores none, range mode stores a range
            // variable, and text mode stores the typed text. This runs before base.AcceptEdit, so
            // the value set through SetValue is the one the base class sees.
            if (IsAutoMDX)
            {
                CustomQueryText = null;
            }
            else if (IsRangeMDX)
            {
                CustomQueryText = new StringRangeVariable(RangeMDX.Range);
            }
            else
            {
                CustomQueryText = new StringVariable(QueryDisplayText); // For Text Mdx
            }


            base.AcceptEdit();

            // Child view models commit their own edits after the base; report options and
            // data-entry options commit only when they exist.
            PivotInfo.AcceptEdit();
            ColumnDisplayInfo.AcceptEdit();
            ColumnOrderInfo.AcceptEdit();
            ReportOptions?.AcceptEdit();
            _dataEntryOptions?.AcceptEdit();
            // Every tabular report gets the same values, which were loaded from the first report
            // in SetupTabularReport.
            if (IsTabularReport)
            {
                foreach (var tr in _daxCtrl.TabularReports)
                {
                    if (tr.PushDownOperations == null)
                    {
                        // A missing PushDownOperations object is created first so RequestedTypes
                        // can be set on every report.
                        tr.PushDownOperations = new PushDownOperations();
                    }

                    tr.NonBlank = NonBlank;
                    tr.RemoveZeros = RemoveZeros;
                    tr.SelectType = DaxSelectedType.Value;
                    tr.DaxCompatibility = DaxSelectedCompatibility.Value;
                    tr.SummarizeColumnsUseTableFilters = SummarizeColumnsUseTableFilters;
                    tr.SummarizeColumnsUseTreatAs = SummarizeColumnsUseTreatAs;
                    tr.UseInInsteadOfOr = UseInInsteadOfOr;
                    tr.UseVariables = UseVariables;
                    tr.UseDynamicMeasureFormats = UseDynamicMeasureFormats;
                    // With the checkbox off the limit is stored as 0. For example, HasMaxRows
                    // false with MaxRows 500 stores 0, and the dialog reopens with the checkbox
                    // off.
                    tr.MaxRows = HasMaxRows ? MaxRows : 0;
                    tr.PushDownOperations.RequestedTypes = PushdownDbOps ? PushDownOperations.Types.Sorting | PushDownOperations.Types.Paging : 0;
                }
            }
        }

        public QueryViewModel Query { get; private set; }

        public PivotInformationViewModel PivotInfo { get; private set; }

        public ReportOptionsViewModel ReportOptions { get; private set; }


        public ColumnViewModel Columns { get; private set; }

        public ColumnDisplayInformationViewModel ColumnDisplayInfo { get; private set; }

        public ColumnOrderInformationViewModel ColumnOrderInfo { get; private set; }

        public ObservableCollection<ListItemViewModelBase> NamedRanges { get; private set; }

        public bool CanHaveColumnDisplayInfo { get; set; }

        public Table Table { get; private set; }

        public ICommand SaveDefaults { get; private set; }

        public ICommand LoadDefaults { get; private set; }

        public ICommand ApplyAllTables { get; private set; }

        public ICommand ConfigPivotGroupByValue { get; private set; }

        public override string HelpUrl => @"https://help.vendor.example/table-properties-ff5b5398-4260-41eb-b536-aab3f156eacc";

        /// <summary>
        /// These checkbox properties show the inverse of the stored flag; the stored flag's setter
        /// raises the change for its inverse.
        /// </summary>
        public bool DisplayHeaderAreaCheck { get => !DisplayHeaderArea; set => DisplayHeaderArea = !value; }

        public bool DisplayWhereAreaCheck { get => !DisplayWhereArea; set => DisplayWhereArea = !value; }

        public bool DisplayHeaderArea
        {
            get { return GetValue<bool>(nameof(DisplayHeaderArea)); }
            set
            {
                SetValue(value, nameof(DisplayHeaderArea));
                OnPropertyChanged(nameof(DisplayHeaderAreaCheck));
            }
        }

        public bool DisplayWhereArea
        {
            get { return GetValue<bool>(nameof(DisplayWhereArea)); }
            set
            {
                SetValue(value, nameof(DisplayWhereArea));
                OnPropertyChanged(nameof(DisplayWhereAreaCheck));
            }
        }

        /// <summary>
        /// The where-area option is relevant only when the query has at least one where clause.
        /// </summary>
        public bool DisplayWhereAreaVisibility => (Table.Query != null) && (Table.Query.WhereClauseCount > 0);

        private Table.InCellChartColumn _editingincellchart;
        /// <summary>
        /// Returns the chart under edit, creating a Bar chart for column "*" if none exists. The
        /// same instance is reused, so settings from the configuration dialog survive switching
        /// charts off and on.
        /// </summary>
        private Table.InCellChartColumn GetInCellChartDef()
        {
            if (_editingincellchart == null)
            {
                _editingincellchart = new Table.InCellChartColumn();
                _editingincellchart.Column = "*";
                _editingincellchart.ChartType = (int)MicroChartTypes.Bar;
            }

            return _editingincellchart;
        }


        /// <summary>
        /// True whenever the table has any in-cell chart.
        /// </summary>
        public bool InCellChartsEnabled
        {
            get { return InCellCharts.Count > 0; }
            set
            { 
                // Every set clears the charts first; true then adds back only the single edited
                // chart, so other chart columns are removed.
                InCellCharts.Clear();

                if (value)
                {
                    InCellCharts.Add(GetInCellChartDef());
                    // Enabling charts also turns on grouping columns by measure; disabling them
                    // leaves that setting as it is.
                    PivotInfo.GroupColumnsByMeasure = value;
                 
                }

                OnPropertyChanged();
            }
        }

        /// <summary>
        /// True only when there are no charts and columns are not grouped by measure. Setting true
        /// clears the charts and turns grouping by measure off; setting false turns grouping by
        /// measure on and leaves the charts as they are.
        /// </summary>
        public bool GroupByPivotValue
        {
            get { return !InCellChartsEnabled && !PivotInfo.GroupColumnsByMeasure; }
            set
            {
                PivotInfo.GroupColumnsByMeasure = !value;
                if (value)
                {
                    InCellCharts.Clear();
                }

                OnPropertyChanged();
            }
        }


        public Table.InCellChartColumnCollection InCellCharts
        {
            get { return GetValue<Table.InCellChartColumnCollection>(nameof(InCellCharts)); }
            set { SetValue(value, nameof(InCellCharts)); }
        }


        /// <summary>
        /// The three section-layout properties act as a radio group over
        /// ColumnDisplayInfo.DisplayStyle. Each setter assigns its own style whatever value is
        /// passed, then raises changes for the other two.
        /// </summary>
        public bool SectionsInOneCell
        {
            get { return ColumnDisplayInfo.DisplayStyle == Table.ColumnDisplayInformation.DisplayStyles.Concat; }
            set
            {
                ColumnDisplayInfo.DisplayStyle = Table.ColumnDisplayInformation.DisplayStyles.Concat;
                OnPropertyChanged(nameof(SectionsInSeperateCells));
                OnPropertyChanged(nameof(SectionsInSeparateRows));
            }
        }

        public bool SectionsInSeperateCells
        {
            get { return ColumnDisplayInfo.DisplayStyle == Table.ColumnDisplayInformation.DisplayStyles.Columns; }
            set
            {
                ColumnDisplayInfo.DisplayStyle = Table.ColumnDisplayInformation.DisplayStyles.Columns;
                OnPropertyChanged(nameof(SectionsInOneCell));
                OnPropertyChanged(nameof(SectionsInSeparateRows));
            }
        }

        public bool SectionsInSeparateRows
        {
            get { return ColumnDisplayInfo.DisplayStyle == Table.ColumnDisplayInformation.DisplayStyles.Rows; }
            set
            {
                ColumnDisplayInfo.DisplayStyle = Table.ColumnDisplayInformation.DisplayStyles.Rows;
                OnPropertyChanged(nameof(SectionsInOneCell));
                OnPropertyChanged(nameof(SectionsInSeperateCells));
            }
        }

        /// <summary>
        /// Reports 1 while column display is disabled; the setter always writes through to
        /// ColumnDisplayInfo.ColumnCount.
        /// </summary>
        public int ColumnCount
        {
            get { return ColumnDisplayInfo.Enabled ? ColumnDisplayInfo.ColumnCount : 1; }
            set { ColumnDisplayInfo.ColumnCount = value; }
        }


        public bool HasBusinessTableTemplate => Table.HasBusinessTableTemplate;

        public BusinessTableTemplatePropsViewModel BusinessTableTemplate => _businessTableTemplate;

        public string Title
        {
            get { return GetValue<string>(nameof(Title)); }
            set { SetValue(value, nameof(Title)); }
        }

        public bool AutoFitColumns
        {
            get { return GetValue<bool>(nameof(AutoFitColumns)); }
            set { SetValue(value, nameof(AutoFitColumns)); }
        }

        public bool AutoFitRows
        {
            get { return GetValue<bool>(nameof(AutoFitRows)); }
            set { SetValue(value, nameof(AutoFitRows)); }
        }

        public bool ApplyFormatting { get => !LeaveUserFormatting; set => LeaveUserFormatting = !value; }

        public bool LeaveUserFormatting
        {
            get { return GetValue<bool>(nameof(LeaveUserFormatting)); }
            set { SetValue(value, nameof(LeaveUserFormatting)); }
        }


        public bool FillFormulaeNextToTable
        {
            get { return GetValue<bool>(nameof(FillFormulaeNextToTable)); }
            set { SetValue(value, nameof(FillFormulaeNextToTable)); }
        }

        public bool MergeCells
        {
            get { return GetValue<bool>(nameof(MergeCells)); }
            set { SetValue(value, nameof(MergeCells)); }
        }
        public bool AutomergeOverflowingText
        {
            get { return GetValue<bool>(nameof(AutomergeOverflowingText)); }
            set { SetValue(value, nameof(AutomergeOverflowingText)); }
        }

        public bool Transpose
        {
            get { return GetValue<bool>(nameof(Transpose)); }
            set { SetValue(value, nameof(Transpose)); }
        }

        public List<EnumViewModelHelper.EnumDropDownItemViewModel<ShiftCells>> ShiftRangeItems { get; private set; }

        public ShiftCells ShiftRows
        {
            get { return GetValue<ShiftCells>(nameof(ShiftRows)); }
            set { SetValue(value, nameof(ShiftRows)); }
        }

        public ShiftCells ShiftColumns
        {
            get { return GetValue<ShiftCells>(nameof(ShiftColumns)); }
            set { SetValue(value, nameof(ShiftColumns)); }
        }
        public EnumViewModelHelper.EnumDropDownItemViewModel<ShiftCells> _shiftColumnSelection { get; set; }
        /// <summary>
        /// The setter copies the chosen entry's enum value into ShiftColumns, so the drop-down
        /// selection and the stored setting change together; the same applies to ShiftRowsSelection
        /// below.
        /// </summary>
        public EnumViewModelHelper.EnumDropDownItemViewModel<ShiftCells> ShiftColumnsSelection
        {
            get { return _shiftColumnSelection; }
            set
            {
                _shiftColumnSelection = value;
                ShiftColumns = value.Value;
            }
        }
        public EnumViewModelHelper.EnumDropDownItemViewModel<ShiftCells> _shiftRowSelection { get; set; }
        public EnumViewModelHelper.EnumDropDownItemViewModel<ShiftCells> ShiftRowsSelection
        {
            get { return _shiftRowSelection; }
            set
            {
                _shiftRowSelection = value;
                ShiftRows = value.Value;
            }
        }

        public bool UseFormatSheetRowHeights
        {
            get { return GetValue<bool>(nameof(UseFormatSheetRowHeights)); }
            set { SetValue(value, nameof(UseFormatSheetRowHeights)); }
        }

        public bool FillFormatting { get; set; }

        public bool RefreshOnLoad
        {
            get { return GetValue<bool>(nameof(RefreshOnLoad)); }
            set { SetValue(value, nameof(RefreshOnLoad)); }
        }

        public bool RefreshOnDrivingCellChange
        {
            get { return GetValue<bool>(nameof(RefreshOnDrivingCellChange)); }
            set { SetValue(value, nameof(RefreshOnDrivingCellChange)); }
        }

        /// <summary>
        /// Formulae are allowed exactly when strings are not prefixed with an apostrophe; the
        /// stored flag's setter raises the change for this inverse.
        /// </summary>
        public bool AllowFormulae { get => !UseApostropheInFrontOfStrings; set => UseApostropheInFrontOfStrings = !value; }

        public bool UseApostropheInFrontOfStrings
        {
            get { return GetValue<bool>(nameof(UseApostropheInFrontOfStrings)); }
            set { SetValue(value, nameof(UseApostropheInFrontOfStrings)); OnPropertyChanged(nameof(AllowFormulae)); }
        }

        public List<EnumViewModelHelper.EnumDropDownItemViewModel<ReferenceStyles>> SerialisationReferenceStyles { get; private set; }

        public ReferenceStyles SerialisationReferenceStyle
        {
            get { return GetValue<ReferenceStyles>(nameof(SerialisationReferenceStyle)); }
            set { SetValue(value, nameof(SerialisationReferenceStyle)); }
        }
        public EnumViewModelHelper.EnumDropDownItemViewModel<ReferenceStyles> SelectedSerialisationReferenceStyle
        {
            get { return _selectedSerialisationReferenceStyle; }
            set
            {
                _selectedSerialisationReferenceStyle = value;
                SerialisationReferenceStyle = value.Value;
            }
        }

        public IVariable<string> CustomQueryText
        {
            get { return GetValue<IVariable<string>>(nameof(CustomQueryText)); }
            set { SetValue(value, nameof(CustomQueryText)); }
        }

        /// <summary>
        /// Read-only here; SetupCustomQuery uses it to decide whether the table starts with custom
        /// query text.
        /// </summary>
        public bool HasCustomQueryText { get { return GetValue<bool>(nameof(HasCustomQueryText)); } }

        public StringRangeViewModel _rangeMDX;
        public StringRangeViewModel RangeMDX
        {
            get { return _rangeMDX; }
            set
            {
                if (value != _rangeMDX)
                {
                    _rangeMDX = value;
                    OnPropertyChanged(nameof(RangeMDX));
                }

            }
        }

        /// <summary>
        /// Callback from the range view model: shows the new range's formatted value, or empty text
        /// when the range is cleared, and raises the text change itself.
        /// </summary>
        private void RangeMDXChanged(IVariable v)
        {
            if (v != null)
                QueryDisplayText = v.GetFormattedValue();
            else
                QueryDisplayText = "";

            OnPropertyChanged(nameof(QueryDisplayText));
        }

        /// <summary>
        /// The query text is editable only in typed custom-text mode.
        /// </summary>
        public bool ReadOnlyMDX => _isAutoMDX || _isRangeMDX;

        private bool _displayHasCustomQueryText;
        /// <summary>
        /// Automatic, range and custom-text modes are kept mutually exclusive by these three
        /// setters. Setting one to true clears the other two backing fields directly, not through
        /// their setters, so the setters do not call each other. Setting one to false does not turn
        /// another on.
        /// </summary>
        public bool DisplayHasCustomQueryText
        {
            get => _displayHasCustomQueryText;
            set
            {
                _displayHasCustomQueryText = value;
                if (_displayHasCustomQueryText)
                {
                    _isRangeMDX = false;
                    _isAutoMDX = false;
                }
                OnPropertyChanged(nameof(DisplayHasCustomQueryText));
                OnPropertyChanged(nameof(IsRangeMDX));
                OnPropertyChanged(nameof(IsAutoMDX));
                OnPropertyChanged(nameof(ReadOnlyMDX));
                OnPropertyChanged(nameof(PrettyPrintEnabled));

                // Each mode change refreshes the displayed query text to match the new mode.
                SetupQueryText();
            }
        }

        private bool _isAutoMDX;
        public bool IsAutoMDX
        {
            get => _isAutoMDX;
            set
            {
                // Turning automatic mode on makes SetupQueryText drop any custom text and
                // regenerate the query text.
                _isAutoMDX = value;
                if (_isAutoMDX)
                {
                    _isRangeMDX = false;
                    _displayHasCustomQueryText = false;
                }
                OnPropertyChanged(nameof(IsAutoMDX));
                OnPropertyChanged(nameof(IsRangeMDX));
                OnPropertyChanged(nameof(DisplayHasCustomQueryText));
                OnPropertyChanged(nameof(ReadOnlyMDX));
                OnPropertyChanged(nameof(PrettyPrintEnabled));

                SetupQueryText();
            }
        }

        private bool _isRangeMDX;
        public bool IsRangeMDX
        {
            get => _isRangeMDX;
            set
            {
                _isRangeMDX = value;
                if (_isRangeMDX)
                {
                    // Entering range mode without a range view model creates one over an empty
                    // variable, so RangeMDX is never null while this mode is on.
                    if (RangeMDX == null)
                        RangeMDX = new StringRangeViewModel(Context, new StringVariable(), true, RangeMDXChanged);
                    _isAutoMDX = false;
                    _displayHasCustomQueryText = false;
                }
                OnPropertyChanged(nameof(IsRangeMDX));
                OnPropertyChanged(nameof(IsAutoMDX));
                OnPropertyChanged(nameof(DisplayHasCustomQueryText));
                OnPropertyChanged(nameof(ReadOnlyMDX));
                OnPropertyChanged(nameof(PrettyPrintEnabled));

                SetupQueryText();
            }
        }

        /// <summary>
        /// Pretty printing is offered only for MDX queries and takes effect only in automatic mode.
        /// </summary>
        public bool CanPrettyPrint => QueryLanguage == "MDX";
        public bool PrettyPrintEnabled => IsAutoMDX;

        private bool _prettyPrint;
        public bool PrettyPrint
        {
            get => _prettyPrint;
            set
            {
                // The displayed text depends on this flag, so its change is raised only when the
                // flag actually changed.
                if (this.CompareAndUpdate(ref _prettyPrint, value, nameof(PrettyPrint)))
                    OnPropertyChanged(nameof(QueryDisplayText));
            }
        }

        private bool DoPrettyPrint => IsAutoMDX && PrettyPrint;

        /// <summary>
        /// The getter formats the stored text on each read when pretty printing applies; otherwise
        /// it returns the raw text. The setter stores the raw text and raises no change, so callers
        /// raise QueryDisplayText themselves.
        /// </summary>
        public string QueryDisplayText
        {
            get
            {
                if (DoPrettyPrint)
                {
                    var formatter = new QueryDisplayFormatter();
                    var display = formatter.FormatForDisplay(_queryDisplayText, QueryLanguage, true, ReadOnlyMDX);
                    return display;
                }
                return _queryDisplayText;
            }

            set
            {
                _queryDisplayText = value;
            }
        }

        public bool AllowDrilling
        {
            get { return GetValue<bool>(nameof(AllowDrilling)); }
            set { SetValue(value, nameof(AllowDrilling)); }
        }

        public bool ShowDrillIndicator
        {
            get { return GetValue<bool>(nameof(ShowDrillIndicator)); }
            set { SetValue(value, nameof(ShowDrillIndicator)); }
        }

        public bool IndentDrilledMembers
        {
            get { return GetValue<bool>(nameof(IndentDrilledMembers)); }
            set
            {
                SetValue(value, nameof(IndentDrilledMembers));
                OnPropertyChanged(nameof(IndentDrilledMembers));
            }
        }

        public int IndentSpaces
        {
            get { return GetValue<int>(nameof(IndentSpaces)); }
            set { SetValue(value, nameof(IndentSpaces)); }
        }


        public bool UseRelationalDrilling => Table.UseRelationalDrilling;

        /// <summary>
        /// True only when both the general drilling flag and the relational drill flag are on.
        /// Setting it writes the same value to both flags.
        /// </summary>
        public bool AllowRelationalDrilling
        {
            get
            {
                return AllowDrilling && Table.RelationalDrillInfo.AllowDrilling;
            }
            set
            {
                if (value != AllowRelationalDrilling)
                {
                    AllowDrilling = Table.RelationalDrillInfo.AllowDrilling = value;
                    OnPropertyChanged(nameof(AllowRelationalDrilling));
                }
                // The key-column flag is set to true on every assignment, even when the drilling
                // value did not change.
                Table.RelationalDrillInfo.HasKeyColumn = true;
            }
        }


        private List<ListItemViewModel<DimensionSlicer.TreeTableLayouts>> _relationalDrillingLayouts;

        /// <summary>
        /// Built once on first use, with the two offered layouts; each caption is looked up from a
        /// resource key formed from the layout name.
        /// </summary>
        public List<ListItemViewModel<DimensionSlicer.TreeTableLayouts>> RelationalDrillingLayouts =>
            _relationalDrillingLayouts ?? (_relationalDrillingLayouts = new[] { DimensionSlicer.TreeTableLayouts.DepthColumn, DimensionSlicer.TreeTableLayouts.ParentColumn }.Select(x => ListItemViewModel.Create(Context, x, this.GetString($"DimensionSlicer.TreeTableLayouts.{x}"))).ToList());

        public ListItemViewModel<DimensionSlicer.TreeTableLayouts> RelationalDrillingLayout
        {
            // Yields null when the table's layout is neither of the two offered layouts.
            get { return RelationalDrillingLayouts.FirstOrDefault(x => x.Value == Table.RelationalDrillInfo.Layout); }
            set
            {
                if (value != RelationalDrillingLayout)
                {
                    Table.RelationalDrillInfo.Layout = value.Value;
                    OnPropertyChanged(nameof(RelationalDrillingLayout));
                }
            }
        }

        public bool HasDrilledColumn
        {
            get { return Table.RelationalDrillInfo.HasDrilledColumn; }
            set
            {
                if (value != Table.RelationalDrillInfo.HasDrilledColumn)
                {
                    Table.RelationalDrillInfo.HasDrilledColumn = value;
                    OnPropertyChanged(nameof(HasDrilledColumn));
                }
            }
        }

        public bool ClearDrillsOnRefresh
        {
            get { return Table.RelationalDrillInfo.ClearDrillsOnRefresh; }
            set
            {
                if (value != Table.RelationalDrillInfo.ClearDrillsOnRefresh)
                {
                    Table.RelationalDrillInfo.ClearDrillsOnRefresh = value;
                    OnPropertyChanged(nameof(ClearDrillsOnRefresh));
                }
            }
        }

        public bool ShowDrillInfoColumns
        {
            get { return Table.RelationalDrillInfo.ShowDrillInfoColumns; }
            set
            {
                if (value != Table.RelationalDrillInfo.ShowDrillInfoColumns)
                {
                    Table.RelationalDrillInfo.ShowDrillInfoColumns = value;
                    OnPropertyChanged(nameof(ShowDrillInfoColumns));
                }
            }
        }

        public ICommand ExpandByDefault { get; private set; }

        /// <summary>
        /// Sets the refresh drill type to Expand and keeps the recorded drills.
        /// </summary>
        private void ExpandByDefaultExec()
        {
            Table.RelationalDrillInfo.RefreshDrillType = Table.RelationalDrillInformation.RefreshDrillTypes.Expand;
        }

        public ICommand CollapseByDefault { get; private set; }

        /// <summary>
        /// Clears the recorded drills and sets the refresh drill type to FromQuery.
        /// </summary>
        private void CollapseByDefaultExec()
        {

            Table.RelationalDrillInfo.Drills.Clear();
            Table.RelationalDrillInfo.RefreshDrillType = Table.RelationalDrillInformation.RefreshDrillTypes.FromQuery;
        }


        public ICommand ClearRelationalDrills { get; private set; }

        /// <summary>
        /// Clears the recorded drills and sets the refresh drill type to Collapse.
        /// </summary>
        private void ClearRelationalDrillsExec()
        {
            Table.RelationalDrillInfo.Drills.Clear();
            Table.RelationalDrillInfo.RefreshDrillType = Table.RelationalDrillInformation.RefreshDrillTypes.Collapse;
        }

        public string QueryLanguage => ConnectionTypeViewModel.GetQueryLanguage(Table);

        public string QueryLanguageCaption => this.GetString(QueryLanguage);

        private string _relationalDrillingSettings;
        /// <summary>
        /// Edits a business table template directly. Each setter writes to the template at once
        /// rather than waiting for AcceptEdit, so cancelling the dialog does not undo these
        /// changes.
        /// </summary>
        public class BusinessTableTemplatePropsViewModel : ViewModelBase
        {
            private readonly BusinessTableTemplate _template;

            internal BusinessTableTemplatePropsViewModel(BusinessTableTemplate template)
            {
                _template = template;

            }
            /// <summary>
            /// Each setter raises a change only when the new value differs from the template's
            /// current value.
            /// </summary>
            public bool SpacerColumns
            {
                get => _template.SpacerColumns;
                set
                {
                    if (value != SpacerColumns)
                    {
                        _template.SpacerColumns = value;
                        OnPropertyChanged(nameof(SpacerColumns));
                    }
                }
            }

            public bool ShowAccountIndicator
            {
                get => _template.ShowAccountIndicator;
                set
                {
                    if (value != ShowAccountIndicator)
                    {
                        _template.ShowAccountIndicator = value;
                        OnPropertyChanged(nameof(ShowAccountIndicator));
                    }
                }
            }

            public bool DrillBeforeParent
            {
                get => _template.DrillBeforeParent;
                set
                {
                    if (value != DrillBeforeParent)
                    {
                        _template.DrillBeforeParent = value;
                        OnPropertyChanged(nameof(DrillBeforeParent));
                    }
                }
            }
        }

    }
}
