/*
 * Edits a query stored in the data source: the user picks a stored query, optionally one of its
 * picklists, and values for its parameters. Stored queries, their parameter definitions and their
 * picklists are read from the data engine as rows of named string fields and turned into small
 * view models. Selecting a query reloads its definitions and picklists through a throwaway query
 * object, and the existing parameter value view models are re-matched to the new definitions. The
 * parameter list stays synced with the edited query's own parameter collection, and AcceptEdit
 * writes the chosen Id and picklist back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Model;

namespace TalmeVio.ViewModel
{

    public class QueryStoredInDataSourceEditorViewModel : SerialisableObjectViewModelBase
    {
        public QueryStoredInDataSource Query { get { return (QueryStoredInDataSource)EditingObject;  } }
        /// <summary>
        /// Prefers the query's plain Connection and falls back to its RelationalConnection.
        /// </summary>
        public IConnection Connection { get { IConnection c = Query.Connection; return c != null ? c : Query.RelationalConnection; } }

        public QueryStoredInDataSourceEditorViewModel(ApplicationContext ctx, QueryStoredInDataSource query) : base(ctx)
        {
          EditingObject = query;
          RefreshQueries();

          // Sync the collection to allow losless switching between picklist and its parameters
          var ps = new SyncedSerialisableObservableCollection<QueryStoredInDataSource.Parameter,QueryStoredInDataSourceParameterWithValueViewModel>(
            query.Parameters,
            p => new QueryStoredInDataSourceParameterWithValueViewModel(p),
            vm => vm.Parameter
          );
          
          Parameters = ps;

          // OK is allowed only when a query is selected and, when picklist mode is on, a picklist
          // is selected as well.
          SetOKCondition((_)=> (SelectedQuery != null && (!UsePicklistForQuery || UsePicklistForQuery && SelectedPicklist != null)));
        }

        private List<QueryStoredInDataSourceViewModel> _queries;
        public List<QueryStoredInDataSourceViewModel> Queries
        {
            get => _queries;
            set
            {
                if (_queries != value)
                {
                    _queries = value;
                    OnPropertyChanged(nameof(Queries));
                }
            }
        }


        public bool IsQuerySelected
        {
          get { return SelectedQuery != null; }
        }

        private QueryStoredInDataSourceViewModel _selectedQuery;
        /// <summary>
        /// Choosing a query reloads its parameter definitions and picklists; clearing the selection
        /// leaves the previous lists in place.
        /// </summary>
        public QueryStoredInDataSourceViewModel SelectedQuery
        {
          get => _selectedQuery;
          set
          {
            if (_selectedQuery != value)
            {
              _selectedQuery = value;
              if (SelectedQuery != null)
              {
                RefreshParameters(SelectedQuery);
                RefreshPicklists(SelectedQuery);
              }
              OnPropertyChanged(nameof(SelectedQuery));
              OnPropertyChanged(nameof(IsQuerySelected));
            }
          }
        }

        /// <summary>
        /// Each element wraps one parameter of the edited query, and the synced collection maps
        /// between the two in both directions.
        /// </summary>
        private SyncedSerialisableObservableCollection<QueryStoredInDataSource.Parameter, QueryStoredInDataSourceParameterWithValueViewModel> _parameters;
        public SyncedSerialisableObservableCollection<QueryStoredInDataSource.Parameter, QueryStoredInDataSourceParameterWithValueViewModel> Parameters
        {
          get => _parameters;
          set
          {
            if (_parameters != value)
            {
              _parameters = value;
              OnPropertyChanged(nameof(Parameters));
            }
          }
        }

        private QueryStoredInDataSourceParameterWithValueViewModel _selectedParameter;
        public QueryStoredInDataSourceParameterWithValueViewModel SelectedParameter
        {
          get => _selectedParameter;
          set
          {
            if (_selectedParameter != value)
            {
              _selectedParameter = value;
              OnPropertyChanged(nameof(SelectedParameter));
            }
          }
        }

        /// <summary>
        /// Definitions of the selected stored query's parameters, replaced on every
        /// RefreshParameters call.
        /// </summary>
        private List<QueryStoredInDataSourceParameterViewModel> _availableparameters;
        public List<QueryStoredInDataSourceParameterViewModel> AvailableParameters
        {
            get => _availableparameters;
            set
            {
                if (_availableparameters != value)
                {
                    _availableparameters = value;
                    OnPropertyChanged(nameof(AvailableParameters));
                }
            }
        }

        private List<QueryStoredInDataSourcePicklistViewModel> _picklists;
        public List<QueryStoredInDataSourcePicklistViewModel> Picklists
        {
          get => _picklists;
          set
          {
            if (_picklists != value)
            {
              _picklists = value;
              OnPropertyChanged(nameof(Picklists));
            }
          }
        }

        private QueryStoredInDataSourcePicklistViewModel _selectedPicklist;
        public QueryStoredInDataSourcePicklistViewModel SelectedPicklist
        {
          get => _selectedPicklist;
          set
          {
            if (_selectedPicklist != value)
            {
              _selectedPicklist = value;
              OnPropertyChanged(nameof(SelectedPicklist));
            }
          }
        }

        /// <summary>
        /// When false, AcceptEdit clears the picklist type and object on the query.
        /// </summary>
        private bool _usePicklistForQuery;
        public bool UsePicklistForQuery
        {
          get => _usePicklistForQuery;
          set
          {
            if (_usePicklistForQuery != value)
            {
              _usePicklistForQuery = value;
              OnPropertyChanged(nameof(UsePicklistForQuery));
            }
          }
        }

        /// <summary>
        /// Builds a throwaway query carrying the current connection and the chosen Id, so the data
        /// engine can be asked about that query without touching the edited one. Each as cast
        /// leaves its property null when the connection is not of that type.
        /// </summary>
        private QueryStoredInDataSource CreateDummyQuery(QueryStoredInDataSourceViewModel vm)
        {
          return new QueryStoredInDataSource
          {
            Connection = Connection as global::TalmeVio.Data.Connection,
            RelationalConnection = Connection as global::TalmeVio.Data.RelationalConnection,
            Id = vm.Id
          };
        }

        /// <summary>
        /// Needs Connection to be a RelationalConnection, because the explicit cast throws for any
        /// other type. The ID and CAPTION fields of each row become one list entry.
        /// </summary>
        public void RefreshQueries()
        {
          var qs = new List<QueryStoredInDataSourceViewModel>();
          foreach (var dict in DataEngine.GetStoredQueries((RelationalConnection)Connection))
            qs.Add(new QueryStoredInDataSourceViewModel()
            {
              Id = dict["ID"],
              Caption = dict["CAPTION"]
            });
          Queries = qs;
        }

        /// <summary>
        /// DATA_TYPE is parsed as an invariant integer and cast to DataTypes, and OPTIONAL counts
        /// as true only for the string 1. Existing value view models are then re-matched by Type
        /// and Name. Each match is a new object, so the definition setter always runs and recopies
        /// the fields. A parameter with no match gets a null definition, which replaces its
        /// Parameter with a blank one. For example, a parameter P whose type changed from String to
        /// Numeric keeps its match and, once a range is set, gets a DoubleRangeVariableArray.
        /// AvailableParameters is set only after this pass.
        /// </summary>
        public void RefreshParameters(QueryStoredInDataSourceViewModel vm)
        {
            var ps = new List<QueryStoredInDataSourceParameterViewModel>();
            foreach (var dict in DataEngine.GetStoredQueryParameters(CreateDummyQuery(vm)))
                ps.Add(new QueryStoredInDataSourceParameterViewModel()
                {
                    DataType = (DataTypes)int.Parse(dict["DATA_TYPE"], System.Globalization.CultureInfo.InvariantCulture),
                    Optional = dict["OPTIONAL"] == "1",
                    Type = dict["TYPE"],
                    Name = dict["NAME"],
                    Caption = dict["CAPTION"]
                });

            // Update definitions on the query parameters
            foreach (var p in Parameters)
              p.ParameterDefinition = ps.FirstOrDefault(newP => newP.Equals(p.ParameterDefinition));

            AvailableParameters = ps;
            
        }

        /// <summary>
        /// The ID, PL_TYPE, PL_OBJ and PL_CAPTION fields of each row become one picklist entry.
        /// </summary>
        public void RefreshPicklists(QueryStoredInDataSourceViewModel vm)
        {
          var ps = new List<QueryStoredInDataSourcePicklistViewModel>();
          foreach (var dict in DataEngine.GetStoredQueryPicklists(CreateDummyQuery(vm)))
            ps.Add(new QueryStoredInDataSourcePicklistViewModel()
            {
              Id = dict["ID"],
              Type = dict["PL_TYPE"],
              Object = dict["PL_OBJ"],
              Caption = dict["PL_CAPTION"]
            });
          Picklists = ps;
        }


        /// <summary>
        /// Returns before base.AcceptEdit when no query is selected, or when picklist mode is on
        /// without a picklist; the OK condition set in the constructor demands the same selections.
        /// </summary>
        public override void AcceptEdit()
        {
          if (SelectedQuery == null) return;
          Query.Id = SelectedQuery.Id;

          if (UsePicklistForQuery)
          {
            if (SelectedPicklist == null) return;
            Query.PicklistType = SelectedPicklist.Type;
            Query.PicklistObject = SelectedPicklist.Object;
          }
          else
          {
            Query.PicklistType = null;
            Query.PicklistObject = null;
          }
          base.AcceptEdit();
        }
    }

    public class QueryStoredInDataSourceViewModel
    {
      public string Id { get; set; }
        public string Caption { get; set; }
    }

    /// <summary>
    /// Type and Object are the values AcceptEdit copies into the query's picklist fields.
    /// </summary>
    public class QueryStoredInDataSourcePicklistViewModel
    {
      public string Id { get; set; }
      public string Type { get; set; }
      public string Object { get; set; }
      public string Caption { get; set; }
    }

    public class QueryStoredInDataSourceParameterViewModel : IEquatable<QueryStoredInDataSourceParameterViewModel>
    {
      public DataTypes DataType { get; set; }
      public bool Optional { get; set; }
      public string Type { get; set; }
      public string Name { get; set; }
      public string Caption { get; set; }

      /// <summary>
      /// Two definitions are equal when Type and Name match. DataType, Optional and Caption are
      /// ignored, which lets RefreshParameters keep a parameter whose data type changed.
      /// </summary>
      public bool Equals(QueryStoredInDataSourceParameterViewModel other)
      {
        return  (other != null && Type == other.Type && Name == other.Name);
      }
    }

    /// <summary>
    /// Pairs one parameter of the edited query with its definition, its value range and its
    /// comparison choice, writing every change straight into that Parameter.
    /// </summary>
    public class QueryStoredInDataSourceParameterWithValueViewModel : ViewModelBase
    {
      private QueryStoredInDataSourceParameterViewModel _parameterDefinition;
      /// <summary>
      /// Copies the definition's fields onto the Parameter after notifying the change. The variable
      /// and operators are rebuilt only when the data type differs from before, and a null
      /// definition swaps in a fresh blank Parameter.
      /// </summary>
      public QueryStoredInDataSourceParameterViewModel ParameterDefinition
      {
        get => _parameterDefinition;
        set
        {
          if (_parameterDefinition != value)
          {
            _parameterDefinition = value;
            OnPropertyChanged(nameof(ParameterDefinition));
            if (ParameterDefinition == null) Parameter = new QueryStoredInDataSource.Parameter();
            else
            {
              var oldDataType = Parameter.DataType;
              Parameter.DataType = ParameterDefinition.DataType;
              Parameter.Optional = ParameterDefinition.Optional;
              Parameter.Type = ParameterDefinition.Type;
              Parameter.Name = ParameterDefinition.Name;
              Parameter.Caption = ParameterDefinition.Caption;
              if (Parameter.DataType != oldDataType)
              {
                CreateVariable();
                RefreshOperators();
              }
            }
          }
        }
      }
      public QueryStoredInDataSource.Parameter Parameter { get; private set; }

      private RangeViewModel _range;
      /// <summary>
      /// A new range always rebuilds both the variable and the operator list.
      /// </summary>
      public RangeViewModel Range
      {
        get => _range;
        set
        {
          if (_range != value)
          {
            _range = value;
            OnPropertyChanged(nameof(Range));
            CreateVariable();
            RefreshOperators();
          }
        }
      }

      /// <summary>
      /// Does nothing until a range is present. The data type picks the typed range-variable array,
      /// and any other data type leaves the variable as it was.
      /// </summary>
      private void CreateVariable()
      {
        if (Range?.Range == null) return;
        switch (Parameter.DataType)
        {
          case DataTypes.Numeric:
            Parameter.Variable = new DoubleRangeVariableArray(Range.Range);
            break;
          case DataTypes.DateTime:
            Parameter.Variable = new DateTimeRangeVariableArray(Range.Range);
            break;
          case DataTypes.Boolean:
            Parameter.Variable = new BoolRangeVariableArray(Range.Range);
            break;
          case DataTypes.String:
            Parameter.Variable = new StringRangeVariableArray(Range.Range);
            break;
        }
      }


      /// <summary>
      /// Holds a ComparisonOperators value or a SearchStringTypes value taken from Operators, or
      /// null. Each branch sets both Operator and SearchStringType: null means EqualTo, a search
      /// type is paired with operator None, and a comparison is paired with search type Unknown.
      /// </summary>
      private object _compareMethod;
      public object CompareMethod
      {
        get => _compareMethod;
        set
        {
          if (_compareMethod != value)
          {
            _compareMethod = value;
            OnPropertyChanged(nameof(CompareMethod));
            if (CompareMethod == null)
            {
              Parameter.Operator = new ComparisonOperatorVariable(ComparisonOperators.EqualTo);
              Parameter.SearchStringType = new SearchStringTypeVariable(SearchStringTypes.Unknown); // Set less confusing value for debugging
            }
            else if (CompareMethod is SearchStringTypes)
            {
              Parameter.Operator = new ComparisonOperatorVariable(ComparisonOperators.None); // Set less confusing value for debugging
              Parameter.SearchStringType = new SearchStringTypeVariable((SearchStringTypes)CompareMethod);
            }
            else
            {
              Parameter.Operator = new ComparisonOperatorVariable((ComparisonOperators)CompareMethod);
              Parameter.SearchStringType = new SearchStringTypeVariable(SearchStringTypes.Unknown); // Set less confusing value for debugging
            }
          }
        }
      }

      /// <summary>
      /// Mixed list of boxed ComparisonOperators and SearchStringTypes values, offered as the
      /// choices for CompareMethod.
      /// </summary>
      private List<object> _operators;
      public List<object> Operators
      {
        get => _operators;
        set
        {
          if (_operators != value)
          {
            _operators = value;
            OnPropertyChanged(nameof(Operators));
          }
        }
      }

      public QueryStoredInDataSourceParameterWithValueViewModel()
      {
        Parameter = new QueryStoredInDataSource.Parameter();
        // The range's callback rebuilds the variable, so value edits reach the Parameter.
        Range = new RangeViewModel(Context, null, false, _ => CreateVariable());
      }

      public QueryStoredInDataSourceParameterWithValueViewModel(QueryStoredInDataSource.Parameter parm)
      {
        Parameter = parm;
        Range = new RangeViewModel(Context, null, false, _ => CreateVariable());
        // The definition is rebuilt from the stored parameter, which copies its fields back onto
        // it; the comparison list is then built for its data type.
        ParameterDefinition = new QueryStoredInDataSourceParameterViewModel()
        {
          DataType = parm.DataType,
          Optional = parm.Optional,
          Type = parm.Type,
          Name = parm.Name,
          Caption = parm.Caption
        };
        // This call is needed because the definition setter refreshes operators only when the data
        // type changes. Here the definition is copied from parm, so its type never differs.
        RefreshOperators();
      }

      /// <summary>
      /// Numeric and DateTime get six comparisons, Boolean gets only EqualTo and IsBlank, and
      /// String gets the six comparisons plus Contains, StartsWith and EndsWith. A missing
      /// definition or any other data type yields an empty list; Operators is replaced with a new
      /// list each time.
      /// </summary>
      private void RefreshOperators()
      {
        var list = new List<object>();
        if (ParameterDefinition != null)
        switch (ParameterDefinition.DataType)
        {
          case DataTypes.Numeric:
          case DataTypes.DateTime:
            list.Add(ComparisonOperators.EqualTo);
            list.Add(ComparisonOperators.IsBlank);
            list.Add(ComparisonOperators.GreaterThan);
            list.Add(ComparisonOperators.GreaterThanOrEqualTo);
            list.Add(ComparisonOperators.LessThan);
            list.Add(ComparisonOperators.LessThanOrEqualTo);
            break;
          case DataTypes.Boolean:
            list.Add(ComparisonOperators.EqualTo);
            list.Add(ComparisonOperators.IsBlank);
            break;
          case DataTypes.String:
            list.Add(ComparisonOperators.EqualTo);
            list.Add(ComparisonOperators.IsBlank);
            list.Add(ComparisonOperators.GreaterThan);
            list.Add(ComparisonOperators.GreaterThanOrEqualTo);
            list.Add(ComparisonOperators.LessThan);
            list.Add(ComparisonOperators.LessThanOrEqualTo);
            list.Add(SearchStringTypes.Contains);
            list.Add(SearchStringTypes.StartsWith);
            list.Add(SearchStringTypes.EndsWith);
            break;
        }
        Operators = list;
      }
    }
}
