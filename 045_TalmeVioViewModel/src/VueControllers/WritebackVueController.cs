/*
 * Serves the writeback panel's requests: routes registered in the constructor list the pending
 * offline writes of writeback-enabled grids and freestyle reports, show one write's coordinates,
 * edit, delete or commit writes, and refresh. GetWrites rebuilds GridWrites and FreestyleWrites
 * from the current workbook, and each mutating route calls it again before returning, so later
 * requests read the new state. Requests name an object by the Guid string in its "gridId" key and
 * a write by its index, so an index is only meaningful against the state the front end last
 * fetched. Protected virtual hooks (ScanForOfflineWrites, RefreshRangeWritebacks, RunCommit,
 * RemoveSubmittedWrites, UpdateValue) let subclasses supply behaviour that the base versions leave
 * empty or synchronous.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Autofac;

using Newtonsoft.Json;
using Serilog;

using TalmeVio.Controller;
using TalmeVio.Controller.Writeback;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Readers;
using TalmeVio.Model;
using TalmeVio.Model.Freestyle;
using TalmeVio.View;
using TalmeVio.View.DataView;

using ValueTuple = TalmeVio.Data.ValueTuple;
using WritebackController = TalmeVio.Controller.Writeback.WritebackController;




namespace TalmeVio.ViewModel.VueControllers
{

	/// <summary>
	/// Routes are registered in the Handlers and AsyncHandlers tables inherited from VueController
	/// and are dispatched by path.
	/// </summary>
	public class WritebackVueController : VueController
	{
		#region Variables

		/// <summary>
		/// Caps the number of value rows serialised across all objects together; total counts are
		/// still reported beyond it, with maxWritesExceeded set.
		/// </summary>
		private const int MaxWritesToDisplay = 1000;

		#endregion Variables



		#region Constructor

		/// <summary>
		/// Synchronous routes go into Handlers, while /commitwrites and /refresh return
		/// Task&lt;string&gt; and go into AsyncHandlers.
		/// </summary>
		public WritebackVueController(ApplicationContext ctx, Interfaces.IVueController ctrl) : base(ctx, ctrl)
		{
			// Both dictionaries start empty and are filled only by GetWrites, so a route called
			// before GetWrites finds no objects.
			GridWrites = new Dictionary<Grid, WritebackEventArgs>();
			FreestyleWrites = new Dictionary<FreestyleReport, WritebackEventArgs>();

			Handlers.Add(
				"/getwritebackdef",
				(args) =>
				{
					return GetWritebackDef(args.parms);
				}
			);
			Handlers.Add(
				"/getwritedetails",
				(args) =>
				{
					return GetWriteDetails(args.parms);
				}
			);
			Handlers.Add(
				"/deletewrites",
				(args) =>
				{
					return DeleteWrites(args.parms, args.incomingJson);
				}
			);
			AsyncHandlers.Add(
				"/commitwrites",
				(args) =>
				{
					return CommitWrites(args.parms, args.incomingJson);
				}
			);
			AsyncHandlers.Add(
				"/refresh",
				(args) =>
				{
					return Refresh(args.parms);
				}
			);
			Handlers.Add(
				"/updatewrite",
				(args) =>
				{
					return UpdateWrite(args.parms, args.incomingJson);
				}
			);
			// Call this method once to serialise a workbook with no writebacks to setup the default values
			// for LastWritebackDefJson
			SerialiseDef(new List<object>(), new List<object>(), 0, false);
		}

		#endregion Constructor


		#region Public Properties

		/// <summary>
		/// Each grid maps to an args object built from its report connection, its writeback options
		/// and its OfflineWrites.
		/// </summary>
		public Dictionary<Grid, WritebackEventArgs> GridWrites { get; private set; }

		/// <summary>
		/// Same shape as GridWrites, keyed by freestyle report and built from the report's own
		/// connection.
		/// </summary>
		public Dictionary<FreestyleReport, WritebackEventArgs> FreestyleWrites { get; private set; }

		/// <summary>
		/// Read by HighlightRow to find the object under the current cell.
		/// </summary>
		public Range ActiveCell { get; set; }

		#endregion Public Properties


		#region Public Methods

		// Is virtual so that we can mock it for unit tests
		public virtual void GetWrites(Dictionary<string, string> query)
		{
			// Clearing first drops objects that were removed or no longer allow writeback, and
			// keeps the Add calls below from throwing on a key left from an earlier call.
			GridWrites.Clear();
			FreestyleWrites.Clear();
			// Called before Context.Workbook is read below; the returned value is not used.
			_ = _ctrl.GetWorkbook(query);

			// Every grid with AllowWriteback is kept even when it has no writes; GetWritebackDef
			// skips the empty ones.
			var grids = Context.Workbook.FindGrids(g => g.WritebackOptions.AllowWriteback);
			// Flattens the freestyle reports of every worksheet and keeps those that allow
			// writeback.
			var reports = Context.Workbook.Worksheets
				.SelectMany(ws => ws.FreestyleReports, (ws, fr) => new { ws, fr })
				.Where(a => a.fr.WritebackOptions.AllowWriteback)
				.Select(a => a.fr);

			foreach (var grid in grids)
			{
				GridWrites.Add(
					grid,
					new WritebackEventArgs(grid.Report.Connection, grid.WritebackOptions, grid.OfflineWrites)
				);
			}
			foreach (var rep in reports)
			{
				FreestyleWrites.Add(
					rep,
					new WritebackEventArgs(rep.Connection, rep.WritebackOptions, rep.OfflineWrites)
				);
			}
		}

		#endregion Public Methods


		#region Private Methods - Refresh

		/// <summary>
		/// Order matters: the scan runs first, then range writebacks are refreshed, then GetWrites
		/// rebuilds the lists so the next def request sees the result. The reply carries the scan
		/// outcome so the front end can choose whether to continue and which message and icon to
		/// show.
		/// </summary>
		private async Task<string> Refresh(Dictionary<string, string> query)
		{
			var result = await ScanForOfflineWrites();

			bool proceed = result.Item1;
			string message = result.Item2;
			MessageBoxImage icon = result.Item3;
			RefreshRangeWritebacks(query);
			GetWrites(query);
			return JsonConvert.SerializeObject(
				new
				{
					proceed,
					message,
					icon
				}
			);
		}

		/// <summary>
		/// Base version always lets the refresh proceed, with an empty message.
		/// </summary>
		protected virtual Task<(bool, string, MessageBoxImage)> ScanForOfflineWrites()
		{
			return Task.FromResult((true, "", MessageBoxImage.Hand));
		}

		/// <summary>
		/// Empty in this class; overrides refresh range-based writebacks before the lists are
		/// rebuilt.
		/// </summary>
		protected virtual void RefreshRangeWritebacks(Dictionary<string, string> query)
		{
		}

		/// <summary>
		/// Returns the Guid string of the grid, or failing that the freestyle report, at
		/// ActiveCell, matching the guid field in the def JSON; null when there is no active cell
		/// or nothing is found there.
		/// </summary>
		public string HighlightRow
		{
			get
			{
				if (ActiveCell == null)
				{
					return null;
				}
				else if (ActiveCell.Worksheet.TryGetGrid(ActiveCell.Location, out Grid grid))
				{
					return grid.Guid.ToString();
				}
				else if (ActiveCell.Worksheet.TryGetFreestyleReport(ActiveCell.Location, out FreestyleReport fr))
				{
					return fr.Guid.ToString();
				}
				return null;
			}
		}

		#endregion Private Methods - Refresh


		#region Private Methods - Get Writes Def

		/// <summary>
		/// Set by each SerialiseDef call; the constructor's call means it holds JSON with empty
		/// lists before any request arrives.
		/// </summary>
		protected string LastWritebackDefJson { get; private set; }

		/// <summary>
		/// Grids and then freestyle reports share one budget of MaxWritesToDisplay value rows.
		/// Example: with a budget of 1000, a grid with 600 writes gets all 600 rows and leaves 400;
		/// a next object with 700 gets its first 400 and the budget falls to -300; any later object
		/// is listed with values null but its real count. The total of 1300 then sets
		/// maxWritesExceeded.
		/// </summary>
		protected virtual string GetWritebackDef(Dictionary<string, string> query)
		{
			int maxScans = MaxWritesToDisplay;
			int count = 0;
			bool deferScan = false;
			var gridDefs = new List<object>();
			foreach (var kvp in GridWrites)
			{
				var grid = kvp.Key;
				int writesCount = kvp.Value.Values.Count;
				// The flag is ORed in before empty objects are skipped, so an object with no
				// writes can still set it; it is serialised as hasObjectsWithAllowOfflineWrites.
				deferScan |= grid.WritebackOptions.DeferScan;
				if (writesCount == 0)
				{
					continue;
				}

				count += writesCount;
				List<object> valuesDef = null;
				if (maxScans > 0)
				{
					// Uses the member lists already held by the grid when MembersOnColumns is set,
					// and otherwise fetches them through CheckRetrievedMembers.
					var memLists = grid.MembersOnColumns?.Concat(grid.MembersOnRows) ?? CheckRetrievedMembers(grid);
					valuesDef = GetWritesDef(kvp.Value, maxScans, memLists);
					// Subtracts the full count even when Take returned fewer rows, so the budget
					// can go negative and stops all later objects.
					maxScans -= writesCount;
				}

				gridDefs.Add(
					new
					{
						type = "grid",
						worksheetName = grid.Location.Worksheet.Name,
						guid = grid.Guid,
						caption = grid.Caption,
						connectionId = grid.Report.Connection.Id,
						connectionCaption = ObjectDescriptionHelper.GetConnectionCaption(grid.Report.Connection, true, true),
						values = valuesDef,
						count = writesCount,
					}
				);
			}

			var freestyleDefs = new List<object>();
			foreach (var kvp in FreestyleWrites)
			{
				var freeRep = kvp.Key;
				int writesCount = kvp.Value.Values.Count;
				// Same flag and budget handling as the grid loop, continuing from the budget the
				// grids left.
				deferScan |= freeRep.WritebackOptions.DeferScan;
				if (writesCount == 0)
				{
					continue;
				}

				count += writesCount;
				List<object> valuesDef = null;
				if (maxScans > 0)
				{
					var memLists = freeRep.MembersOnColumns?.Concat(freeRep.MembersOnRows) ?? CheckRetrievedMembers(freeRep);
					valuesDef = GetWritesDef(kvp.Value, maxScans, memLists);
					maxScans -= writesCount;
				}

				freestyleDefs.Add(
					new
					{
						type = "freestyle",
						worksheetName = freeRep.Location.Worksheet.Name,
						guid = freeRep.Guid,
						caption = freeRep.Caption,
						connectionId = freeRep.Connection.Id,
						connectionCaption = ObjectDescriptionHelper.GetConnectionCaption(freeRep.Connection, true, true),
						values = valuesDef,
						count = writesCount
					}
				);
			}
			// Counts cover every object with writes, including those that got no value rows.
			return SerialiseDef(gridDefs, freestyleDefs, count, deferScan);
		}

		private string SerialiseDef(
			List<object> gridDefs,
			List<object> freestyleDefs,
			int totalWritesCount,
			bool hasObjectsWithAllowOfflineWrites
		)
		{
			// The anonymous object's property names become the JSON field names the front end
			// reads.
			dynamic def = new
			{
				gridDefs,
				freestyleDefs,
				maxWritesToDisplay = MaxWritesToDisplay,
				maxWritesExceeded = totalWritesCount > MaxWritesToDisplay,
				hasObjectsWithAllowOfflineWrites
			};
			LastWritebackDefJson = JsonConvert.SerializeObject(def);
			return LastWritebackDefJson;
		}

		// When a workbook uses onopen refresh, the initial record sets are pulled back with CompleteSerialisation set to false
		// If the user goes straight to writeback without clicking on any pivot tables, we need to get the MemberInfoList for the axes
		// That we have retrieved
		private IEnumerable<MemberInfoList> CheckRetrievedMembers(IGuidObject obj)
		{
			if (obj is Grid grid)
			{
				try
				{
					var mr = new MemberInfoReader();
					Context.DataEngine.ExecuteQueryReader(grid.Report, mr);
					return mr.AxisMembers.Values.SelectMany(x => x);
				}
				catch (Exception ex)
				{
					Context.Logger.Warning(ex, "Failed to CheckRetrievedMembers");
				}
			}
			else if (obj is FreestyleReport freestyleReport)
			{
				try
				{
					var formatter = ServiceProvider.Current.GetInstance<FreestyleReportSerialiser>();
					// Serialised with SerialiseToSpreadsheet turned off before its member lists
					// are read.
					formatter.SerialiseToSpreadsheet = false;
					formatter.Serialise(freestyleReport.DataOrigin, null, null);
					return freestyleReport.MembersOnColumns?.Concat(freestyleReport.MembersOnRows);
				}
				catch (Exception ex)
				{
					Context.Logger.Warning(ex, "Failed to CheckRetrievedMembers");
				}
			}
			else
			{
				throw new NotImplementedException("Invalid type " + obj.GetType().FullName + ".");
			}
			return null;
		}

		/// <summary>
		/// Builds one display row per write, up to maxCount, with formatted initial and new values
		/// and member captions.
		/// </summary>
		private List<object> GetWritesDef(
			WritebackEventArgs args,
			int maxCount,
			IEnumerable<MemberInfoList> memLists
		)
		{
			// Values are formatted only when the write has a number format and the value is
			// IFormattable; for a date format a double is first read as an OLE Automation serial
			// day count, so the cell shows a date rather than the raw number.
			object GetFormattedValue(ValueTuple write, object value)
			{
				if (!write.NumberFormat.IsNullOrEmpty() && value is IFormattable formattable)
				{
					if (NumberFormatConvertor.IsDotNetFormatStringDateTime(write.NumberFormat) && formattable is double doubleValue)
					{
						formattable = DateTime.FromOADate(doubleValue);
					}
					return formattable.ToString(write.NumberFormat, Context.Workbook.CurrentCulture);
				}
				return value;
			}

			// Members without a unique name are dropped and only the first member per unique name
			// is kept, so ToDictionary cannot meet a duplicate key; a null list gives an empty
			// lookup.
			var captionLookup = memLists?
				.SelectMany(list => list, (list, mem) => new { list, mem })
				.Where(a => !string.IsNullOrEmpty(a.mem.UniqueName))
				.Select(a => a.mem)
				.GroupBy(mem => mem.UniqueName)
				.Select(g => g.First())
				.ToDictionary(mem => mem.UniqueName, mem => mem) ?? new Dictionary<string, MemberInfo>();

			// When the connection supports it, the initial values of the rows about to be shown
			// are synced before display; if the sync throws, all of those rows show "#Err" as
			// their initial value.
			if (DatabaseCapabilities.Enabled(Context.DataEngine, args.Connection, DatabaseCapabilities.Capabilities.WritebackSyncValuesBeforeSubmit))
			{
				try
				{
					var wbc = new WritebackController(Context.DataEngine, Context.Workbook, args.Connection);
					wbc.UpdateOriginalValuesIfSupported(args.Connection, args.Values.Take(maxCount));
				}
				catch (Exception)
				{
					foreach (var v in args.Values.Take(maxCount))
					{
						v.InitialValue = "#Err";
					}
				}
			}

			var lst = new List<object>();

			// Takes the same first maxCount writes that were synced above.
			foreach (var write in args.Values.Take(maxCount))
			{
				var writeDef = new
				{
					initialValue = GetFormattedValue(write, write.InitialValue),
					newValue = GetFormattedValue(write, write.NewValue),
					tuple = write.Tuple,
					cellAddress = write.CellAddress,
					membersToDisplay = GetMembersToDisplay(write, args.Connection, captionLookup),
					location = write.Location
				};
				lst.Add(writeDef);
			}

			return lst;
		}

		/// <summary>
		/// Grid overloads read the Guid from the "gridId" query key or take it directly.
		/// </summary>
		private bool TryGetGrid(Dictionary<string, string> query, out Grid grid)
		{
			return TryGetObject(query, "gridId", GridWrites, out grid);
		}

		private bool TryGetGrid(string gridId, out Grid grid)
		{
			return TryGetObject(gridId, GridWrites, out grid);
		}

		/// <summary>
		/// Freestyle reports are looked up under the same "gridId" key as grids; TryGetWrites tries
		/// grids first.
		/// </summary>
		private bool TryGetFreestyleReport(Dictionary<string, string> query, out FreestyleReport freeRep)
		{
			return TryGetObject(query, "gridId", FreestyleWrites, out freeRep);
		}

		private bool TryGetFreestyleReport(string freeRepId, out FreestyleReport freeRep)
		{
			return TryGetObject(freeRepId, FreestyleWrites, out freeRep);
		}

		private static bool TryGetObject<T>(
			Dictionary<string, string> query,
			string keyName,
			Dictionary<T, WritebackEventArgs> writesByObj,
			out T obj
		) where T : class, IGuidObject
		{
			obj = null;
			// Short-circuits to false when the key is absent, leaving obj null.
			return query.ContainsKey(keyName) && TryGetObject(query[keyName], writesByObj, out obj);
		}

		private static bool TryGetObject<T>(
			string key,
			Dictionary<T, WritebackEventArgs> writesByObj,
			out T obj
		) where T : class, IGuidObject
		{
			// The key must parse as a Guid; it is then matched against the dictionary's keys by
			// Guid in a linear scan, and an unparseable or unknown key gives false with obj null.
			if (Guid.TryParse(key, out var objGuid))
			{
				obj = writesByObj.Keys.FirstOrDefault(g => g.Guid == objGuid);
				if (obj != null)
				{
					return true;
				}
			}
			obj = null;
			return false;
		}

		#endregion Private Methods - Get Writes Def


		#region Private Methods - Get Write Details

		/// <summary>
		/// The "index" query value is parsed as a short and picks one write; when the object is not
		/// found the reply holds an empty writes list.
		/// </summary>
		private string GetWriteDetails(Dictionary<string, string> query)
		{
			var writes = new List<object>();
			if (TryGetWrites(query, out var obj, out var values, out var queryObj))
			{
				var index = short.Parse(query["index"]);
				writes = GetValueTupleMembers(values.Values[index], queryObj.Connection);
			}
			return JsonConvert.SerializeObject(new { writes });
		}

		/// <summary>
		/// Lists the full coordinate of one write: first each tuple member with its hierarchy and
		/// captions, then every non-attribute dimension from the connection's first axis whose
		/// unique name is not among those hierarchies, shown at its default member. A member whose
		/// properties fail to load is logged and left out.
		/// </summary>
		private List<object> GetValueTupleMembers(ValueTuple valueTuple, Connection connection)
		{
			var lst = new List<object>();
			var hierarchyUniqueNames = new List<string>();
			foreach (var mem in valueTuple.Tuple)
			{
				try
				{
					var hier = Context.DataEngine.GetMemberProp(
						connection,
						mem,
						"HIERARCHY_UNIQUE_NAME"
					);
					var hierCaption = Context.DataEngine.GetHierProp(
						connection,
						hier,
						"HIERARCHY_CAPTION"
					);
					var memCaption = Context.DataEngine.GetMemberProp(
						connection,
						mem,
						"MEMBER_CAPTION"
					);
					hierarchyUniqueNames.Add(hier);
					lst.Add(
						new
						{
							member = new { hierarchyUniqueName = hier, caption = hierCaption },
							selection = new { memberUniqueName = mem, caption = memCaption }
						}
					);
				}
				catch (Exception ex)
				{
					Context.Logger.Error(ex, "Error getting writeback tuple member {0}", mem);
				}
			}

			var report = Context.DataEngine.BuildReport(
				connection,
				includeTechnicalGroups: false
			);
			// Dimensions are ordered by caption, and a dimension counts as covered when its
			// UniqueName equals a hierarchy name gathered above.
			var dims = report.Axes[0]
				.Dimensions
				.OrderBy(d => d.Caption)
				.Where(
					d =>
						!d.IsAttribute &&
						!hierarchyUniqueNames.Contains(d.UniqueName)
				);
			foreach (var dim in dims)
			{
				var defaultValue = Context.DataEngine.GetMemberProp(
					connection,
					dim.DefaultMember,
					"MEMBER_CAPTION"
				);
				lst.Add(
					new
					{
						member = new { hierarchyUniqueName = dim.UniqueName, caption = dim.Caption },
						selection = new { memberUniqueName = dim.DefaultMember, caption = defaultValue }
					}
				);
			}
			return lst;
		}

		#endregion


		#region Private Methods - Submit Writes

		/// <summary>
		/// The body is a JSON array of {gridId, id} entries, and an empty array deletes every
		/// write. Indices are grouped per object before anything is removed, then GetWrites
		/// rebuilds the lists.
		/// </summary>
		private string DeleteWrites(Dictionary<string, string> query, string json)
		{
			// Set up a list of the indices to be removed for each object
			var gridsToRemoveWritesFrom = new Dictionary<Grid, List<int>>();
			var fsToRemoveWritesFrom = new Dictionary<FreestyleReport, List<int>>();

			dynamic writes = JsonConvert.DeserializeObject(json);
			if (writes.Count > 0)
			{
				foreach (dynamic write in writes)
				{
					// Each entry is tried against both dictionaries; because lookup is by Guid it
					// only matches the one holding that object.
					DeleteWriteAt(write, "gridId", GridWrites, gridsToRemoveWritesFrom);
					DeleteWriteAt(write, "gridId", FreestyleWrites, fsToRemoveWritesFrom);
				}
			}
			else
			{
				DeleteAllWrites(GridWrites, gridsToRemoveWritesFrom);
				DeleteAllWrites(FreestyleWrites, fsToRemoveWritesFrom);
			}

			foreach (var kvp in gridsToRemoveWritesFrom)
			{
				RemoveGridWrites(kvp.Value.ToArray(), kvp.Key);
			}
			foreach (var kvp in fsToRemoveWritesFrom)
			{
				RemoveFreestyleWrites(kvp.Value.ToArray(), kvp.Key);
			}

			GetWrites(query);
			return JsonConvert.SerializeObject("ok");
		}

		/// <summary>
		/// Schedules indices 0 to Count-1 in ascending order for every object.
		/// </summary>
		private static void DeleteAllWrites<T>(Dictionary<T, WritebackEventArgs> writesByObj, Dictionary<T, List<int>> writesToDelete)
		{
			foreach (var kvp in writesByObj)
			{
				writesToDelete.Add(kvp.Key, Enumerable.Range(0, kvp.Value.Values.Count).ToList());
			}
		}

		/// <summary>
		/// Ignores entries without the key or whose Guid is unknown; repeated entries for one
		/// object extend that object's list.
		/// </summary>
		private static void DeleteWriteAt<T>(
			dynamic write,
			string keyName,
			Dictionary<T, WritebackEventArgs> writesByObj,
			Dictionary<T, List<int>> writesToDelete
		) where T : class, IGuidObject
		{
			T obj = null;
			if (HasProperty(write, keyName) &&
				TryGetObject((string)write.gridId, writesByObj, out obj))
			{
				if (writesToDelete.ContainsKey(obj))
				{
					var lst = writesToDelete[obj];
					lst.Add((int)write.id);
				}
				else
				{
					writesToDelete.Add(obj, new List<int> { (int)write.id });
				}
			}
		}

		/// <summary>
		/// Walks indices from last to first so removing one does not shift the ones still to come,
		/// which holds when the list is ascending. Example: for [1, 3], index 3 is removed first,
		/// so index 1 still names the same write.
		/// </summary>
		protected virtual void RemoveGridWrites(int[] indices, Grid grid)
		{
			var cellsToSet = new Dictionary<(int, int), object>();
			for (var i = indices.Length - 1; i >= 0; i--)
			{
				var vt = grid.OfflineWrites[indices[i]];
				// The restored value is null in write-only mode with DeleteClearsNulls, otherwise
				// the write's initial value; in write-only mode a range-based write restores its
				// formula instead.
				var initialValue = grid.WritebackOptions.WriteOnlyMode && grid.WritebackOptions.DeleteClearsNulls ? 
					null : 
					vt.InitialValue;

				if (grid.WritebackOptions.WriteOnlyMode && vt is RangeBasedValueTuple rbVT)
				{
					initialValue = rbVT.Formula;
				}
				grid.OfflineWrites.RemoveAt(indices[i]);
				// Cells are keyed by (column, row); when two writes share a cell, the one
				// processed last, the lowest index, wins.
				SpreadsheetCommon.ParseCellAddress(vt.CellAddress, out _, out var col, out var row);
				cellsToSet[(col, row)] = initialValue;
			}
			
			// The changed cells are grouped into rectangles so each is written with one 2D array.
			// Cells inside a rectangle with no entry get null; e.g. cells (2,5) and (3,5) give a
			// 1-row by 2-column array whose [0,0] comes from (2,5).
			var addresses = RectangleCellGrouper.BuildAddresses(cellsToSet.Keys);
			var ranges = new List<Range>();
			foreach (var address in addresses)
			{
				Range range = grid.Location.Worksheet.EvaluateRange(address);
				ranges.Add(range);
				Rectangle rectangle = range.Area;
				var baseValue = new object[rectangle.Height, rectangle.Width];
				for (var row = 0; row < rectangle.Height; row++)
				{
					for (var col = 0; col < rectangle.Width; col++)
					{
						cellsToSet.TryGetValue((col + rectangle.Left, row + rectangle.Top), out var value);
						baseValue[row, col] = value;
					}
				}
				range.Value = baseValue;
			}

			// Use WriteableFormat if appropriate
			if (ranges.Count > 0)
			{
				// The union of all rewritten ranges is formatted in one call.
				var addr = Range.UnionAll(ranges).GetAddress();
				ApplyWriteableFormatting(grid, addr);
			}
		}

		/// <summary>
		/// Tuples are collected in reverse index order and the freestyle controller deletes them
		/// and restores the cell values.
		/// </summary>
		protected virtual void RemoveFreestyleWrites(int[] indices, FreestyleReport freeRep)
		{
			var writes = new List<ValueTuple>();
			for (var i = indices.Length - 1; i >= 0; i--)
			{
				var vt = freeRep.OfflineWrites[indices[i]]; 
				writes.Add(vt);
			}

			var controller = ServiceProvider.Current.GetInstance<FreestyleReportController>(Context.DataEngine, Context.Workbook, freeRep);
			controller.DeleteWritesAndRestoreValues(writes);
		}


		/// <summary>
		/// This is a cheap way to keep the highlight when the value is null
		/// Also if grid state is restored to OK status
		/// Otherwise DataFormatter will add the highlight
		/// </summary>
		private void ApplyWriteableFormatting(Grid grid, string address)
		{
			// Does nothing when the address is null, the grid keeps user formatting or
			// highlighting is off; otherwise the workbook's Data grid format is applied.
			if (address != null && !grid.LeaveUserFormatting && grid.WritebackOptions.HighlightData)
			{
				var ws = grid.Location.Worksheet;
				var dbFormat = ws.Workbook.GridFormats.GetCellFormat(GridFormatType.Data);
				var range = ws.EvaluateRange(address);
				if (range != null)
				{
					CellFormat.Apply(dbFormat, range);
				}
			}
		}

		/// <summary>
		/// The body has the same shape as in DeleteWrites, and an empty array submits every write.
		/// Grids are committed before freestyle reports, and an error on one object is added to the
		/// error text without stopping the rest. The reply holds the commit count and refresh
		/// lists, or the error text with the write indexes to highlight.
		/// </summary>
		private async Task<string> CommitWrites(
			Dictionary<string, string> query,
			string json
		)
		{
			var book = _ctrl.GetWorkbook(query);
			var gridsToSubmit = new Dictionary<Grid, WritebackEventArgs>();
			var fsWritesToSubmit = new Dictionary<FreestyleReport, WritebackEventArgs>();
			var gridsToRefresh = new List<Grid>();
			var fsToRefresh = new List<FreestyleReport>();

			dynamic writes = JsonConvert.DeserializeObject(json);
			if (writes.Count > 0)
			{
				foreach (var write in writes)
				{
					if (HasProperty(write, "gridId"))
					{
						// A Guid is tried as a grid first and then as a freestyle report.
						if (TryGetGrid((string)write.gridId, out Grid grid))
						{
							var vt = grid.OfflineWrites[(int)write.id];
							if (!gridsToSubmit.ContainsKey(grid))
							{
								// The first write for an object creates its args seeded with that
								// tuple, and later writes are appended.
								gridsToSubmit.Add(grid, new WritebackEventArgs(grid.Report.Connection, grid.WritebackOptions, vt));
							}
							else
							{
								gridsToSubmit[grid].Values.Add(vt);
							}
						}
						else if (TryGetFreestyleReport((string)write.gridId, out FreestyleReport fs))
						{
							var vt = fs.OfflineWrites[(int)write.id];
							if (!fsWritesToSubmit.ContainsKey(fs))
							{
								fsWritesToSubmit.Add(fs, new WritebackEventArgs(fs.Connection, fs.WritebackOptions, vt));
							}
							else
							{
								fsWritesToSubmit[fs].Values.Add(vt);
							}
						}
					}
				}
			}
			else
			{
				// New dictionaries, but their args objects are the same ones held in GridWrites
				// and FreestyleWrites.
				gridsToSubmit = new Dictionary<Grid, WritebackEventArgs>(GridWrites);
				fsWritesToSubmit = new Dictionary<FreestyleReport, WritebackEventArgs>(FreestyleWrites);
			}

			var error = "";
			var writesToHighlight = new Dictionary<Guid, IEnumerable<int>>();

			var allowed = false;
			var count = 0;
			foreach (var kvp in gridsToSubmit.Where(gridWrites => gridWrites.Value.Values.Count > 0))
			{
				Grid grid = kvp.Key;
				var ctrl = new GridController(Context.DataEngine, book, grid);
				List<ValueTuple> writesToCommit = kvp.Value.Values;
				// AllowsAsync is passed to RunCommit; the base RunCommit runs the commit
				// synchronously either way.
				bool allowsAsync = new WritebackController(Context.DataEngine, book, grid.Report.Connection).AllowsAsync;

				if (writesToCommit.Count > 0)
				{
					try
					{
						allowed = await RunCommit(grid.Guid, allowsAsync, () => ctrl.CommitSelectedWrites(writesToCommit));
						// Removes the submitted tuples from the grid's OfflineWrites whether or
						// not the commit was allowed; overrides may act on the flags.
						RemoveSubmittedWrites(grid, kvp.Value.Values, allowed, allowsAsync);
						if (allowed)
						{
							count += writesToCommit.Count;
						}
					}
					catch (WritebackException ex) when (ex.Reason == WritebackException.Reasons.CanRetry && ex.Writes != null)
					{
						Context.Logger.Error(ex, "WritebackException during writeback");
						error += grid.Caption + ": " + ex.Message + "\n\n";
						writesToHighlight.Add(grid.Guid, GetIndexesOfWritesToUpdate(grid.OfflineWrites, ex, grid.Guid.ToString(), writes));
					}
					catch (Exception ex)
					{
						Context.Logger.Error(ex, "Error during writeback");
						error += grid.Caption + ": " + ex.Message + "\n\n";
					}
				}

				// The error text builds up across objects, so an earlier grid's error also blocks
				// the refresh of later grids unless WritebackRefreshAfterError is set.
				if (allowed && (string.IsNullOrEmpty(error) || grid.WritebackRefreshAfterError))
				{
					if (grid.WritebackRefreshType != Grid.WritebackRefreshTypes.Nothing && !gridsToRefresh.Contains(grid))
					{
						gridsToRefresh.Add(grid);
					}
				}
			}

			foreach (var kvp in fsWritesToSubmit.Where(fsWrites => fsWrites.Value.Values.Count > 0))
			{
				// Despite its name, this local becomes true only in the catch blocks and acts as
				// an error flag for the refresh decision below.
				var allowsAsync = false;
				FreestyleReport fs = kvp.Key;
				bool committed = false;
				try
				{
					var ctrl = ServiceProvider.Current.GetInstance<FreestyleReportController>(Context.DataEngine, Context.Workbook, fs);
					var commitAsync = new WritebackController(Context.DataEngine, Context.Workbook, fs.Connection).AllowsAsync;

					committed = await RunCommit(fs.Guid, commitAsync, () =>
					{
						ctrl.SubmitWritebackData(kvp.Value);
						return true;
					});
					// The lambda always returns true, so false comes only from an overriding
					// RunCommit; results are applied and counted only after a true return.
					if (committed == true)
					{
						ctrl.ApplyWritebackResults(kvp.Value);
						count += kvp.Value.Values.Count;
					}
				} catch (WritebackException ex) when (ex.Reason == WritebackException.Reasons.CanRetry && ex.Writes != null)
				{
					Context.Logger.Error(ex, "WritebackException during writeback");
					allowsAsync = true;
					error += fs.Caption + ": " + ex.Message + "\n\n";
					writesToHighlight.Add(fs.Guid, GetIndexesOfWritesToUpdate(fs.OfflineWrites, ex, fs.Guid.ToString(), writes));
				} catch (Exception ex)
				{
					allowsAsync = true;
					Context.Logger.Error(ex, "Error during writeback");
					error += fs.Caption + ": " + ex.Message + "\n\n";
				}
				// Without an error a committed report is refreshed; after an error it is refreshed
				// only with WritebackRefreshAfterError; either way refresh type Nothing is
				// excluded.
				if (committed || allowsAsync)
				{
					if (!allowsAsync || fs.WritebackRefreshAfterError)
					{
						if (fs.WritebackRefreshType != Grid.WritebackRefreshTypes.Nothing && !fsToRefresh.Contains(fs))
						{
							fsToRefresh.Add(fs);
						}
					}
				}
			}

			// Only grids left with no offline writes raise the refresh event, though every
			// scheduled grid is still reported in gridRefresh.
			foreach (var grid in gridsToRefresh)
			{
				if (grid.OfflineWrites.Count == 0)
				{
					OnRefreshGrid(grid);
				}
			}
			foreach (var fs in fsToRefresh.Where(fs => fs.OfflineWrites.Count == 0))
			{
				OnRefreshFreestyle(fs);
			}
			
			// Rebuilt after committing so the indexes in the next def request match what remains.
			GetWrites(query);
			return string.IsNullOrEmpty(error) ?
				JsonConvert.SerializeObject(new { count, gridRefresh = gridsToRefresh.Select(g => g.Guid), fsRefresh = fsToRefresh.Select(fs => fs.Guid) }) :
				JsonConvert.SerializeObject(new { error, writesToHighlight });
		}

		/// <summary>
		/// Base version runs the commit on the caller's thread and wraps its result; objectGuid and
		/// allowsAsync are there for overrides.
		/// </summary>
		protected virtual Task<bool> RunCommit(
			Guid objectGuid,
			bool allowsAsync,
			Func<bool> commit
		)
		{
			return Task.FromResult(commit());
		}

/// <summary>
/// Raised through OnRefreshGrid for each committed grid that has no offline writes left.
/// </summary>
public event EventHandler<WritebackRefreshGridArgs> RefreshGrid;


		protected virtual void RemoveSubmittedWrites(
			Grid grid,
			List<ValueTuple> writes,
			bool committed,
			bool allowsAsync
		)
		{
			// Tuples are found by IndexOf against OfflineWrites, and any not found are skipped.
			foreach (var write in writes)
			{
				var index = grid.OfflineWrites.IndexOf(write);
				if (index >= 0)
				{
					grid.OfflineWrites.RemoveAt(index);
				}
			}
		}

		/// <summary>
		/// Failing positions come from WriteIndex unless it is -1, else from WriteIndexes, and
		/// index into the exception's Writes. When the request named writes, position i maps to the
		/// id of the i-th requested entry for this object; otherwise i is used as the stored index.
		/// Example: entries A:4, B:0, A:7 with failure position 1 on A give stored index 7, whose
		/// InitialValue is copied from the exception's write.
		/// </summary>
		private IEnumerable<int> GetIndexesOfWritesToUpdate(List<ValueTuple> writesToCommit, WritebackException wbex, string objId, IEnumerable<object> writes)
		{
			IEnumerable<int> indexes = null;
			if (wbex.WriteIndex != -1)
			{
				indexes = new List<int>() { wbex.WriteIndex };
			} else if (wbex.WriteIndexes != null) {						
				indexes = wbex.WriteIndexes;
			}

			var lst = new List<int>();

			// A non-empty request array means specific writes were chosen, so positions need
			// mapping to stored ids.
			var writesFromOtherGrids = writes.Count() > 0;

			foreach (var i in indexes)
			{
				var index = writesFromOtherGrids ? 
					((int)((dynamic)writes.Where(w => (string)((dynamic)w).gridId == objId).ToArray()[i]).id) : 
					i;
				writesToCommit[index].InitialValue = wbex.Writes.ToArray()[i].InitialValue;
				lst.Add(index);
			}

			return lst;
		}

		/// <summary>
		/// Raised through OnRefreshFreestyle for each committed report that has no offline writes
		/// left.
		/// </summary>
		public event EventHandler<EventArgs<FreestyleReport>> RefreshFreestyle;

		private void OnRefreshGrid(Grid grid)
		{
			RefreshGrid?.Invoke(this, new WritebackRefreshGridArgs(grid));
		}

		private void OnRefreshFreestyle(FreestyleReport fs)
		{
			RefreshFreestyle?.Invoke(this, new EventArgs<FreestyleReport>(fs));
		}

		#endregion Private Methods - Submit Writes


		#region Private Methods - Update Write

		/// <summary>
		/// The body is a JSON string parsed as a float; a non-numeric value changes nothing but
		/// still gets "ok". On success the write's NewValue is set and UpdateValue is called for
		/// the object's worksheet.
		/// </summary>
		private string UpdateWrite(Dictionary<string, string> query, string json)
		{
			if (TryGetWrites(query, out IEmbeddedObject obj, out WritebackEventArgs writes, out _))
			{
				var index = short.Parse(query["index"]);
				if (float.TryParse(JsonConvert.DeserializeObject<string>(json), out var newValue))
				{
					var tv = writes.Values[index];
					tv.NewValue = newValue;
					UpdateValue(obj.Location.Worksheet, tv, newValue);
				}
			}
			return JsonConvert.SerializeObject("ok");
		}

		/// <summary>
		/// Tries a grid first, then a freestyle report; queryObj is the grid's report or the
		/// freestyle report itself, whose Connection GetWriteDetails uses.
		/// </summary>
		private bool TryGetWrites(Dictionary<string, string> query,
			out IEmbeddedObject obj, out WritebackEventArgs writes, out ITableQuery queryObj)
		{
			obj = null;
			writes = null;
			queryObj = null;
			if (TryGetGrid(query, out Grid grid))
			{
				obj = grid;
				queryObj = grid.Report;
				writes = GridWrites[grid];
			}
			else if (TryGetFreestyleReport(query, out FreestyleReport freeRep))
			{
				obj = freeRep;
				queryObj = freeRep;
				writes = FreestyleWrites[freeRep];
			}
			return obj != null;
		}

		/// <summary>
		/// Empty in this class; overrides push an edited value back to the worksheet.
		/// </summary>
		protected virtual void UpdateValue(
			Worksheet sheet,
			ValueTuple tuple,
			object newValue
		)
		{
		}

		#endregion Private Methods - Update Write

		/// <summary>
		/// Joins member captions with ", ". When there is one axis per tuple member, members on an
		/// axis other than Columns or Rows are skipped; otherwise all are shown. Example: members
		/// A, B, C on Columns, a third axis, Rows give "A's caption, C's caption". Captions come
		/// from the lookup, else from the data engine's MEMBER_CAPTION.
		/// </summary>
		protected string GetMembersToDisplay(ValueTuple valueTuple, Connection connection, Dictionary<string, MemberInfo> captionLookup)
		{
			if (valueTuple.Axes == null)
			{
				// Writes with no axis information show no members.
				return "";
			}
			var allAxesMatchNum = valueTuple.Tuple.Length == valueTuple.Axes.Length;
			var txt = new System.Text.StringBuilder();
			for (var i = 0; i < valueTuple.Tuple.Length; i++)
			{
				if (allAxesMatchNum)
				{
					Axes axis = valueTuple.Axes[i];
					if (axis != Axes.Columns && axis != Axes.Rows)
					{
						continue;
					}
				}
				if (txt.Length > 0)
				{
					txt.Append(", ");
				}
				var uName = valueTuple.Tuple[i];
				if (captionLookup.TryGetValue(uName, out var mem))
				{
					txt.Append(mem.Caption);
				} else
				{
					txt.Append(Context.DataEngine.GetMemberProp(connection, uName, "MEMBER_CAPTION"));
				}
			}
			return txt.ToString();
		}
	}
}
