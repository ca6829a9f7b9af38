/*
 * Edits one workbook parameter (a Variable) against a Connection, keeping its primary Value and
 * secondary Value2 in step with several input routes: free text in StringValue, a workbook
 * dimension slicer chosen in SelectedSlicer, a lazily built value slicer, member pickers for a
 * hierarchy or table column, and the server's current values. Assigning Variable wraps both values
 * in range view models and reloads metadata from DataEngine, which decides the selection type,
 * multiline mode and the matching workbook slicers. Most routes clear the competing inputs, then
 * OnSelectionChanged copies Value into each dependent variable's Value2 and raises
 * SelectionChanged. Captions are derived on demand from the stored values.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Data.Relational;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels;
using static TalmeVio.Data.Relational.Parameter;

namespace TalmeVio.ViewModel.ReportDefinition
{
    /// <summary>
    /// Workbook parameter view model
    /// </summary>
    public class VariableViewModel : ListItemViewModelBase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public VariableViewModel() // Entry point needs default constructor
        {
            // No Variable is assigned by this constructor, so no metadata is loaded and only the
            // commands and StringValue are built by Init.
            Init();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public VariableViewModel(ApplicationContext ctx)
            : base(ctx, null)
        {
            // The base receives a null name; a Variable must be assigned later before members such
            // as Include or Comparison are read, since their getters dereference Variable.
            Init();
        }
        public VariableViewModel(ApplicationContext ctx, Connection conn, Variable v)
            : base(ctx, v.Name)
        {
            // Connection must be set before Variable, because the Variable setter calls
            // UpdateFromMetadata, which queries DataEngine with Connection; Init runs last so
            // StringValue is seeded with v.Value.
            Connection = conn;
            Variable = v;
            Init();
        }

        private void Init()
        {
            // Init resets UseUniqueNames to false after the Variable setter has run, so pickers
            // return captions unless a caller sets it afterwards.
            UseUniqueNames = false;
            // Both pick commands share CanPickMembers; the first writes the picked members into
            // Value, the second into Value2.
            PickMembers = new RelayCommand(_ => OnPickMembers(), _ => CanPickMembers);
            PickMembers2 = new RelayCommand(_ => OnPickMembers2(), _ => CanPickMembers);
            // Non-null free-text entries are routed through OnStringValue; StringValue is created
            // once here and is not rebuilt when Variable is reassigned later.
            StringValue = new StringRangeViewModel(_ctx, Variable?.Value, false, v =>OnStringValue(v), false);

        }

        /// <summary>
        /// Method exists to make sure that if the user invokes OK, that any values they have selected are captured as a selection
        /// Because the variable selects an item in order to preview results, this may still be null
        /// 
        /// This is a HACK - it makes a lot of assumptions about how this view model is to be used.  It needs to be refactored later.
        /// </summary>
        public void AcceptSlicerPicks()
        {
            // Value slicers are only used for hierarchies in multiline mode
            if (IsHierarchy && Multiline)
            {
                // Uses the field rather than ValueSlicer so that no slicer is created just to
                // accept picks; if none was ever built, nothing happens.
                _valueSlicer?.AcceptPicks();
            }
        }

        /// <summary>
        /// Free text wins over other inputs: the value is read back from StringValue rather than
        /// taken from the callback argument, the workbook slicer choice and value-slicer picks are
        /// cleared, and dependents are updated. A null argument is ignored, so clearing the text
        /// does not clear Variable.Value.
        /// </summary>
        void OnStringValue(IVariable v)
        {
            if (v != null)
            {
                Variable.Value = (IVariable)StringValue.GetVariable();
                SelectedSlicer = null; // Clear the slicer selection, to use the value instead
                ClearSelectedMembers();
                OnSelectionChanged();
            }
        }

        public event EventHandler SelectionChanged;

        /// <summary>
        /// Pushes this variable's primary Value into each dependent's Value2 before notifying
        /// listeners, so SelectionChanged handlers see dependents already updated;
        /// DependentVariables may be null when nothing depends on this variable.
        /// </summary>
        private void OnSelectionChanged()
        {
            if (DependentVariables != null)
            {
                foreach (var w in DependentVariables)
                {
                    w.SetDependentValue(Variable.Value);
                }
            }

            SelectionChanged?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Receives the controlling variable's value as Value2 and, only if this variable's value
        /// slicer already exists, refreshes it so its members reflect the new dependency; the
        /// slicer is not created here.
        /// </summary>
        private void SetDependentValue(IVariable value)
        {
            Variable.Value2 = value;

            if (_valueSlicer != null)
            {
                _valueSlicer.RefreshSlicer(true, false);
            }
        }

        public override void AcceptEdit()
        {
            base.AcceptEdit();
        }

        internal Connection Connection { get; set; }
        internal RelationalConnection RelationalConnection { get; set; }
        /// <summary>
        /// Backed by the base EditingObject. The setter rebuilds Range and Range2 around Value and
        /// Value2, so edits in either range write straight back into the variable and refresh the
        /// matching caption.
        /// </summary>
        public Variable Variable
        {
            get => EditingObject as Variable;
            set
            {
                EditingObject = value;
                Range = new RangeViewModel(Context, Variable?.Value, false, v =>
                {
                    Variable.Value = v;
                    OnPropertyChanged("ValueCaption");
                }, false);

                Range2 = new RangeViewModel(Context, Variable?.Value2, false, v =>
                {
                    Variable.Value2 = v;
                    OnPropertyChanged("ValueCaption2");
                }, false);
                // Name is copied before UpdateFromMetadata, which looks up the parameter
                // description by Name.
                Name = value.Name;
                UpdateFromMetadata();
                // IsOverride starts true only when the variable already has a defined value.
                IsOverride = Variable?.ValueDefined == true;

                // A null property name signals that every property changed, so all bindings
                // refresh after the reload.
                OnPropertyChanged(null);
            }
        }

        // Control what fields are visible depending on the value selection type
        public bool IsSlicerBased => _valueSelectionType != 0;
        /// <summary>
        /// A selection type of zero means free text; any other value makes the parameter
        /// slicer-based, which is what allows ValueSlicer to be created.
        /// </summary>
        public bool IsFreeText => _valueSelectionType == 0;
        public bool IsList => _valueSelectionType == ValueSelectionTypes.ListItem;
        public bool IsDateRange => _valueSelectionType == ValueSelectionTypes.DateRange;
        public bool IsHierarchy => _valueSelectionType == ValueSelectionTypes.Hierarchy;
        /// <summary>
        /// Replaced with a new empty collection on each metadata reload.
        /// </summary>
        public ObservableCollection<ListItemViewModelBase> ValueList { get; private set; }

        /// <summary>
        /// Call when the current selection changes
        /// </summary>
        protected override void OnNameChanged()
        {
            // Metadata is only reloaded when a Connection exists, since UpdateFromMetadata queries
            // DataEngine with it.
            if (Connection != null)
            {
                UpdateFromMetadata();
            }
        }


        /// <summary>
        /// The foreign dependent variables.  For example, if there are start and end date parameters
        /// the settings of the end parameter will be dependent on the selected value of the start parameter
        /// </summary>
        public IEnumerable<VariableViewModel> DependentVariables { get; set; }

        /// <summary>
        /// Name of other variable for getting range in range mode
        /// </summary>
        public string RelatedVariableName {get; private set; }

        /// <summary>
        /// Name of the variable on which this variable depends
        /// </summary>
        public string DependsOnVariableName { get; private set; }
        /// <summary>
        /// The associated database variable
        /// </summary>
        public Variable RelatedVariable { get; set; }

        private bool _isVisible;
        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (IsVisible != value)
                {
                    _isVisible = value;
                    OnPropertyChanged("IsVisible");
                }
            }
        }


        /// <summary>
        /// Populate the current comparison and values from the server
        /// </summary>
        internal void PopulateCurrentValues()
        {
            var values = DataEngine.GetVariableCurrentValues(Connection, Name);
            // Only the first entry returned is used: its operator becomes Comparison, its Value
            // fills the primary side and its Value2 the secondary side through SetValues, each
            // converted to a string first. With no entries nothing changes.
            if (values.Count > 0)
            {
                var pc = values[0];
                Comparison = pc.Operator;
                if (pc.Value != null)
                {
                    SetValues(new[] { pc.Value.ToString() }, true);
                }
                if (pc.Value2 != null)
                {
                    SetValues(new[] { pc.Value2.ToString() }, false);
                }
            }
        }

      

        /// <summary>
        /// Reloads the parameter description from DataEngine by Name and derives flags, data type,
        /// selection mode and the matching workbook slicers from it. Needs Variable, Range and
        /// Range2 to be set, which the Variable setter ensures by building the ranges first. Does
        /// nothing when Name is null or empty.
        /// </summary>
        private void UpdateFromMetadata()
        {
            if (!Name.IsNullOrEmpty())
            {
                var desc = DataEngine.GetVariable(Connection, Name);

                Mandatory = TalmeVio.Data.DataEngine.SchemaStringToBool(desc["MANDATORY"]);
                Multiline = TalmeVio.Data.DataEngine.SchemaStringToBool(desc["MULTILINE"]);
                Hierarchy = desc["HIERARCHY_UNIQUE_NAME"];
                // DATA_TYPE is parsed as an integer and cast to DataTypes; it decides in SetValues
                // whether picked values are stored as numbers.
                DataType = (DataTypes)int.Parse(desc["DATA_TYPE"]);

                // Column is only set when both table and column names are present and non-empty;
                // otherwise it keeps its previous value, and CanPickMembers depends on it.
                if (desc.TryGetValue("TABLE_NAME", out var tableName) &&
                    !string.IsNullOrEmpty(tableName) &&
                    desc.TryGetValue("COLUMN_NAME", out var columnName) &&
                    !string.IsNullOrEmpty(columnName))
                {
                    Column = new TableColumn(desc["TABLE_NAME"], desc["COLUMN_NAME"]);
                }

                if (desc.ContainsKey("VALUE_QUERY"))
                {
                    // The selection type is read only when a value query is described; otherwise
                    // _valueSelectionType is left unchanged, which is zero (free text) for a fresh
                    // instance.
                    _valueSelectionType = (ValueSelectionTypes)int.Parse(desc["VALUE_SELCTIONTYPE"], CultureInfo.InvariantCulture);
                }

                if (desc.ContainsKey("CAPTION"))
                {
                    // An empty caption falls back to Name; if the CAPTION key is absent, Caption
                    // is not touched.
                    Caption = desc["CAPTION"];
                    if (string.IsNullOrEmpty(Caption))
                    {
                        Caption = Name;
                    }
                }

                if (desc.ContainsKey("RELATED_VARIABLE"))
                {
                    RelatedVariableName = desc["RELATED_VARIABLE"];
                }

                if (desc.ContainsKey("DEPENDSON_VARIABLE"))
                {
                    DependsOnVariableName = desc["DEPENDSON_VARIABLE"];
                }

                ValueList = new ObservableCollection<ListItemViewModelBase>();

                if (desc.ContainsKey("VALUE_QUERY"))
                {
                    _valueQuery = desc["VALUE_QUERY"];
                }

                // Single-line parameters allow one selection per range; multiline ones allow
                // several.
                Range.IsSingleSelect = Range2.IsSingleSelect = !Multiline;

                // Create a slicer based upon this parameter
                // Get the right slicer type here

                Slicers = new ObservableCollection<DimensionSlicerViewModel>();
                ICaptionProvider captionProvider = ServiceProvider.Current.GetInstance<ICaptionProvider>();

                DimensionSlicer ds = null;
                // If the variable's value already refers to a workbook slicer, that slicer is
                // reselected below.
                if (Variable.Value is DimensionSlicerVariable slicerVariable)
                {
                    ds = slicerVariable.Slicer;
                }

                // Only workbook slicers fed by a data source and bound to this parameter's name
                // are offered.
                foreach (DimensionSlicer slicer in Workbook.AllDimensionSlicers.Where(_ => _.DataSourceType == DataSourceTypes.DataSource && _.PivotDBField == Variable.Name))
                {
                    var dsvm = new DimensionSlicerViewModel(_ctx, slicer);
                    Slicers.Add(dsvm);
                    if (slicer == ds)
                    {
                        // Going through the SelectedSlicer setter here, when the selection
                        // changes, replaces Variable.Value with a new slicer-backed value, clears
                        // value-slicer picks (which may build the value slicer via ValueSlicer)
                        // and notifies dependents, even during a metadata reload.
                        SelectedSlicer = dsvm;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the ValueSlicer property, so for a slicer-based parameter this creates the value
        /// slicer if needed before clearing both the slicer's selected members and the view model's
        /// picks; for free-text parameters it does nothing.
        /// </summary>
        private void ClearSelectedMembers()
        {
            if (ValueSlicer != null)
            {
                ValueSlicer.Slicer.ClearMembersSelected();
                ValueSlicer.ClearPicks();
            }
        }

        public ObservableCollection<DimensionSlicerViewModel> Slicers { get; private set; }

        private DimensionSlicerViewModel _selectedSlicer;
        /// <summary>
        /// Choosing a workbook slicer makes the variable follow that slicer: a multi-select slicer
        /// yields an array-valued variable, otherwise a single string. Free text and value-slicer
        /// picks are then cleared and dependents updated. Setting null only forgets the choice and
        /// leaves Variable.Value as it is.
        /// </summary>
        public DimensionSlicerViewModel SelectedSlicer
        {
            get => _selectedSlicer;
            set
            {
                if (SelectedSlicer != value)
                {
                    _selectedSlicer = value;
                    if (value != null)
                    {
                        if (_selectedSlicer.IsMultiSelect)
                        {
                            Variable.Value = new DimensionSlicerStringArrayVariable(Workbook, value.Slicer);
                        }
                        else
                        {
                            Variable.Value = new DimensionSlicerStringVariable(Workbook, value.Slicer);
                        }

                        StringValue?.SetRange(null);
                        ClearSelectedMembers();

                        OnSelectionChanged();
                    }

                    OnPropertyChanged("SelectedSlicer");
                }
            }
        }

        /// <summary>
        /// Maps the value slicer's selected members onto the variable. Multiline parameters always
        /// take the full selection as a string array, even when it is empty. Single-line parameters
        /// ignore an empty selection; a date range with two or more picks splits the first two
        /// between this variable and RelatedVariable, and anything else keeps only the first
        /// member.
        /// </summary>
        private void ValueSlicer_SelectedItemsChanged(object sender, EventArgs e)
        {
            if (Multiline)
            {
                // A multiline parameter has a string array - no range combo is displayed in this case
                Variable.Value = new StringArrayVariable(ValueSlicer.Slicer.MembersSelected.ToArray());
            }
            else
            {
                // A single line has a string value or a range - the user can select a saved range from the UI
                if (ValueSlicer.Slicer.MembersSelected.Any())
                {
                    if (IsDateRange && ValueSlicer.Slicer.MembersSelected.Count > 1)
                    {
                        // Members are OLE Automation date serial numbers in text form, parsed as
                        // doubles with the current culture; RelatedVariable must be set to receive
                        // the second one.
                        Variable.Value = new DateTimeVariable(DateTime.FromOADate(double.Parse(ValueSlicer.Slicer.MembersSelected[0])));
                        RelatedVariable.Value = new DateTimeVariable(DateTime.FromOADate(double.Parse(ValueSlicer.Slicer.MembersSelected[1])));
                    }
                    else
                    {
                        Variable.Value = new StringVariable(ValueSlicer.Slicer.MembersSelected.First());
                    }
                }
            }

            // Competing inputs are cleared and dependents notified only when something is
            // selected, so an emptied multiline selection updates the value without notifying
            // anyone.
            if (ValueSlicer.Slicer.MembersSelected.Any())
            {
                SelectedSlicer = null; // Clear the slicer selection, to use the value instead
                StringValue.SetRange(null);
                OnSelectionChanged();
            }
        }

        /// <summary>
        /// Builds a standalone slicer over this parameter, attached to a new report on Connection,
        /// so members can be browsed without a workbook slicer. The change handler is attached
        /// before the first refresh, and the slicer type is set between view model creation and
        /// refresh; date ranges keep the slicer's default type.
        /// </summary>
        private void CreateValueSlicer()
        {
            if (IsSlicerBased)
            {
                var ds = new DimensionSlicer();
                ds.Report = new Report() { Connection = Connection };
                ds.PivotDBField = Variable.Name;
                ds.DataSourceType = DataSourceTypes.DataSource;
                ds.TreeCheckboxesRelated = false;
                ds.MultiSelect = Multiline;

                _valueSlicer = new DimensionSlicerViewModel(_ctx, ds);
                _valueSlicer.SelectedItemsChanged += ValueSlicer_SelectedItemsChanged;
                _valueSlicer.SetupDefaultFormats();

                // This slicer type determines whether we are using a cube - bad naming convention
                switch (_valueSelectionType)
                {
                    case ValueSelectionTypes.ListItem:
                        ds.SlicerType = DimensionSlicer.DimensionSlicerType.Scalar;
                        break;
                    case ValueSelectionTypes.Hierarchy:
                        ds.SlicerType = DimensionSlicer.DimensionSlicerType.MemberSelector;
                        break;
                }

                _valueSlicer.RefreshSlicer(false, false);
            }
        }

        private DimensionSlicerViewModel _valueSlicer;

        public DimensionSlicerViewModel ValueSlicer
        {
            get
            {
                // Created on first access; for free-text parameters CreateValueSlicer builds
                // nothing, so null is returned and creation is attempted again on every later
                // access.
                if (_valueSlicer == null)
                {
                    CreateValueSlicer();
                }
                return _valueSlicer;
            }
        }

        private bool _mandatory;
        public bool Mandatory
        {
            get => _mandatory;
            set
            {
                if (Mandatory != value)
                {
                    _mandatory = value;
                    OnPropertyChanged("Mandatory");
                }
            }
        }

        private bool _multiline;
        public bool Multiline
        {
            get => _multiline;
            set
            {
                if (Multiline != value)
                {
                    _multiline = value;
                    OnPropertyChanged("Multiline");
                }
            }
        }

        public bool Include
        {
            // Read straight from the variable; the setter stores a new BoolVariable rather than
            // changing the existing one.
            get => Variable.Include.Value;
            set
            {
                if (Include != value)
                {
                    Variable.Include = new BoolVariable(value);
                    OnPropertyChanged("Include");
                }
            }
        }

        public ComparisonOperators Comparison
        {
            get => Variable.Comparison.Value;
            set
            {
                // The setter stores a new ComparisonOperatorVariable and also notifies IsBetween,
                // which is derived from Comparison.
                if (Comparison != value)
                {
                    Variable.Comparison = new ComparisonOperatorVariable(value);
                    OnPropertyChanged("Comparison");
                    OnPropertyChanged("IsBetween");
                }
            }
        }

        public bool IsBetween
        {
            get => Comparison == ComparisonOperators.Between || Comparison == ComparisonOperators.NotBetween;
        }

        private RangeViewModel _range;
        public RangeViewModel Range
        {
            get => _range;
            set
            {
                // Replacing a range also refreshes ValueCaption, which is derived from the
                // variable value rather than from the range itself.
                if (Range != value)
                {
                    _range = value;
                    OnPropertyChanged("Range");
                    OnPropertyChanged("ValueCaption");
                }
            }
        }

        private RangeViewModel _range2;
        public RangeViewModel Range2
        {
            get => _range2;
            set
            {
                if (Range2 != value)
                {
                    _range2 = value;
                    OnPropertyChanged("Range2");
                    OnPropertyChanged("ValueCaption2");
                }
            }
        }

        public string Hierarchy { get; private set; }
        public TableColumn Column { get; private set; }
        public DataTypes DataType { get; private set; }
        public bool UseUniqueNames { get; set; }
        /// <summary>
        /// Hierarchy takes precedence over Column in OnPickMembers when both are set.
        /// </summary>
        public bool CanPickMembers => Hierarchy != null || Column != null;
        public ICommand PickMembers { get; private set; }
        public ICommand PickMembers2 { get; private set; }

        void OnPickMembers()
        {
            OnPickMembers(true);
        }
        void OnPickMembers2()
        {
            OnPickMembers(false);
        }

        public StringRangeViewModel StringValue { get; private set; }

        /// <summary>
        /// primary selects whether the picked members go to Value (true) or Value2 (false).
        /// </summary>
        void OnPickMembers(bool primary)
        {
            if (Hierarchy != null)
            {
                OnPickHierarchyMembers(primary);
            }
            else if (Column != null)
            {
                OnPickColumnMembers(primary);
            }
        }

        void OnPickHierarchyMembers(bool primary)
        {
            // A fresh report is built from Connection for each pick and not kept, so the editor
            // works on its own member set rather than on a workbook report.
            var rep = DataEngine.BuildReport(Connection, false);
            var memsel = rep.FindDimension(Hierarchy);
            // The editor needs at least one member set; an empty one is added if the dimension has
            // none, and only the first is edited.
            if (memsel.MemberSets.Count == 0)
            {
                memsel.MemberSets.Add(new MemberSet());
            }

            var memset = memsel.MemberSets[0];

            var allMemberSets = new ObservableCollection<MemberSetViewModel>();
            var membersVm = new MemberSetViewModel(Context, memset, allMemberSets, rep, memsel, null);
            allMemberSets.Add(membersVm);

            FormExtensions.ShowDialog<IMemberSetEditor>(f =>
            {
                f.MemberSetViewModel = membersVm;
                f.Dimension = memsel;
                f.Report = rep;
                f.HideSlicerSelection = true;
                f.HideExcelRangeSelection = true;
                f.MemberSelectionsOnly = true;
                f.AllowMicroCharts = false;
                // Single-line parameters are limited to single members.
                f.SingleMembersOnly = !Multiline;
            }, f =>
            {
                // A mandatory parameter with no selection shows a localized message and keeps its
                // previous value; otherwise selections become unique names or captions per
                // UseUniqueNames, and an empty selection stores an empty array.
                if (Mandatory && memsel.MemberSelections.Count == 0)
                {
                        FormExtensions.MessageBox(string.Format(this.GetString("variableMandatory"), Name));
                }
                else
                {
                    var members = memsel.MemberSelections.Select(s => UseUniqueNames ? s.Item.UniqueName : s.Item.Caption);
                    SetValues(members, primary);
                }
            });
        }

        void OnPickColumnMembers(bool primary)
        {
            ITableQuery query;

            bool useLocalQuery = false;
            // The tabular report path is used when either connection supports relational queries,
            // tested by masking the Relational flag out of the usable query types; otherwise a SQL
            // column query over the table is built.
            if ((Connection != null && (DataEngine.GetUsableQueryTypes(Connection) & QueryTypes.Relational) == QueryTypes.Relational) ||
                (RelationalConnection != null && (DataEngine.GetUsableQueryTypes(RelationalConnection) & QueryTypes.Relational) == QueryTypes.Relational))
            {
                useLocalQuery = true;
            }

            if (useLocalQuery)
            {
                var tabRep = new TabularReport() { Connection = Connection, RelationalConnection = RelationalConnection };
                tabRep.SelectColumns.Add(Column);

                query = tabRep;
            }
            else
            {
                var query2 = new ColumnQuery(new TableQuery(new SqlQuery() { Connection = Connection, RelationalConnection = RelationalConnection }, Column.TableName), Column.ColumnName);
                query = query2;
            }

            FormExtensions.ShowDialog<IListPicker>(f => f.Init(query), f =>
            {
                // The list picker yields one value. A missing value on a mandatory parameter shows
                // the message, on an optional one nothing changes, and any other value is stored
                // as a one-element array.
                object v = f.SelectedValue;

                if (Mandatory && v == null)
                {
                    FormExtensions.MessageBox(string.Format(this.GetString("variableMandatory"), Name));
                }
                else if (v != null)
                {
                    var s = new [] { v.ToString() };
                    SetValues(s, primary);
                }
            });
        }

        public void ClearValue()
        {
            // Resets both sides and turns off UseCurrentDatabaseValue; since the backing variable
            // is changed directly instead of through the setters, each affected property is
            // notified by hand. Dependents are not notified.
            Range.SetRange(null);
            Range2.SetRange(null);
            Variable.Value = null;
            Variable.Value2 = null;
            Variable.UseCurrentDatabaseValue = false;
            OnPropertyChanged("Range");
            OnPropertyChanged("Range2");
            OnPropertyChanged("ValueCaption");
            OnPropertyChanged("ValueCaption2");
            OnPropertyChanged("UseCurrentDatabaseValue");
        }

        /// <summary>
        /// Chooses the stored type: strings if any value is a member unique name on Connection or
        /// the parameter is not numeric, otherwise doubles. Numeric parsing is culture-invariant
        /// and drops unparseable entries, so for a numeric parameter where none is a unique name,
        /// {"1,234.5", "abc", "7"} becomes {1234.5, 7}. Empty input yields an empty array.
        /// </summary>
        public void SetValues(IEnumerable<string> values, bool primary)
        {
            IVariable v;
            if (values.Any(str => DataEngine.IsMemberUniqueName(Connection, str)))
            {
                v = new StringArrayVariable(values.ToArray());
            }
            else if (DataType != DataTypes.Numeric)
            {
                v = new StringArrayVariable(values.ToArray());
            }
            else
            {
                v = new DoubleArrayVariable(values.Where(m => double.TryParse(m, NumberStyles.Any, CultureInfo.InvariantCulture, out double _)).Select(m => double.Parse(m, NumberStyles.Any, CultureInfo.InvariantCulture)).ToArray());
            }

            if (primary)
            {
                // Clearing the range first means a picked list replaces any cell-range value on
                // that side; SelectionChanged is not raised here.
                Range.SetRange(null);
                Variable.Value = v;
                OnPropertyChanged("Range");
                OnPropertyChanged("ValueCaption");
            }
            else
            {
                Range2.SetRange(null);
                Variable.Value2 = v;
                OnPropertyChanged("Range2");
                OnPropertyChanged("ValueCaption2");
            }
        }

        /// <summary>
        /// Returns null for range or unset values; an empty array shows the localized empty
        /// caption, otherwise the values are joined with commas, so {1, 2} gives "1, 2".
        /// </summary>
        string GetMembersCaption(bool primary)
        {
            if (IsRangeVariable(primary))
            {
                return null;
            }
            var vValues = primary ? Variable.ValueArray : Variable.Value2Array;

            if (vValues.Length == 0)
            {
                return this.GetString("slicerEmptyCaption");
            }

            return vValues.OfType<object>().Select(v => v.ToString()).Join(", ");
        }

        string GetRangeCaption(bool primary)
        {
            // Returns the address of the range the value refers to, or null when the value is not
            // a range variable or has no range.
            var vValue = primary ? Variable.Value as TalmeVio.Model.IRangeVariable : Variable.Value2 as TalmeVio.Model.IRangeVariable;
            return vValue?.Range?.GetAddress();
        }

        /// <summary>
        /// An unset value counts as a range variable, so its caption comes from GetRangeCaption and
        /// is null.
        /// </summary>
        bool IsRangeVariable(bool primary)
        {
            if (primary)
            {
                return Variable?.Value == null || Variable.Value is TalmeVio.Model.IRangeVariable;
            }

            return Variable?.Value2 == null || Variable.Value2 is TalmeVio.Model.IRangeVariable;
        }

        string GetValueCaption(bool primary)
        {
            if (IsRangeVariable(primary))
            {
                return GetRangeCaption(primary);
            }
            else
            {
                return GetMembersCaption(primary);
            }
        }

        public string ValueCaption => GetValueCaption(true);
        public string ValueCaption2 => GetValueCaption(false);

        public bool UseCurrentDatabaseValue
        {
            // Turning this on immediately loads the current operator and values from the server;
            // turning it off keeps whatever values were loaded.
            get => Variable.UseCurrentDatabaseValue;
            set
            {
                if (value != UseCurrentDatabaseValue)
                {
                    Variable.UseCurrentDatabaseValue = value;
                    OnPropertyChanged("UseCurrentDatabaseValue");
                    if (Variable.UseCurrentDatabaseValue == true)
                    {
                        PopulateCurrentValues();
                    }
                }
            }
        }

        private bool _isOverride;
        public bool IsOverride
        {
            get => _isOverride;
            set
            {
                if (IsOverride != value)
                {
                    _isOverride = value;
                    OnPropertyChanged("IsOverride");
                }
            }
        }

        private bool _isOverriden;
        public bool IsOverriden
        {
            get => _isOverriden;
            set
            {
                if (IsOverriden != value)
                {
                    _isOverriden = value;
                    OnPropertyChanged("IsOverriden");
                }
            }
        }

        /// <summary>
        /// Zero means free text; read from VALUE_SELCTIONTYPE in UpdateFromMetadata.
        /// </summary>
        private TalmeVio.Data.Relational.Parameter.ValueSelectionTypes _valueSelectionType;
        private string _valueQuery;
    }
}
