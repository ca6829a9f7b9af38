/*
 * Queues repeaters, maps and freestyle reports for refresh and looks up the workbook's objects by
 * guid, name, predicate or connection. Refresh requests go into the shared RepeatersToRefresh,
 * MapsToRefresh and SheetObjectsToRefresh collections, and a Contains check keeps each object
 * there at most once. Most lookups walk Worksheets in order, then one collection per sheet, and
 * return the first match or null; the IEnumerable variants are lazy and run the search again on
 * each enumeration. The LinkedReports and TableQueries properties gather sources from the pivot
 * databases, the workbook-level slicers and every sheet. UpdateConnections reapplies connections
 * in a fixed order: session ids first, then database queries, optional calculations, slicers and
 * sheet objects.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using TalmeVio.Data;
using TalmeVio.Extensions;
using TalmeVio.Collections;
using TalmeVio.Resources;
using TalmeVio.Model.Widgets;
using TalmeVio.Model.PowerBI;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model.Shapes;
using TalmeVio.Model.Freestyle;
using TalmeVio.Data.Relational;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
	public abstract partial class Workbook : SerialisableObject, IDisposable, IWorkbook
	{
		/// <summary>
		/// Refreshes a Repeater
		/// </summary>
		/// <param name="rep">The repeater to refresh</param>
		public void RefreshRepeater(Repeater rep, bool clearPagingCache)
		{
			// This only queues the repeater; the flag saying whether it was newly added is
			// discarded.
			TryAddRepeaterToRefresh(rep, clearPagingCache);
		}

		/// <summary>
		/// Returns true only when the repeater was not already queued.
		/// </summary>
		protected virtual bool TryAddRepeaterToRefresh(Repeater rep, bool clearPagingCache)
		{
			// The paging cache is cleared before the duplicate check, so a repeat call with true
			// still resets it even though the repeater stays queued once.
			if (clearPagingCache)
			{
				ClearPagingCacheForReport(rep);
			}

			if (!RepeatersToRefresh.Contains(rep))
			{
				RepeatersToRefresh.Add(rep);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Refreshes a Map
		/// </summary>
		/// <param name="map">The map to refresh</param>
		public void RefreshMap(Map map)
		{
			TryAddMapToRefresh(map);
		}

		/// <summary>
		/// Same duplicate-guarded add as for repeaters, but on MapsToRefresh and with no cache
		/// step.
		/// </summary>
		protected virtual bool TryAddMapToRefresh(Map map)
		{
			if (!MapsToRefresh.Contains(map))
			{
				MapsToRefresh.Add(map);
				return true;
			}
			return false;
		}

		/// <summary>
		/// A null report is ignored. When the call comes from a driving range, the report is queued
		/// only if RefreshOnDrivingCellChange is set. For example, CalledFromDrivingRange true with
		/// that flag false queues nothing, while CalledFromDrivingRange false always queues.
		/// </summary>
		public void RefreshFreestyleReport(FreestyleReport rep, bool CalledFromDrivingRange = false)
		{
			if (null == rep)
				return;

			// The one-argument call below resolves to the single-parameter overload, because C#
			// prefers the candidate that needs no default argument, so this does not recurse.
			if ((!CalledFromDrivingRange) || (rep.RefreshOnDrivingCellChange))
				RefreshFreestyleReport(rep);
		}

		/// <summary>
		/// Unlike the overload above, this one has no null check.
		/// </summary>
		public void RefreshFreestyleReport(FreestyleReport rep)
		{
			TryAddFreestyleReportToRefresh(rep);
		}

		/// <summary>
		/// Freestyle reports are queued in SheetObjectsToRefresh rather than in a report-specific
		/// list.
		/// </summary>
		protected virtual bool TryAddFreestyleReportToRefresh(FreestyleReport rep)
		{
			if (!SheetObjectsToRefresh.Contains(rep))
			{
				SheetObjectsToRefresh.Add(rep);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Walk the workbook, find all the objects owned by this workbook with the specified string as their name, e.g. grid, repeater, widget
		/// </summary>
		/// <param name="name">A string to search for</param>
		/// <returns>An IEnumerable containing the objects owned by the workbook with the matching name</returns>
		public IEnumerable<object> FindObjectsNamed(string name)
		{
			// Matching uses a current-culture, case-insensitive comparison, on a different
			// property per type: Name for grids and slicers, Title for tables and small multiples,
			// Caption for treemaps. Several objects of different types can match. Workbook-level
			// slicers come first, then each sheet's objects in the order of the loops below.
			foreach (WorkbookDimensionSlicer dim in DimensionSlicers)
			{
				if (string.Equals(dim.Slicer.Name, name, StringComparison.CurrentCultureIgnoreCase))
				{
					yield return dim.Slicer;
				}
			}

			foreach (Worksheet wksht in Worksheets)
			{
				foreach (Grid grd in wksht.Grids)
				{
					if (string.Equals(grd.Name, name, StringComparison.CurrentCultureIgnoreCase))
					{
						yield return grd;
					}
				}
				foreach (Table tbl in wksht.Tables)
				{
					if (string.Equals(tbl.Title, name, StringComparison.CurrentCultureIgnoreCase))
					{
						yield return tbl;
					}
				}
				foreach (DimensionSlicer sl in wksht.AllDimensionSlicers)
				{
					if (string.Equals(sl.Name, name, StringComparison.CurrentCultureIgnoreCase))
					{
						yield return sl;
					}
				}
				foreach (SmallMultipleChart smc in wksht.SmallMultipleCharts)
				{
					if (string.Equals(smc.Title, name, StringComparison.CurrentCultureIgnoreCase))
					{
						yield return smc;
					}
				}
				foreach (Treemap tm in wksht.Treemaps)
				{
					if (string.Equals(tm.Caption, name, StringComparison.CurrentCultureIgnoreCase))
					{
						yield return tm;
					}
				}
			}

		}

		/// <summary>
		/// Walks through the workbook looking for objects that make use of the given connection
		/// </summary>
		/// <param name="connid">Connection Id</param>
		/// <returns>An IEnumerable containing the objects owned by the workbook that use the connection</returns>
		public IEnumerable<object> FindObjectsConnectedTo(int connid)
		{
			// Matches come in this order: workbook slicers, then on each sheet its data-sourced
			// objects and its freestyle reports, then cell parameters.
			foreach (WorkbookDimensionSlicer dim in DimensionSlicers)
			{
				if (this.UsesConnection(dim.Slicer, connid))
				{
					yield return dim.Slicer;
				}
			}

			foreach (Worksheet wksht in Worksheets)
			{
				foreach (IDataSourcedObject dso in wksht.DataSourcedObjects.AllRecursive())
				{
					if (this.UsesConnection(dso, connid))
					{
						yield return dso;
					}
				}
				foreach (FreestyleReport f in wksht.FreestyleReports)
				{
					// Freestyle reports are compared by their own connection id and do not go
					// through UsesConnection.
					if (f.Connection.Id == connid)
					{
						yield return f;
					}
				}
			}

			foreach (var p in this.Parameters)
			{
				// The as-cast skips every parameter that is not a CellParameter.
				var cp = p as CellParameter;
				if (cp != null && cp.ConnectionId == connid)
				{
					yield return cp;
				}
			}
		}
		
		/// <summary>
		/// Cube and pivot-view sources compare their report's connection id. A table query matches
		/// if either its Connection or its RelationalConnection has the id. Because of ?., a
		/// missing connection gives null, which never equals the int. For example, Connection null
		/// and RelationalConnection.Id 7 with connid 7 gives false || true, so true. Every other
		/// source type, including Children, returns false.
		/// </summary>
		bool UsesConnection(IDataSourcedObject o, int connid)
		{
			switch (o.DataSourceType)
			{
				case DataSourceTypes.PivotViewSource:
				case DataSourceTypes.Cube:
					return o.Report.Connection.Id == connid;

				case DataSourceTypes.TableQuery:
					return o.Query.Connection?.Id == connid || o.Query.RelationalConnection?.Id == connid;

				default:
					return false;
			}
		}
		/// <summary>
		/// For a single grid, find every grid that has a calc dependency against it.
		/// </summary>
		/// <param name="oGrid">The grid to return the list of dependent grids for.</param>
		/// <returns>A List of grids that are dependent on the input grid.</returns>
		public List<Grid> FindDirectDependentGrids(Grid oGrid)
		{
			// DependentGrids holds guids, and FindGrid resolves each one by scanning every sheet.
			// A guid with no matching grid is skipped, so the list can be shorter than
			// DependentGrids. Only direct dependents are returned, not dependents of dependents.
			List<Grid> orgdplist = new List<Grid>();
			foreach (Guid oGridGuid in oGrid.DependentGrids)
			{
				Grid oFoundGrid = this.FindGrid(oGridGuid);
				if (oFoundGrid != null)
				{
					orgdplist.Add(oFoundGrid);
				}
			}

			return (orgdplist);
		}

		/// <summary>
		/// Sets up the relationship between the two grids. That oGrid depends on oGridDependsOn
		/// </summary>
		/// <param name="oGrid">The grid that is dependent</param>
		/// <param name="oGridDependsOn">The grid that is depended on</param>
		public void AddGridDependsOn(Grid oGrid, Grid oGridDependsOn)
		{
			// The link is stored on the grid that is depended on, as the dependent grid's guid.
			// After this call, FindDirectDependentGrids(oGridDependsOn) includes oGrid. The
			// Contains check keeps each guid once.
			if (!oGridDependsOn.DependentGrids.Contains(oGrid.Guid))
			{
				oGridDependsOn.DependentGrids.Add(oGrid.Guid);
			}
		}

		/// <summary>
		/// For a given guid, find the grid it represents.
		/// </summary>
		/// <param name="oGuid">The guid to find the grid for.</param>
		/// <returns>The grid that represents the given guid.</returns>
		public Grid FindGrid(Guid oGuid)
		{
			return FindGrid(grid => grid.Guid == oGuid);
		}

		/// <summary>
		/// Sheets are searched in order and the first grid that matches wins; null means none
		/// matched.
		/// </summary>
		public Grid FindGrid(Predicate<Grid> isMatch)
		{
			foreach (Worksheet wksht in Worksheets)
			{
				foreach (Grid grd in wksht.Grids)
				{
					if (isMatch(grd))
						return grd;
				}
			}
			return null;
		}

		public CommentFrame FindCommentFrame(Guid guid)
		{
			return FindCommentFrame(f => f.Guid == guid);
		}

		/// <summary>
		/// Returns the first matching comment frame in sheet order, or null.
		/// </summary>
		public CommentFrame FindCommentFrame(Predicate<CommentFrame> isMatch)
		{
			foreach (Worksheet wksht in Worksheets)
			{
				foreach (CommentFrame cmtFrame in wksht.CommentFrames)
				{
					if (isMatch(cmtFrame))
						return cmtFrame;
				}
			}
			return null;
		}

		/// <summary>
		/// A lazy version of FindCommentFrame that yields every match instead of stopping at the
		/// first.
		/// </summary>
		public IEnumerable<CommentFrame> FindCommentFrames(Predicate<CommentFrame> isMatch)
		{
			foreach (Worksheet wksht in Worksheets)
			{
				foreach (CommentFrame cmtFrame in wksht.CommentFrames)
				{
					if (isMatch(cmtFrame)) 
						yield return cmtFrame;
				}
			}
		}

		public IEnumerable<Table> FindTables(Predicate<Table> isMatch)
		{
			foreach (Worksheet wksht in Worksheets)
			{
				foreach (Table table in wksht.Tables)
				{
					if (isMatch(table))
						yield return table;
				}
			}
		}
		public IEnumerable<Grid> FindGrids(Predicate<Grid> isMatch)
		{
			foreach (Worksheet wksht in Worksheets)
			{
				foreach (Grid grd in wksht.Grids)
				{
					if (isMatch(grd))
						yield return grd;
				}
			}
		}

		/// <summary>
		/// Each worksheet's TryFindGridChart is tried in turn, and the first sheet that reports
		/// success supplies grid and chart. When no sheet succeeds, all three out values are set to
		/// null.
		/// </summary>
		public bool TryFindGridChart(string ChartName, out Worksheet ws, out Grid grid, out GridChart chart)
		{
			foreach (var w in Worksheets.AsEnumerable())
			{
				if (w.TryFindGridChart(ChartName, out grid, out chart))
				{
					ws = w;
					return true;
				}
			}
			ws = null;
			grid = null;
			chart = null;
			return false;
		}

		/// <summary>
		/// For a given guid, find the table it represents.
		/// </summary>
		/// <param name="oGuid">The guid to find the table for.</param>
		/// <returns>The table that represents the given guid.</returns>
		public Table FindTable(Guid oGuid)
		{

			// A plain guid scan over each sheet's tables, stopping at the first match.
			foreach (Worksheet wksht in Worksheets)
			{
				foreach (Table tbl in wksht.Tables)
				{
					if (tbl.Guid == oGuid) //Guid match
						return tbl;
				}
			}
			return null;
		}

		/// <summary>
		/// Works like TryFindGridChart, but for table charts.
		/// </summary>
		public bool TryFindTableChart(string ChartName, out Worksheet ws, out Table tbl, out TableChart chart)
		{
			foreach (var w in Worksheets.AsEnumerable())
			{
				if (w.TryFindTableChart(ChartName, out tbl, out chart))
				{
					ws = w;
					return true;
				}
			}
			ws = null;
			tbl = null;
			chart = null;
			return false;
		}

		public QueryGenerator FindQueryGenerator(Guid guid)
		{
			// The sheet is paired with each generator and then dropped, so the result is the first
			// generator with the guid in sheet order, or null.
			return Worksheets.SelectMany(sheet => sheet.QueryGenerators, (sheet, gen) => new { sheet, gen }).Where(a => a.gen.Guid == guid).Select(a => a.gen).FirstOrDefault();
		}

		public Map FindMap(Guid oGuid)
		{

			foreach (Worksheet wksht in Worksheets)
			{
				foreach (Map map in wksht.Maps)
				{
					if (map.Guid == oGuid) //Guid match
						return map;
				}
			}
			return null;
		}

		public Dashboard FindDashboard(Guid oguid)
		{
			// Only sheets flagged IsDashboard are checked; the && short-circuit means Dashboard is
			// read only on those sheets.
			foreach (var ws in Worksheets)
			{
				if (ws.IsDashboard && ws.Dashboard.Guid == oguid)
					return ws.Dashboard;
			}
			return null;
		}

		public SmallMultipleChart FindSmallMultipleChart(Guid oGuid)
		{

			foreach (Worksheet wksht in Worksheets)
			{
				foreach (SmallMultipleChart smc in wksht.SmallMultipleCharts)
				{
					if (smc.Guid == oGuid) //Guid match
						return smc;
				}
			}
			return null;
		}

		public DimensionSlicer FindDimensionSlicer(Guid oGuid)
		{
			// Searches the workbook's AllDimensionSlicers collection instead of looping over the
			// sheets.
			foreach (DimensionSlicer dim in this.AllDimensionSlicers)
			{
				if (dim.Guid == oGuid) //Guid match
					return dim;
			}
			return null;
		}

		public DimensionSlicerList FindDimensionSlicerList(Guid oGuid)
		{

			foreach (Worksheet wksht in Worksheets)
			{
				foreach (DimensionSlicerList dsl in wksht.DimensionSlicerLists)
				{
					if (dsl.Guid == oGuid) //Guid match
						return dsl;
				}
			}
			return null;
		}

		/// <summary>
		/// The same first-match guid scan, over each sheet's treemaps.
		/// </summary>
		public Treemap FindTreemap(Guid oGuid)
		{
			foreach (Worksheet wks in Worksheets)
			{
				foreach (Treemap tm in wks.Treemaps)
				{
					if (tm.Guid == oGuid) // Guid match
						return tm;
				}
			}

			return null;
		}

		public WidgetContainer FindWidgetContainer(Guid oGuid)
		{
			foreach (Worksheet wks in Worksheets)
			{
				foreach (WidgetContainer widgetContainer in wks.WidgetContainers)
				{
					if (widgetContainer.Guid == oGuid) // Guid match
						return widgetContainer;
				}
			}

			return null;
		}
		public Repeater FindRepeater(Guid oGuid)
		{
			// Delegates to the predicate overload, so the first repeater in sheet order with this
			// guid is returned.
			return FindRepeater(rep => rep.Guid == oGuid);
		}

		public Repeater FindRepeater(Predicate<Repeater> isMatch)
		{

			foreach (Worksheet wksht in Worksheets)
			{
				foreach (Repeater rep in wksht.Repeaters)
				{
					if (isMatch(rep))
						return rep;
				}
			}
			return null;
		}


		public BusinessChart FindBusinessChart(Guid oGuid)
		{
			return FindBusinessChart(rep => rep.Guid == oGuid);
		}

		/// <summary>
		/// The first business chart that satisfies the predicate, in sheet order, or null.
		/// </summary>
		public BusinessChart FindBusinessChart(Predicate<BusinessChart> isMatch)
		{

			foreach (Worksheet wksht in Worksheets)
			{
				foreach (BusinessChart rep in wksht.BusinessCharts)
				{
					if (isMatch(rep))
						return rep;
				}
			}
			return null;
		}
		


		/// <summary>
		/// On each sheet, ordinary viewports are checked before the viewports held inside paged
		/// viewports. The first match anywhere ends the search.
		/// </summary>
		public Viewport FindViewport(Guid guid)
		{
			foreach (var ws in Worksheets)
			{
				// search not-paged viewports
				foreach (var vp in ws.Viewports)
				{
					if (vp.Guid == guid)
						return vp;
				}

				// seach paged viewports
				foreach (var pvp in ws.PagedViewports)
				{
					foreach (var vp in pvp.Viewports)
					{
						if (vp.Guid == guid)
							return vp;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Matches only the paged viewport container by its own guid, not the viewports inside it.
		/// </summary>
		public PagedViewport FindPagedViewport(Guid guid)
		{
			foreach (var ws in Worksheets)
			{
                foreach (var vp in ws.PagedViewports)
				{
					if (vp.Guid == guid)
						return vp;
				}
			}

			return null;
		}

		/// <summary>
		/// The match is made on the wrapped Viewport's guid, but the wrapper is returned.
		/// </summary>
		public ViewportWithTrigger FindViewportWithTrigger(Guid guid)
		{
			foreach (var ws in Worksheets)
			{
				foreach (var pwt in ws.ViewportsWithTrigger)
				{
					if (pwt.Viewport.Guid == guid)
						return pwt;
				}
			}

			return null;
		}

		/// <summary>
		/// For a given guid, find the pager it represents.
		/// </summary>
		/// <param name="oGuid">The guid to find the pager for.</param>
		/// <returns>The pager that represents the given guid.</returns>
		public Pager FindPager(Guid oGuid)
		{

			foreach (Worksheet wksht in Worksheets)
			{
				foreach (Pager pager in wksht.Pagers)
				{
					if (pager.Guid == oGuid) //Guid match
						return pager;
				}
			}
			return null;
		}

		public IEnumerable<Pager> FindPagersForReport(IGuidObject obj)
		{
			// For each axis that Pager.GetApplicableAxes gives for the object, this looks up a
			// pager bound to that object and axis and drops axes with none. The result has at most
			// one pager per applicable axis, and the lookups run again on every enumeration.
			return Pager.GetApplicableAxes(obj).Select(axis => new { axis, pager = FindPagerForReport(obj, axis) }).Where(a => a.pager != null).Select(a => a.pager);
		}

		public Pager FindPagerForReport(IGuidObject obj, Axes axis)
		{
			foreach (Worksheet wksht in Worksheets)
			{
				foreach (Pager pager in wksht.Pagers)
				{
					// A pager counts only if both the report guid and the axis agree.
					if (pager.ReportGuid == obj.Guid && pager.ReportAxis == axis) //Guid match
						return pager;
				}
			}
			return null;

		}

		/// <summary>
		/// For a given pager, find the report object it is linked to.
		/// </summary>
		/// <param name="pgr">The pager to find the linked report object</param>
		/// <returns>The GuidObject that represents the report.</returns>
		public IGuidObject FindReportForPager(Pager pgr)
		{
			// The candidates are each sheet's embedded objects combined with AllGuidObjects; Union
			// removes repeats by default equality. Each candidate is expanded into one pair per
			// applicable axis. An object whose guid matches is returned only if the pager's
			// ReportAxis is among its applicable axes. Otherwise the result is null.
			return Worksheets.SelectMany(sheet => sheet.EmbeddedObjects.Union(sheet.AllGuidObjects), (sheet, obj) => new { sheet, obj })
				.SelectMany(a => Pager.GetApplicableAxes(a.obj), (a, axis) => new { a, axis })
				.Where(a => a.a.obj.Guid == pgr.ReportGuid && a.axis == pgr.ReportAxis).Select(a => a.a.obj).FirstOrDefault();
		}

        public PictureLink FindPictureLink(Guid oGuid)
        {
            foreach (Worksheet wksht in Worksheets)
            {
                foreach (var pl in wksht.PictureLinks)
                {
                    if (pl.Guid == oGuid) //Guid match
                        return pl;
                }
            }
            return null;
        }

        /// <summary>
        /// The lookup uses each sheet's PictureLinks indexer by name, and the first non-null result
        /// ends the search.
        /// </summary>
        public PictureLink FindPictureLink(string imageName)
        {
            foreach (Worksheet wksht in Worksheets)
            {
                var pl = wksht.PictureLinks[imageName];
                if (pl != null)
                    return pl;
            }
            return null;
        }

        public DisplayObject FindPowerBI(Guid oGuid)
        {
            foreach (Worksheet wksht in Worksheets)
            {
                foreach (var pbi in wksht.PowerBIDisplayObjects)
                {
                    if (pbi.Guid == oGuid) //Guid match
                        return pbi;
                }
            }
            return null;
        }

        public IChartObject FindChartObject(string name)
        {
            // The == comparison is exact and case-sensitive, unlike the culture-insensitive
            // matching in FindObjectsNamed.
            return FindChartObject(co => co.Name == name);
        }

        public IChartObject FindChartObject(Predicate<IChartObject> predicate)
        {
            // Returns the first chart object across all sheets that satisfies the predicate, or
            // null.
            return Worksheets.SelectMany(ws => ws.ChartObjects, (ws, co) => new { ws, co })
                .Where(a => predicate(a.co)).Select(a => a.co).FirstOrDefault();
        }

		public FreestyleReport FindFreestyleReport(Guid guid)
		{
			return FindFreestyleReport(fr => fr.Guid == guid);
		}
		public FreestyleReport FindFreestyleReport(Predicate<FreestyleReport> isMatch)
		{
			// FirstOrDefault stops the lazy sequence at the first match, so later sheets are not
			// scanned.
			return FindFreestyleReports(isMatch).FirstOrDefault();
		}

		public IEnumerable<FreestyleReport> FindFreestyleReports(Predicate<FreestyleReport> isMatch)
		{
			// Lazy: the predicate runs again each time the result is enumerated.
			return Worksheets.SelectMany(ws => ws.FreestyleReports).Where(fr => isMatch(fr));
		}

		public IEnumerable<TalmeVio.Data.ReportDefinition.Report> ReportObjects
		{
			get
			{
				// Every linked report from LinkedReports and its AllRecursive expansion is
				// included, except those with a null Report.
				foreach (ILinkedReport link in LinkedReports.AllRecursive())
				{
					if (link.Report != null)
						yield return link.Report;
				}
			}
		}

		public IEnumerable<ILinkedReport> LinkedReports
		{
			get
			{
				// Each enumeration wraps every pivot database in a new DatabaseLinkedReport. Only
				// Cube and TableQuery databases are yielded, while workbook slicers also pass when
				// they are PivotViewSource.
				foreach (Data.PivotDefinition.Database db in PivotDatabases)
				{
					var dbLink = new DataModel.PivotDefinition.DatabaseLinkedReport(db);
					switch (dbLink.DataSourceType)
					{
						case DataSourceTypes.Cube:
						case DataSourceTypes.TableQuery:
							yield return dbLink;
							break;

						default:
							break;
					}
				}

				foreach (WorkbookDimensionSlicer sli in DimensionSlicers)
				{
					switch (sli.Slicer.DataSourceType)
					{
						case DataSourceTypes.PivotViewSource:
						case DataSourceTypes.Cube:
						case DataSourceTypes.TableQuery:
							yield return sli.Slicer;
							break;

						default:
							break;
					}
				}

				// Sheet-level linked reports are passed through without any source-type filter.
				foreach (ILinkedReport sheetLink in Worksheets.SelectMany(sheet => sheet.LinkedReports))
				{
					yield return sheetLink;
				}
			}
		}

		public IEnumerable<ITableQuery> TableQueries
		{
			get
			{
				// Each top-level query is yielded first, followed at once by the inner queries of
				// a JoinedQuery. Only one level is expanded, because the inner queries are not
				// checked for joins. Repeated queries are not removed.
				foreach (ITableQuery tq in TableQueriesNotNested)
				{
					yield return tq;

					// If it's a joined query, return the underlying queries too
					var jq = tq as JoinedQuery;
					if (jq != null)
					{
						foreach (var jqJoinedQ in jq.Queries)
						{
							yield return jqJoinedQ.Query;
						}
					}
				}
			}
		}

		public IEnumerable<ITableQuery> TableQueriesNotNested
		{
			get
			{
				// Pivot databases count here only when their DataSource implements ITableQuery.
				foreach (Data.PivotDefinition.Database db in PivotDatabases)
				{
					if (db.DataSource is ITableQuery)
						yield return (ITableQuery)db.DataSource;
				}

				foreach (WorkbookDimensionSlicer dim in DimensionSlicers)
				{
					if (dim.Slicer.DataSourceType == DataSourceTypes.TableQuery)
						yield return dim.Slicer.Query;
				}

				foreach (Worksheet s in Worksheets)
				{
					// Every table's query is yielded without a source-type check, unlike the small
					// multiples, slicers and treemaps below.
					foreach (Table t in s.Tables)
					{
						yield return t.Query;
					}

					foreach (SmallMultipleChart sm in s.SmallMultipleCharts)
					{
						if (sm.DataSourceType == DataSourceTypes.TableQuery)
							yield return sm.Query;
					}
					// This loop uses the sheet's DimensionSlicers, whereas FindObjectsNamed uses
					// AllDimensionSlicers.
					foreach (DimensionSlicer slicer in s.DimensionSlicers)
					{
						if (slicer.DataSourceType == DataSourceTypes.TableQuery)
							yield return slicer.Query;
					}
					foreach (Treemap tm in s.Treemaps)
					{
						if (tm.DataSourceType == DataSourceTypes.TableQuery)
							yield return tm.Query;
					}
				}
			}
		}

		/// <summary>
		/// Updates the connections used by the objects in the workbook
		/// </summary>
		public virtual void UpdateConnections()
		{
			// By default, reports are rebuilt and calculations are run.
			UpdateConnections(true, true);
		}

		/// <summary>
		/// Calculations run against Connections after the pivot-database queries are updated but
		/// before the slicers and sheet objects are, and only when runCalcs is true.
		/// </summary>
		public virtual void UpdateConnections(bool rebuildReports, bool runCalcs = true)
		{
			UpdateConnectionSessionIDs();

			foreach ( Data.PivotDefinition.Database db in PivotDatabases )
			{
				// Pivot databases whose source is not a table query are skipped.
				var tq = db.DataSource as ITableQuery;
				if (tq != null)
				{
					this.UpdateConnection(tq, rebuildReports);
				}
			}
			if (runCalcs)
			{
				DataEngine.RunCalculations(Connections, SessionCalculations);
			}

			foreach (WorkbookDimensionSlicer dim in DimensionSlicers)
			{
				UpdateConnection(dim.Slicer, rebuildReports);
			}

			foreach (Worksheet ws in Worksheets)
			{
				foreach (var dso in ws.DataSourcedObjects)
				{
					UpdateConnection(dso, rebuildReports);
					// For tables with data entry enabled, the slicers named in slicer-restricted
					// column settings are updated as well, with null slicers left out.
					var t = dso as Table;
					if (t != null && t.EnableDataEntry)
					{
						foreach (var s in t.DataEntryOptions.ColumnSettings.Where(c => c.RestrictionType == TableDataEntryColumnOptions.TableDataEntryRestrictionType.Slicer && c.Slicer != null).Select(c => c.Slicer))
						{
							UpdateConnection(s, rebuildReports);
						}
					}
				}

				foreach(var f in ws.FreestyleReports)
				{
					// Freestyle reports do not go through UpdateConnection; their Connection is
					// replaced with the value from GetUpdatedConnection.
					f.Connection = this.GetUpdatedConnection(f.Connection);
				}

			}
		}

		/// <summary>
		/// Cube and pivot-view sources update their report's connection, and table-query sources
		/// pass their query to another UpdateConnection overload. Children sources recurse into
		/// each child, so nested objects are reached to any depth. Any other source type is left
		/// unchanged.
		/// </summary>
		void UpdateConnection(IDataSourcedObject dso, bool rebuildReports)
		{
			switch (dso.DataSourceType)
			{
				case DataSourceTypes.Cube:
				case DataSourceTypes.PivotViewSource:
					UpdateReportConnection(dso.Report, rebuildReports);
					break;

				case DataSourceTypes.TableQuery:
					UpdateConnection(dso.Query, rebuildReports);
					break;

				case DataSourceTypes.Children:
					foreach (var child in dso.ChildDataSourcedObjects)
					{
						UpdateConnection(child, rebuildReports);
					}
					break;

				default:
					break;
			}
		}

		/// <summary>
		/// Returns a new ConnUnAndPw bound to this workbook as an IDisposable, so a caller can put
		/// the work inside a using block that disposes it at the end.
		/// </summary>
		public IDisposable PreserveConnectionPasswords()
		{
			return new ConnUnAndPw(this);
		}
	}
}
