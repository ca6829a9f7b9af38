/*
 * Handles hierarchy requests from the web UI for a report dimension. Each handler reads or changes
 * one current hierarchy and returns its result as a JSON string. The constructor registers
 * path-keyed synchronous and asynchronous handlers and adds a child member search controller.
 * Handlers act on the Hierarchy property, which SetHierarchy replaces and TrySetHierarchy can
 * switch to one already stored in _hierarchies. A linked Grid set through SetContext can supply
 * the caption property used when the hierarchy is turned into JSON.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

using TalmeVio.Controller;
using TalmeVio.Core;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.ViewModels;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;

namespace TalmeVio.ViewModel.VueControllers
{
	public partial class HierarchyVueController : VueController
	{
		public HierarchyViewModel Hierarchy { get; protected set; }
		/// <summary>
		/// Keyed by connection id and hierarchy unique name. Tuple equality compares values, so a
		/// new tuple built from query strings finds an existing entry.
		/// </summary>
		protected Dictionary<Tuple<int, string>, HierarchyViewModel> _hierarchies;
		private readonly ConnectionVueController _connections;
		
		/// <summary>
		/// Read through dhl on each access, so it always uses the engine dhl currently holds.
		/// </summary>
		private Data.DataEngine DataEngine { get { return dhl.DataEngine; } }

		protected AdvancedSelectionsVueController _advancedSelections;

		protected MemberSearchVueController _memberSearch;
		protected SearchStringTypes _defaultSearchType;

		#region Linked Report Setters

		public Grid Grid { get; set; }

		public SmallMultipleChart Chart { get; set; }

		#endregion

		public event EventHandler MemberPropertiesChanged;

		/// <summary>
		/// The null-conditional call means nothing is raised when there are no subscribers.
		/// </summary>
		protected void OnMemberPropertiesChanged()
		{
			MemberPropertiesChanged?.Invoke(this, EventArgs.Empty);
		}

		public HierarchyVueController(ApplicationContext ctx, IVueController ctrl, HierarchyViewModel hierarchy, ConnectionVueController connectionCtrl) : base(ctx, ctrl)
		{
			Hierarchy = hierarchy;
			_hierarchies = new Dictionary<Tuple<int, string>, HierarchyViewModel>();
			if (Hierarchy != null)
			{
				AddHierarchy(null, Hierarchy.Connection, ((OlapObject)Hierarchy.Hierarchy).UniqueName, Hierarchy);
			}
			_connections = connectionCtrl;

			// Read once here and reused by every later SetHierarchy call.
			_defaultSearchType = dhl.Settings.MemberSearchType;
			_memberSearch = new MemberSearchVueController(dhl, ctrl, new MemberSearchViewModel(null));
			// With no initial hierarchy, member search has no context until SetHierarchy is
			// called.
			if (Hierarchy != null) _memberSearch.SetContext(Hierarchy.Connection, Hierarchy.Hierarchy, _defaultSearchType);
			Controllers.Add(_memberSearch);

			Handlers.Add("/gethierarchy", args => GetHierarchyJson(args.parms));
			Handlers.Add("/sethierarchy", args => SetHierarchyFromJson(args.parms, args.incomingJson));

			Handlers.Add("/getavailableslicers", args => GetAvailableSlicers(args.parms));

			Handlers.Add("/gethierarchylevels", args => GetHierarchyLevels(args.parms));

			Handlers.Add("/getselectionitemmenu", args => GetSelectionItemMenu(args.parms, args.incomingJson));

			// This path and /getmemberselectionsfrompaste call the same method, so the two behave
			// identically.
			Handlers.Add("/uploadmemberselections", args => GetMemberSelectionsFromPaste(args.parms, args.incomingJson));

			Handlers.Add("/getmemberselectionsfrompaste", args => GetMemberSelectionsFromPaste(args.parms, args.incomingJson));

			Handlers.Add("/clearconnectioncache", args => ClearConnectionCache(args.parms));

			Handlers.Add("/getnamedranges", args => GetNamedRanges());

			Handlers.Add("/gethierarchymemberproperties", args => GetHierarchyMemberProperties(args.parms));
			Handlers.Add("/sethierarchymemberproperties", args => SetHierarchyMemberProperties(args.parms, args.incomingJson));
			Handlers.Add("/getmemberpropertydef", args => GetMemberPropertyDef(args.parms));

			// Passing a null report makes ClearDrills fall back to the current Hierarchy's report.
			Handlers.Add("/clearhierarchydrills", args => ClearDrills(args.parms, null));

			Handlers.Add("/settabularaggregate", args => SetTabularAggregate(args.parms));

			Handlers.Add("/findmemberintree", args => FindMemberInTree(args.parms));

			Handlers.Add("/useadvancedsearch", args => UseAdvancedSearch(args.parms));

			AsyncHandlers.Add("/getmemberselectionsfromfolder", args => GetMemberSelectionsFromFolder(args.parms, args.incomingJson));

			AsyncHandlers.Add("/togglemembertreenode", args => ToggleMemberTreeNode(args.parms, args.incomingJson));

			AsyncHandlers.Add("/selectmembertreenode", args => SelectMemberTreeNode(args.parms, args.incomingJson));

			// The final flag is true here and false for the slicer tree path below. That flag is
			// the only difference between the two requests.
			AsyncHandlers.Add("/getmembertree", args => GetMemberTree(args.parms, args.incomingJson, true));
			AsyncHandlers.Add("/getslicermembertree", args => GetMemberTree(args.parms, args.incomingJson, false));

			AsyncHandlers.Add("/quickmembersearch", args => QuickMemberSearchAsync(args.parms));

			AsyncHandlers.Add("/getmembertreenextpage", args => GetMemberTreeNextPage(args.parms, args.incomingJson));
		}

		public void SetContext(ILinkedReport obj)
        {
			// Grid is checked first. An object that is neither type changes nothing, and setting
			// one property never clears the other.
			if (obj is Grid grid)
            {
				Grid = grid;
				return;
            }

			if (obj is SmallMultipleChart chart)
			{
				Chart = chart;
				return;
			}
		}

		public void SetHierarchy(HierarchyViewModel hier)
		{
			Hierarchy = hier;
			AddHierarchy(null, hier.Connection, ((OlapObject)hier.Hierarchy).UniqueName, hier);

			// The advanced selections controller may not exist yet, so it is updated only when
			// present.
			if (_advancedSelections != null)
				_advancedSelections.SetContext(hier.AdvancedMemberSelections);

			_memberSearch.SetContext(hier.Connection, hier.Hierarchy, _defaultSearchType);
		}

        public void SetConnection(Connection conn)
        {
            // Has no null check, so _advancedSelections must already be assigned or this throws
            // NullReferenceException.
            _advancedSelections.SetConnection(conn);
        }

        protected virtual bool TrySetHierarchy(Dictionary<string, string> query)
		{
			// The query must hold "hierarchy" and "connId". A missing key throws
			// KeyNotFoundException, and a non-integer connId throws FormatException.
			var hierarchyUN = query["hierarchy"];
			System.Tuple<int, string> tuple = System.Tuple.Create(int.Parse(query["connId"]), hierarchyUN);
			if (_hierarchies.ContainsKey(tuple))
			{
				Hierarchy = _hierarchies[tuple];
				return true;
			}
			// On a miss, Hierarchy keeps its previous value.
			return false;
		}

		private string GetHierarchyJson(Dictionary<string, string> query)
		{
			Workbook workbook = _ctrl.GetWorkbook(query);
			var dimJson = GetHierarchyJson(Hierarchy.Hierarchy, workbook, Hierarchy.Connection, query.ContainsKey("displayProperty") ? query["displayProperty"] : null);
			var connObj = _connections.GetConnectionInfoJson(Hierarchy.Connection, query.ContainsKey("tabid") ? query["tabid"] : null);
			// Produces an object of the form {"dim": ..., "connInfo": ...}.
			return JsonConvert.SerializeObject(new { dim = dimJson, connInfo = connObj });
		}

		/// <summary>
		/// Converts a Dimension object to a JSON object
		/// </summary>
		public object GetHierarchyJson(Dimension d, Workbook book, Connection conn, string displayProperty = null)
		{
			List<object> selections = GetMemberSelectionsJson(d.MemberSelections.ToList(), conn, displayProperty);
			View.OlapObjectImageType imgType = View.OlapObjectImageType.Dimension_Hierarchy;
			View.OlapObjectType olapObjectType = View.OlapObjectType.Hierarchy;

			Dictionary<string, string> hierProps = DataEngine.GetHierProps(conn, d.UniqueName);
			var options = new TalmeVio.View.OlapNodeOptions(book?.LangID ?? 0) { HierarchiesShowLevels = false, HierarchiesShowMembers = false, HierarchiesShowNamedSets = false, HierarchiesShowSlicers = false };
			View.OlapNode node;
			// The grid's caption property is used only when the caller passed no displayProperty
			// and a linked grid reports one for this hierarchy.
			if (displayProperty == null && Grid != null && Grid.IsUsingPropertyAsCaption(d.UniqueName, out string capProp))
				displayProperty = capProp;

			// special case: the measures hierarchy is it's own class, to avoid it being a HierarchyNode with member type MEASURE.
			bool isMeasureHierarchy = false;
			// A hierarchy whose unique name equals the cube's measures hierarchy name gets the
			// dedicated measures node type.
			if (d.UniqueName == DataEngine.GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME"))
			{
				node = new View.MeasuresDimensionNode(DataEngine, conn, hierProps, options);
				isMeasureHierarchy = true;
			}
			else
			{
				node = new View.HierarchyNode(DataEngine, conn, hierProps, options);
			}

			var nodeVM = new OlapNodeViewModel(dhl, node, null);
			// The defaults set above are replaced by whatever the node view model reports.
			imgType = nodeVM.ImageType;
			olapObjectType = nodeVM.Type;

			// "drilled" merges symmetric and asymmetric drills through Union, which drops equal
			// duplicates. "isTopBottom" is true when any Sorting set function has type Value.
			return new
			{
				UN = d.UniqueName,
				NM = d.Caption,
				IMGTYPE = imgType.ToString(),
				TYPE = olapObjectType.ToString(),
				DIMTYPE = d.DimensionType,
				selections = selections,
				isReversed = d.DrillHierarchyReversed,
				isTopBottom = d.SetFunctions.OfType<Sorting>().Any(s => s.Type == SortingType.Value),
				isHidden = !d.Visible,
				aggFunc = d.AggregateFunction,
				drilled = d.DrilledMembers.Union(d.DrilledMembersAsym).Select(m => new { un = m.UniqueName, lvl = m.Level }),
				canDrillReplace = DatabaseCapabilities.Enabled(DataEngine, conn, DatabaseCapabilities.Capabilities.DrillAndReplace),
				canPutNamedSetOnAxis = DatabaseCapabilities.Enabled(DataEngine, conn, DatabaseCapabilities.Capabilities.MultidimensionalNamedSets),
				canUseSetFunctions = SessionCalcsSupportSets(conn),
				isMeasure = isMeasureHierarchy,
				hasAdvancedSelections = d.HasAdvancedSelections(),
				displayProperty,
				onAxis = d.Dimensions?.Axis?.ID,
			};
		}

		public bool SessionCalcsSupportSets(Connection conn)
        {
			return conn.Type.SessionCalcsSupportSets();
        }

		internal string ClearDrills(Dictionary<string, string> query, Report report)
		{
			// Returns early only when neither a current hierarchy nor an explicit report is
			// available.
			if (Hierarchy == null && report == null)
				return JsonConvert.SerializeObject("No hierarchy");

			Dimension dimension = Hierarchy?.Hierarchy;

			// Hierarchy is non-null whenever report was null, because of the check above.
			report = report ?? Hierarchy.Report;
			if (report != null)
			{
				if (query.ContainsKey("hierarchy") && !String.IsNullOrEmpty(query["hierarchy"]))
				{
					// A non-empty "hierarchy" parameter overrides the current dimension. If
					// FindDimension returns null, nothing is changed and "ok" is still returned.
					dimension = report.FindDimension(query["hierarchy"]);
				}

				if (dimension != null)
				{
					if (query.ContainsKey("uniqueName") && !String.IsNullOrEmpty(query["uniqueName"]))
					{
						string un = query["uniqueName"];
						// A member that is not drilled in the report's mode is left alone.
						if (((IDrillable)dimension).IsDrilled(report.DrillMode, un))
						{
							// The level is read from the member's LEVEL_NUMBER property and
							// converted with Convert.ToInt32.
							int level = Convert.ToInt32(DataEngine.GetMemberProp(report.Connection, un, "LEVEL_NUMBER"));
							var drillMember = new DrilledMember(level, un);

							if (report.DrillMode == DrillModes.Asymmetric)
							{
								// In asymmetric mode, every entry with this unique name is
								// removed.
								dimension.DrilledMembersAsym.RemoveAll(mem => mem.UniqueName == un);
							}
							else
							{
								// In replace mode, the drill-and-replace list is emptied before
								// DrillMember is called with the already-drilled member.
								if (report.DrillMode == DrillModes.Replace)
									dimension.DrillAndReplaceMembers.Clear();
								dimension.DrillMember(drillMember);
							}
						}
					}
					else
					{
						// Without a uniqueName, all drills on the dimension are cleared.
						dimension.ClearDrills();
					}
				}
			}

			return JsonConvert.SerializeObject("ok");
		}

		private string SetHierarchyFromJson(Dictionary<string, string> query, string json)
		{
			// Deserialized as dynamic, so any malformed fields surface only when the overload
			// reads them.
			dynamic hierarchyDef = JsonConvert.DeserializeObject(json);
			SetHierarchyFromJson(_ctrl.GetWorkbook(query), Hierarchy.Connection, Hierarchy.Report, hierarchyDef, Hierarchy.Hierarchy);
			// The selected members are refreshed after the definition is applied, so they reflect
			// the new selections.
			Hierarchy.MemberSelections.SelectedMembers.Refresh();
			return JsonConvert.SerializeObject("ok");
		}
	}
}
