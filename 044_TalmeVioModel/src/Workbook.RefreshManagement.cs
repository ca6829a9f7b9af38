using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
	using Database = Data.PivotDefinition.Database;

	/// <summary>
	/// Represents a complete TalmeVio workbook. A <see cref="Workbook"/> may be serialised to XML.
	/// </summary>
	public abstract partial class Workbook : SerialisableObject, IDisposable
    {
        #region Refresh Management

        ///<summary>
        ///Refreshes all report links for a specified report. Each report link is evaluated and the destination and source report objects 
        ///are updated; the target report object is marked as 'out of sync' with its queries if necessary.
        ///</summary> 
        ///<param name="oReport">The source report</param>
        ///<returns>A List(of Guids) of the destination reports with filters changed</returns>
        public List<Guid> ApplyResultLinks(ILinkedReport oReport)
        {
            // Only report links with at least one member-results dimension link are applied. Feed
            // links are allowed, so destinations may be modified.
            var Links = this.ReportLinks.OfType<ReportLink>().Where(link => link.SourceID == oReport.Guid && link.DimensionLinks.Exists(gdl => gdl.LinkType == ReportObjectLinkItemType.MemberResults));
            return ApplyLinks(Links, true);
        }

        public void ApplyCustomMemberSelectionLinks(ILinkedReport report)
        {
            IEnumerable<ReportObjectLink> links = null;

            // Other report types leave links as null, and nothing is applied.
            if (report is Grid || report is SmallMultipleChart || report is Treemap)  //Dimensions only
            {
                links = ReportLinks.OfType<ReportLink>().Where(link => link.SourceID == report.Guid && link.DimensionLinks.Exists(gdl => gdl.LinkType == ReportObjectLinkItemType.CustomMemberSelection));
            }
            else if (report is DimensionSlicer)
            {
                var dimsl = (DimensionSlicer)report;
                switch (dimsl.DataSourceType)
                {
                    case DataSourceTypes.Cube:
                        {
                            // Only the first row dimension of a cube slicer is matched. A slicer
                            // with no row dimension applies no links at all.
                            var dim = dimsl.Report.Axes[Axes.Rows].Dimensions.FirstOrDefault();
                            if (dim != null)
                            {
                                string dimUN = dim.UniqueName;
                                // Non-ReportLink links from this slicer are applied regardless of
                                // dimension.
                                links =
                                    ReportLinks.OfType<ReportLink>().Where(link => link.SourceID == report.Guid && link.DimensionLinks.Exists(gdl => gdl.LinkType == ReportObjectLinkItemType.CustomMemberSelection && gdl.UniqueName == dimUN)).Union(
                                    ReportLinks.Where(link => !(link is ReportLink) && link.SourceID == report.Guid));
                            }
                        }
                        break;
                    case DataSourceTypes.TableQuery:
                        if (dimsl.Query is Data.TabularDefinition.TabularReport)
                        {
                            var query = (Data.TabularDefinition.TabularReport)dimsl.Query;
                            // Only the first select column is matched, and only when it is a
                            // member column. Otherwise just the non-tabular links remain.
                            var mc = query.SelectColumns.Count > 0 ? query.SelectColumns[0] as Data.TabularDefinition.MemberColumn : null;
                            if (mc != null)
                            {
                                links = ReportLinks.OfType<TabularLink>().Where(link => link.SourceID == report.Guid && link.ColumnLinks.Exists(cl => cl.LinkType == ReportObjectLinkItemType.CustomMemberSelection && cl.IsMatch(mc)));
                            }
                            // Links that are not tabular are always included, even when no member
                            // column was found.
                            links = (links ?? Enumerable.Empty<ReportObjectLink>()).Union(ReportLinks.Where(link => !(link is TabularLink) && link.SourceID == report.Guid));
                        }
                        else if (dimsl.Query is Data.Relational.SqlQuery)
                        {
                            var query = (Data.Relational.SqlQuery)dimsl.Query;
                            // SQL query links apply unconditionally. Report links must match the
                            // query's compatible hierarchy, and any other link types are added
                            // after them.
                            links = ReportLinks.OfType<SqlQueryLink>().Where(link => link.SourceID == report.Guid).Cast<ReportObjectLink>()
                                    .Union(ReportLinks.OfType<ReportLink>().Where(link => link.SourceID == report.Guid && link.DimensionLinks.Exists(gdl => gdl.LinkType == ReportObjectLinkItemType.CustomMemberSelection && gdl.UniqueName == query.CompatibleHierarchy)))
                                    .Union(ReportLinks.Where(link => !(link is SqlQueryLink) && !(link is ReportLink) && link.SourceID == report.Guid));
                        }
                        else if (dimsl.Query is Data.Relational.ODataQuery)
                        {
                            links = ReportLinks.OfType<SqlQueryLink>().Where(link => link.SourceID == report.Guid).Union(ReportLinks.Where(link => !(link is SqlQueryLink) && link.SourceID == report.Guid));
                        }
                        else
                        {
                            links = ReportLinks.Where(link => link.SourceID == report.Guid);
                        }
                        break;
                    case DataSourceTypes.PivotViewSource:
                        {
                            links = ReportLinks.Where(link => link.SourceID == report.Guid);
                        }
                        break;
                    case DataSourceTypes.Range:
                        {
                            links = ReportLinks.Where(link => link.SourceID == report.Guid);
                        }
                        break;
                }
            }

            if (links != null)
            {
                // Custom selection links never feed values across, so feed links are disallowed.
                this.ApplyLinks(links, false);
            }
        }

        private List<Guid> ApplyLinks(IEnumerable<ReportObjectLink> oLinks, bool blnAllowFeedLinks)
        {
            List<Guid> DetFiltersChanged = new List<Guid>();
            foreach (ReportObjectLink oLink in oLinks)
            {
                bool blnRefreshFilters;
                if (ApplyLink(oLink, blnAllowFeedLinks, out blnRefreshFilters))
                {
                    // Link-driven refreshes pass CalledFromReportLink as true, so destinations
                    // with RefreshOnReportLinkChange turned off are not queued.
                    this.RefreshReport(oLink.DestinationID, false, true);

                    // Only destinations whose filters changed are reported back to the caller,
                    // which is expected to mark cells for refresh.
                    if (blnRefreshFilters)
                    {
                        DetFiltersChanged.Add(oLink.DestinationID);
                    }
                }
            }

            return DetFiltersChanged;
        }

        /// <summary>
        /// Applies a report or tabular link. This function does not cause any reports to refresh.
        /// </summary>
        /// <param name="oLink">The report link to apply</param>
        /// <param name="blnAllowFeedLinks">Determines whether the request for these links was user initiated and hence allowed to modify reports.</param>
        /// <param name="blnFiltersChanged">A boolean value indicating if report filters were changed as the result of operation. Cells need to be set to refresh if this value returns true.</param>
        /// <returns>A boolean value indicating whether the destination report needs to be refreshed.</returns>
        private bool ApplyLink(ReportObjectLink oLink, bool blnAllowFeedLinks, out bool blnFiltersChanged)
        {
            //May return false if the destination report is exists, but doesn't actually have a report
            //(E.g. the destination report is a driven chart, or the report hasn't been initialised yet)
            bool retVal = false;

            blnFiltersChanged = false;

            ILinkedReport oDestReport = this.LinkedReports.FindRecursive(r => r.Guid == oLink.DestinationID);
            if (oDestReport != null)
            {
                if (oLink is ReportLink)
                {
                    // The source is searched only at the top level of LinkedReports, while the
                    // destination above is searched recursively. A nested source therefore yields
                    // no change.
                    ILinkedReport oSourceReport = this.LinkedReports.FirstOrDefault(r => r.Guid == oLink.SourceID);
                    if (oSourceReport != null)
                    {
                        retVal = ApplyReportLink((ReportLink)oLink, blnAllowFeedLinks,
                                                                    oSourceReport,
                                                                    oDestReport, ref blnFiltersChanged);
                    }
                }
                else if (oLink is TabularLink)
                {
                    // A tabular link requests a destination refresh only when it carries a custom
                    // member selection item.
                    retVal = oLink.Links.Any(li => li.LinkType == ReportObjectLinkItemType.CustomMemberSelection);
                }
                else if (oLink is SqlQueryLink)
                {
                    // SQL query links always request a destination refresh.
                    retVal = true;
                }
            }

            return retVal;
        }

        ///<summary>
        ///Applies a report link - a Pivot Link between a source grid and a destination grid. The link evaluates any how the result of
        ///the source report should be used to modify the destination report and queries; values or filters can be fed across.
        ///</summary>
        ///<param name="oLink">The report link to evalaute</param> 
        ///<param name="blnAllowFeedLinks">Determines whether the request for these links was user initiated and hence allowed to modify reports.</param>
        ///<param name="blnFiltersChanged">A boolean value indicating if report filters were changed as the result of operation. Cells need to be set to refresh if this value returns true.</param>
        private bool ApplyReportLink(ReportLink oLink, bool blnAllowFeedLinks, ILinkedReport oSource, ILinkedReport oDest, ref bool blnFiltersChanged)
        {
            bool retVal = false;

            foreach (ReportDimensionLink oLinkDim in oLink.DimensionLinks)
            {
                Dimension oNonResultsDimension = null;
                Dimension oDimDest = null;

                // Applies only when a SQL-query dimension slicer, which has no Report of its own,
                // drives a custom member selection into a destination that does have a report. The
                // destination's drill-and-replace members are cleared and a refresh is requested.
                if (oLinkDim.LinkType == ReportObjectLinkItemType.CustomMemberSelection && oSource is DimensionSlicer && oSource.Report == null && ((DimensionSlicer)oSource).Query is Data.Relational.SqlQuery && oDest.Report != null && oDest.Report.TryFindDimension(oLinkDim.UniqueName, out oDimDest))
                {
                    //This is a special case where the dimension slicer is a SQL query - we don't actually need to create another query
                    //to retrieve results even if the link requires it.

                    oDimDest.DrillAndReplaceMembers.Clear();
                    retVal = true;

                    // Leaves the whole loop over dimension links, not just this one, so any later
                    // dimension links in the same report link are not evaluated once the
                    // SQL-slicer case matches.
                    break;
                }
                if (oSource.Report != null)
                {
                    oSource.Report.TryFindDimension(oLinkDim.UniqueName, out oNonResultsDimension);
                }
                if (oDest.Report != null)
                {
                    oDest.Report.TryFindDimension(oLinkDim.UniqueName, out oDimDest);
                }

                switch (oLinkDim.LinkType)
                {
                    case ReportObjectLinkItemType.MemberSelections:
                        // Comparing the serialised Xml avoids copying, and refreshing, when the
                        // layouts are already identical.
                        if (oDimDest != null && oNonResultsDimension != null && oDimDest.Xml != oNonResultsDimension.Xml)
                        {
                            oDimDest.CopyFrom(oNonResultsDimension);
                            retVal = true;
                        }
                        break;
                    case ReportObjectLinkItemType.MemberResults:
                        // Result feeding happens only when feed links are allowed, which only
                        // ApplyResultLinks passes as true.
                        if (oDimDest != null && oNonResultsDimension != null && blnAllowFeedLinks)
                        {
                            // The source dimension sits on the page axis, so its layout is copied
                            // directly and counts as a filter change.
                            if (oNonResultsDimension.Dimensions.Axis.ID == Axes.Pages)
                            {
                                //The destination dimension is on the slicer axis - we can safely just copy the layout
                                if (oDimDest.Xml != oNonResultsDimension.Xml)
                                {
                                    oDimDest.CopyFrom(oNonResultsDimension);
                                    retVal = true;
                                    blnFiltersChanged = true;
                                }
                            }
                            else
                            {
                                // Off the page axis, the members actually returned by the source
                                // become the destination's explicit selections.
                                var expandedMembers = GetExpandedMembers(oNonResultsDimension, oSource);
                                var currentSelections = GetCurrentSelections(oDimDest);

                                // The selections are rebuilt only when the member lists differ, so
                                // an unchanged result does not trigger a refresh.
                                if (!TalmeVio.Collections.IList.Equals<string>(expandedMembers, currentSelections))
                                {
                                    oDimDest.MemberSelections.Clear();

                                    foreach (string oMember in expandedMembers)
                                    {
                                        // Members are initialised against the destination's
                                        // connection. Any name that cannot be resolved to a member
                                        // (null) is dropped silently.
                                        Member oMem = this.DataEngine.InitMember(oDest.Report.Connection, oMember);

                                        if (oMem != null)
                                        {
                                            oDimDest.MemberSelections.Add(new MemberSelection(oMem));
                                        }
                                    }

                                    retVal = true;
                                }
                            }

                            if (retVal)
                            {
                                // Selection links from the destination dimension are applied after
                                // any change, so changes cascade through further links.
                                this.ApplySelectionLinks(oDest, oDimDest.UniqueName);
                            }
                        }
                        break;
                    case ReportObjectLinkItemType.CustomMemberSelection:
                        // A custom member selection always requests a refresh, even when the
                        // destination has no matching dimension.
                        retVal = true;
                        if (oDimDest != null)
                        {
                            oDimDest.DrillAndReplaceMembers.Clear();
                        }
                        break;
                }
            }

            return retVal;
        }

        ///<summary>
        ///Retrieves a List(of String) of current selections for a <see cref="Dimension"/>
        ///</summary> 
        ///<param name="oDim">The <see cref="Dimension"/> for which selections are to be retrieved</param>
        private List<string> GetCurrentSelections(Dimension oDim)
        {
            List<string> retVal = new List<string>();

            foreach (MemberSelection selection in oDim.MemberSelections)
            {
                // Only normal selections of actual members are compared. Other selection types are
                // ignored, so a destination holding only those looks empty.
                if (selection.SelectionType == MemberSelectionType.Member && selection.Item is Member)
                {
                    retVal.Add(selection.Item.UniqueName);
                }
            }

            return retVal;
        }

        ///<summary>
        ///Retrieves a List of &lt;String&gt; any expanded members for a specified a <see cref="Dimension"/>
        ///</summary> 
        ///<param name="oDim">The <see cref="Dimension"/> for which expanded members are to be retrieved</param>
        private List<string> GetExpandedMembers(Dimension oDim, ILinkedReport oReport)
        {
            // Members are read by the dimension's axis and position. Distinct removes repeats, for
            // example a member that appears on several result rows, so it is added only once.
            return oReport.GetMembers(oDim.Dimensions.Axis.ID, oDim.Dimensions.IndexOf(oDim)).Distinct().ToList();
        }

        ///<summary>
        ///Copies all report links from one source to a new target - the source and destinations guids are updated with the new values.
        ///</summary>
        ///<param name="ExistingGuid">The existing object's Guid</param>
        ///<param name="NewGuid">The new object's Guid</param>
        public void CopyLinks(Guid ExistingGuid, Guid NewGuid)
        {
            // New links are collected first and added after the loop, because adding to
            // ReportLinks while enumerating it would invalidate the enumeration.
            var TempObservReports = new ReportLinkCollection();

            foreach (ReportObjectLink oLink in ReportLinks)
            {
                // Only links targeting the existing object are copied. Links where it is the
                // source are not duplicated.
                if (oLink.DestinationID == ExistingGuid)
                {
                    ReportObjectLink oNewLink = oLink.Clone(this);
                    oNewLink.DestinationID = NewGuid;
                    TempObservReports.Add(oNewLink);
                }
            }
            this.ReportLinks.AddRange(TempObservReports);
        }

        public void RefreshGrid(string strSheet, Point oPosition)
        {
            foreach (Grid oGrid in Worksheets[strSheet].Grids)
            {
                if (oGrid.Intersects(oPosition))
                {
                    this.RefreshGrid(oGrid);
                }
            }
        }

        public void RefreshInCellChart(Guid guid)
        {
            var ic = InCellCharts.Where(incell => incell.Guid == guid).FirstOrDefault();
            if (ic != null)
            {
                this.TryAddInCellChartToRefresh(ic);
            }
        }

        protected virtual bool TryAddInCellChartToRefresh(InCellChart incellchart)
        {
            if (!InCellChartsToRefresh.Contains(incellchart))
            {
                InCellChartsToRefresh.Add(incellchart);

                return true;
            }

            return false;
        }

        public void RefreshPagedViewport(Guid guid)
        {
            var vp = Worksheets.SelectMany(ws => ws.PagedViewports, (ws, vp) => new { ws, vp }).Where(a => a.vp.Guid == guid).Select(a => a.vp).FirstOrDefault();

            if (vp != null)
            {
                this.TryAddInPagedViewportToRefresh(vp);
            }
        }

        public void RefreshAnnotatedViewport(Guid guid)
        {
            var vp = Worksheets.SelectMany(ws => ws.AnnotatedViewports, (ws, vp) => new { ws, vp }).Where(a => a.vp.Guid == guid).Select(a => a.vp).FirstOrDefault();

            if (vp != null)
            {
                // Clearing the manual slide index makes the refreshed viewport choose its slide
                // again, rather than keeping a manually selected one.
                vp.ManualSlideIndex = null;
                this.TryAddInAnnotatedViewportToRefresh(vp);
            }
        }

        public void RefreshViewport(Guid guid)
        {
            var vp = Worksheets.SelectMany(ws => ws.AllViewports, (ws, vp) => new { ws, vp }).Where(a => a.vp.Guid == guid).Select(a => a.vp).FirstOrDefault();

            if (vp != null)
            {
                this.TryAddInViewportToRefresh(vp);
            }
        }

        protected virtual bool TryAddInPagedViewportToRefresh(PagedViewport viewport)
        {
            if (!PagedViewportsToRefresh.Contains(viewport))
            {
                PagedViewportsToRefresh.Add(viewport);

                return true;
            }

            return false;
        }

        protected virtual bool TryAddInViewportToRefresh(Viewport viewport)
        {
            if (!ViewportsToRefresh.Contains(viewport))
            {
                ViewportsToRefresh.Add(viewport);

                return true;
            }

            return false;
        }

        protected virtual bool TryAddInAnnotatedViewportToRefresh(AnnotatedViewport viewport)
        {
            if (!AnnotatedViewportsToRefresh.Contains(viewport))
            {
                AnnotatedViewportsToRefresh.Add(viewport);

                return true;
            }

            return false;
        }

        ///<summary>
        ///Refreshes a report based on the specified Guid
        ///</summary>
        ///<param name="guid">The Guid of the report to refresh</param>
        ///<param name="CalledFromDrivingRange">Determines whether the request to refresh was explicitly requested by the user or not</param>
        ///<param name="CalledFromReportLink">Determines whether the request to refresh was as a result of a report link being applied or not</param>
        public void RefreshReport(Guid guid, bool CalledFromDrivingRange = false, bool CalledFromReportLink = false)
        {
            Grid gr = this.FindGrid(guid);
            if (gr != null)
            {
                this.RefreshGrid(gr, CalledFromDrivingRange, CalledFromReportLink);
                return;
            }

            Table tbl = this.FindTable(guid);
            if (tbl != null)
            {
                this.RefreshTable(tbl, CalledFromDrivingRange, CalledFromReportLink);
                return;
            }

            QueryGenerator genws = this.FindQueryGenerator(guid);
            if (genws != null)
            {
                this.RefreshQueryGenerator(genws, CalledFromDrivingRange, CalledFromReportLink);
                return;
            }

            SmallMultipleChart sm = this.FindSmallMultipleChart(guid);
            if (sm != null)
            {
                this.RefreshSmallMultipleChart(sm, SmallMultipleChart.RefreshMode.Refresh);
                return;
            }

            DimensionSlicer dimsl = this.FindDimensionSlicer(guid);
            if (dimsl != null)
            {
                this.RefreshDimensionSlicer(dimsl);
                return;
            }

            Treemap tm = this.FindTreemap(guid);
            if (tm != null)
            {
                this.RefreshTreemap(tm);
                return;
            }

            Repeater rep = this.FindRepeater(guid);
            if (rep != null)
            {
                this.RefreshRepeater(rep);
                return;
            }

            CommentFrame cf = this.FindCommentFrame(guid);
            if (cf != null)
            {
                this.RefreshCommentFrame(cf);
                return;
            }

            // Database lookup by Guid is expected to return null when missing. In that case every
            // connection of the database is refreshed.
            Database db = this.PivotDatabases[guid];
            if (db != null)
            {
                IEnumerable<int> conIDs = FindConnectionsForDatabase(db).Select(c => c.Id);

                this.RefreshConnectionObjects(conIDs);
                return;
            }

            ILinkedReport r;
            this.LinkedReports.FindRecursive(lr => lr.Guid == guid, out r);

            if (r != null)
            {
                this.RefreshReport(r.Guid, CalledFromDrivingRange, CalledFromReportLink);
            }
        }

        ///<summary>
        ///Refreshes the specified Grid 
        ///</summary>
        ///<param name="oGrid">The Grid to refresh</param>
        ///<param name="CalledFromDrivingRange">Determines whether the request to refresh was explicitly requested by the user or not</param>
        ///<param name="CalledFromReportLink">Determines whether the request to refresh was as a result of a report link being applied or not</param>
        ///<param name="updateGuidMappingInReportViewer">Taken as given: no report viewer keeps a guid mapping here.</param>
        ///<param name="onlyRefreshRepeater">Taken as given: the whole grid is refreshed.</param>
        public void RefreshGrid(Grid oGrid, bool CalledFromDrivingRange = false, bool CalledFromReportLink = false, bool updateGuidMappingInReportViewer = false, bool onlyRefreshRepeater = false)
        {
            if (oGrid == null)
            {
                return;
            }
            // A grid opts out of refreshes triggered by driving cells or report links. It is
            // flagged as out of sync instead, so the stale state can be shown or refreshed later.
            if ((CalledFromDrivingRange && !oGrid.RefreshOnDrivingCellChange) ||
                 (CalledFromReportLink && !oGrid.RefreshOnReportLinkChange))
            {
                oGrid.DrivingCellOutOfSync = true;
                return;
            }

            RefreshGrid(oGrid);
        }

        ///<summary>
        ///Refreshes all <see cref="Grid"/> objects on all worksheets or just the <see cref="Grid"/> objects based on a specified <see cref="Connection"/>
        ///</summary> 
        ///<param name="ConnectionID">A nullable int of the <see cref="Connection"/></param>
        ///
        public void RefreshGrids(int? ConnectionID)
        {
            foreach (Worksheet vSheet in Worksheets)
            {
                foreach (Grid oGrid in vSheet.Grids)
                {
                    // && binds tighter than ||, so a null ConnectionID refreshes every grid,
                    // including grids without a report.
                    if (!ConnectionID.HasValue || oGrid.Report != null && oGrid.Report.Connection.Id == ConnectionID.Value)
                    {
                        this.RefreshGrid(oGrid);
                    }
                }
            }
        }

        ///<summary>
        ///Adds a <see cref="CommentFrame"/> to the <see cref="CommentFramesToRefresh"/> collection
        ///</summary> 
        ///<param name="frame">The <see cref="CommentFrame"/> to refresh</param>
        public void RefreshCommentFrame(CommentFrame frame)
        {
            TryAddCommentFrameToRefresh(frame);
        }

        private bool TryAddCommentFrameToRefresh(CommentFrame frame)
        {
            if (!CommentFramesToRefresh.Contains(frame))
            {
                CommentFramesToRefresh.Add(frame);

                return true;
            }

            return false;
        }

        ///<summary>
        ///Adds a grid to the <see cref="SheetObjectsToRefresh"/> collection
        ///</summary> 
        ///<param name="oGrid">The <see cref="Grid"/> to refresh</param>
        public void RefreshGrid(Grid oGrid)
        {
            RefreshGridAndPager(oGrid, true);
        }

        public void RefreshGridAndPager(Grid oGrid, bool clearPagingCache)
        {
            this.TryAddGridToRefresh(oGrid, clearPagingCache);

            RefreshAllDependentGrids(oGrid);
        }

        private void RefreshAllDependentGrids(Grid oGrid)
        {
            foreach (Grid dependentGrid in FindDirectDependentGrids(oGrid))
            {
                // TryAddGridToRefresh returns false for a grid that is already queued, so
                // recursion stops there. This keeps cyclic or shared dependencies from recursing
                // forever, and each grid's dependents are walked at most once per queue.
                if (this.TryAddGridToRefresh(dependentGrid, true))
                {
                    // Dependents of dependents are queued as well, and each one gets its paging
                    // cache cleared.
                    RefreshAllDependentGrids(dependentGrid);
                }
            }

            // Runs for every grid visited, including ones reached through recursion, so comment
            // frames driven by any grid in the chain are queued.
            RefreshDrivenCommentFrame(oGrid);
        }

        public void RefreshDrivenCommentFrame(IGuidObject driver)
        {
            var frames = FindCommentFrames(fr => fr.ReportGuid == driver.Guid);

            foreach (CommentFrame frame in frames)
            {
                RefreshCommentFrame(frame);
            }
        }

        protected virtual bool TryAddGridToRefresh(Grid oGrid, bool clearPagingCache)
        {
            if (clearPagingCache)
            {
                // The cache is cleared even when the grid is already queued, so a later full
                // refresh still discards stale pages.
                ClearPagingCacheForReport(oGrid);
            }

            if (!SheetObjectsToRefresh.Contains(oGrid))
            {
                SheetObjectsToRefresh.Add(oGrid);
                return true;
            }

            return false;
        }

        ///<summary>
        ///Refreshes the specified Table 
        ///</summary>
        ///<param name="oTbl">The Table to refresh</param>
        ///<param name="CalledFromDrivingRange">Determines whether the request to refresh was explicitly requested by the user or not</param>
        ///<param name="CalledFromReportLink">Determines whether the request to refresh was as a result of a report link being applied or not</param> 
        public void RefreshTable(Table oTbl, bool CalledFromDrivingRange = false, bool CalledFromReportLink = false)
        {
            if (oTbl == null)
            {
                return;
            }
            // Unlike grids, a table that opts out is simply not queued and no out-of-sync flag is
            // set.
            if (!CalledFromDrivingRange || oTbl.RefreshOnDrivingCellChange)
            {
                if (!CalledFromReportLink || oTbl.RefreshOnReportLinkChange)
                {
                    this.RefreshTable(oTbl);
                }
            }
        }

        ///<summary>
        ///Refreshes the specified Table 
        ///</summary>
        ///<param name="oTbl">The Table to refresh</param>
        public void RefreshTable(Table oTbl)
        {
            RefreshTableAndPager(oTbl, true);
        }

        public void RefreshTableAndPager(Table oTbl, bool clearPagingCache)
        {
            TryAddTableToRefresh(oTbl, clearPagingCache);
        }

        protected virtual bool TryAddTableToRefresh(Table oTbl, bool clearPagingCache)
        {
            if (clearPagingCache)
            {
                ClearPagingCacheForReport(oTbl);
            }

            if (!SheetObjectsToRefresh.Contains(oTbl))
            {
                SheetObjectsToRefresh.Add(oTbl);
                return true;
            }

            return false;
        }

        ///<summary>
        ///Refreshes the specified QueryGenerator if the conditions are correct.
        ///</summary>
        ///<param name="gen">The QueryGenerator to refresh</param>
        ///<param name="CalledFromDrivingRange">Determines whether the request to refresh was explicitly requested by the user or not</param>
        ///<param name="CalledFromReportLink">Determines whether the request to refresh was as a result of a report link being applied or not</param>
        public void RefreshQueryGenerator(QueryGenerator gen, bool CalledFromDrivingRange = false, bool CalledFromReportLink = false)
        {
            if (gen == null)
            {
                return;
            }
            if (!CalledFromDrivingRange || gen.RefreshOnDrivingCellChange)
            {
                if (!CalledFromReportLink || gen.RefreshOnReportLinkChange)
                {
                    this.RefreshQueryGenerator(gen);
                }
            }
        }

        ///<summary>
        ///Refreshes the specified QueryGenerator 
        ///</summary>
        ///<param name="gen">The QueryGenerator to refresh</param>
        public void RefreshQueryGenerator(QueryGenerator gen)
        {
            TryAddQueryGeneratorToRefresh(gen);
        }

        protected virtual bool TryAddQueryGeneratorToRefresh(QueryGenerator gen)
        {
            if (!SheetObjectsToRefresh.Contains(gen))
            {
                SheetObjectsToRefresh.Add(gen);
                return true;
            }

            return false;
        }

        public void RefreshObjectNamedRanges(IGuidObject obj)
        {
            TryAddObjectNamedRangesToRefresh(obj);
        }

        protected virtual bool TryAddObjectNamedRangesToRefresh(IGuidObject obj)
        {
            if (!SheetObjectsNamedRangesToRefresh.Contains(obj))
            {
                SheetObjectsNamedRangesToRefresh.Add(obj);

                return true;
            }

            return false;
        }

        ///<summary>
        ///Refreshes a report as a result of a <see cref="Pager"/> interaction.
        ///</summary> 
        ///<param name="oPaging">The <see cref="Pager"/> that triggered the refresh</param>
        public void RefreshReportFromPaging(Pager oPaging)
        {
            Table oTbl = this.FindTable(oPaging.ReportGuid);
            if (oTbl != null)
            {
                // Paging refreshes keep the paging cache, so moving between pages does not discard
                // pages already fetched.
                this.TryAddTableToRefresh(oTbl, false);
                return;
            }

            Grid oGrid = this.FindGrid(oPaging.ReportGuid);
            if (oGrid != null)
            {
                this.TryAddGridToRefresh(oGrid, false);
                return;
            }

            Repeater oRepeat = this.FindRepeater(oPaging.ReportGuid);
            if (oRepeat != null)
            {
                this.TryAddRepeaterToRefresh(oRepeat, false);
                return;
            }

            //QueryGenerator doesn't have pager
        }

        protected void ClearPagingCacheForReport(IGuidObject report)
        {
            foreach (Axes axis in Pager.GetApplicableAxes(report))
            {
                var pager = this.FindPagerForReport(report, axis);

                if (pager != null)
                {
                    pager.ClearCache();
                }
            }
        }

        ///<summary>
        ///Marks a SmallMultipleChart for a refresh
        ///</summary>
        ///<param name="smc">The SmallMultipleChart to refresh</param>
        ///<param name="mode">The way the SmallMultipleChart should be refreshed</param>
        public void RefreshSmallMultipleChart(SmallMultipleChart smc, SmallMultipleChart.RefreshMode mode = SmallMultipleChart.RefreshMode.Refresh)
        {
            // The chart is queued even when its recorded mode does not change below.
            this.TryAddSmallMultipleChartToRefresh(smc);

            SmallMultipleChart.RefreshMode existing;

            if (SmallMultipleRefreshModes.TryGetValue(smc, out existing))
            {
                // Refresh modes are compared by their underlying enum value, and a request never
                // lowers a mode already recorded. For example, if a stronger mode is pending, a
                // later plain Refresh request keeps the stronger one.
                if (existing >= mode) return;
            }

            SmallMultipleRefreshModes[smc] = mode;
        }

        protected virtual bool TryAddSmallMultipleChartToRefresh(SmallMultipleChart smc)
        {
            if (!SmallMultiplesToRefresh.Contains(smc))
            {
                SmallMultiplesToRefresh.Add(smc);
                // Driven comment frames are queued only on the first add, not on repeated
                // requests.
                RefreshDrivenCommentFrame(smc);

                return true;
            }

            return false;
        }

        ///<summary>
        ///Marks a DimensionSlicer for a refresh
        ///</summary>
        ///<param name="dimsl">The DimensionSlicer to refresh</param>
        public void RefreshDimensionSlicer(DimensionSlicer dimsl)
        {
            TryAddDimensionSlicerToRefresh(dimsl);
        }

        protected virtual bool TryAddDimensionSlicerToRefresh(DimensionSlicer dimsl)
        {
            if (!DimensionSlicersToRefresh.Contains(dimsl))
            {
                DimensionSlicersToRefresh.Add(dimsl);
                return true;
            }

            return false;
        }

        ///<summary>
        ///Marks a Treemap for a refresh
        ///</summary>
        ///<param name="map">The Treemap to refresh</param>
        public void RefreshTreemap(Treemap map)
        {
            TryAddTreemapToRefresh(map);
        }

        protected virtual bool TryAddTreemapToRefresh(Treemap map)
        {
            if (!TreemapsToRefresh.Contains(map))
            {
                TreemapsToRefresh.Add(map);

                // As with charts, driven comment frames are queued only when the treemap is newly
                // added.
                RefreshDrivenCommentFrame(map);

                return true;
            }

            return false;
        }

        ///<summary>
        ///Marks a BusinessChart for a refresh
        ///</summary>
        ///<param name="chart">The BusinessChart to refresh</param>
        public void RefreshBusinessChart(BusinessChart chart)
        {
            TryAddBusinessChartToRefresh(chart);
        }

        protected virtual bool TryAddBusinessChartToRefresh(BusinessChart chart)
        {
            if (!BusinessChartsToRefresh.Contains(chart))
            {
                BusinessChartsToRefresh.Add(chart);

                RefreshDrivenCommentFrame(chart);

                return true;
            }

            return false;
        }

        ///<summary>
        ///Marks a Repeater for a refresh
        ///</summary>
        ///<param name="rep">The Repeater to refresh</param>
        public void RefreshRepeater(Repeater rep)
        {
            TryAddRepeaterToRefresh(rep, true);
        }
        #endregion
    }
}
