/*
 * Backs a dialog that inserts business rules into a workbook's business-rule sheet. The user picks
 * a connection, a rule type, a scope and a hierarchy. The hierarchy picker pushes its choice into
 * the member selector, and changing the connection re-targets both the picker and the selector and
 * refreshes the scope captions. The Insert command turns the scope into connection and cube
 * patterns and collects the chosen members as unique names or captions. It then makes sure the
 * rule sheet exists and is active, hands everything to the workbook's rule manager and clears the
 * selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Model.BusinessRules;
using TalmeVio.View;
using TalmeVio.View.DataView;
using TalmeVio.ViewModel.ViewModels;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;

namespace TalmeVio.ViewModel
{
    public class BusinessRulesViewModel : ViewModelBase
    {
		public override String HelpUrl => @"https://help.example/business-rules";

		private bool _insertUniqueNames;
        private ConnectionViewModelBase _connection;

        private List<ListItemViewModel<RuleTypes>> _ruleTypes;
        private ListItemViewModel<RuleTypes> _selectedRuleType;

        /// <summary>
        /// Scope codes stored as the values of ConnectionScopeTypes; OnInsert and
        /// UpdateConnectionScopeTypeDescriptions both switch on them, so a new code needs a case in
        /// both places.
        /// </summary>
        private const int ConnScope_AnyConn = 0;
        private const int ConnScope_Database = 1;
        private const int ConnScope_Cube = 2;
        private List<ListItemViewModel<int>> _connScopeTypes;
        private ListItemViewModel<int> _selectedconnScopeType;

        /// <summary>
        /// Lists the workbook's connections (the first is picked), every rule type and the three
        /// scopes; the hierarchy picked points the member selector at that hierarchy.
        /// </summary>
        public BusinessRulesViewModel(ApplicationContext ctx) : base(ctx)
        {
            // The command stays disabled until a connection, a rule type and a scope are all set;
            // with a workbook that has no connections, Connection stays null and Insert never
            // enables.
            Insert = new RelayCommand(_ => OnInsert(), _ => Connection != null && SelectedRuleType != null && SelectedConnectionScopeType != null);
            // The picker and the selector are built before Connection is assigned below, because
            // the Connection setter calls into both of them.
            HierarchyPicker = new HierarchyPickerViewModel(ctx);
            HierarchyPicker.SelectedHierarchyChanged += HierarchyPicker_SelectedHierarchyChanged;
            MemberSelector = new MemberSelectionControlViewModel();
            RuleTypes = System.Enum.GetValues(typeof(RuleTypes)).Cast<RuleTypes>().Select(t => ListItemViewModel.Create(ctx, t)).ToList();
            SelectedRuleType = RuleTypes.FirstOrDefault();
            ConnectionScopeTypes = new List<ListItemViewModel<int>> {
                ListItemViewModel.Create(ctx, ConnScope_AnyConn, GetString("AnyConnection")),
                ListItemViewModel.Create(ctx, ConnScope_Database, GetString("Database")),
                ListItemViewModel.Create(ctx, ConnScope_Cube, GetString("Cube"))
            };
            // Scopes start at the any-connection entry; this list must exist before Connection is
            // set, since the setter rewrites its captions.
            SelectedConnectionScopeType = ConnectionScopeTypes[0];
            Connections = new ObservableCollection<ConnectionViewModelBase>(ctx.Workbook.Connections.Select(c => new MultiDimensionalConnectionViewModel(ctx, c)));
            // Picks the first connection, or null when the list is empty; assigning null to an
            // already null field raises no notification and skips the setter's work.
            Connection = Connections.FirstOrDefault();
        }

        public void MemberPicked(IOlapNode node)
        {
            // Adds one picked node to the current member selection, for callers outside the
            // selector control.
            MemberSelector.SelectedMembers.AddNodes(new[] { node });
        }

		public ICommand Insert { get; private set; }

		private void OnInsert()
        {
	        // A direct cast: a wrapped connection that is not a Data.Connection throws here,
	        // whereas the Connection setter uses 'as' and gets null.
	        var olapConnection = (Data.Connection)Connection.Connection;
	        string con, cat, hierarchy;

	        switch (SelectedConnectionScopeType.Value)
	        {
			    // '*' fills a field as a wildcard; for example the Cube scope yields the database
			    // description and the cube description, while the Database scope keeps '*' for the
			    // cube.
			    case ConnScope_AnyConn:
					con = "*";
					cat = "*";
					break;

		        case ConnScope_Database:
					con = ObjectDescriptionHelper.GetDatabaseDescription(olapConnection);
			        cat = "*";
			        break;

				case ConnScope_Cube:
			        con = ObjectDescriptionHelper.GetDatabaseDescription(olapConnection);
			        cat = ObjectDescriptionHelper.GetCubeDescription(olapConnection);
					break;

				default:
					throw new NotImplementedException();
	        }

	        hierarchy = MemberSelector.Hierarchy;

            bool useUn = InsertUniqueNames;

            // The query is lazy, so the flag is copied first; this fixes the choice between unique
            // name and caption at the moment of the click.
            var members = MemberSelector.SelectedMembers.Selections.Select(m => useUn ? m.UniqueName : m.Caption); 

            // An empty selection returns before the rule sheet is created or activated, so the
            // workbook is left unchanged.
            if (!members.Any())
                return;

			ServiceProvider.Current.GetInstance<WorkbookSet>().EnsureBusinessRuleSheetExists(Workbook);

                // The rule sheet becomes the active sheet and is also the sheet the rules are
                // written into.
                Worksheet useSheet = Workbook.ActiveWorksheet = Workbook.GetBusinessRuleSheet();

                Workbook.BusinessRuleManager.InsertRules(useSheet, con, cat, SelectedRuleType.Value, hierarchy, members);

            // Clearing lets the next insert start from an empty selection; it is reached only
            // after the rules were handed to the manager.
            MemberSelector.SelectedMembers.Selections.Clear();
        }

		/// <summary>
		/// InsertUniqueNames and InsertCaptions are two views of one flag; each change raises
		/// notifications for both so paired option buttons stay in step.
		/// </summary>
		public bool InsertUniqueNames
        {
            get { return _insertUniqueNames; }
			set
			{
				if (value != InsertUniqueNames)
                {
                    _insertUniqueNames = value;
                    OnPropertyChanged(nameof(InsertUniqueNames));
                    OnPropertyChanged(nameof(InsertCaptions));
                }
			}
		}

		public bool InsertCaptions
        {
            get { return !InsertUniqueNames; }
			set
			{
				// Setting captions to true switches unique names off; the equality check avoids a
				// redundant set and a second round of notifications.
				if (value != InsertCaptions)
					InsertUniqueNames = !value;
			}
        }

		private void HierarchyPicker_SelectedHierarchyChanged(object sender, EventArgs e)
		{
			// The selector follows the picked hierarchy and shows members only, without level
			// entries.
			MemberSelector.Hierarchy = HierarchyPicker.SelectedHierarchy;
			MemberSelector.ShowLevels = false;
		}

		public ObservableCollection<ConnectionViewModelBase> Connections { get; private set; }
        public HierarchyPickerViewModel HierarchyPicker { get; private set; }
        public MemberSelectionControlViewModel MemberSelector { get; private set; }

        public ConnectionViewModelBase Connection
        {
            get { return _connection; }
            set
            {
                if (value != Connection)
                {
                    _connection = value;
                    OnPropertyChanged(nameof(Connection));
	                // Null when no connection is chosen or the wrapped object is not a
	                // Data.Connection; the picker and the selector are pointed at this value
	                // either way.
	                var olapConnection = Connection?.Connection as Data.Connection;
					HierarchyPicker.SetContext(olapConnection, null, new string[0], null);
					MemberSelector.Connection = olapConnection;

					UpdateConnectionScopeTypeDescriptions();
                }
            }
        }

        public List<ListItemViewModel<RuleTypes>> RuleTypes
        {
            get { return _ruleTypes; }
            set
            {
                if(this.RuleTypes != value)
                {
                    _ruleTypes = value;
                    OnPropertyChanged(nameof(RuleTypes));
                }
            }
        }

		public ListItemViewModel<RuleTypes> SelectedRuleType
		{
            get { return _selectedRuleType; }
			set
			{
                if (this.SelectedRuleType != value)
                {
                    _selectedRuleType = value;
                    OnPropertyChanged(nameof(SelectedRuleType));
                }
            }
        }

        public List<ListItemViewModel<int>> ConnectionScopeTypes
        {
            get { return _connScopeTypes; }
            set
            {
                if(this.ConnectionScopeTypes != value)
                {
                    _connScopeTypes = value;
                    OnPropertyChanged(nameof(ConnectionScopeTypes));
                }
            }
        }

        public ListItemViewModel<int> SelectedConnectionScopeType
        {
            get { return _selectedconnScopeType; }
            set
            {
                if (this.SelectedConnectionScopeType != value)
                {
                    _selectedconnScopeType = value;
                    OnPropertyChanged(nameof(SelectedConnectionScopeType));
                }
            }
        }

        /// <summary>
        /// Appends the current connection's database description to the Database caption, and both
        /// the database and cube descriptions to the Cube caption; the any-connection entry keeps
        /// its plain text. Without a usable Data.Connection the captions are left as they were.
        /// </summary>
        private void UpdateConnectionScopeTypeDescriptions()
		{
			if(Connection == null)
				return;

	        var conn = Connection.Connection as Data.Connection;
	        if (conn == null)
		        return;

	        foreach (var item in ConnectionScopeTypes)
	        {
		        switch (item.Value)
		        {
					case ConnScope_Database:
						var conDesc = ObjectDescriptionHelper.GetDatabaseDescription(conn);
						item.Caption =  GetString("Database")+ " ("+conDesc+")";								
						break;

					case ConnScope_Cube:
				        var conDesc2 = ObjectDescriptionHelper.GetDatabaseDescription(conn);
				        var catDesc = ObjectDescriptionHelper.GetCubeDescription(conn);
				        item.Caption =  GetString("Cube")+ " ("+conDesc2+", "+catDesc+")";								
						break;
		        }
	        }
		}

	}
}
