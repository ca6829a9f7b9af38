/*
 * Keeps a query's SQL parameters and an editable list of per-parameter view models in step. The
 * collection view model starts from the query's parameter collection. Update later reconciles it
 * with a set of names, or with names parsed from SQL: it adds one shared Parameter object to both
 * lists, drops names no longer wanted from both, and reorders both to the wanted order. Each item
 * view model forwards its properties to its Parameter and raises change notifications. Changing an
 * item's multi-value mode or picking a range rebuilds the parameter's variable through the table
 * model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Relational;
using TalmeVio.Model;
using TalmeVio.ViewModel.Forms;
using Parameter = TalmeVio.Data.Relational.Parameter;
using ParameterCollection = TalmeVio.Data.Relational.ParameterCollection;

namespace TalmeVio.ViewModel
{
    /// <summary>
    /// Observable list for the editor, keyed by the '@'-prefixed parameter name; each item shares
    /// its Parameter object with _parameters, so an edit made through the item changes the query's
    /// own parameter.
    /// </summary>
    public class QueryParameterCollectionViewModel : System.Collections.ObjectModel.ObservableCollection<QueryParameterViewModel>
    {
        private ApplicationContext _ctx;
        private RelationalConnection _conn;
        private ParameterCollection _parameters;
        private SqlQuery _query;

        public QueryParameterCollectionViewModel(ApplicationContext ctx, SqlQuery query)
        {
            _ctx = ctx;
            _query = query;
            _conn = _query.RelationalConnection;
            _parameters = _query.Parameters;

            // Items are matched by name, so a name that appears twice in the query's collection
            // yields a single view model, built from its first occurrence.
            foreach (var parm in _parameters)
            {
                //Look for parameter in existing parameter collection
                if (!this.Any(p => p.Name == parm.Name))
                {
                    this.Add(new QueryParameterViewModel(ctx, parm));
                }
            }
        }

        /// <summary>
        /// Names in parameters come without the '@' prefix, while item names carry it. An empty
        /// sequence makes the method parse the names from strSQL instead, using the query's
        /// enclosed-parameter setting.
        /// </summary>
        public void Update(IEnumerable<string> parameters, string strSQL)
        {
            var parametersList = parameters.ToList();
            if (parametersList.Count == 0) parametersList = SqlGenerator.GetParameters(strSQL, false, _query.EnclosedParameters).ToList();

            // A duplicated name is added only once, because after the first add an item with that
            // name already exists.
            foreach (var parm in parametersList)
            {
                //Look for parameter in existing parameter collection
                if (!this.Any(p => p.Name == "@" + parm))
                {
                    // A new parameter starts as an empty string variable named with the '@'
                    // prefix.
                    var variable = new StringVariable("");
                    variable.Name = "@" + parm;

                    //The SQL parameter object for both the SQL and the viewmodel
                    var pm = new TalmeVio.Data.Relational.Parameter(variable);

                    // The same Parameter instance goes into both collections, which is what keeps
                    // the query and the view models in sync afterwards.
                    _parameters.Add(pm); //Add to SQL parameter object
                    this.Add(new QueryParameterViewModel(_ctx, pm)); //Add to viewmodel object
                }
            }

            //Remove extraneous viewmodel parameters
            foreach (var p in this.ToArray())
            {
                // Iterating a ToArray copy lets items be removed inside the loop. The prefix is
                // trimmed before comparing, so item @x survives only when x is a wanted name; a
                // removed item's Parameter also leaves the query's collection.
                if (!parametersList.Any(parm => parm == p.Name.TrimStart(new char[] { '@' })))
                {
                    _parameters.Remove(p.Parameter);
                    this.Remove(p);
                }
            }

            var currentOrder = this.Select(p => p.Name).ToList();

            // For each distinct wanted name, in wanted order, takes that item's position in the
            // current order. For example, current [@a, @b, @c] and wanted [c, a, b] give newOrder
            // [2, 0, 1]. Every wanted name has an item by now, so no index is -1.
            var newOrder = parametersList.Distinct().ToList().Select(param => currentOrder.IndexOf("@" + param)).ToArray();

            // The same index array is given to both comparers, so the items and the query's
            // parameters are sorted by one wanted order.
            var VMcomparer = new TalmeVio.Collections.SortByIndexComparer<QueryParameterViewModel>(this, newOrder);
            var comparer = new TalmeVio.Collections.SortByIndexComparer<Parameter>(_parameters, newOrder);

            TalmeVio.Collections.IList.Sort(this, VMcomparer);
            _parameters.Sort(comparer);
        }

        /// <summary>
        /// Rebuilt on every read: None and InClause are always offered, and Table only when the
        /// data engine reports that the connection's provider supports table parameters. Captions
        /// are looked up in the current language.
        /// </summary>
        public List<MultiValueTypesItemViewModel> MultiValueTypes
        {
            get
            {
                var list = new List<MultiValueTypesItemViewModel>();
                list.Add(new MultiValueTypesItemViewModel { Caption = ViewModelBase.GetString("Parameter.MultiValueTypes.None", _ctx.Settings.LanguageID), Value = Parameter.MultiValueTypes.None });
                list.Add(new MultiValueTypesItemViewModel { Caption = ViewModelBase.GetString("Parameter.MultiValueTypes.InClause", _ctx.Settings.LanguageID), Value = Parameter.MultiValueTypes.InClause });

                if (_ctx.DataEngine.GetProviderSupportsProp(_conn, "TABLE_PARAMETERS"))
                {
                    list.Add(new MultiValueTypesItemViewModel { Caption = ViewModelBase.GetString("Parameter.MultiValueTypes.Table", _ctx.Settings.LanguageID), Value = Parameter.MultiValueTypes.Table });
                }

                return list;
            }
        }

        /// <summary>
        /// Pairs a localised caption with the multi-value mode it selects.
        /// </summary>
        public class MultiValueTypesItemViewModel : TalmeVio.ViewModel.ListItemViewModelBase
        {
            public Parameter.MultiValueTypes Value { get; set; }
        }


    }

    /// <summary>
    /// Edits one query parameter; most properties read and write the wrapped Parameter directly and
    /// raise a change notification only when the value actually differs.
    /// </summary>
    public class QueryParameterViewModel : ListItemViewModelBase
    {
        bool _hasDependsOn = false;
        QueryParameterViewModel _dependsOnParameter;
        QueryParameterViewModel _relatedParameter;
        bool _isSlicerDropdownOpen;

        public QueryParameterViewModel(ApplicationContext ctx, Parameter parameter) : base(ctx, parameter.Name, null)
        {
            Parameter = parameter;
            PickRange = new RelayCommand(_ => OnPickRange());
            
        }

        /// <summary>
        /// Opens the range picker as single-select unless the parameter is multi-value. The
        /// selection is captured by the second callback and is applied, as a string range variable,
        /// only when the dialog returns true.
        /// </summary>
        private void OnPickRange()
        {
            TalmeVio.Model.Range selectedRange = null;

            if (Forms.FormExtensions.ShowDialog<IRangePicker>(
            f => {
                f.SingleSelect = !IsMultiValue;
            },
            f => {
                selectedRange = f.Selection;
            }) == true)
            {
                UpdateParameterVariable(new StringRangeVariable(selectedRange));
            }
        }

        public List<QueryParameterViewModel> Parameters { get; private set; }

        /// <summary>
        /// Builds the choices for the related-parameter selector: a placeholder wrapping a blank
        /// Parameter comes first, then every other item of the given collection. Stored
        /// RelatedVariable and DependsOnVariable names are resolved to items by name, and a stored
        /// depends-on name also switches HasDependsOn on. When no related item is found, the
        /// placeholder is selected, which writes the placeholder's name into RelatedVariable.
        /// </summary>
        internal void UpdateRelatedParameter(QueryParameterCollectionViewModel parameters)
        {
            Parameters = new List<QueryParameterViewModel>();
            Parameters.Add(new QueryParameterViewModel(this._ctx, new Parameter()));
            if (!string.IsNullOrEmpty(RelatedVariable))
            {
                RelatedParameter = parameters.FirstOrDefault(p2 => p2.Name == RelatedVariable);
            }
            if (!string.IsNullOrEmpty(DependsOnVariable))
            {
                DependsOnParameter = parameters.FirstOrDefault(p2 => p2.Name == DependsOnVariable);
                HasDependsOn = true;
            }

            Parameters.AddRange(parameters.Where(p => (p != this)));

            if (RelatedParameter == null)
            {
                RelatedParameter = Parameters.First();
            }
        }

        public bool UsesRelatedParameter { get { return ValueSelectionType == Parameter.ValueSelectionTypes.Hierarchy; } }

        public bool IsMultiValue => MultiValue != Parameter.MultiValueTypes.None;

        /// <summary>
        /// Changing the mode re-runs the existing variable through UpdateParameterVariable, so its
        /// form follows the new mode. IsMultiValue is notified as well because it derives from this
        /// value.
        /// </summary>
        public Parameter.MultiValueTypes MultiValue
        {
            get => Parameter.MultiValue; set
            {
                if (Parameter.MultiValue != value)
                {
                    Parameter.MultiValue = value;

                    if (Parameter.Variable != null)
                    {
                        UpdateParameterVariable(Parameter.Variable);
                    }

                    OnPropertyChanged(nameof(MultiValue));
                    OnPropertyChanged(nameof(IsMultiValue));
                }
            }
        }

        /// <summary>
        /// Lets Model.Table.CreateParameter build a parameter from this name, the given variable
        /// and the current multi-value mode, and keeps only its variable. The rest of that new
        /// parameter is discarded, so the wrapped Parameter's other settings stay as they were.
        /// </summary>
        private void UpdateParameterVariable(IVariable variable)
        {
            var newParm = Model.Table.CreateParameter(Name, variable, MultiValue);
            Parameter.Variable = newParm.Variable;
            OnPropertyChanged(nameof(Value));
        }


        /// <summary>
        /// Turning this off clears DependsOnParameter, which in turn sets DependsOnVariable to
        /// null.
        /// </summary>
        public bool HasDependsOn
        {
            get => _hasDependsOn; set
            {
                if (HasDependsOn != value)
                {
                    _hasDependsOn = value;

                    //Clear related parameter if not currently related
                    if (!value)
                    {
                        DependsOnParameter = null;
                    }

                    OnPropertyChanged(nameof(HasDependsOn));
                }
            }
        }

        /// <summary>
        /// Keeps DependsOnVariable equal to the chosen item's name, or null when no item is chosen.
        /// </summary>
        public QueryParameterViewModel DependsOnParameter
        {
            get => _dependsOnParameter; set
            {
                if (DependsOnParameter != value)
                {
                    _dependsOnParameter = value;

                    if (DependsOnParameter != null)
                    {
                        DependsOnVariable = DependsOnParameter.Name;
                    }
                    else
                    {
                        DependsOnVariable = null;
                    }

                    OnPropertyChanged(nameof(DependsOnParameter));
                }
            }
        }

        /// <summary>
        /// Writes the chosen item's name into RelatedVariable; setting null leaves RelatedVariable
        /// unchanged.
        /// </summary>
        public QueryParameterViewModel RelatedParameter
        {
            get => _relatedParameter; set
            {
                if (RelatedParameter != value)
                {
                    _relatedParameter = value;

                    if (RelatedParameter != null)
                    {
                        RelatedVariable = RelatedParameter.Name;
                    }

                    OnPropertyChanged(nameof(RelatedParameter));
                }
            }
        }

        public Parameter Parameter { get; private set; }

        public ICommand PickRange { get; set; }

        /// <summary>
        /// A change of selection type also notifies HasValueQuery, UsesRelatedParameter and
        /// IsHierarchy, which are all computed from it.
        /// </summary>
        public Parameter.ValueSelectionTypes ValueSelectionType { get => Parameter.ValueSelectionType; set { if (value != ValueSelectionType) { Parameter.ValueSelectionType = value; OnPropertyChanged(nameof(ValueSelectionType)); OnPropertyChanged(nameof(HasValueQuery)); OnPropertyChanged(nameof(UsesRelatedParameter)); OnPropertyChanged(nameof(IsHierarchy)); } } }
        public string ValueQuery { get => Parameter.ValueQuery; set { if (ValueQuery != value) { Parameter.ValueQuery = value; OnPropertyChanged(nameof(ValueQuery)); } } }
        public bool LoadOnDemand { get => Parameter?.LoadOnDemand ?? false; set { if (LoadOnDemand != value) { Parameter.LoadOnDemand = value; OnPropertyChanged(nameof(LoadOnDemand)); } } }
        public string OnDemandParameter { get => (Parameter != null ? Parameter.OnDemandParameter : null); set { if (OnDemandParameter != value) { Parameter.OnDemandParameter = value; OnPropertyChanged(nameof(OnDemandParameter)); } } }
        /// <summary>
        /// Shows the parameter name whenever no caption is set; setting a caption writes it to the
        /// Parameter.
        /// </summary>
        public override string Caption { get => !string.IsNullOrEmpty(Parameter?.Caption) ? Parameter?.Caption : Parameter?.Name; set { if (Caption != value) { Parameter.Caption = value; OnPropertyChanged(nameof(Caption)); } } }
        public string DependsOnVariable { get => Parameter.DependsOnVariable; set { if (DependsOnVariable != value) { Parameter.DependsOnVariable = value; OnPropertyChanged(nameof(DependsOnVariable)); } } }
        public string RelatedVariable { get { return Parameter.RelatedVariable; } set { if (RelatedVariable != value) { Parameter.RelatedVariable = value; OnPropertyChanged(nameof(RelatedVariable)); } } }
        /// <summary>
        /// Every selection type except free text counts as having a value query.
        /// </summary>
        public bool HasValueQuery { get { return ValueSelectionType != Parameter.ValueSelectionTypes.FreeText; } }
        public bool IsHierarchy { get { return ValueSelectionType == Parameter.ValueSelectionTypes.Hierarchy; } }

        /// <summary>
        /// Bound to the slicer dropdown; the Value setter closes it once a value is applied.
        /// </summary>
        public bool IsSlicerDropdownOpen
        {
            get => _isSlicerDropdownOpen;
            set
            {
                if (_isSlicerDropdownOpen != value)
                {
                    _isSlicerDropdownOpen = value;
                    OnPropertyChanged(nameof(IsSlicerDropdownOpen));
                }
            }
        }

        /// <summary>
        /// A non-null value is stored as the variable that UpdateParameterVariable builds from it
        /// for the current multi-value mode. A null value is ignored, but a change notification is
        /// still raised.
        /// </summary>
        public IVariable Value
        {
            get => Parameter?.Variable;
            set
            {
                if(value != null)
                {
                    UpdateParameterVariable(value);

                    // Close the slicer.
                    IsSlicerDropdownOpen = false;
                }
                OnPropertyChanged(nameof(Value));
            }
        }
        public string Name { get => Parameter.Name; set { if (Parameter.Name != value) { Parameter.Name = value; OnPropertyChanged("Name"); } } }

    }
}
