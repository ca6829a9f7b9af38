/*
 * Edits a table-based small multiple chart by letting fields be dragged between an available list
 * and six slots: category, series, rows, columns, animation and value. SetupForQuery reads the
 * query's columns, adds a Measures field, restores each slot from the axis names saved on the
 * chart, and runs again after the query is edited. Every slot setter writes its field name
 * straight back to the chart. Each drop command goes through DropField, which moves the slot's
 * displaced field to wherever the dropped field came from. Measure selections reach the chart only
 * when UpdateMeasures is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Relational;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.Resources;

using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.PivotDefinition;
using TalmeVio.ViewModel.ViewModels;

namespace TalmeVio.ViewModel.ReportDefinition
{
    public class TableSmallMultipleEditorViewModel : SmallMultipleEditorViewModel
    {
        public TableSmallMultipleEditorViewModel(ApplicationContext ctx, SmallMultipleChart chart)
            : base(ctx, chart)
        {
            // EditQuery is created once here, while the drop commands are recreated on each
            // SetupForQuery call.
            EditQuery = new RelayCommand(_ => OnEditQuery());

            AvailableColumns = new System.Collections.ObjectModel.ObservableCollection<FieldViewModel>();
            AvailableMeasures = new System.Collections.ObjectModel.ObservableCollection<FieldViewModel>();

            SetupForQuery();
        }

        private void SetupForQuery()
        {
            // Both lists are cleared first because this runs again after a query edit, and every
            // field instance is rebuilt from the new query's columns.
            AvailableColumns.Clear();
            AvailableMeasures.Clear();

            // A range data source is converted into a RangeTable query that carries the same range
            // settings. Switching DataSourceType to TableQuery and clearing DataRange means later
            // calls skip this block.
            if (Chart.DataSourceType == DataSourceTypes.Range)
            {
                var d = new RangeTable();
                d.Range = Chart.DataRange;
                d.DataRangeHasHeaders = Chart.DataRangeHasHeaders;
                d.DataRangeReadHiddenCells = Chart.DataRangeReadHiddenCells;

                Chart.Query = d;
                Chart.DataRange = null;
                Chart.DataSourceType = DataSourceTypes.TableQuery;
            }
            var cols = DataEngine.GetColumns(Chart.Query);
            foreach (var col in cols)
            {
                AvailableColumns.Add(new FieldViewModel(_ctx, col));
                // Numeric columns get a second, separate FieldViewModel in AvailableMeasures, so
                // selecting a measure doesn't touch the instance in AvailableColumns.
                if (col.DataType == DataTypes.Numeric)
                    AvailableMeasures.Add(new FieldViewModel(_ctx, col));
            }

            // The Measures field is built from an extra numeric rowset column at index 0 with a
            // localized caption. It is the only field CanValueDrop accepts for the value slot.
            var measuresColumn = new RowsetSchemaColumn(0, "__dummyxl3measureshierarchy__", GetString("Measures"), DataTypes.Numeric);
            _measuresField = new FieldViewModel(_ctx, measuresColumn);
            _measuresField.IsFakeMeasureField = true;
            AvailableColumns.Add(_measuresField);

            CategoryDrop = new RelayCommand(o => OnCategoryDrop(o), o => CanCategoryDrop(o));
            AvailableItemsDrop = new RelayCommand(o => OnAvailableItemsDrop(o), _ => true);
            SeriesDrop = new RelayCommand(o => OnSeriesDrop(o), o => true);
            RowsDrop = new RelayCommand(o => OnRowsDrop(o), o => true);
            ColumnsDrop = new RelayCommand(o => OnColumnsDrop(o), o => true);
            AnimationDrop = new RelayCommand(o => OnAnimationDrop(o), o => true);
            ValueDrop = new RelayCommand(o => OnValueDrop(o), o => CanValueDrop(o as FieldViewModel));

            // Each slot is restored by matching the first saved hierarchy name on its axis. A null
            // Hierarchies list, or no matching column, leaves the slot null.
            CategoryField = AvailableColumns.FirstOrDefault(f => f.FieldName == Chart.CategoryAxis.Hierarchies?.FirstOrDefault());
            AnimationField = AvailableColumns.FirstOrDefault(f => f.FieldName == Chart.AnimationAxis.Hierarchies?.FirstOrDefault());
            RowsField = AvailableColumns.FirstOrDefault(f => f.FieldName == Chart.ChartAreaRowAxis.Hierarchies?.FirstOrDefault());
            ColumnsField = AvailableColumns.FirstOrDefault(f => f.FieldName == Chart.ChartAreaColumnAxis.Hierarchies?.FirstOrDefault());
            SeriesField = AvailableColumns.FirstOrDefault(f => f.FieldName == Chart.SeriesAxis.Hierarchies?.FirstOrDefault());
            ValueField = AvailableColumns.FirstOrDefault(f => f.FieldName == Chart.XYZHierarchy);

            // Restored fields leave the available list so they aren't shown twice. Removing a null
            // slot value finds nothing and changes nothing.
            AvailableColumns.Remove(CategoryField);
            AvailableColumns.Remove(AnimationField);
            AvailableColumns.Remove(RowsField);
            AvailableColumns.Remove(ColumnsField);
            AvailableColumns.Remove(SeriesField);
            AvailableColumns.Remove(ValueField);

            // When the value slot holds the Measures field, measure selections are not set from
            // Chart.MeasureColumns here.
            if (ValueField != _measuresField)
            {
                foreach (FieldViewModel m in AvailableMeasures)
                {
                    m.IsSelected = Chart.MeasureColumns.Any(c => c.FieldName.Value == m.FieldName);
                }
            }

            // This runs after AvailableMeasures is filled because the axis pickers are built from
            // that list.
            SetupXYZSelections();
            ValidateChart();
        }

        private void OnEditQuery()
        {
            var res = FormExtensions.ShowDialog<IQueryEditor>((frm) => frm.Query = Chart.Query);
            // Only a true dialog result rebuilds the fields. A false or null result keeps the
            // current setup.
            if (res == true)
            {
                SetupForQuery();
            }
        }

        private bool CanValueDrop(FieldViewModel fieldViewModel)
        {
            return fieldViewModel == _measuresField;
        }

        internal override void SetupXYZSelections()
        {
            if (AvailableMeasures == null)
            {
                return;
            }
            // Y uses the first measure column in both branches. XY charts take X and Z from the
            // second and third columns, while other charts take Z from the second. Example: a
            // non-XY chart with MeasureColumns [Sales, Cost] preselects Sales for Y and Cost for
            // Z.
            YAxisSelection = CreateAxisSelectionVM(0);
            if (Chart.IsXYChart)
            {
                XAxisSelection = CreateAxisSelectionVM(1);
                ZAxisSelection = CreateAxisSelectionVM(2);
            }
            else
            {
                ZAxisSelection = CreateAxisSelectionVM(1);
            }
        }

        private FakeMemberPickerViewModel CreateAxisSelectionVM(int index)
        {
            // Each picker lists every available measure by name and caption. It preselects the
            // measure column at index, or nothing when the chart has index or fewer measure
            // columns.
            return new FakeMemberPickerViewModel(
                Context,
                AvailableMeasures.Select(
                    m => new OlapNodeViewModel(_ctx, new FakeMemberNode(m.FieldName, m.Caption)
                    )),
                Chart.MeasureColumns.Count > index ? Chart.MeasureColumns[index].FieldName : null
            );
        }

        private void OnValueDrop(object o)
        {
            // Each drop handler places its slot change between the base class's begin and end
            // calls. This one also rebuilds the axis pickers after the value slot changes.
            OnBeginChangingProperties();

            ValueField = DropField(o as FieldViewModel, ValueField);

            SetupXYZSelections();

            OnEndChangingProperties();
        }

        private void OnAnimationDrop(object o)
        {
            OnBeginChangingProperties();

            AnimationField = DropField(o as FieldViewModel, AnimationField);

            OnEndChangingProperties();
        }

        private void OnColumnsDrop(object o)
        {
            OnBeginChangingProperties();
            ColumnsField = DropField(o as FieldViewModel, ColumnsField);
            OnEndChangingProperties();
        }

        private void OnRowsDrop(object o)
        {
            OnBeginChangingProperties();

            RowsField = DropField(o as FieldViewModel, RowsField);

            OnEndChangingProperties();
        }

        private void OnSeriesDrop(object o)
        {
            OnBeginChangingProperties();

            SeriesField = DropField(o as FieldViewModel, SeriesField);

            OnEndChangingProperties();
        }

        /// <summary>
        /// A field dragged back to the list is first cleared from whatever slot held it, because
        /// DropField gets no current field to put there. It is then added to AvailableColumns.
        /// </summary>
        private void OnAvailableItemsDrop(object o)
        {
            OnBeginChangingProperties();

            AvailableColumns.Add(DropField(o as FieldViewModel, null));

            OnEndChangingProperties();
        }

        /// <summary>
        /// The category slot accepts any dropped object.
        /// </summary>
        private bool CanCategoryDrop(object o)
        {
            return true;
        }

        /// <summary>
        /// Returns field so the caller can assign it to the target slot, after moving curField, the
        /// slot's previous occupant, to where field came from. Example: dragging A from the list
        /// onto rows holding B removes A and puts B back in the list. Dragging A from category onto
        /// rows holding B sets CategoryField to B, so the two slots swap.
        /// </summary>
        private FieldViewModel DropField(FieldViewModel field, FieldViewModel curField)
        {
            
            if (field != null)
            {
                if (AvailableColumns.Contains(field))
                {
                    AvailableColumns.Remove(field);
                    if (curField != null && !AvailableColumns.Contains(curField))
                    {
                        AvailableColumns.Add(curField);
                    }
                }
                if (RowsField == field)
                {
                    RowsField = curField;
                }
                if (ColumnsField == field)
                {
                    ColumnsField = curField;
                }
                if (AnimationField == field)
                {
                    AnimationField = curField;
                }
                if (CategoryField == field)
                {
                    CategoryField = curField;
                }
                if (SeriesField == field)
                {
                    SeriesField = curField;
                }
                // The value slot keeps only the Measures field. If the displaced field is anything
                // else, it goes back to the available list and the value slot is emptied.
                if (ValueField == field)
                {
                    if (curField == _measuresField)
                    {
                        ValueField = curField;
                    }
                    else
                    {
                        if (curField != null)
                        {
                            AvailableColumns.Add(curField);
                        }
                        ValueField = null;
                    }
                }
            }
            return field;
        }

        private void OnCategoryDrop(object o)
        {
            OnBeginChangingProperties();
            CategoryField = DropField(o as FieldViewModel, CategoryField);
            OnEndChangingProperties();
        }

        /// <summary>
        /// Each slot setter stores the field and writes a one-item Hierarchies list with its name
        /// to the matching chart axis, or null when the slot is cleared.
        /// </summary>
        public FieldViewModel CategoryField
        {
            get { return _categoryField; }
            set
            {
                if (value != CategoryField)
                {
                    _categoryField = value;
                    if (value == null)
                    {
                        Chart.CategoryAxis.Hierarchies = null;
                    }
                    else
                    {
                        Chart.CategoryAxis.Hierarchies = new List<string> { _categoryField.FieldName };
                    }
                    OnPropertyChanged(() => CategoryField);
                }
            }
        }

        public FieldViewModel SeriesField
        {
            get { return _seriesField; }
            set
            {
                if (value != SeriesField)
                {
                    _seriesField = value;
                    if (value == null)
                    {
                        Chart.SeriesAxis.Hierarchies = null;
                    }
                    else
                    {
                        Chart.SeriesAxis.Hierarchies = new List<string> { _seriesField.FieldName };
                    }
                    OnPropertyChanged(() => SeriesField);
                }
            }
        }

        public FieldViewModel RowsField
        {
            get { return _rowsField; }
            set
            {
                if (value != RowsField)
                {
                    _rowsField = value;
                    if (value == null)
                    {
                        Chart.ChartAreaRowAxis.Hierarchies = null;
                    }
                    else
                    {
                        Chart.ChartAreaRowAxis.Hierarchies = new List<string> { _rowsField.FieldName };
                    }
                    OnPropertyChanged(() => RowsField);
                }
            }
        }

        public FieldViewModel ValueField
        {
            get { return _valueField; }
            set
            {
                if (value != ValueField)
                {
                    _valueField = value;

                    // The value slot stores its field name in XYZHierarchy rather than an axis,
                    // and raises ShowXYZValues as well.
                    Chart.XYZHierarchy = value?.FieldName;
                    OnPropertyChanged(() => ValueField);
                    OnPropertyChanged(() => ShowXYZValues);
                }
            }
        }

        public FieldViewModel ColumnsField
        {
            get { return _columnsField; }
            set
            {
                if (value != ColumnsField)
                {
                    _columnsField = value;
                    if (value == null)
                    {
                        Chart.ChartAreaColumnAxis.Hierarchies = null;
                    }
                    else
                    {
                        Chart.ChartAreaColumnAxis.Hierarchies = new List<string> { _columnsField.FieldName };
                    }
                    OnPropertyChanged(() => ColumnsField);
                    // CanAutoWrap is raised as well, so bindings on it refresh whenever the
                    // columns slot changes.
                    OnPropertyChanged(() => CanAutoWrap);
                }
            }
        }

        public FieldViewModel AnimationField
        {
            get { return _animationField; }
            set
            {
                if (value != AnimationField)
                {
                    _animationField = value;
                    if (value == null)
                    {
                        Chart.AnimationAxis.Hierarchies = null;
                    }
                    else
                    {
                        Chart.AnimationAxis.Hierarchies = new List<string> { _animationField.FieldName };
                    }
                    OnPropertyChanged(() => AnimationField);
                }
            }
        }
        /// <summary>
        /// When the chart can't have series, cube charts use the base handling and table charts
        /// simply clear the series slot.
        /// </summary>
        protected override void FixupUsedAxes()
        {
            if (!this.CanHaveSeries)
            {
                if (Chart.DataSourceType == DataSourceTypes.Cube)
                {
                    base.FixupUsedAxes();
                }
                else
                {
                    this.SeriesField = null;
                }
            }

        }

        public System.Collections.ObjectModel.ObservableCollection<FieldViewModel> AvailableColumns { get; private set; }
        public System.Collections.ObjectModel.ObservableCollection<FieldViewModel> AvailableMeasures { get; private set; }

        public ICommand CategoryDrop { get; set; }
        public ICommand SeriesDrop { get; set; }
        public ICommand RowsDrop { get; set; }
        public ICommand ColumnsDrop { get; set; }
        public ICommand AnimationDrop { get; set; }
        public ICommand ValueDrop { get; set; }
        public ICommand EditQuery { get; set; }
        public ICommand AvailableItemsDrop { get; set; }

        /// <summary>
        /// Recreated by every SetupForQuery. Reference comparisons against it decide what the value
        /// slot accepts and whether measure selections are restored.
        /// </summary>
        private FieldViewModel _measuresField;
        private FieldViewModel _categoryField;
        private FieldViewModel _seriesField;
        private FieldViewModel _rowsField;
        private FieldViewModel _valueField;
        private FieldViewModel _columnsField;
        private FieldViewModel _animationField;
        public bool UsingMeasures
        {
            // True whenever the Measures field is absent from the available list, which here means
            // a slot holds it.
            get { return !AvailableColumns.Contains(_measuresField); }
        }

        public void UpdateMeasures()
        {
            // Replaces the chart's measure columns with the selected AvailableMeasures in list
            // order, each summed. Example: selecting Sales and Cost writes two MeasureColumns,
            // Sales then Cost, both with AggregateTypes.Sum.
            Chart.MeasureColumns.Clear();

            Chart.MeasureColumns.AddRange(
                AvailableMeasures
                .Where(me => me.IsSelected)
                .Select(me => new MeasureColumn(me.FieldName, AggregateTypes.Sum))
            );
        }
    }
}
