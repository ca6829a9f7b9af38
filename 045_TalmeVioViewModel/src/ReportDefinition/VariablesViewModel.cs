using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using TalmeVio.Core;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.ViewModel.ReportDefinition
{
    /// <summary>
    /// This class provides an overview of a Connections variables, including the overriden variables on a particular report, in a read-only manner.
    /// Report clones have writable collections, and are not represented by this class. 
    /// </summary>
    public class VariablesOverviewViewModel : ViewModelBase
    {
        #region Private Fields

        private VariablesViewModel _connectionVariables;
        private VariablesViewModel _reportVariables;
        private bool _useUniqueNames;

        #endregion Private Fields

        #region Public Constructors

        public VariablesOverviewViewModel() : base() { }

        public VariablesOverviewViewModel(ApplicationContext ctx) : base(ctx) { }

        /// <summary>
        /// Construct this viewmodel using a connections variables. No reportvariables are included.
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="conn"></param>
        public VariablesOverviewViewModel(ApplicationContext ctx, Connection conn) : this(ctx)
        {
            // UseUniqueNames still holds its default here, because the field is set only through
            // the property later on. Setting it afterwards pushes the value to both child
            // collections.
            ConnectionVariables = new VariablesViewModel(ctx, conn, conn.Variables, true) { UseUniqueNames = UseUniqueNames };
            // This is a placeholder with no Variables collection, so the null checks in BeginEdit,
            // AcceptEdit and CancelEdit skip it. Its zero-height row keeps it out of the layout.
            ReportVariables = new VariablesViewModel() { UseUniqueNames = UseUniqueNames, IsVisible = false };
        }

        /// <summary>
        /// Construct this viewmodel using a reports variables. Connection variables (for which the report variables are overrides) are shown as read-only.
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="report"></param>
        public VariablesOverviewViewModel(ApplicationContext ctx, Report report) : this(ctx)
        {
            ConnectionVariables = new VariablesViewModel(ctx, report.Connection, report.Connection.Variables, true) { UseUniqueNames = UseUniqueNames, IsReadOnly = true };
            ReportVariables = new VariablesViewModel(ctx, report.Connection, report.Variables, false) { UseUniqueNames = UseUniqueNames };

            #region Watch for override changes
            // The subscription is made before the initial SetupOverride pass, so any IsOverride
            // change from then on keeps the connection variables' IsOverriden in sync.
            ReportVariables.VariablePropertyChanged += ReportVariables_VariablePropertyChanged;
            #endregion


            // This runs once for existing variables, because the VariablePropertyChanged handler
            // only reacts to later IsOverride changes.
            foreach (VariableViewModel vvm in ReportVariables.Variables.ToList())
            {
                SetupOverride(vvm);
            }
        }

        #endregion Public Constructors

        #region Private Methods

        private void ReportVariables_VariablePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(VariableViewModel.IsOverride))
            {
                VariableViewModel vvm = (VariableViewModel)sender;
                SetupOverride(vvm);
            }
        }

        private void SetupOverride(VariableViewModel changedVar)
        {
            VariableViewModel match = ConnectionVariables.Variables.FirstOrDefault(v => v.Name == changedVar.Name);
            if (match != null)
            {
                // A connection variable is marked as overridden only while a report variable with
                // the same Name is flagged IsOverride. Names with no match on the connection are
                // ignored.
                match.IsOverriden = changedVar.IsOverride;
            }
        }

        #endregion Private Methods

        #region Public Properties



        public VariablesViewModel ConnectionVariables
        {
            get => _connectionVariables;
            set { if (value != ConnectionVariables) { _connectionVariables = value; OnPropertyChanged(nameof(ConnectionVariables)); } }
        }

        public VariablesViewModel ReportVariables
        {
            get => _reportVariables;
            set { if (value != ReportVariables) { _reportVariables = value; OnPropertyChanged(nameof(ReportVariables)); } }
        }

        /// <summary>
        /// Height attribute of the gridrow in the EditEventDataView where the ConnectionVariables display is placed.
        /// </summary>
        public GridLength ConnectionVariablesHeight { get { return GetHeight(ConnectionVariables); } }

        /// <summary>
        /// Height attribute of the gridrow in the EditEventDataView where the ReportVariables display is placed.
        /// </summary>
        public GridLength ReportVariablesHeight { get { return GetHeight(ReportVariables); } }

        private static GridLength GetHeight(VariablesViewModel vm)
        {
            // A hidden collection gets a zero-height row, and a visible one shares the remaining
            // space as one star.
            if (!vm.IsVisible) return new GridLength(0);
            return new GridLength(1, GridUnitType.Star);
        }

        /// <summary>
        /// Will either show long names (Connection qualified) in the display, or just Variable.Name. This Overview takes ownership of the sub VariablesViewModels
        /// </summary>
        public bool UseUniqueNames
        {
            get => _useUniqueNames;
            set
            {
                if (UseUniqueNames != value)
                {
                    // ConnectionVariables and ReportVariables must be set before this runs. The
                    // constructors without a connection or report leave them null, so setting this
                    // property there throws.
                    ConnectionVariables.UseUniqueNames = ReportVariables.UseUniqueNames = _useUniqueNames = value;
                    OnPropertyChanged(nameof(UseUniqueNames));
                }
            }
        }

        #endregion Public Properties

        #region Public Methods

        public override void BeginEdit()
        {
            if (ConnectionVariables?.Variables != null) ConnectionVariables.BeginEdit();
            if (ReportVariables?.Variables != null) ReportVariables.BeginEdit();

            base.BeginEdit();
        }

        public override void AcceptEdit()
        {            
            //Clear any report variable values that aren't selected as overrides before saving            
            foreach (VariableViewModel vvm in ReportVariables?.Variables?.Where(v => !v.IsOverride).ToList() ?? new List<VariableViewModel>() )
            {
                vvm.ClearValue();
            }
            
            if (ConnectionVariables?.Variables != null) ConnectionVariables.AcceptEdit();
            if (ReportVariables?.Variables != null) ReportVariables.AcceptEdit();

            base.AcceptEdit();
        }

        public override void CancelEdit()
        {
            if (ConnectionVariables?.Variables != null) ConnectionVariables.CancelEdit();
            if (ReportVariables?.Variables != null) ReportVariables.CancelEdit();

            base.CancelEdit();
        }

        #endregion Public Methods
    }

    /// <summary>
    /// Holds a collection of Variables for the ReportDefinition, and their metadata (e.g. possible values)
    /// A editable view of a VariableCollection (which is just a DataModel object).
    /// </summary>
    public class VariablesViewModel : SerialisableObjectViewModelBase
    {
        #region Private Fields
        private SyncedSerialisableObservableCollection<Variable, VariableViewModel> _variables;
        private bool _useUniqueNames;
        private bool _isReadonly;
        private bool _isVisible;

        #endregion Private Fields

        #region Public Constructors

        public VariablesViewModel() : base()
        {
            Init();
        }

        public VariablesViewModel(ApplicationContext ctx) : base(ctx)
        {
            Init();
        }

        #endregion Public Constructors

        #region Public Events

        public event PropertyChangedEventHandler VariablePropertyChanged;

        private void Variables_ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            VariablePropertyChanged?.Invoke(sender, e);
        }
        #endregion Public Events

        #region Public Properties

        public ICommand Dragging { get; private set; }

        public Connection Connection { get; private set; }

        public Data.ReportDefinition.VariableCollection DbVariables
        {
            get
            {
                return EditingObject as Data.ReportDefinition.VariableCollection;
            }
        }

        /// <summary>
        /// Collection of VariablesViewModels. Takes editable ownership of the Variables attached to the passed
        /// DataModel object.
        /// </summary>
        public SyncedSerialisableObservableCollection<Variable, VariableViewModel> Variables
        {
            get => _variables;
            set { if (value != Variables) { _variables = value; OnPropertyChanged(nameof(Variables)); } }
        }

        /// <summary>
        /// Descriptions of the variables for this Connection.
        /// </summary>
        public IEnumerable<Dictionary<string, string>> VariableMetadata => DataEngine.GetVariables(Connection).OrderBy((v => int.Parse(v["ORDER"])));

        //Variable order is important, so preserve this order going forward.
        /// <summary>
        /// List of the names of the variables for this Connection, in order
        /// </summary>
        public IEnumerable<string> VariableNames => VariableMetadata.Select(v => v["VARIABLE_NAME"]);

        public bool UseUniqueNames
        {
            get => _useUniqueNames;
            set
            {
                if (UseUniqueNames != value)
                {
                    _useUniqueNames = value;
                    if (Variables != null)
                    {
                        foreach (VariableViewModel vvm in Variables) { vvm.UseUniqueNames = UseUniqueNames; }
                    }
                    OnPropertyChanged(nameof(UseUniqueNames));
                }
            }
        }

        public void DeleteVariable(VariableViewModel vvm)
        {
            Variables.Remove(vvm);
        }

        public bool IsReadOnly
        {
            get => _isReadonly;
            set { if (IsReadOnly != value) { _isReadonly = value; OnPropertyChanged(nameof(IsReadOnly)); } }
        }

        public bool IsVisible
        {
            get => _isVisible;
            set { if (IsVisible != value) { _isVisible = value; OnPropertyChanged(nameof(IsVisible)); } }
        }

        #endregion Public Properties

        #region Public Constructors

        /// <summary>
        /// Construct this viewmodel using an already instantiated VariableCollection. VariableNames and default operators
        /// are obtained from the Connection object.
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="conn"></param>
        /// <param name="variables"></param>
        /// <param name="fillDefaultValues"></param>
        public VariablesViewModel(ApplicationContext ctx, Connection conn, Data.ReportDefinition.VariableCollection variables, bool fillDefaultValues) : this(ctx)
        {
            // The chained constructor has already called Init. This second call resets IsReadOnly
            // and IsVisible and builds a new Dragging command, so initializers that set them, like
            // IsReadOnly = true, must still run after the constructor.
            Init();
            {
                Connection = conn;

                EditingObject = variables;

                // This is captured by the new-item callback, so variables added later get the same
                // UseCurrentDatabaseValue default as the ones created here.
                bool useDBDefaults = fillDefaultValues;

                //this collection holds a wrapper class for the Variable, which allows for editing without modifying the model.
                Variables = new SyncedSerialisableObservableCollection<Variable, VariableViewModel>(
                DbVariables,
                v => new VariableViewModel(Context, Connection, v),
                v => v.Variable,
                v =>
                {
                    //This ensures the child viewmodel is fully configured if it is new.
                    if (v.Connection == null && v.Variable == null)
                    {
                        v.Connection = Connection;
                        v.Variable = NewVariable(useDBDefaults);
                        v.UseUniqueNames = UseUniqueNames;
                    }
                });


                #region Watch for changes to child variables so the variables can update the sub/super lists

                Variables.ItemPropertyChanged += Variables_ItemPropertyChanged;
                PopulateVariables(fillDefaultValues, useDBDefaults);
            }
            // This runs after PopulateVariables so that variables added from the connection
            // metadata also get their current database values. Only variables with
            // UseCurrentDatabaseValue set are filled.
            PopulateCurrentValues();
            
            //Sub/Super variables
            foreach (VariableViewModel v in Variables)
            {
                //Set IsVisible if this variable doesn't have a sub variable.
                v.IsVisible = !Variables.Any(v2 => v2.RelatedVariableName == v.Name);
                // The name is looked up in this collection only, so a related name with no match
                // leaves RelatedVariable null. When several variables share the name, the first
                // one wins.
                v.RelatedVariable = Variables.FirstOrDefault(v2 => v2.Name == v.RelatedVariableName)?.Variable;
                // This is a lazy Where over the live collection, so variables added or removed
                // later change what DependentVariables yields.
                v.DependentVariables = Variables.Where(v2 => v2.DependsOnVariableName == v.Name);
            }

            #endregion

            //This instantly internally updates any sub/super variables because setting of the backing field doesn't trigger it!
            EditingObject = null;
            // Setting EditingObject to null and back forces the base setter to run its change
            // handling again. The earlier assignment ran before RelatedVariable and
            // DependentVariables were linked, so this second pass makes the sub/super variables
            // update against the finished links.
            EditingObject = variables;
        }

        public override void AcceptEdit()
        {
            // The base accept runs first and each child variable accepts after it. Variables must
            // be non-null here, which only the connection-based constructor guarantees.
            base.AcceptEdit();
            foreach (VariableViewModel vvm in Variables)
            {
                vvm.AcceptEdit();
            }
        }

        #endregion Public Constructors

        #region Private Methods

        private void Init()
        {
            IsReadOnly = false;
            IsVisible = true;

            Dragging = new RelayCommand(i => DraggingStart(i), _ => true);
        }

        private void DraggingStart(object i)
        {
        }

        private Variable NewVariable(bool useDBDefaults)
        {
            return new Variable() { UseCurrentDatabaseValue = useDBDefaults };
        }

        /// <summary>
        /// Fills this collection with the variables returned by the Connection, and fills the default values from the Connection.
        /// </summary>
        public void PopulateVariables(bool fillDefaultValues, bool useDBDefaults)
        {

            foreach (Dictionary<string, string> varData in VariableMetadata)
            {
                string name = varData["VARIABLE_NAME"];
                // Variables already present in the collection, such as report overrides loaded
                // from the model, are kept as they are. Only names missing from the collection are
                // added, in metadata ORDER.
                if (!Variables.Any(v => v.Name == name))
                {
                    Variable v = NewVariable(useDBDefaults);

                    v.Name = name;
                    //Need to match the ISTODATE field in the schema with DB's UseCurrentDatabaseValue.
                    //This being true is contingent on the variable being ISTODATE, and not suppressed at the variable level.
                    v.UseCurrentDatabaseValue &= DataEngine.SchemaStringToBool(varData["DEFAULT_DYNAMIC"]);

                    VariableViewModel vvm = Variables.Add(v);

                    if (fillDefaultValues)
                    {
                        List<VariableValue> defaultValues = DataEngine.GetVariableDefaultValues(Connection, v.Name);
                        // When the connection has no default values, Comparison keeps whatever the
                        // new VariableViewModel starts with. The DEFAULT_OPERATOR metadata is not
                        // used in that case.
                        if (defaultValues.Count > 0)
                        {
                            //Read the default operator from the first value
                            vvm.Comparison = defaultValues[0].Operator;


                            //First value persisted as Value1
                            IEnumerable<string> firstValues = defaultValues.Select(defVal => defVal.Value?.ToString());

                            //Any second values persisted as Value2.
                            IEnumerable<string> secondValues = defaultValues.Select(defVal => defVal.Value2?.ToString());

                            //Fill the values into the variable. This might be one or two sets, depending on whether any SecondValue properties are populated. (between options)
                            vvm.SetValues(firstValues, true);
                            // A second value set is applied only when at least one default has
                            // Value2. For example, defaults with (1, 5) and (2, null) give Value1
                            // "1","2" and Value2 "5",null. Defaults with only Value1 leave the
                            // second set untouched.
                            if (secondValues.Any(defVal => defVal != null)) vvm.SetValues(secondValues, false);
                        }
                    }
                    else
                    {
                        // DEFAULT_OPERATOR holds the integer value of a ComparisonOperators member
                        // and is parsed with the invariant culture. A non-numeric entry throws
                        // here and aborts construction. Note that this branch runs only when
                        // fillDefaultValues is false.
                        vvm.Comparison = (ComparisonOperators)int.Parse(varData["DEFAULT_OPERATOR"], CultureInfo.InvariantCulture);
                    }
                }

            }

        }

        public void PopulateCurrentValues()
        {
            foreach (VariableViewModel v in Variables.Where(v => v.UseCurrentDatabaseValue))
            {
                v.PopulateCurrentValues();
            }
        }
        #endregion Private Methods
    }
}
