using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.PivotDefinition;
using TalmeVio.Data.Relational;
using TalmeVio.Extensions;
using TalmeVio.Logging;
using TalmeVio.Model;
using TalmeVio.Model.DataModel.PivotDefinition;
using TalmeVio.Resources;
using TalmeVio.ViewModel.Forms;
using TalmeVio.Xml.Serialization;
#if maui
using Drag = TalmeVio.ViewModel.PivotDefinition.DragDropParams;
#else
using Drag = System.Windows.DragEventArgs;
#endif

namespace TalmeVio.ViewModel.PivotDefinition
{
    public partial class DatabaseViewModel: PivotDefViewModelBase
    {
        public override string HelpUrl
        {
            get { return "https://help.example/pivot-views-45223bea-3385-46b7-9ac4-e4d93a7b7a68"; }
        }

        public DatabaseViewModel()
        :base()
        {
        }

        public DatabaseViewModel(ApplicationContext ctx)
        :base(ctx)
        {
            EditQuery = new RelayCommand(_ => DesignQuery());
            SetOKCondition(_ => IsSetupValid());

            HierarchiesDroppedOn = new RelayCommand(c => OnHierarchyDroppedOn(c as PivotDefViewModelBase), c => true);
            MeasuresDroppedOn = new RelayCommand(c => OnMeasureDroppedOn(c as FieldViewModel), c => CanDropOnMeasures(c as PivotDefViewModelBase));

            EditParameters = new RelayCommand(_ => OnEditParameters(), _ => Database.DataSource is SqlQuery);
        }

        public ICommand EditParameters { get; private set; }

        void OnEditParameters()
        {
            FormExtensions.ShowDialog<IPivotViewParameterEditor>(f => f.SetContext(Database.DataSource as SqlQuery));
        }

        /// <summary>
        /// Opens the SQL query editor on the database's query; the fields are read again from the
        /// edited query when the editor is accepted.
        /// </summary>
        void DesignQuery()
        {
            FormExtensions.ShowDialog<ISimpleQueryEditor>(f => f.SetQuery(Database.DataSource as SqlQuery), _ => UpdateFields());
        }

        bool CanDropOnMeasures(PivotDefViewModelBase c)
        {
            return c is FieldViewModel;
        }

        void OnMeasureDroppedOn(FieldViewModel? c)
        {
            if (c != null)
            {
                CurrentCube.Measures.Add(new Measure
                {
                    Caption = c.Caption,
                    Field = c.FieldName,
                    NullProcessing = NullProcessing.Preserve,
                });
            }
        }

        void OnHierarchyDroppedOn(PivotDefViewModelBase? c)
        {
            string caption = c.Caption;
            FieldViewModel fc = c as FieldViewModel;
            LevelViewModel lc = c as LevelViewModel;

            if (string.IsNullOrEmpty(caption))
            {
                return;
            }

            Dimension d = new Dimension();

            d.Caption = caption;
            Hierarchy h = new Hierarchy();
            h.Caption = d.Caption;
            d.Hierarchies.Add(h);
            var dv = CurrentCube.Dimensions.Add(d);
            var hv = new HierarchyViewModel(_ctx, dv, h);
            hv.Levels.Clear();
            CurrentCube.Hierarchies.Add(hv);
            if (fc != null)
            {
                AddLevel(fc, hv, -1);
            }

            if (lc != null)
            {
                MoveLevel(lc, hv, -1);
            }
        }
        public ICommand MeasuresDroppedOn { get; set; }

        public ICommand HierarchiesDroppedOn { get; set; }

        public bool IsSetupValid()
        {
            return IsValidTypeAndStorageMode;
        }

        public bool IsValidTypeAndStorageMode
        {
            get
            {
                return CanUseRolap || TypeAndStorageMode != TypeAndStorageModes.PivotTableRolap;
            }
        }

        public bool HasDistinctCountWarning
        {
            get { return TypeAndStorageMode == TypeAndStorageModes.AnalysisServicesMolap && CurrentCube.Measures.Where(m => m.Aggregate == AggregateTypes.CountDistinct).Count() > 3; }
        }

