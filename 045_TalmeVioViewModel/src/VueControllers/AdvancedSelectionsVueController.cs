/*
 * Exposes an advanced member selection tree, held by an AdvancedMemberSelectionsViewModel, to a
 * browser front end through path-keyed handlers that answer with JSON strings. SetContext must run
 * before any handler, because every handler reads AdvancedSelections and the child set-function
 * controller needs the dimension and connection it pushes. Items are located by Guid through
 * FindAdvancedSelItem, which walks the top-level member sets and then the set functions, each with
 * their descendants. Editing is two-step: an edit or create handler stages state in
 * _destCollection, _editingMemberSet or the child controller's ViewModel, and a matching confirm
 * handler commits it. Derived classes supply the two dialog bodies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.ViewModel.ViewModels;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Model;
using TalmeVio.Controller;
using TalmeVio.ViewModel.VueControllers.SetFunctions;
using Newtonsoft.Json;
using TalmeVio.Core;

namespace TalmeVio.ViewModel.VueControllers
{
    /// <summary>
    /// Abstract because the "addsetfunction" and "editadvancedselectionitem" dialogs route to
    /// AddSetFunction and ShowEditAdvancedSelectionItemDialog, which only derived classes
    /// implement.
    /// </summary>
    public abstract class AdvancedSelectionsVueController : VueController
    {
		/// <summary>
		/// Converts member selections to and from the hierarchy picker's JSON, both when opening a
		/// member set for editing and when saving picker results.
		/// </summary>
		HierarchyVueController _hierCtrl;

        /// <summary>
        /// The child set-function controller shares ctx and ctrl and is added to Controllers so
        /// that it can also serve requests; this class's handlers and dialogs are registered
        /// afterwards.
        /// </summary>
        public AdvancedSelectionsVueController(ApplicationContext ctx, TalmeVio.ViewModel.Interfaces.IVueController ctrl, HierarchyVueController hierCtrl, HierarchyPickerVueController hierPickerCtrl ) : base(ctx, ctrl)
        {
            _setFunctionCtrl = new SetFunctionVueController( ctx, ctrl, hierPickerCtrl );
		    _hierCtrl = hierCtrl;
            Controllers.Add( _setFunctionCtrl );
            CreateHandlers();
            CreateDialogs();
        }

     	private SetFunctionVueController _setFunctionCtrl;
	    protected AdvancedMemberSelectionsViewModel AdvancedSelections;

        /// <summary>
        /// Replacing the view model also updates the child controller; if vm.Report is null, the ?.
        /// operator passes a null connection.
        /// </summary>
        public void SetContext( AdvancedMemberSelectionsViewModel vm )
        {
            AdvancedSelections = vm;
            _setFunctionCtrl.Dimension = vm.Dimension;
            SetConnection( vm.Report?.Connection );
        }

    	/// <summary>
    	/// Only the child set-function controller keeps the connection; this class reads it from
    	/// AdvancedSelections.Report when it needs one.
    	/// </summary>
    	public void SetConnection( Connection conn )
        {
            _setFunctionCtrl.Connection = conn;
        }

        private void CreateHandlers( )
        {
            // Each key is a request path; the lambdas pass on the query parameters and, where a
            // body is expected, the incoming JSON.
            Handlers.Add("/getadvancedselections", args => GetAdvancedSelections( args.parms ) );
            Handlers.Add("/deleteadvancedselectionitem", args => DeleteAdvancedSelectionItem(args.parms));
            Handlers.Add("/setadvancedselectionitemdef", args => SetAdvancedSelectionItemDef(args.parms, args.incomingJson));
            Handlers.Add("/dragdropadvancedselection", args => DragDropAdvancedSelections(args.parms));
            Handlers.Add("/advancedselectionstoolbaradd", args => ToolbarAdd(args.parms));
            Handlers.Add("/createnewsetfunction", args => CreateNewSetFunction(args.parms));
            Handlers.Add("/editadvancedselectionitem", args => EditAdvancedSelectionItem(args.parms));
            Handlers.Add("/confirmeditsetfunction", args => ConfirmEditSetFunction());
            Handlers.Add("/confirmeditmemberset", args => ConfirmEditMemberSet(args.parms, args.incomingJson));
            Handlers.Add("/getexecutablefunctions", args => GetExecutableFunctions());
            Handlers.Add("/editmemberlist", args => EditMemberList( args.parms, args.incomingJson ) );
        }

        private void CreateDialogs()
        {
            // Assigning a new dictionary replaces whatever Dialogs held before rather than adding
            // to it.
            Dialogs = new Dictionary<string, Func<VueHandlerParameters, string>>()
            {
                // Show a dialog to allow an Advanced Selections item to be changed. Called from the hier
                // picker when the edit button click is show, called from javascript in the advsel.html.dot page
                { "editadvancedselectionitem", args => ShowEditAdvancedSelectionItemDialog(args.parms) },

                // Called from a dialog on the toolbar
                { "addsetfunction", args => AddSetFunction(args.parms )},               
            };
        }

        /// <summary>
        /// Each top-level item is checked, then its AllChildren, before moving to the next item,
        /// and SetFunctions are searched only after all Items; the first match wins and null means
        /// no match.
        /// </summary>
        protected ISetFunctionViewModel FindAdvancedSelItem( Guid guid )
        {
            // find at the top level
            foreach(var spItem in AdvancedSelections.Items)
            {
                if(spItem.Guid == guid )
                    return spItem;
                
                // else look at SetFunctions below the member sets
                foreach(var spChild in spItem.AllChildren )
                    if( spChild.Guid == guid )
                        return spChild;
            }

            // Look below the SetFunctions
            foreach(var spItem in AdvancedSelections.SetFunctions )
            {
                if(spItem.Guid == guid )
                    return spItem;

                foreach(var spChild in spItem.AllChildren )
                    if( spChild.Guid == guid )
                        return spChild;
            }

            return null;
        }

        /// <summary>
        /// Collection a newly created set function joins on confirm; it stays null while an
        /// existing item is edited, so confirming does not add that item a second time.
        /// </summary>
        private SyncedObservableCollection<SetFunction, SetFunctionViewModel> _destCollection;
        /// <summary>
        /// Member set opened by EditAdvancedSelectionItem and overwritten later by
        /// ConfirmEditMemberSet.
        /// </summary>
        private MemberSetViewModel _editingMemberSet;

		/// <summary>
		/// The command name is read as a property name through reflection, so "Rank" executes the
		/// Rank property; a property that is not a RelayCommand becomes null through "as" and
		/// nothing runs.
		/// </summary>
		protected void ExecuteCommand( Dictionary<string, string> query, object param)
        {
            // run the command -- toolbar commands are executed without a parameter
            var cmd = query["command"];
            var spCmd = typeof( AdvancedMemberSelectionsViewModel).GetProperty( cmd ).GetValue( AdvancedSelections ) as RelayCommand;
            if( spCmd != null )
            {
                spCmd.Execute( param );
            }
        }

        /// <summary>
        /// The reply is "ok" whether or not a command actually ran.
        /// </summary>
        protected string ToolbarAdd( Dictionary<string, string> query )
        {
            ExecuteCommand( query, null );
            return JsonConvert.SerializeObject("ok");
        }

        protected abstract string AddSetFunction( Dictionary<string, string> query );

		protected abstract string ShowEditAdvancedSelectionItemDialog( Dictionary<string, string> query );

        private string DragDropAdvancedSelections( Dictionary<string, string> query )
        {
            // Guid.Parse throws a FormatException for a value that is not a Guid.
            Guid draggedGuid = Guid.Parse( query["draggedguid"] );
            Guid droppedGuid = Guid.Parse( query["droppedguid"] );

			// The position is parsed with ignoreCase set to true, so any casing of an
			// EdgeDropLocationType member name is accepted.
			EdgeDropLocationType dropLocation = (EdgeDropLocationType) System.Enum.Parse( typeof(EdgeDropLocationType), query["position"], true );

			var draggedItem = FindAdvancedSelItem( draggedGuid );
            var droppedItem = FindAdvancedSelItem( droppedGuid );
			// If either Guid is not found, the move is skipped and the reply is still "ok".
			if ( draggedItem != null && droppedItem != null )
            {
			    // The drop target performs the move relative to itself, and AcceptEdit then
			    // commits the changed tree.
			    droppedItem.OnDroppedOn(draggedItem, dropLocation );
			    AdvancedSelections.AcceptEdit();
		    }

            return JsonConvert.SerializeObject( "ok" );
        }

        private string CreateNewSetFunction( Dictionary<string, string> query )
        {
		    // A parseable guid puts the new function under that item's children; otherwise, for
		    // example with an empty guid, GetLowestLevelDestCollection picks the destination.
		    if( Guid.TryParse( query["guid"], out var guid ) )
            {
				var item = FindAdvancedSelItem( guid );
				this._destCollection = item.Children;
            }
		    else 
            {
			    this._destCollection = AdvancedSelections.GetLowestLevelDestCollection();
		    }

            SetFunction setFunction = null;

			// An unrecognised command leaves setFunction null, so nothing is staged and the reply
			// is still "ok".
			string fn = query["command"];
			switch( fn )
			{
		        case "Rank": 
			        setFunction = ReportController.SetupDefaults( new Ranking() );
			        break;
		        case "Filter": 
			        setFunction = ReportController.SetupDefaults( new Filter() );
			        break;
		        case "Sort": 
			        // New sorts start as Hierarchize and new searches start on the MEMBER_CAPTION
			        // property.
			        setFunction = ReportController.SetupDefaults( new Sorting() { Type = SortingType.Hierarchize } );
			        break;
		        case "Search": 
			        setFunction = ReportController.SetupDefaults( new Search() { Property = "MEMBER_CAPTION" } );
			        break;
		        case "GroupRank": 
                case "GroupFilter": 
			    case "GroupCustom": 
				    SubsetGrouping grouping = new SubsetGrouping();
                    // The three group commands share this branch: "GroupRank" maps to Ranking,
                    // "GroupFilter" to Filter, and anything else reaching here, that is
                    // "GroupCustom", to Custom.
                    grouping.Type = fn == "GroupRank" ? SubsetGrouping.SubsetGroupingTypes.Ranking
                                  : fn == "GroupFilter" ? SubsetGrouping.SubsetGroupingTypes.Filter
                                  : SubsetGrouping.SubsetGroupingTypes.Custom;
                    // ExcludeNulls is set on the ranking part for every grouping type, not just
                    // Ranking.
                    grouping.Ranking.ExcludeNulls = true;
                    // Only custom groupings get CustomSelections, initialised from the report
                    // connection and the dimension's unique name, and only when they are still
                    // null.
                    if( grouping.Type == SubsetGrouping.SubsetGroupingTypes.Custom && grouping.CustomSelections == null )
                    {
                        grouping.CustomSelections = Context.DataEngine.InitDimension(
					        this.AdvancedSelections.Report.Connection,
					        this.AdvancedSelections.Dimension.UniqueName
				        );
                    }
			        setFunction = ReportController.SetupDefaults( grouping );
			        break;
		        case "Subset": 
			        setFunction = ReportController.SetupDefaults( new Subset() );
			        break;
		        case "NonEmpty": 
			        setFunction = ReportController.SetupDefaults( new NonEmpty() );
			        break;
		        case "Exists": 
			        setFunction = ReportController.SetupDefaults( new Exists() );
			        break;
		        case "AggregateMember": 
			        setFunction = ReportController.SetupDefaults( new AggregateSetMember() );
			        break;
		        case "Distinct": 
			        setFunction = ReportController.SetupDefaults( new Distinct() );
			        break;
            }

            if( setFunction != null )
            {
                // The view model is given the destination collection but is not added to it here;
                // ConfirmEditSetFunction does that after the user confirms.
                var spVm = new SetFunctionViewModel(
                    Context,
                    setFunction,
                    this._destCollection,
                    AdvancedSelections.Report,
                    AdvancedSelections.Dimension,
                    AdvancedSelections.ReportContext
                    );

                 // Staging it on the child controller makes it the function edited through that
                 // controller until a confirm.
                 _setFunctionCtrl.ViewModel = spVm;
            }

            return JsonConvert.SerializeObject( "ok" );
        }

        private string EditAdvancedSelectionItem( Dictionary<string, string> query )
        {
		    // Cleared first so that confirming an edit of an existing item never adds it to a
		    // collection.
		    this._destCollection = null;

		    Guid guid = Guid.Parse( query["guid"] );
		    ISetFunctionViewModel item = FindAdvancedSelItem( guid );

            // Member sets are edited in the hierarchy picker: the reply carries their current
            // selections as picker JSON, and the view model is remembered for
            // ConfirmEditMemberSet.
            if( item is MemberSetViewModel membSet ) 
            {
                var ms = membSet.Model as MemberSet;

                _editingMemberSet = membSet;

                return JsonConvert.SerializeObject( _hierCtrl.GetMemberSelectionsJson( ms.MemberSelections.ToList(), AdvancedSelections.Report.Connection, null ) );
            }

            // Set functions are staged on the child controller; any other type, or no match, just
            // gets "ok".
            if( item is SetFunctionViewModel setFn ) 
            {
                _setFunctionCtrl.ViewModel = setFn;
            }

            // The front end uses the result of this function to check that we didn't get an error from this server side call, it doesn't care about it
            return JsonConvert.SerializeObject( "ok" );
        }

        // Send to the model the edited Advanced Selection item off-model view model
        private string ConfirmEditSetFunction()
        {
            // A function created by CreateNewSetFunction joins its destination here; both new and
            // existing functions then get AfterEdit.
            if(_setFunctionCtrl.ViewModel != null)
            {
                if(_destCollection != null )
                    _destCollection.Add( _setFunctionCtrl.ViewModel );
                _setFunctionCtrl.ViewModel.AfterEdit();
            }

            // Reset so a repeated confirm cannot add the same view model twice.
            _destCollection = null;

            // confirm will call another endpoint to force the infolet to refresh
            return JsonConvert.SerializeObject( "ok" );
        }

        private string ConfirmEditMemberSet( Dictionary<string, string> query, String json )
        {
            // The body is the hierarchy picker's state, read dynamically and passed on as is.
            dynamic ho = JsonConvert.DeserializeObject( json );

            // get the member selections created or edited by the hierachy picker
            dynamic result = _hierCtrl.GetMemberSelectionsFromJson(
                _ctrl.GetWorkbook(query),
                AdvancedSelections.Report.Connection,
                AdvancedSelections.Report,
                ho,
                AdvancedSelections.Dimension
            );
		
			// build the model
            _editingMemberSet.MemberSet.MemberSelections.Clear();
            // Selections are cleared and refilled, so the picker result replaces the old list
            // instead of merging; this needs _editingMemberSet from an earlier
            // EditAdvancedSelectionItem.
            _editingMemberSet.MemberSet.MemberSelections.AddRange( result );

            // confirm will call another endpoint to force the infolet to refresh
            return JsonConvert.SerializeObject( "ok" );
        }

        private string SetAdvancedSelectionItemDef( Dictionary<string, string> query, String json )
        {
            Guid guid = Guid.Parse( query["guid"] );
            // Only the combinationMode property of the body is used.
            dynamic combObj = JsonConvert.DeserializeObject( json );

			// Find the matching ISetFunctionViewModel anywhere in the advanced selections
			// and update the combination mode
            ISetFunctionViewModel item = FindAdvancedSelItem( guid );
			// An unknown Guid is ignored; otherwise the new mode is applied and AfterEdit runs.
			if( item != null )
            {
				item.CombinationMode = Enum.ParseEnum<SetFunctionCombinationModes>( (string)combObj.combinationMode );
			    item.AfterEdit();
		    }
            return JsonConvert.SerializeObject( "ok" );
        }

        private string GetAdvancedSelections( Dictionary<string, string> query )
        {
            // Both trees are built with the same recursive projection; showEditMenuButton comes
            // from the dimension, not from the items.
            dynamic returnObject = new
            {
                items = GetAdvSelectionChildren( AdvancedSelections.Items ),
                selectionFunctions = GetAdvSelectionChildren( AdvancedSelections.SetFunctions ),
                showEditMenuButton = AdvancedSelections.Dimension.HasAdvancedSelections()
            };

            return JsonConvert.SerializeObject( returnObject );
        }

		private string DeleteAdvancedSelectionItem( Dictionary<string, string> query )
        {
            // find the item to be deleted and call OnDelete, the item will
            // fire a PropertyChanged that we are subscribed to
            Guid guid = Guid.Parse( query["guid"] );
			// The reply is "ok" once OnDelete returns.
			FindAdvancedSelItem( guid ).OnDelete();
            return JsonConvert.SerializeObject("ok");
        }


        /// <summary>
        /// Dispatches on the runtime type to the item's Children; any other type yields an empty
        /// list, which ends the recursion.
        /// </summary>
        private IEnumerable<Object> GetAdvSelectionChildren( ISetFunctionViewModel item )
        {
            switch( item )
            {
                case MemberSetViewModel memberSet: return GetAdvSelectionChildren( memberSet.Children );
                case SetFunctionViewModel setFunction: return GetAdvSelectionChildren( setFunction.Children );
            }

            return new List<Object>();
        }

        private string GetSetFunctionImage( ISetFunctionViewModel i )
        {
            switch( i )
            {
                // Member sets report their SetType as the image key; every other item uses its
                // model's class name.
                case MemberSetViewModel memberSet: return memberSet.SetType;
            }

            // this strips the namespace from the type, meaning there are name clashes 
            // in the javascript. If required the full name with namespaces can be delivered instead.
            return i.Model.GetType().Name;
        }

        /// <summary>
        /// Select is lazy, so the tree is built only when the serializer enumerates it; each node
        /// recurses into its own children.
        /// </summary>
        private IEnumerable<Object> GetAdvSelectionChildren( IEnumerable<ISetFunctionViewModel> children )
        {
            return children.Select( i => new 
                { 
                    name = i.Name,
                    caption = i.Caption,
                    image = GetSetFunctionImage( i ),
                    combinationMode = i.CombinationMode.ToString(),
                    isOnlyChild = i.IsOnlyChild,
                    canCombine = i.CanCombine,
                    isLastItem = i.IsLastItem,
                    children = GetAdvSelectionChildren( i ),
                    guid = i.Guid.ToString(),
                    itemType = i switch {
                        SetFunctionViewModel setFunction => 0,
                        MemberSetViewModel memberSet => 1,
                        _ => 2
                    }
                }
            );
        }

        private string GetExecutableFunctions()
        {
            // Each flag calls CanExecute with null, the same parameter ToolbarAdd passes to
            // Execute, so the menu shows the commands a toolbar click could run.
            var returnObject = new
            {
                showRank = AdvancedSelections.Rank.CanExecute( null ),
                showSort = AdvancedSelections.Sort.CanExecute( null ),
                showFilter = AdvancedSelections.Filter.CanExecute( null ),
                showSearch = AdvancedSelections.Search.CanExecute( null ),
                showGroupRank = AdvancedSelections.GroupRank.CanExecute( null ),
                showGroupFilter = AdvancedSelections.GroupFilter.CanExecute( null ),
                showGroupCustom = AdvancedSelections.GroupCustom.CanExecute( null ),
                showSubset = AdvancedSelections.Subset.CanExecute( null ),
                showNonEmpty = AdvancedSelections.NonEmpty.CanExecute( null ),
                showExists = AdvancedSelections.Exists.CanExecute( null ),
                showDistinct = AdvancedSelections.Distinct.CanExecute( null ),
                showMemberSet = AdvancedSelections.MemberSet.CanExecute( null ),
                showNamedSet = AdvancedSelections.NamedSet.CanExecute( null ),
                showTableFilter = AdvancedSelections.TableFilterSelectionItem.CanExecute( null ),
                showDefaultMember = AdvancedSelections.DefaultMember.CanExecute( null ),
                showAggregateMember = AdvancedSelections.AggregateMember.CanExecute( null ),
                showAllMember = AdvancedSelections.AllMember.CanExecute( null ),
                showSkipMember = AdvancedSelections.Skip.CanExecute( null ),
                showImport = AdvancedSelections.Import.CanExecute( null ),
            };

            return JsonConvert.SerializeObject( returnObject );
        }

		private string EditMemberList( Dictionary<string, string> query, String json )
        {
            dynamic combObj = JsonConvert.DeserializeObject( json );

		    // Generate the member selections from the hierarchy picker headless UI state 
            List <MemberSelection> results = _hierCtrl.GetMemberSelectionsFromJson(
                _ctrl.GetWorkbook(query),
                AdvancedSelections.Report.Connection,
                AdvancedSelections.Report,
                combObj,
                AdvancedSelections.Dimension
            );

			// if there is no member set guid, create a new member set and add it to the list
            if( Guid.TryParse( query["guid"], out var guid ) )
			{
			    // If the Guid matches an item that is not a member set, the results are discarded
			    // and the reply is still "ok".
			    ISetFunctionViewModel item = FindAdvancedSelItem( guid );

                // Update the member set definition, no Save needed
			    if( item is MemberSetViewModel ms )
			    {
			        MemberSet memberSet = ms.MemberSet;
                    // As in ConfirmEditMemberSet, the existing selections are replaced rather than
                    // merged.
                    memberSet.MemberSelections.Clear();
                    memberSet.MemberSelections.AddRange( results );
			    }
		    }
			else
			{
                // With no parseable guid, a new member set is built around the results and bound
                // to the top-level Items collection.
                MemberSet memberSet = new MemberSet();
                memberSet.MemberSelections.AddRange( results );

                MemberSetViewModel membSetVm = new MemberSetViewModel( Context, memberSet, AdvancedSelections.Items, AdvancedSelections.Report, AdvancedSelections.Dimension, AdvancedSelections.ReportContext );
                // A bit hacky, adds the members selection to a blank member set if that's the only thing in the adv sel list
                if( AdvancedSelections.Items.Count == 1 && !AdvancedSelections.Items.First().HasChildren && AdvancedSelections.Items.First().MemberSet.MemberSelections.Count == 0 )
                {
                    AdvancedSelections.Items[0] = membSetVm;
                }
                else
                {
                    AdvancedSelections.Items.Add( membSetVm );
                }
            }

            return JsonConvert.SerializeObject( "ok" );
        }
    }
}
