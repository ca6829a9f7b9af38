using System;
using System.Linq;
using System.Data;
using System.Drawing;
using System.Collections.Generic;


using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.View
{
    /// <summary>
    /// Provides serialisation support for grids in TalmeVio. This class is shared by the Excel and Web applications.
    /// </summary>
    public abstract partial class GridSerialiser : SerialiserBase
    {
        #region Methods

        /// <summary>
        /// Find the tuple indexes at which the predicate holds for the member of every dimension.
        /// </summary>
        /// <param name="infos">Members per dimension.</param>
        /// <param name="indexes">Matching tuple indexes.</param>
        /// <param name="predicate">Test applied to each member.</param>
        private void FindIndexesWhereAll(List<MemberInfoList> infos, out List<int> indexes,
                                         Predicate<MemberInfo> predicate)
        {
            // Every dimension list is assumed to hold the same number of tuples, so the first
            // list's count sets the tuple range. A null or empty first list gives an empty result
            // rather than null.
            indexes = new List<int>();
            if (infos == null || infos.Count == 0 || infos[0] == null || infos[0].Count == 0)
                return;

            for (int j = 0; j < infos[0].Count; j++)
            {
                bool bMatch = true;

                // A tuple is kept only when every dimension's member passes. The loop stops at the
                // first member that fails.
                for (int i = 0; i < infos.Count; i++)
                {
                    if (! predicate(infos[i][j]))
                    {
                        bMatch = false;
                        break;
                    }
                }

                if (bMatch)
                {
                    indexes.Add(j);
                }
            }
        }


        private void FormatHoldCells(GridSliceHighlight highlight)
        {
            if (grid.EmptyCellset || !DatabaseCapabilities.Enabled(dataEngine, grid.Report.Connection, DatabaseCapabilities.Capabilities.SupportsHoldCellDisplay))
                return;

            Point origin = grid.GetDataOrigin();
            List<Point> points = new List<Point>();

            // With nothing on columns there are no data columns, so nothing is formatted.
            int cols = grid.MembersOnColumns.Count == 0 ? 0 : grid.MembersOnColumns[0].Count;
            // A grid with no row dimensions still has a single data row, so the row count is 1
            // rather than 0.
            int rows = grid.NoRowDimensions ? 1 : grid.MembersOnRows[0].Count;

            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    var pt = new Point(col + origin.X, row + origin.Y);
                    CellInfo cellInfo;

                    // Cells missing from the cell grid are skipped, so only cells already written
                    // with the Hold flag get the format.
                    if (sheet.CellGrid.TryGetValue(pt, out cellInfo))
                        if ((cellInfo.Flags & TalmeVio.Model.CellInfo.InfoFlags.IsHold) == TalmeVio.Model.CellInfo.InfoFlags.IsHold)
                            points.Add(pt);
                }
            }

            if (points.Count > 0)
            {
                OnFormatRangeBegin();
                // Adjacent points are merged into rectangles so the format is applied in a few
                // blocks rather than cell by cell.
                var rectangles = Range.RectanglesFromPoints(points).ToList();
                FormatRange(rectangles, highlight.DataFormat);
                OnFormatRangeEnd();
            }
        }

        private void FormatLeafCells(GridSliceHighlight highlight, bool fmtLeaf)
        {
            if (grid.EmptyCellset)
                return;

            List<int> vertLeaves;
            List<int> horizLeaves;

            FindLeafIndexes(grid.MembersOnColumns, out vertLeaves);
            FindLeafIndexes(grid.MembersOnRows, out horizLeaves);

            // The column leaf indexes are tested against the column loop index, and the row leaf
            // indexes against the row index, despite the set names.
            var hSet = new HashSet<int>(vertLeaves);
            var vSet = new HashSet<int>(horizLeaves);

            int cols = grid.MembersOnColumns.Count == 0 ? 0 : grid.MembersOnColumns[0].Count;
            int rows = grid.NoRowDimensions ? 1 : grid.MembersOnRows[0].Count;

            Point origin = grid.GetDataOrigin();
            var points = new List<Point>();

            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    // When fmtLeaf is true this picks cells that are a leaf on both axes. When it
                    // is false it picks every other cell, including cells that are a leaf on only
                    // one axis.
                    if ((hSet.Contains(col) && vSet.Contains(row)) == fmtLeaf)
                    {
                        Point pt = new Point(col + origin.X, row + origin.Y);
                        points.Add(pt);
                    }
                }
            }
            if (points.Count > 0)
            {
                OnFormatRangeBegin();
                var rectangles = Range.RectanglesFromPoints(points).ToList();
                FormatRange(rectangles, highlight.DataFormat);
                OnFormatRangeEnd();
            }
        }

        /// <summary>
        /// Match on MemberSelections the same way Excel highlighting is applied - first if all match then apply to all
        /// </summary>
        /// <param name="oHighlight">Highlight to apply</param>
        /// <param name="DimensionListUniqueNames">Unique names of the dimensions to check against</param>
        /// <returns>True if all highlights match a member selection</returns>
        private bool IsMatchOnFilters(GridSliceHighlight oHighlight, string[] DimensionListUniqueNames)
        {
            bool result = true;

            // Each dimension name is paired by position with the highlight's MemberList, so both
            // must be in the same order. With no dimensions the loop never runs and the result is
            // true.
            for (int i = 0; i < DimensionListUniqueNames.Length; ++i)
            {
                Dimension dim = grid.Report.FindDimension(DimensionListUniqueNames[i]);
                string hlMemberName = oHighlight.MemberList[i];

                // Any dimension not on the filter axis stops the match.
                if (dim.Dimensions.Axis.ID != Axes.Filters)
                {
                    result = false;
                    break;
                }

                string oMSMember;
                if (dim.MemberSelections.Count == 0)
                {
                    // The highlight may name a member by unique name or by caption, so the default
                    // member is compared in the same form.
                    if (IsUniqueName(hlMemberName))
                        oMSMember = dim.DefaultMember;
                    else
                        oMSMember = dataEngine.GetMemberProp(conn, dim.DefaultMember, "MEMBER_CAPTION");
                }
                else if (dim.MemberSelections.Count == 1 
                    && dim.MemberSelections[0].SelectionType == MemberSelectionType.Include)
                {
                    var selectionItem = dim.MemberSelections[0].Item;

                    if (selectionItem is CustomSelectionItem)
                    {
                        ICollection<string> members = (selectionItem as CustomSelectionItem).GetMembers();
                        
                        // A custom selection only matches when it resolves to exactly one member.
                        if (members.Count == 1)
                        {
                            oMSMember = members.First();
                        }
                        else
                        {
                            result = false;
                            break;                        
                        }
                    }
                    else if (IsUniqueName(hlMemberName))
                        oMSMember = ((OlapObject)selectionItem).UniqueName;
                    else
                        oMSMember = ((OlapObject)selectionItem).Caption;
                }
                else
                {
                    result = false;
                    break;
                }

                var comparer = GetTextComparer(hlMemberName);
                if (!comparer(oMSMember))
                {
                    result = false;
                    break;
                }
            }
            return result;
        }


        /// <summary>
        /// Format any member highlights.
        /// </summary>
        /// <param name="oColStart">Grid location where the column slices start.</param>
        /// <param name="oRowStart">Grid location where the row slices start.</param>
        /// <param name="oDataRect">Data area of the grid.</param>
        /// <param name="oHighlight">Highlight to apply.</param>
        private void FormatSlicePositions(Point oColStart, Point oRowStart, Rectangle oDataRect,
            GridSliceHighlight oHighlight, List<int> ColSlices, List<int> RowSlices,
            bool blnDimsOnCols, bool blnDimsOnRows, Axes dimAxis, int nDimPos, bool formatData)
        {
            // we can get a Member nor subtotal format or a data format for this match
            if (oHighlight.MemberFormat != null)
            {
                // Member formatting on rows and on columns is grouped into one format batch.
                OnFormatRangeBegin();

                if (blnDimsOnRows)
                {
                    if (dimAxis == Axes.Rows && RowSlices != null && RowSlices.Count > 0 && !grid.HideRowMembers)
                    {
                        var oMemberArea = grid.GetDimensionMemberArea(TalmeVio.Data.ReportDefinition.Axes.Rows, nDimPos);
                        var oMemberPropsArea = grid.GetDimensionMemberPropsArea(TalmeVio.Data.ReportDefinition.Axes.Rows, nDimPos);

                        foreach (int nRow in RowSlices)
                        {
                            // The member cell sits in the dimension's member column, on the data
                            // row given by the slice offset from the row start.
                            Point pntMemberCell = new Point(oMemberArea.X, oRowStart.Y + nRow);
                            FormatRange(pntMemberCell, oHighlight.MemberFormat, oHighlight.MemberConditionalFormatRange);

                            if (oMemberPropsArea.Width > 0)
                            {
                                // Member Properties are on this row also - apply same formatting
                                Rectangle oBlock = new Rectangle(oMemberPropsArea.X, oRowStart.Y + nRow, oMemberPropsArea.Width, 1);
                                FormatRange(oBlock, oHighlight.MemberFormat, oHighlight.MemberConditionalFormatRange);
                            }
                        }
                    }
                }
                if (blnDimsOnCols)
                {
                    if (dimAxis == Axes.Columns && ColSlices != null && ColSlices.Count > 0 && !grid.HideColumnMembers)
                    {
                        var oMemberArea = grid.GetDimensionMemberArea(TalmeVio.Data.ReportDefinition.Axes.Columns, nDimPos);
                        var oMemberPropsArea = grid.GetDimensionMemberPropsArea(TalmeVio.Data.ReportDefinition.Axes.Columns, nDimPos);

                        foreach (int nCol in ColSlices)
                        {
                            Point pntMemberCell = new Point(oColStart.X + nCol, oMemberArea.Y);
                            FormatRange(pntMemberCell, oHighlight.MemberFormat, oHighlight.MemberConditionalFormatRange);

                            if (oMemberPropsArea.Height > 0)
                            {
                                // Member Properties on this column also - apply same formatting
                                Rectangle oBlock = new Rectangle(oColStart.X + nCol, oMemberPropsArea.Y, 1, oMemberPropsArea.Height);
                                FormatRange(oBlock, oHighlight.MemberFormat, oHighlight.MemberConditionalFormatRange);
                            }
                        }
                    }
                }

                OnFormatRangeEnd();
            }

            // The row slice loop below has no null check, so RowSlices must be set whenever
            // dimensions are on rows and data is formatted.
            if (formatData && oHighlight.DataFormat != null)
            {
                // apply data format now, to all cell on slice position
                if (blnDimsOnRows)
                {
                    foreach (int nRow in RowSlices)
                    {
                        // Each row slice opens and closes its own format batch.
                        OnFormatRangeBegin();

                        // Without column dimensions the whole data row is formatted. With them,
                        // only the cells where a row slice meets a column slice are formatted.
                        if (blnDimsOnCols == false)
                        {
                            Rectangle oRect = new Rectangle(oDataRect.X, nRow + oRowStart.Y, oDataRect.Width, 1);
                            //this formats the the selected cell
                            FormatRange(oRect, oHighlight.DataFormat, oHighlight.DataConditionalFormatRange, oHighlight.Comment);
                        }
                        else
                        {
                            foreach (int nCol in ColSlices)
                            {
                                Point pntData = new Point(oDataRect.X + nCol, nRow + oRowStart.Y);
                                //this formats the the selected cell
                                FormatRange(pntData, oHighlight.DataFormat, oHighlight.DataConditionalFormatRange, oHighlight.Comment);
                            }
                        }

                        OnFormatRangeEnd();
                    }
                }
                else if (blnDimsOnCols)
                {
                    OnFormatRangeBegin();

                    foreach (int nCol in ColSlices)
                    {
                        Rectangle oRect = new Rectangle(oDataRect.X + nCol, oDataRect.Y, 1, oDataRect.Height);
                        //this formats the the selected cell
                        FormatRange(oRect, oHighlight.DataFormat, oHighlight.DataConditionalFormatRange, oHighlight.Comment);
                    }

                    OnFormatRangeEnd();
                }
            }
        }

        /// <summary>
        /// Formats the members in the given Axis using MemberInfo
        /// </summary>
        private void FormatMembersByMemberInfo(Axes Axis, CellFormat oFormat)
        {
            if (oFormat == null)
                return;

            OnFormatRangeBegin();

            Rectangle region = Rectangle.Empty;

            // The sentinel cannot equal a real cell, so the first member always starts a new
            // region.
            Point prevMem = new Point(Int32.MinValue, Int32.MinValue);

            // Member cells run along the axis. On columns the next cell to the right extends the
            // region, and on rows the cell below does.
            int nColExtra = Axis == TalmeVio.Data.ReportDefinition.Axes.Columns ? 1 : 0;
            int nRowExtra = Axis != TalmeVio.Data.ReportDefinition.Axes.Columns ? 1 : 0;

            //Need to ensure that slices are formated once, even when on row & column (multiple edges)
            foreach (Point pnt in grid.FindMemberCells(Axis, 
                                                      (TalmeVio.Data.MemberInfo mem) => (mem.DisplayInfo & HighlightMask) == HighlightFlags))
            {
                // A point equal to the expected next cell is joined onto the current region. For
                // example, on columns, (3,5) then (4,5) become one region two cells wide.
                if (pnt == prevMem)
                {
                    region.Width += nColExtra;
                    region.Height += nRowExtra;
                }
                else
                {
                    // Rectangle.Empty marks that no region exists yet. Every real region is at
                    // least 1 by 1, so it is never mistaken for empty.
                    if (region != Rectangle.Empty)
                        FormatRange(region, oFormat);

                    region = new Rectangle(pnt, new Size(1, 1));
                }
                // This stores the cell that would continue the current run, not the cell just
                // seen.
                prevMem = new Point(pnt.X + nColExtra, pnt.Y + nRowExtra);
            }
            if (region != Rectangle.Empty)
                FormatRange(region, oFormat);

            OnFormatRangeEnd();
        }

        /// <summary>
        /// FilterWritable is null when writeback is off or nothing is highlighted. Otherwise it
        /// holds one entry per filter dimension, in filter axis order.
        /// </summary>
        private void CheckWritebackIndicators(out bool[] FilterWritable)
        {
            m_WritebackIndicatorsOnMembers = false;
            m_WritebackIndicatorsOnData = false;
            m_WritebackCellTypeOnData = false;

            bool bWriteback = grid.WritebackOptions.AllowWriteback && (grid.WritebackOptions.HighlightMembers || grid.WritebackOptions.HighlightData);
            if (!bWriteback)
            {
                FilterWritable = null;
                return;
            }

            dataEngine.GetCubeProp(grid.Report.Connection, "CUBE_NAME");

            if (grid.WritebackOptions.AllowWriteback && grid.WritebackOptions.HighlightMembers)
                m_WritebackIndicatorsOnMembers = true;
            DimensionCollection rdm = grid.Report.Axes[Axes.Filters].Dimensions;

            // Only consider the filters dimensions if at least one hierarchy is not all attribute
            // In 3.1 TalmeVio will not allow writing on all attribute cubes, this will place indicators that are on all attribute hierarchies
            // giving the user a false view of the data
            bool overallBlnFilterWriteable = true;
            FilterWritable = new bool[rdm.Count];

            for (var i = 0; i < rdm.Count; ++i)
            {
                var dimInfo = rdm[i];
                // Hierarchies that fail this check are treated as writable below, so they never
                // block writeback.
                var blnFilterWriteable = CheckHierarchyForWrites(dimInfo);

                if (blnFilterWriteable)
                {
                    // find out "all" member for dimensions
                    if (dimInfo.MemberSelections.Count == 0)
                        blnFilterWriteable = dataEngine.IsMemberWriteable(grid.Report.Connection, dimInfo.DefaultMember);
                    else if (dimInfo.MemberSelections.Count == 1)
                    {
                        var memberSelection = dimInfo.MemberSelections[0];
                        // Only a Member selection supplies a unique name directly. A custom
                        // selection has to resolve to a single member first.
                        var uniqueName = memberSelection.Item is Member ? (memberSelection.Item as Member).UniqueName
                                                                        : null;

                        if (memberSelection.Item is CustomSelectionItem)
                        {
                            try
                            {
                                var members = (memberSelection.Item as CustomSelectionItem).GetMembers();

                                if (members.Count == 1)
                                {
                                    uniqueName = dataEngine.ValidateCaption(grid.Report.Connection, dimInfo.UniqueName, members[0], grid.Report.CustomSelectionItemMemberMode);
                                }
                            }
                            catch (Exception e)
                            {
                                // A custom selection that cannot be resolved leaves the unique
                                // name null, which marks the filter as not writable instead of
                                // ending serialisation.
                                _logger.Error(e, "Error getting CustomSelectionItem uniquename for dimension {0}", dimInfo.UniqueName);
                                uniqueName = null;
                            }
                        }

                        // Only a single include selection can be checked. Exclude selections count
                        // as not writable.
                        if (uniqueName != null
                            && memberSelection.SelectionType == TalmeVio.Data.ReportDefinition.MemberSelectionType.Include)
                        {                            
                            try
                            {
                                blnFilterWriteable = dataEngine.IsMemberWriteable(grid.Report.Connection, uniqueName);
                            }
                            catch (TalmeVio.Data.Access.MetadataException e)
                            {
                                // A metadata failure on one member marks that filter as not
                                // writable rather than failing the whole grid.
                                _logger.Error(e, "Error getting IsMemberWriteable for {un}", uniqueName);
                                blnFilterWriteable = false;
                            }
                        }
                        else
                        {
                            blnFilterWriteable = false;
                        }
                    }
                    else
                        blnFilterWriteable = false;
                }
                else
                    blnFilterWriteable = true;

                // A single non-writable filter turns off the data indicators. The per-filter flags
                // are still recorded.
                overallBlnFilterWriteable &= blnFilterWriteable;
                FilterWritable[i] = blnFilterWriteable;
            }

            // Measures are checked only when every filter passed, because any failure there
            // already turns off the data indicators.
            if (overallBlnFilterWriteable)
            {
                //Check Measures Writeback eligibility
                rdm = grid.Report.Axes[Axes.Values].Dimensions;
                foreach (var dimInfo in rdm)
                {
                    if (CheckHierarchyForWrites(dimInfo))
                    {
                        var blnFilterWriteable = dataEngine.IsMemberWriteable(grid.Report.Connection, dimInfo.DefaultMember);
                        overallBlnFilterWriteable &= blnFilterWriteable;
                    }
                }
            }

            // Member indicators depend only on the options. Data indicators and the data cell type
            // also need every filter and measure to be writable.
            if (overallBlnFilterWriteable && grid.WritebackOptions.AllowWriteback)
            {
                if (grid.WritebackOptions.AtLevel == WritebackAtLevel.Any)
                    m_WritebackCellTypeOnData = true;

                if (grid.WritebackOptions.HighlightData)
                    m_WritebackIndicatorsOnData = true;
            }
        }

        //attribute hiearchy checker
        private bool CheckHierarchyForWrites(Dimension dim)
        {

            //if the dimension is an Attribute dimension then it is only checked when it contains one hierarchy
            return !dim.IsAttribute || Convert.ToInt32(dataEngine.GetDimProp(conn, dim.DimensionUniqueName, "XL3_HIERARCHY_COUNT")) == 1;
        }

        /// <summary>
        /// Indicate what we are looking for.
        /// </summary>
        /// <remarks>
        /// Updates the report's cell properties member.
        /// </remarks>
        /// <returns></returns>
        private void PrepareProperties()
        {
            // How many properties have we added?  Needed to restore
            m_PropsAddedOnCells = 0;

            PrepareCellProperties();

            // The server resource is released by default and kept only for the cellset spread
            // method.
            grid.Report.RetainServerResource = false;

            if (grid.WritebackOptions.SpreadMethod == "TM1_CELLSET_SPREAD")
                grid.Report.RetainServerResource = true;
        }

        protected virtual void PrepareCellProperties()
        {
            // "VALUE" should always be added
            AddCellProperty("VALUE");

            // Add format info - only if not overridden
            if (ApplyGridFormat && book.GridFormats.GetCellFormat(GridFormatType.Data).NumberFormat == null)
                AddCellProperty("FORMAT_STRING");

            if (ApplyGridFormat && grid.ApplyCubeFormatting)
            {
                AddCellProperty("FORE_COLOR");
                AddCellProperty("BACK_COLOR");
                AddCellProperty("FONT_FLAGS");
                AddCellProperty("FONT_NAME");
                AddCellProperty("FONT_SIZE");
            }

            if (grid.WritebackOptions.AllowWriteback)
            {
                AddCellProperty("UPDATEABLE");
                if (DatabaseCapabilities.Enabled(dataEngine, grid.Report.Connection, DatabaseCapabilities.Capabilities.DataPicklist))
                    AddCellProperty("HASPICKLIST");
            }

            if (grid.ShowComments &&
                DatabaseCapabilities.Enabled(dataEngine, grid.Report.Connection, DatabaseCapabilities.Capabilities.DataComments))
                AddCellProperty("HASDATACOMMENTS");
        }

        /// <summary>
        /// Safely add property to grid report
        /// Only add if it doesn't exist
        /// </summary>
        /// <param name="prop">Requested Property</param>
        private void AddCellProperty(string prop)
        {
            // Properties that are already present are not counted, so the restore step removes
            // only what was added here.
            if (!grid.Report.CellProperties.Contains(prop))
            {
                grid.Report.CellProperties.Add(prop);
                ++m_PropsAddedOnCells;
            }
        }

        /// <summary>
        /// Indicate we are no longer looking for the properties.
        /// </summary>
        /// <remarks>
        /// Updates the report's cell properties.
        /// </remarks>
        private void RestoreProperties()
        {
            if (m_PropsAddedOnCells > 0)
                RestoreCellProperties();
        }

        /// <summary>
        /// Indicate we are no longer looking for the properties.
        /// </summary>
        /// <remarks>
        /// Updates the report's cell properties.
        /// </remarks>
        private void RestoreCellProperties()
        {
            // Removal works from the end, which assumes the added properties are still the last
            // entries and nothing was appended after them.
            for (int i = 0; i < m_PropsAddedOnCells; i++)
            {
                // This guards against removing more than the list holds if it was shortened in the
                // meantime.
                if (grid.Report.CellProperties.Count == 0)
                    break;

                grid.Report.CellProperties.RemoveAt(grid.Report.CellProperties.Count - 1);
            }
        }

        /// <summary>
        /// Serialise the grid onto the grids worksheet.
        /// </summary>
        /// <param name="cancelled">Did we cancel the serialisation?</param>
        /// <param name="formatinfo">Additional information for the format</param>
        /// <param name="shifting">Result of shifting cells</param>
        private void SerialiseToSpreadsheet(out bool cancelled, out Grid.FormatInformation formatinfo, out ShiftCellsResult shifting)
        {
            // This is declared outside the try so the finally block can dispose it even when the
            // query throws.
            AsymmetricDrillQueryReaderHandler assymetricDrillHandler = null;

            try
            {
                TalmeVio.View.Grids.GridSerialisationHandler handler = this.CreateSerialisationHandler();
                UpdateHandler(handler);

                // The default format string is cleared here and is not set again before the query
                // runs.
                handler.DefaultFormatString = null;
      
                // Compact layout info is cleared before the query so layout data from an earlier
                // run is not reused.
                grid.CompactLayoutInfo = null;

                Pager colPager;
                Pager rowPager;
                Pager pagerWithData;

                if (GetPagerInfo(out colPager, out rowPager, out pagerWithData))
                {
                    Cellset pagedCellset;

                    // The full query runs only when no enabled pager holds cached data. Otherwise
                    // the cached cellset is paged locally.
                    if (pagerWithData == null || !pagerWithData.HasCachedData)
                    {
                        pagedCellset = new Cellset();

                        // wrap in a handler that will get all pages
                        QueryReaderHandler execHandler = WrapHandler(pagedCellset, out assymetricDrillHandler);

                        // Prepare to run the query that gets everything
                        dataEngine.ExecuteQueryReader(grid.Report, execHandler);

                        // update the cache
                        if (colPager != null)
                            colPager.UpdateCache(pagedCellset);

                        // Both pagers get the same complete cellset, so each can page its own axis
                        // from it.
                        if (rowPager != null)
                            rowPager.UpdateCache(pagedCellset);

                        // This keeps the layout left on the grid by the full, unpaged query, so
                        // later pages can be cut from it without running the query again.
                        grid.OriginalCompactLayoutInfo = grid.CompactLayoutInfo;
                    }
                    else
                    {
                        // if we have a pager that is caching data we can skip executing the query
                        // and just use the cached data for paging
                        pagedCellset = pagerWithData.CachedCellset;

                        // A pager without its own cache is filled from the other pager's cached
                        // cellset.
                        if (colPager != null && !colPager.HasCachedData)
                            colPager.UpdateCache(pagedCellset);

                        if (rowPager != null && !rowPager.HasCachedData)
                            rowPager.UpdateCache(pagedCellset);
                    }

                    if (grid.Layout == MultidimensionalLayouts.OlapAsSSAS && grid.OriginalCompactLayoutInfo != null)
                    {
                        var newLayoutInfo = new Dictionary<Axes, CompactLayoutInformation>();
                        CompactLayoutInformation PageCompactInfo(Axes Axis, Pager pager)
                        {
                            if (pager != null && grid.OriginalCompactLayoutInfo.TryGetValue(Axis, out var origLayoutInfo))
                            {
                                // The tuple list is trimmed to the current page. For example,
                                // CurrentIndex 20 and PageSize 10 keep tuples 20 to 29. PageSize
                                // must have a value here, or .Value throws.
                                var newMemberToWriteByTuple = origLayoutInfo.MemberToWriteByTuple
                                                                            .Skip(pager.CurrentIndex)
                                                                            .Take(pager.PageSize.Value)
                                                                            .ToList();

                                return new CompactLayoutInformation
                                {
                                    LowestLevelByHierarchy = origLayoutInfo.LowestLevelByHierarchy,
                                    MemberToWriteByTuple = newMemberToWriteByTuple
                                };
                            }
                            // An axis without a pager or without stored layout gets no entry, so
                            // the new layout covers only the paged axes.
                            return null;
                        }
                        
                        var compactInfoByAxis = PageCompactInfo(Axes.Columns, colPager);
                        var compactInfoByRow = PageCompactInfo(Axes.Rows, rowPager);                            

                        if(compactInfoByAxis != null)
                            newLayoutInfo[Axes.Columns] = compactInfoByAxis;
                        if (compactInfoByRow != null)
                            newLayoutInfo[Axes.Rows] = compactInfoByRow;

                        grid.CompactLayoutInfo = newLayoutInfo;
                    }

                    // setup a paging handler that will page back through the cellset data locally
                    PagingQueryReaderHandler pagingHandler = new PagingQueryReaderHandler(handler);
                    // Either pager may be null here, because only one axis may be paging.
                    pagingHandler.Pagers.Add(Axes.Columns, (PagingBase)colPager);
                    pagingHandler.Pagers.Add(Axes.Rows, (PagingBase)rowPager);

                    // run through just the page we want
                    pagedCellset.ReadAll(pagingHandler);
                }
                else
                {
                    // wrap in assymetric drill if required
                    QueryReaderHandler execHandler = WrapHandler(handler, out assymetricDrillHandler);

                    // No paging, just a basic execution query
                    dataEngine.ExecuteQueryReader(grid.Report, execHandler);
                }

                cancelled = handler.Cancelled;
                formatinfo = handler.FormatInfo;
                shifting = handler.Shifting;
            }
            finally
            {
                // The asymmetric drill handler is created only when the grid is in asymmetric
                // drill mode, and it is disposed whether or not serialisation succeeds.
                if (assymetricDrillHandler != null)
                {
                    assymetricDrillHandler.Dispose();
                }
            }
        }

        // This deteremines if we need to serialise the cellset in several pages and combines them
        // into a single cellset for a given axis
        // I've added this a bit late in the process (due to the need to get all page data on the 
        // initial query) so it may need simplifying, a lot of options will be unused if running
        // a TM1 direct cellset because TM1 either directly supports paging or it is disabled
        private bool GetPagerInfo(out Pager colPager, out Pager rowPager, out Pager pagerWithData)
        {
            // IgnorePagers turns off paging on both axes.
            colPager = IgnorePagers ? null : book.FindPagerForReport(grid, Axes.Columns);
            rowPager = IgnorePagers ? null : book.FindPagerForReport(grid, Axes.Rows);

            // Not enabled - not paging at all
            if (colPager != null && !colPager.Enabled)
                colPager = null;

            if (rowPager != null && !rowPager.Enabled)
                rowPager = null;

            // If we're rendering to PDF images we don't want to serialise the whole
            // cube, so ignore the pager for this serialisation
            if (RenderType != Pager.PagerRenderTypes.None)
            {
                // A pager set to ignore the current render type is dropped, so that render runs
                // without paging on that axis.
                if (colPager != null && colPager.IgnorePagerOnRenderType.HasFlag(RenderType))
                    colPager = null;

                if (rowPager != null && rowPager.IgnorePagerOnRenderType.HasFlag(RenderType))
                    rowPager = null;
            }

            // When both pagers hold cached data, the column pager's cache is used.
            pagerWithData = (colPager != null && colPager.HasCachedData) ? colPager :
                            ((rowPager != null && rowPager.HasCachedData) ? rowPager : null);

            bool haveAnyPaging = colPager != null || rowPager != null;

            return haveAnyPaging;
        }


        private QueryReaderHandler WrapHandler(QueryReaderHandler handler,
            out AsymmetricDrillQueryReaderHandler asymetricHandler)
        {
            asymetricHandler = null;
            // The wrappers are applied inside out: client sorting is innermost, then compact
            // layout, and asymmetric drill is outermost, so it receives the query results first.
            QueryReaderHandler usingHandler = handler;

            // for cube tree views we need to sort using the client set
            if (grid.ClientSets.Count > 0)
            {
                var sortHandler = new TalmeVio.View.DataView.QueryClientSortingHandler(usingHandler, grid);
                sortHandler.Init(dataEngine, grid.Report.Connection);
                usingHandler = sortHandler;
            }

            // In compact layout, we need to wrap the handler with a special handler
            if (grid.Layout == MultidimensionalLayouts.OlapAsSSAS)
            {
                usingHandler = TalmeVio.View.Grids.CompactViewHandler.CreateAndInit(this.dataEngine, usingHandler, grid, book.LangID);
            }

            // In asymetric drill mode, we need to use a special handler
            if (grid.Report.DrillMode == DrillModes.Asymmetric)
            {
                IDataAccessor accessor = dataEngine.GetAccessor(grid.Report.Connection);
                // Only this wrapper is passed back, because it is the only one the caller must
                // dispose.
                asymetricHandler = AsymmetricDrillQueryReaderHandler.CreateAndInit(accessor, grid.Report, usingHandler);
                usingHandler = asymetricHandler;
            }

            return usingHandler;
        }

        #endregion

        #region Rebuild Grid

        /// <summary>
        /// Any characters we might want to cast away from drill members
        /// </summary>
        public string DrillBlankIndicator { get; set; }
        public string DrillPlusIndicator { get; set; }
        public string DrillMinusIndicator { get; set; }
        public int? MaxColumn { get; set; }

        public int? MaxRow { get; set; }

        /// <summary>
        /// update serialisation handler properties from this instance.
        /// </summary>
        /// <param name="handler"></param>
        private void UpdateHandler(TalmeVio.View.Grids.GridSerialisationHandler handler)
        {
            // Only values that have been set override the handler's own defaults.
            if(DrillBlankIndicator != null)
                handler.MemberFormatter.DrillBlankIndicator = DrillBlankIndicator;
            if (DrillPlusIndicator != null)
                handler.MemberFormatter.DrillPlusIndicator = DrillPlusIndicator;
            if (DrillMinusIndicator != null)
                handler.MemberFormatter.DrillMinusIndicator = DrillMinusIndicator;
            if(MaxColumn != null)
                handler.m_MaxColumns = (int)MaxColumn;
            if (MaxRow != null)
                handler.m_MaxRows = (int)MaxRow;
            // The hold mask is always copied, unlike the optional values above.
            handler.UpdateableHoldMask = UpdateableHoldMask;
        }

        /// <summary>
        /// Rebuild the in-memory object model of the members in the specified grid.
        /// </summary>
        public virtual void RebuildGrid()
        {
            RebuildGridMembers();
        }

        /// <summary>
        /// Rebuild the grid member information.
        /// </summary>
        private void RebuildGridMembers()
        {
            var gridHandler = new TalmeVio.View.Grids.GridMemberHandler(dataEngine, book, sheet, grid);
            dataEngine.ExecuteQueryReader(grid.Report, gridHandler);
        }
        #endregion

        protected void InsertGridTitle()
        {
            if (grid.UseTitle && !String.IsNullOrEmpty(grid.Title))
            {
                int x, y;

                switch (grid.TitlePosition)
                {
                    case Grid.TitlePositions.AboveFilters:
                        x = grid.Position.X;
                        y = grid.Position.Y;
                        break;
                    case Grid.TitlePositions.AboveData:
                        var pntDataOrigin = grid.GetReferenceOrigin();
                        x = pntDataOrigin.X;
                        // The title goes above the data origin by the gap between filters and
                        // data.
                        y = pntDataOrigin.Y - grid.GapBetweenFiltersAndData;
                        break;
                    default:
                        // Any title position not handled above is an error and stops
                        // serialisation.
                        throw new Exception("Unknown title position.");
                }

                // set the grid title cells
                var pntTitleCell = new Point(x, y);
                var objTitleSize = new Size(1, grid.TitleHeight);
                var rTitleRect = new Rectangle(pntTitleCell, objTitleSize);
                var cellCursor = sheet.Cells[pntTitleCell];
                var strTitle = ResolveTitle();

                if (strTitle == null)
                    cellCursor.Formula = null;
                else
                {
                    // A multi-line title is split on line feeds and any carriage returns are
                    // trimmed, so CRLF and LF text give the same lines.
                    var titleLines = strTitle.Split('\n').Select(s => s.Trim('\r'));

                    foreach (var line in titleLines)
                    {
                        cellCursor.Formula = line;
                        // Each further title line goes into the next cell down.
                        cellCursor = cellCursor.Offset(1, Directions.Vertical);
                    }
                }

                if (m_ApplyGridFormat)
                {
                    FormatRange(rTitleRect, book.GridFormats.GetCellFormatRange(GridFormatType.GridTitle));
                }
            }
        }

        /// <summary>
        /// This only checks that both braces occur somewhere in the title, not that they form a
        /// pair in order.
        /// </summary>
        public static bool TitleHasPlaceholders(Grid grid) => !String.IsNullOrEmpty(grid.Title) && grid.Title.Contains('{') && grid.Title.Contains('}');
    }
}