        public ICommand EditQuery { get; internal set; }

        internal static void UpdateExcelRange(Database db, DataEngine de, Range range, Workbook book, Cube cub, string missingMessage, string newcolumnsmsg)
        {
            var tab = db.DataSource as Model.RangeTable;
            var oldSchema = de.GetColumns(tab);
            tab.Range = range;
            UpdateDataSource(oldSchema, tab, de, book, db, cub, missingMessage, newcolumnsmsg, true);
        }

        internal static bool UpdateDataSource(RowsetSchema oldSchema, object newDataSource, DataEngine de, Workbook book, Database db, Cube cube, string missingMessage, string newcolumnsmsg, bool updateRefreshFormula)
        {
            RowsetSchema newSchema = de.GetColumns(newDataSource);

            CubeBuilder.RemoveInvalidColumns(newSchema);

            var pdc = new PivotDataController(de, book);

            // check for missing fields
            var missingFields = pdc.GetUsedFields(db).Except(newSchema.Select(c => c.FieldName));

            if (missingFields.Any())
            {
                var ok = FormExtensions.MessageBox(String.Format(missingMessage, StringExtensions.Join(missingFields, "\n")), null, true);

                if (ok == false)
                {
                    return false;
                }
                pdc.RemoveFields(db, missingFields);
            }

            // check for added fields
            var addedFields = newSchema.Where(col => !oldSchema.Any(oc => oc.FieldName == col.FieldName));

            if (addedFields.Any())
            {
                var add = FormExtensions.MessageBox(String.Format(newcolumnsmsg, StringExtensions.Join(addedFields.Select(c => c.FieldName), "\n")), null, true);

                if (add.GetValueOrDefault())
                {
                    pdc.AddColumns(cube, addedFields);
                }
            }

            // update links
            var rlc = new ReportLinkController(book);
            var drl = new Model.DataModel.PivotDefinition.DatabaseLinkedReport(db);
            rlc.UpdateCustomSelectionLinks(drl);

            if (updateRefreshFormula)
            {
                pdc.SetRefreshFormula(db);
            }

            return true;
        }

        public bool SupportsCustomQueryText { get { return DataSource is ITableQuery && ((ITableQuery)DataSource).SupportsCustomQueryText; } }

        public bool HasCustomQueryTextFromRange { get { return SupportsCustomQueryText && Database.HasCustomQueryText && Database.CustomQueryText is IRangeVariable; } }

        private bool _useCustomQueryText;
        public bool UseCustomQueryText { get { return _useCustomQueryText;} set { if (value != UseCustomQueryText) { _useCustomQueryText = value; OnPropertyChanged("UseCustomQueryText");  } } }

        RangeViewModel _customQueryRange;
        public RangeViewModel CustomQueryRange { get { return _customQueryRange; } set { if (CustomQueryRange != value) { _customQueryRange = value; OnPropertyChanged("CustomQueryRange"); } } }

        Connection _conn;

        public void SetConnection(Connection conn)
        {
            _conn = conn;
            Context.DataEngine.TryGetDatabase(conn, out var db);
            Database = db;
        }

        Database? _db;
        public Database? Database
        {
            get { return _db; }
            private set
            {
                if (_db != value)
                {
                    _db = value;
                    EditingObject = Database;
                    if (Database != null)
                    {
                        UpdateFields();
                        Cubes = new SyncedSerialisableObservableCollection<Cube, CubeViewModel>(Database.Cubes, c => new CubeViewModel(Context, c, this), vm => vm.Cube);
                        UseCustomQueryText = HasCustomQueryTextFromRange;
                        CustomQueryRange = Database == null ? null : new RangeViewModel(Context, Database.CustomQueryText);
                    }
                    OnPropertyChanged(null);
                }
            }
        }

