/*
 * Serves a grid editor front end by mapping request routes to methods that read or change the
 * grid's report and answer with JSON strings. The constructor binds the view model, hands its grid
 * to the hierarchy controller and registers the routes; registration reads Report.Connection, so
 * the view model has to be set first. Changes reach the host through the GridChanged event: an
 * explicit apply always raises it, while definition edits and member property changes raise it
 * only when the task pane auto-apply setting is on. Routes that load a report, favourite or view,
 * or change the connection, finish by returning the refreshed definition from GetGridDef.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Serilog;
using Serilog.Core;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.ViewModel.ViewModels;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.ReportDefinition;
using Dimension = TalmeVio.Data.ReportDefinition.Dimension;

namespace TalmeVio.ViewModel.VueControllers
{
	public abstract class GridEditorVueController : ReportVueController
	{
		/// <summary>
		/// Backing field, written only through GridEditor so that the base Report stays in step
		/// with it.
		/// </summary>
		private GridEditorViewModel _gridEditor = null;
		private readonly bool _isTaskpane;
		protected ConnectionVueController _connections;

		/// <summary>
		/// Subclasses supply this; it serves both the /addfavourite route and the addfavourite
		/// dialog.
		/// </summary>
		protected abstract string AddFavourite(Dictionary<string, string> query);

		public GridEditorVueController(ApplicationContext ctx, GridEditorViewModel vm, ConnectionVueController connectionCtrl, HierarchyVueController hierarchyCtrl, IVueController ctrl, bool isTaskpane)
			: base(ctx, ctrl, vm, connectionCtrl, hierarchyCtrl)
		{
			// Has to run before CreateHandlers, which reads Report.Connection that this setter
			// assigns.
			GridEditor = vm;
			_isTaskpane = isTaskpane;
			_connections = connectionCtrl;
			_hierarchy.Grid = vm?.Grid;

			// Member property edits in the hierarchy panel can re-raise GridChanged, subject to
			// the auto-apply setting.
			_hierarchy.MemberPropertiesChanged += _hierarchy_MemberPropertiesChanged;

			CreateHandlers();
		}

		public GridEditorViewModel GridEditor
		{
			get { return _gridEditor; }
			set
			{
				_gridEditor = value;
				// A null view model leaves Report null as well.
				Report = value?.Report;
			}
		}

		public event EventHandler GridChanged;
		internal DataEngine DataEngine => dhl.DataEngine;

		/// <summary>
		/// Axis whose tuple array is being edited; GetGridDef echoes it and GetAxisTupleArray falls
		/// back to it when the query has no axis.
		/// </summary>
		public Axes EditingAxis { get; set; }

		private void CreateHandlers()
		{
			// Keys are request routes; routes whose work is awaited go into AsyncHandlers instead.
			Handlers.Add("/getexceltaskpaneinfo", (args) => GetExcelTaskpaneInfo());
			Handlers.Add("/getgriddef", (args) => GetGridDef(args.parms, args.incomingJson));
			Handlers.Add("/setgriddef", (args) => SetGridDef(args.parms, args.incomingJson));
			Handlers.Add("/getfavouritereports", (args) => GetFavouriteReports(args.parms));
			Handlers.Add("/loadfavourite", (args) => LoadFavourite(args.parms));
			Handlers.Add("/editsubcube", (args) => EditSubCube(args.parms));
			Handlers.Add("/editvariables", (args) => EditVariables(args.parms));
			AsyncHandlers.Add("/pickview", (args) => PickView(args.parms));
			Handlers.Add("/applygridchanges", (args) => ApplyGridChanges(args.parms));
			Handlers.Add("/loadreport", (args) => LoadReport(args.parms));
			Handlers.Add("/savereport", (args) => SaveReport(args.parms, args.incomingJson));
			AsyncHandlers.Add("/loadwebfavourite", (args) => LoadWebFavouriteAsync(args.parms));
			Handlers.Add("/addfavourite", (args) => AddFavourite(args.parms));
			Handlers.Add("/toggleaxisusetuplearray", (args) => ToggleAxisUseTupleArray(args.parms));
			Handlers.Add("/getaxistuplearray", (args) => GetAxisTupleArray(args.parms));
			Dialogs.Add("addfavourite", (args) => AddFavourite(args.parms));
			// The picker gets the report's connection as it stands at construction.
			Controllers.Add(new HierarchyPickerVueController(dhl, _ctrl, Report.Connection));

			_hierarchy.SetConnection(Report.Connection);
		}

		public virtual string ApplyGridChanges(Dictionary<string, string> query)
		{
			OnGridChanged();
			return JsonConvert.SerializeObject("ok");
		}

		private string GetExcelTaskpaneInfo()
		{
			// Tells the front end it is showing a grid, which grid by its Guid, and whether it
			// runs in a task pane.
			return JsonConvert.SerializeObject(new {type = "grid", grd = GridEditor.Grid.Guid.ToString(), isTaskpane = _isTaskpane});
		}

		protected void OnGridChanged()
		{
			GridChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Callers pass the auto-apply setting straight in, so the event fires only when that
		/// setting is on.
		/// </summary>
		public void OnGridChanged(bool autoApply)
		{
			if (autoApply)
				OnGridChanged();
		}

		private void _hierarchy_MemberPropertiesChanged(object sender, EventArgs e)
		{
			OnGridChanged(dhl.Settings.TaskPaneAutoApply);
		}

		public string GetGridDef(Dictionary<string, string> query, string json = null)
		{
			// Bundles the report JSON, using display properties parsed from the incoming JSON,
			// with the current EditingAxis.
			object grid = new
			{
				reportjson = GetReportJson(GridEditor, _ctrl.GetWorkbook(query), HierarchyVueController.GetDisplayPropertiesFromJson(json)),
				editingTupleArrayAxis = EditingAxis
			};
			return JsonConvert.SerializeObject(grid);
		}

		protected override object GetRestrictionsJson()
		{
			// Each flag comes from the grid's own settings or permission checks.
			return new
			{
				applyrestrictions = GridEditor.Grid.ApplyRestrictionsInExcel,
				allowvariables = GridEditor.Grid.Permissions.IsPermissionAllowed(GridPermissions.UserVariables),
				allowpivot = GridEditor.Grid.Permissions.IsPermissionAllowed(GridPermissions.PivotTable),
				allowmanage = GridEditor.Grid.Permissions.IsPermissionAllowed(GridPermissions.ManageTable)
			};
		}

		private string SetGridDef(Dictionary<string, string> query, string json)
		{
			Workbook workbook = _ctrl.GetWorkbook(query);

			UpdateReport(workbook, json, GridEditor, GridEditor.Grid);

			OnGridChanged(dhl.Settings.TaskPaneAutoApply);

			return JsonConvert.SerializeObject(new
			{
				status = "ok"
			});
		}

		/// <summary>
		/// Null when the view model's underlying connection is not a Connection.
		/// </summary>
		protected Connection Connection => GridEditor.Connection.Connection as Connection;

		protected virtual string GetFavouriteReports(Dictionary<string, string> query)
		{
			var favs = new List<string>();
			foreach (PublishedGridViewModel fav in GridEditor.Favourites)
			{
				favs.Add(fav.Name);
			}
			return JsonConvert.SerializeObject(favs);
		}

		protected virtual string LoadReport(Dictionary<string, string> query)
		{
			GridEditor.Open.Execute(null);
			return GetGridDef(query);
		}

		protected virtual string SaveReport(Dictionary<string, string> query, string json)
		{
			GridEditor.Save.Execute(null);
			return "true";
		}

		protected virtual string LoadFavourite(Dictionary<string, string> query)
		{
			string favouriteName = query["favourite"];

			// Picks the first favourite whose Name equals the "favourite" query value.
			var publishedGrid = GridEditor.Favourites.FirstOrDefault(fav => ((PublishedGridViewModel)fav).Name == favouriteName) as PublishedGridViewModel;
			GridEditor.LoadReport(publishedGrid.PublishedGrid);

			return GetGridDef(query);
		}

		protected virtual async Task<string> LoadWebFavouriteAsync(Dictionary<string, string> query)
		{
			var repository = new RepositoryViewModel(dhl);
			// Fails before any connect attempt when no repository server address is set.
			if (repository.ServerAddress == null)
			{
				throw new Exception("You must connect to a repository first.");
			}
			await repository.Connect.ExecuteCommandAsync(null);
			// Opens the web favourites with auto-connect on and disconnecting disallowed.
			await GridEditor.WebFavourites.ExecuteCommandAsync(new RepositoryViewModel.Configuration { AutoConnect = true, AllowDisconnect = false });

			return GetGridDef(query);
		}

		private string ToggleRowsColumnsNonEmpty(Dictionary<string, string> query)
		{
			// bool.Parse accepts only "true" or "false" in any case and throws on other text or a
			// missing key.
			GridEditor.Report.RowsNonEmpty = bool.Parse(query["rowsnonempty"]);
			GridEditor.Report.ColumnsNonEmpty = bool.Parse(query["columnsnonempty"]);
			return JsonConvert.SerializeObject("ok");
		}

		protected virtual string EditSubCube(Dictionary<string, string> query)
		{
			GridEditor.Report.EditSubCube.Execute(null);
			return JsonConvert.SerializeObject("ok");
		}

		protected virtual string EditVariables(Dictionary<string, string> query)
		{
			GridEditor.Report.OnEditVariables();
			return JsonConvert.SerializeObject("ok");
		}

		protected virtual async Task<string> PickView(Dictionary<string, string> query)
		{
			// Runs the command through the current thread's dispatcher and awaits it, so
			// GetGridDef reads the report after the view is picked.
			await System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeAsync(() =>
			{
				GridEditor.Report.PickView.Execute(null);
			});
			return GetGridDef(query);
		}

		protected override ViewModels.ReportDefinition.HierarchyViewModel GetSelectedHierarchy(Dictionary<string, string> query)
		{
			string hierarchyuniquename = query["hierarchy"];

			// Selection is made by the "hierarchy" query value; the result is whatever the report
			// marks as selected afterwards.
			GridEditor.DimensionSelected(hierarchyuniquename);

			return GridEditor.Report.SelectedHierarchy;
		}

		protected override string ChangeReportConnection(Dictionary<string, string> query)
		{
			base.ChangeReportConnection(query);
			return GetGridDef(query);
		}

		/// <summary>
		/// Maps (dimension, tuple) indexes to array indexes: Rows keeps the order, any other axis
		/// swaps it. Example: Columns with 2 dimensions and 3 tuples gives string[3,2].
		/// </summary>
		struct DimMem { public Axes ax; public (int dim, int mem) xf(int dimIdx, int memIdx) => (ax != Axes.Rows) ? (memIdx, dimIdx) : (dimIdx, memIdx); }
		private string ToggleAxisUseTupleArray(Dictionary<string, string> query)
		{
			// The "axis" value is the integer of an Axes value, parsed with the invariant culture.
			var dmf = new DimMem { ax = (Axes)int.Parse(query["axis"], System.Globalization.CultureInfo.InvariantCulture) };
			var axis = Report.Report.Axes[dmf.ax];
			if (axis.UsingDimensionSelections)
			{
				// Converting from Selections to TupleArray
				//  - Need the dimension and members list

				string[] dims = axis.Dimensions
					.Select(d => d.UniqueName)				// Current dimension unique names
					.ToArray();

				// Generate tuple array from the grid's selections on the relevent axis
				List<MemberInfoList> memberLists = GridEditor.Grid.MembersOnAxis(dmf.ax);
				// A null member list yields zero dimensions and zero tuples.
				int dimCount = memberLists?.Count ?? 0;
				// The tuple count is taken from the first dimension's list.
				int memCount = memberLists?.FirstOrDefault()?.Count ?? 0;

				string[,] members;
				// Members are copied only when the grid's lists match the axis dimensions in count
				// and pass the unique-name check; otherwise the tuple array starts empty.
				if (dimCount == dims.Length && memberLists != null && Collections.IList.Equals(dims, memberLists.Select(x => x.UniqueName).ToArray()))
				{
					var memList = Enumerable.Range(0, dimCount)
						.Select(_ => new List<string>(memCount))
						.ToArray();

					for (int memIdx = 0; memIdx < memCount; memIdx++)
					{
						// A tuple is kept only if every dimension's member in it is of type
						// Member; one mismatch drops the whole tuple.
						bool validTuple = true;
						for (int dimIdx = 0; dimIdx < dims.Length; dimIdx++)
						{
							if (memberLists[dimIdx][memIdx].MemberType != MemberInfo.MemberTypes.Member)
							{
								validTuple = false;
								break;
							}
						}
						if (validTuple)
						{
							//  - append dimension member unique names
							for (int dimIdx = 0; dimIdx < dims.Length; dimIdx++)
							{
								var member = memberLists[dimIdx][memIdx];

								// Caches the member info of each kept member on the data engine.
								DataEngine.TryCacheMemberInfo(Connection, memberLists[dimIdx].UniqueName, member);

								memList[dimIdx].Add(member.UniqueName);
							}
						}
					}

					// The array is sized by the count of kept tuples, so skipped tuples leave no
					// null slots. Example: 2 dimensions and 5 members on Rows with 1 invalid tuple
					// gives a 2x4 array.
					var (dim, mem) = dmf.xf(dimCount, memList.FirstOrDefault()?.Count ?? 0);
					members = new string[dim, mem];
					// Now serialise into 2D configuration
					for (int kd = 0; kd < memList.Length; kd++)
					{
						var dimMems = memList[kd];
						for (int km = 0; km < dimMems.Count; km++)
						{
							var (dim1, mem1) = dmf.xf(kd, km);
							members[dim1, mem1] = dimMems[km];
						}
					}
				}
				else
				{
					// No tuples: Rows gives [dimCount, 0], any other axis gives [0, dimCount].
					var (dimCount1, memCount1) = dmf.xf(dimCount, 0);
					members = new string[dimCount1, memCount1];
				}

				// Extract the dimension properties
				MemberProperty[] properties = axis.Dimensions.SelectMany(dim => dim.MemberProperties)
					.Select(mp => new MemberProperty(mp.LevelUniqueName, mp.Name))
					.ToArray();

				// Remove the dimensions from the axis
				while (axis.Dimensions.Count > 0)
					axis.Dimensions[0].Move(Axes.Filters);

				// Add member set @ top
				var mset = new MemberSet();
				// The tuple array is captioned with the localized axis name and added as a session
				// set at index 0.
				mset.MemberSelections.Add(new MemberSelection(new TupleArray
				{
					Caption = GetString(dmf.ax.ToString()),
					Orientation = dmf.ax,
					Dimensionality = new StringArrayVariable(dims),
					Tuples = new StringVariableArray2D(members)
				}, MemberSelectionType.SessionSet, 0));

				// The new member set takes the place of the dimensions moved out to Filters.
				axis.MemberSets.Add(mset);
				// Restore the properties
				axis.MemberProperties.Clear();
				// Puts back the member properties captured before the dimensions were moved.
				axis.MemberProperties.AddRange(properties);
			}
			else 
			{
				// Converting from tuple array to selections
				if (GetAxisSelectionItem(axis) is TupleArray tupleArray)
				{
					// Dimension names are read before the member sets holding the tuple array are
					// cleared.
					string[] dimensions = tupleArray.Dimensionality.Value;
					axis.MemberSets.Clear(); // clear all member sets

					// Move dimensions to selected axis
					foreach (string dimUniqueName in dimensions)
					{
						// Each dimension named in the tuple array is found in the report and moved
						// back onto the axis.
						Report.Report.FindDimension(dimUniqueName).Move(dmf.ax);
					}
				}
			}
			// Returns "ok" in every branch, including when the axis holds no tuple array and
			// nothing changes.
			return JsonConvert.SerializeObject("ok");
		}

		private string GetAxisTupleArray(Dictionary<string, string> query)
		{
			// The "axis" query value, when present, overrides EditingAxis.
			var ediingAxis = EditingAxis;

			if (query.ContainsKey("axis"))
				ediingAxis = (Axes)int.Parse(query["axis"], System.Globalization.CultureInfo.InvariantCulture);

			var axis = Report.Report.Axes[ediingAxis];
			var tupleArray = GetAxisSelectionItem(axis) as TupleArray;
			// JSON null tells the caller the axis holds no tuple array.
			if(tupleArray == null)
				return JsonConvert.SerializeObject(null);

			var (dimensions, members) = GetTupleArrayDef(ediingAxis, tupleArray);
			// hideDimMenus is true when the grid's hidden menu items include the edit-grid entry.
			return JsonConvert.SerializeObject(new { dimensions, members, hideDimMenus = GridEditor.Grid.HideMenuItems.Contains("gridmnuEditGrid") });
		}
	}
}