        public override void AcceptEdit()
        {
            // validate
            if (!CurrentCube.Validate(out var offendingObject, out var failureString))
            {
                FormExtensions.MessageBox(this.GetString(failureString) + Environment.NewLine + GetObjectDescription(offendingObject));
                return;
            }
            var pdc = new PivotDataController(DataEngine, Workbook);
            pdc.UpdateDatabaseType(_conn, Database);

            if (UseCustomQueryText && CustomQueryRange?.Range != null)
            {
                Database.CustomQueryText = new Model.StringRangeVariable(CustomQueryRange.Range);
            }
            else
            {
                Database.CustomQueryText = null;
            }

            pdc.SetRefreshFormula(Database);
            base.AcceptEdit();
        }

        public override void CancelEdit()
        {
            using (Workbook.PreserveConnectionPasswords())
            {
                base.CancelEdit();
            }

            if (Database.DataSource is ITableQuery)
            {
                Workbook.UpdateConnection((ITableQuery)Database.DataSource);
                // Need to Rebuild the query to remove any driving ranges that were added or removed.
                DataEngine.RebuildQuery((ITableQuery)Database.DataSource);
            }
        }

        string GetObjectDescription(object? obj)
        {
            string type;
            string? name;

            if (obj is Database)
            {
                type = this.GetString("Database");
                name = ((Database)obj).Name;
            }
            else if (obj is Cube)
            {
                type = this.GetString("Cube");
                name = ((Cube)obj).Name;
            }
            else if (obj is Dimension)
            {
                type = this.GetString("Dimension");
                name = ((Dimension)obj).Caption;
            }
            else if (obj is Hierarchy)
            {
                type = this.GetString("Hierarchy");
                name = ((Hierarchy)obj).Caption;
            }
            else if (obj is Level)
            {
                type = this.GetString("Level");
                name = ((Level)obj).Caption;
            }
            else if (obj is Measure)
            {
                type = this.GetString("Measure");
                name = ((Measure)obj).Caption;
            }
            else
                return "";

            return type + ": " + name;
        }

        CubeViewModel? _currentCube;
        public CubeViewModel? CurrentCube { get { return _currentCube ?? (Cubes != null && Cubes.Count > 0 ? Cubes[0] : null); } set { if (CurrentCube != value) { _currentCube = value; OnPropertyChanged("CurrentCube"); } } }

        public ISerialisableObject? DataSource
        {
            get { return Database?.DataSource; }
            set { if (DataSource != value) { Database.DataSource = value; UpdateFields(); OnPropertyChanged("DataSource"); } }
        }

        void UpdateFields()
        {
            try
            {
                if (DataSource == null)
                {
                    return;
                }

                var columns = Context.DataEngine.GetColumns(DataSource);
                var invalidCount = CubeBuilder.RemoveInvalidColumns(columns);

                Fields = new ObservableCollectionEx<FieldViewModel>(columns.Select(col => new FieldViewModel(Context, col)));
                HasInvalidFields = invalidCount > 0;
            }
            catch (Exception ex)
            {
                Fields = new ObservableCollectionEx<FieldViewModel>();
                HasInvalidFields = false;
                FormExtensions.MessageBox(ex);
            }
        }

        ObservableCollectionEx<FieldViewModel>? _fields;
        public ObservableCollectionEx<FieldViewModel>? Fields { get { return _fields; } set { if (Fields != value) { _fields = value; OnPropertyChanged("Fields"); } } }

        bool _hasInvalidFields;

        public bool HasInvalidFields
        {
            get { return _hasInvalidFields; }
            set { this.CompareAndUpdate(ref _hasInvalidFields, value); }
        }

        public TypeAndStorageModes? TypeAndStorageMode
        {
            get
            {
                if (Database == null)
                    return null;

                switch (Database.Type)
                {
                    case ConnectionType.PivotTable:
                        return Database.StorageMode == StorageModes.Molap
                            ? TypeAndStorageModes.PivotTableMolap
                            : TypeAndStorageModes.PivotTableRolap;
                    case ConnectionType.AnalysisServices:
                    case ConnectionType.AnalysisServicesLocalCube:
                        if (Database.StorageMode == StorageModes.Molap)
                        {
                            return TypeAndStorageModes.AnalysisServicesMolap;
                        }
                        break;
                }
                throw new InvalidOperationException("Unknown Database Type/StorageMode combination");
            }
            set
            {
                if (TypeAndStorageMode != value)
                {
                    if (value.HasValue)
                    {
                        switch (value.Value)
                        {
                            case TypeAndStorageModes.PivotTableMolap:
                                Database.Type = ConnectionType.PivotTable;
                                Database.StorageMode = StorageModes.Molap;

                                break;
                            case TypeAndStorageModes.PivotTableRolap:
                                Database.Type = ConnectionType.PivotTable;
                                Database.StorageMode = StorageModes.Rolap;

                                break;
                            case TypeAndStorageModes.AnalysisServicesMolap:
                                Database.Type = ConnectionType.AnalysisServices;
                                Database.StorageMode = StorageModes.Molap;
                                break;
                        }
                        OnPropertyChanged("TypeAndStorageMode");
                        OnPropertyChanged("CanUseLevels");
                        OnPropertyChanged("CanUseCache");
                        OnPropertyChanged("IsValidTypeAndStorageMode");
                        OnPropertyChanged("HasDistinctCountWarning");
                        OnPropertyChanged("CanUseDirectConnectionToDataSource");
                    }
                }
            }
        }
        public StorageModes? StorageMode { get { return Database?.StorageMode; } }

        public bool CanUseRolap
        {
            get
            {
                var connection = DataSource is ITableQuery q ? q.RelationalConnection : null;
                if (connection == null)
                {
                    var qc = DataSource is ITableQuery q2 ? q2.Connection : null;
                    if (qc != null)
                    {
                        connection = DataEngine.TryGetRelationalConnection(qc);
                    }
                }
                return connection != null && DataEngine.GetProviderSupportsProp(connection, "QUERY_MODIFIER");
            }
        }

        public bool CanUseCache { get { return TypeAndStorageMode == TypeAndStorageModes.AnalysisServicesMolap; } }

        public int? CacheDuration
        {
            get { return Database?.CacheDuration; }
            set
            {
                if (CacheDuration != value)
                {
                    if (Database != null)
                    {
                        Database.CacheDuration = value.GetValueOrDefault();
                        OnPropertyChanged("CacheDuration");
                    }
                }
            }
        }

        public bool CanUseLevels { get { return TypeAndStorageMode == TypeAndStorageModes.AnalysisServicesMolap; } }
        public bool? RefreshOnDrivingCellChange
        {
            get { return Database?.RefreshOnDrivingCellChange; }
            set { if (RefreshOnDrivingCellChange != value && value != null) { Database.RefreshOnDrivingCellChange = value.Value; OnPropertyChanged("RefreshOnDrivingCellChange"); } }
        }

        public bool? RewriteQuery
        {
            get { return Database?.RewriteQuery; }
            set { if (RewriteQuery != value && value != null) { Database.RewriteQuery = value.Value; OnPropertyChanged("RewriteQuery"); } }
        }

        public bool CanUseDirectConnectionToDataSource { get { return TypeAndStorageMode == TypeAndStorageModes.AnalysisServicesMolap; } }
        public bool? UseDirectConnectionToDataSource
        {
            get { return Database?.UseDirectConnectionToDataSource; }
            set { if (UseDirectConnectionToDataSource != value && value != null) { Database.UseDirectConnectionToDataSource = value.Value; OnPropertyChanged("UseDirectConnectionToDataSource"); } }
        }

        public bool QueryHasDrivingRanges
        {
            get
            {
                if (!(Database?.DataSource is ITableQuery q))
                {
                    return false;
                }
                return q.GetDrivingRanges().Any();
            }
        }

        public string? Name { get { return Database?.Name; } set { if (Database != null && Name != value) { Database.Name = value; OnPropertyChanged("Name"); } } }

        SyncedSerialisableObservableCollection<Cube, CubeViewModel>? _cubes;

        public SyncedSerialisableObservableCollection<Cube, CubeViewModel>? Cubes { get { return _cubes; } set { if (Cubes != value) { _cubes = value; OnPropertyChanged("Cubes"); } } }
    }
}
