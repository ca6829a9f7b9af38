/*
 * Applies one slice-highlight rule to the current grid's rendered sheet, plus a separate pass that
 * formats writeable data cells. FormatSliceHighlight first checks the rule's grid-name filter. It
 * then picks its targets either from a keyword in a single dimension entry, or by resolving the
 * entered hierarchies with GetHierarchyUniqueNames and building member predicates with
 * GetMemberFindPredicates. Those predicates drive the grid's slice search, and the positions found
 * are passed to FormatSlicePositions. Every FormatRange group is wrapped in an
 * OnFormatRangeBegin/OnFormatRangeEnd pair. All methods share the partial class's grid,
 * dataEngine, conn, sheet and book fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;

using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Mdx;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.View;
using static TalmeVio.Model.Grid;

namespace TalmeVio.View
{
    public abstract partial class GridSerialiser : SerialiserBase
    {
        /// <summary>
        /// The rectangle arguments are the sheet areas already laid out for filter members, column
        /// and row members (with their property columns) and data. oColStart and oRowStart are the
        /// sheet offsets that slice positions are relative to. Nothing is returned; the only effect
        /// is formatting written through the serialiser's range methods.
        /// </summary>
        private void FormatSliceHighlight(List<Rectangle> FilterMembers, List<Rectangle> ColumnMembers, List<Rectangle> ColumnPropMembers, List<Rectangle> RowMembers, List<Rectangle> RowPropMembers, Rectangle Data, Point oColStart, Point oRowStart, Rectangle oDataRect, GridSliceHighlight oHighlight)
        {
            // Dimension-targeted rules need one member entry for each dimension entry. Mismatched
            // non-empty lists, for example two dimensions and one member, set neither flag below,
            // so the rule is silently ignored.
            bool hasDimensionHighlights = oHighlight.DimensionList.Count > 0 && oHighlight.MemberList.Count > 0 && oHighlight.DimensionList.Count == oHighlight.MemberList.Count;
            // A rule with no dimension entries highlights the whole grid, regardless of its member
            // list.
            bool applieshToAllGridsOnTab = oHighlight.DimensionList.Count == 0;

            // With no grid name on the rule, the rule applies to every grid, so the default is
            // true.
            bool doHighlight = true;
            if (!string.IsNullOrEmpty(oHighlight.GridName))
            {
                bool isRegEx;
                string pattern = WildcardHelper.GetRegExWithEscapedSquareBrackets(oHighlight.GridName, out isRegEx);
                // A wildcard pattern becomes a case-insensitive regex, and a plain name is
                // compared case-insensitively via ToLower. In both cases a grid with an empty name
                // never matches a rule that names a grid.
                if (isRegEx)
                {
                    if (string.IsNullOrEmpty(this.grid.Name))
                        doHighlight = false;
                    else
                    {
                        var oRegEx = new System.Text.RegularExpressions.Regex(pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        doHighlight = oRegEx.IsMatch(this.grid.Name);
                    }
                }
                else
                    doHighlight = !string.IsNullOrEmpty(this.grid.Name) && this.grid.Name.ToLower() == oHighlight.GridName.ToLower();
            }

            if (doHighlight)
            {
                // From here the branches are tried in order, and most of them return as soon as
                // they have formatted their targets.
                if (hasDimensionHighlights)
                {
                    // Keyword forms are only recognised when exactly one dimension is entered.
                    // With several dimensions wantedDim is null, every keyword test fails, and
                    // control reaches the general hierarchy-matching branch at the end.
                    var wantedDim = oHighlight.DimensionList.Count == 1 ? oHighlight.DimensionList[0] : null;
                    if (wantedDim != null && wantedDim.Equals("TalmeVioCalculation", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // we call FormatSlicePositions once for each cell that the calculation title spans, and we can just pass in the parameters it would use to format them itself
                        foreach (var hierUnique in grid.Report.LinkedMembers.Where(i => IsCalcMemberInGrid(i, this.grid)).Select(i => ((OlapObject)i).UniqueName))
                        {
                            // The calculation keyword highlights the title cells of each client
                            // calculation that appears on an axis. Axis and depth come from where
                            // GetSlicesByGridColRow reports the title; if the title is on neither
                            // axis, firstDimensionPos stays -1 and that calculation is skipped.
                            Axes titleAxis = Axes.Unknown;
                            int firstDimensionPos = -1;

                            List<int> colptr, rowptr;
                            bool titleInRows, titleInColumns;
                            grid.GetSlicesByGridColRow(dataEngine, new[] { hierUnique }, out colptr, out rowptr, out titleInColumns, out titleInRows);
                            if (titleInColumns)
                            {
                                titleAxis = Axes.Columns;
                                // The title sits on the innermost dimension of its axis, so the
                                // position is the dimension count minus one. For example, three
                                // column dimensions give position 2.
                                firstDimensionPos = grid.ColumnDimensionCount - 1;
                            }
                            else if (titleInRows)
                            {
                                titleAxis = Axes.Rows;
                                firstDimensionPos = grid.RowDimensionCount - 1;
                            }
                            if (firstDimensionPos > -1)
                            {
                                // TFS1295327 This check is no longer relevant for client-calculated members, as both titleOnOuterDimension and etc are embedded in the title level/totals as descriptors, but it doesn't hurt to leave it 
                                var clientCalc = grid.Report.ClientCalculatedMembers[hierUnique] as ClientCalculatedMember;
                                if (clientCalc != null && clientCalc.TitleOnOuterDimension)
                                {
                                    // When the title spans the outer dimensions too, those
                                    // positions are formatted first with the last argument false.
                                    // The innermost position then follows with true.
                                    for (int i = 0; i < firstDimensionPos; i++)
                                        FormatSlicePositions(oColStart, oRowStart, oDataRect, oHighlight, colptr, rowptr, titleInColumns, titleInRows, titleAxis, i, false);
                                }
                                FormatSlicePositions(oColStart, oRowStart, oDataRect, oHighlight, colptr, rowptr, titleInColumns, titleInRows, titleAxis, firstDimensionPos, true);
                            }
                        }
                    }
                    else if (wantedDim != null && (wantedDim.Equals("Columns", StringComparison.CurrentCultureIgnoreCase) || wantedDim.StartsWith("Columns:", StringComparison.CurrentCultureIgnoreCase) || wantedDim.Equals("Rows", StringComparison.CurrentCultureIgnoreCase) || wantedDim.StartsWith("Rows:", StringComparison.CurrentCultureIgnoreCase)))
                    {
                        // Both the bare axis name and the "Columns:n"/"Rows:n" forms select an
                        // axis by prefix. Without a position, every dimension on that axis is
                        // highlighted in turn.
                        Axes dimAxis = wantedDim.StartsWith("Columns", StringComparison.CurrentCultureIgnoreCase) ? Axes.Columns : Axes.Rows;
                        var memsAxis = dimAxis == Axes.Columns ? this.grid.MembersOnColumns : this.grid.MembersOnRows;
                        if (memsAxis == null)
                            return;

                        // Positions after the colon are 1-based. "Rows:2" gives startPos 1 and
                        // endPos 2, so only the second row dimension is formatted, while "Rows:0"
                        // gives an empty range. A non-numeric suffix leaves the full range and
                        // passes -1 as the index.
                        int startPos = 0, endPos = memsAxis.Count;
                        // if they specified a position in the format, then filter to that
                        int splitpos = wantedDim.IndexOf(':');
                        int dimhighlightindex = -1;
                        if (splitpos != -1 && int.TryParse(wantedDim.Substring(splitpos + 1), out dimhighlightindex))
                        {
                            startPos = Math.Max(0, dimhighlightindex - 1);
                            endPos = dimhighlightindex;
                        }

                        for (int pos = startPos; pos < endPos; pos++)
                        {
                            // Guards a 1-based position larger than the number of dimensions on
                            // the axis.
                            if (pos >= memsAxis.Count)
                                break;
                            var us = new[] { memsAxis[pos].UniqueName };
                            List<int> colptr, rowptr;
                            bool historyInRows, historyInColumns;
                            // Each dimension on the axis is searched separately with the same
                            // member predicates. Each call formats at its own position, with the
                            // last argument true.
                            this.grid.GetSlicesByMember(this.dataEngine, us, GetMemberFindPredicates(oHighlight, dimAxis, dimhighlightindex), out colptr, out rowptr, out historyInRows, out historyInColumns);
                            FormatSlicePositions(oColStart, oRowStart, oDataRect, oHighlight, colptr, rowptr, historyInRows, historyInColumns, dimAxis, pos, true);
                        }
                        return;
                    }
                    else if (string.Equals(wantedDim, "TalmeVioOddRow", StringComparison.CurrentCultureIgnoreCase) ||
                             string.Equals(wantedDim, "TalmeVioEvenRow", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Alternate banding applies the member format to the row header areas and
                        // the data format to the data rectangle. bEven selects which rows of the
                        // band are formatted.
                        bool bEven = string.Equals(wantedDim, "TalmeVioEvenRow", StringComparison.CurrentCultureIgnoreCase);
                        FormatRangeAlternate(RowMembers.Union(RowPropMembers), oHighlight.MemberFormat, bEven, true);
                        FormatRangeAlternate(new[] { Data }, oHighlight.DataFormat, bEven, true);
                        return;
                    }
                    else if (string.Equals(wantedDim, "TalmeVioOddColumn", StringComparison.CurrentCultureIgnoreCase) ||
                             string.Equals(wantedDim, "TalmeVioEvenColumn", StringComparison.CurrentCultureIgnoreCase))
                    {
                        bool bEven = string.Equals(wantedDim, "TalmeVioEvenColumn", StringComparison.CurrentCultureIgnoreCase);
                        FormatRangeAlternate(ColumnMembers.Union(ColumnPropMembers), oHighlight.MemberFormat, bEven, false);
                        FormatRangeAlternate(new[] { Data }, oHighlight.DataFormat, bEven, false);
                        return;
                    }
                    else if (wantedDim == "*" && oHighlight.MemberList.Count == 1 && oHighlight.MemberList[0] == "*")
                    {
                        OnFormatRangeBegin();
                        FormatRange(ColumnMembers, oHighlight.MemberFormat, oHighlight.MemberConditionalFormatRange);
                        FormatRange(ColumnPropMembers, oHighlight.MemberFormat, oHighlight.MemberConditionalFormatRange);
                        FormatRange(RowMembers, oHighlight.MemberFormat, oHighlight.MemberConditionalFormatRange);
                        FormatRange(RowPropMembers, oHighlight.MemberFormat, oHighlight.MemberConditionalFormatRange);
                        OnFormatRangeEnd();
                        OnFormatRangeBegin();
                        FormatRange(oDataRect, oHighlight.DataFormat, oHighlight.DataConditionalFormatRange);
                        OnFormatRangeEnd();
                        return;
                    }
                    else if (string.Equals(wantedDim, "TalmeVioCellProperty", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // #10000 cell property highlights
                        switch (oHighlight.MemberList.FirstOrDefault().ToLower())
                        {
                            // The cell-property keyword is driven by the first member entry,
                            // compared case-insensitively. Any value other than hold, leaf or
                            // notleaf does nothing.
                            case "hold":
                                {
                                    FormatHoldCells(oHighlight);
                                    return;
                                }
                            case "leaf":
                            case "notleaf":
                                {
                                    // Both leaf keywords share FormatLeafCells, and the flag
                                    // chooses leaf cells or non-leaf cells.
                                    bool isLeaf = oHighlight.MemberList.FirstOrDefault().ToLower() == "leaf";
                                    FormatLeafCells(oHighlight, isLeaf);
                                    return;
                                }
                            default:
                                return;
                        }
                    }
					else
                    {
                        string[] memPropInfo;
                        // A null result means at least one entered name could not be resolved, and
                        // then the rule formats nothing.
                        string[] sliceHierarchyUniqueNames = GetHierarchyUniqueNames(oHighlight.DimensionList, out memPropInfo);
                        if (sliceHierarchyUniqueNames != null)
                        {
                            // format column members, row members, filter members, or data cells
                            bool force = false;
                            string[] prefilterUns;
                            string[] searchUns;
                            var hlProp = oHighlight;
                            var namesHighlight = oHighlight;
                            // hlProp carries the filter part of the rule and namesHighlight
                            // carries the axis part. Both start as the original rule and are only
                            // split into clones when the rule mixes filter and axis hierarchies.
                            if (IsIndexHighlight(sliceHierarchyUniqueNames, out Axes indexAxis))
                            {
                                // highlight is directed at an axis via the special dimension name COLUMNINDEXES/ROWINDEXES
                                // * the pre-filter is empty, as we will set force to true
                                // * the search dimension is the only one entered by the user
                                prefilterUns = new string[0];
                                searchUns = new[] { sliceHierarchyUniqueNames[0] };
                                force = true;
                            }
                            else
                            {
                                var preUnsHighlight = new List<string>();
                                var namesUnsHighlight = new List<string>();
                                var preMems = new List<string>();
                                var namesMems = new List<string>();

                                // Each entered hierarchy is sorted by the axis it currently sits
                                // on, keeping its member entry paired with it. A filter
                                // hierarchy's member goes into namesMems, and an axis hierarchy's
                                // member goes into preMems.
                                for (int i = 0; i < sliceHierarchyUniqueNames.Length; i++)
                                {
                                    var hierUn = sliceHierarchyUniqueNames[i];
                                    var memUn = oHighlight.MemberList[i];
                                    // Only the axis is needed here; the position within the axis
                                    // is discarded.
                                    grid.GetDimensionPosition(hierUn, out var fAxis, out var _);
                                    if (fAxis == Axes.Filters)
                                    {
                                        preUnsHighlight.Add(hierUn);
                                        namesMems.Add(memUn);
                                    }
                                    else if (fAxis == Axes.Columns || fAxis == Axes.Rows)
                                    {
                                        namesUnsHighlight.Add(hierUn);
                                        preMems.Add(memUn);
                                    }
                                    else
                                    {
                                        // don't display if it's on an invalid axis
                                        preUnsHighlight.Clear();
                                        namesUnsHighlight.Clear();
                                        break;
                                    }
                                }

                                // After an invalid axis both hierarchy arrays are empty, so
                                // neither the filter check nor the search below runs.
                                prefilterUns = preUnsHighlight.ToArray();
                                searchUns = namesUnsHighlight.ToArray();

                                // Clones are made so that the shared rule object keeps its
                                // original lists. hlProp keeps only the filter pairs, and
                                // namesHighlight keeps only the axis pairs, which keeps the later
                                // index-aligned lookups lined up.
                                if (preUnsHighlight.Count > 0 && namesUnsHighlight.Count > 0)
                                {
                                    hlProp = hlProp.Clone();
                                    hlProp.DimensionList.Clear();
                                    hlProp.DimensionList.AddRange(preUnsHighlight);
                                    hlProp.MemberList.Clear();
                                    hlProp.MemberList.AddRange(namesMems);

                                    namesHighlight = namesHighlight.Clone();
                                    namesHighlight.DimensionList.Clear();
                                    namesHighlight.DimensionList.AddRange(namesUnsHighlight);
                                    namesHighlight.MemberList.Clear();
                                    namesHighlight.MemberList.AddRange(preMems);
                                }
                            }

                            // filter position checking - need to check these so you don't format data points on filter slices that are not being highlighted. 
                            if (prefilterUns.Length > 0) 
                            {
                                // the User selection has caused the prefilter to include the top filters of the grid
                                bool isMatch = IsMatchOnFilters(hlProp, prefilterUns); 
                                // A filter-only rule that matches formats the data area alone, and
                                // only when a data format is set. A matching rule that also has
                                // axis hierarchies goes on to the search below.
                                if (isMatch)
                                {
                                    // just format the data area. The filter members don't directly require special treatment.
                                    if (searchUns.Length == 0 && hlProp.DataFormat != null)
                                    {
                                        OnFormatRangeBegin();
                                        FormatRange(Data, hlProp.DataFormat, hlProp.DataConditionalFormatRange);
                                        OnFormatRangeEnd();
                                    }
                                }
                                else
                                {
                                    // if the filters don't match then don't apply the highlighting at all
                                    searchUns = new string[0];
                                }
                            }

                            // further processing for the search filters
                            if (searchUns.Length > 0)
                            {
                                bool historyInRows = false;
                                bool historyInColumns = false;

                                List<int> colptr = null, rowptr = null;

                                // Index highlights bypass member matching entirely. The member
                                // entry is a comma-separated list of positions, for example
                                // "0,2,5", and each entry must parse as an integer.
                                if (force)
                                {
                                    // A column index list becomes colptr and a row index list
                                    // becomes rowptr. searchUns is replaced with the first
                                    // hierarchy on that axis so that the position lookup below
                                    // resolves to that axis.
                                    if (!StringExtensions.IsNullOrEmpty(namesHighlight.MemberList[0]))
                                    {
                                        historyInRows = indexAxis == Axes.Columns;
                                        historyInColumns = indexAxis == Axes.Rows;
                                        searchUns = new[] { this.grid.MembersOnAxis(indexAxis)[0].UniqueName };
                                        var indexList = namesHighlight.MemberList[0].Split(',').Select(int.Parse).ToList();
                                        if (historyInRows)
                                            colptr = indexList;
                                        else
                                            rowptr = indexList;
                                    }
                                }
                                else
                                {
                                    var memberFindPredicates = GetMemberFindPredicates(namesHighlight, searchUns, memPropInfo);
                                    this.grid.GetSlicesByMember(this.dataEngine, searchUns, memberFindPredicates, out colptr, out rowptr, out historyInRows, out historyInColumns);
                                }
                                // These flags are set only when the search located the slices on
                                // an axis. Otherwise nothing is formatted.
                                if (historyInColumns || historyInRows)
                                {
                                    // format based on the found positions
                                    var formatEntireHierarchy = this.FormatAllMembers(namesHighlight);
                                    bool first = true;
                                    // The first FormatSlicePositions call gets true and later
                                    // calls get false. This applies whether a subtotal rule walks
                                    // every dimension on the axis or each searched hierarchy is
                                    // formatted at its own position.
                                    if (formatEntireHierarchy)
                                    {
                                        // format every dimension on the axis of the first search dimension, the remainder with HonourLastSetting=false so they aren't obscured
                                        this.grid.GetDimensionPosition(searchUns.FirstOrDefault(), out var searchAxis, out _);
                                        if (searchAxis == Axes.Columns || searchAxis == Axes.Rows)
                                        {
                                            int dimCount = this.grid.MembersOnAxis(searchAxis).Count;
                                            for (int i = 0; i < dimCount; ++i)
                                            {
                                                FormatSlicePositions(oColStart, oRowStart, oDataRect, namesHighlight, colptr, rowptr, historyInRows, historyInColumns, searchAxis, i, first);
                                                first = false;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A searched hierarchy with no position on the grid, or
                                        // one on the filter axis, is skipped here.
                                        for (int i = 0; i < searchUns.Length; i++)
                                        {
                                            this.grid.GetDimensionPosition(searchUns[i], out var searchAxis, out int searchPos);
                                            if (searchPos > -1)
                                            {
                                                if (searchAxis == Axes.Columns || searchAxis == Axes.Rows)
                                                {
                                                    FormatSlicePositions(oColStart, oRowStart, oDataRect, namesHighlight, colptr, rowptr, historyInRows, historyInColumns, searchAxis, searchPos, first);
                                                    first = false;
                                                }
                                            }
                                        }
                                    }

                                    // Runs only when a member format range exists and rows were
                                    // found. It is therefore skipped for column-only results,
                                    // where rowptr stays null.
                                    if (grid.UseFormatSheetRowHeights && namesHighlight.MemberFormatRange != null && rowptr != null)
                                    {
                                        // set the new row height of the data rows with the new withdth from the format sheet.
                                        // we need to do this because the data range refers to the width of the data column to the right of the member titles
                                        // and not the actual cell in the format sheet, because it was convenient to overload the starting cell for many formats.
                                        foreach (int rw in rowptr)
                                        {
                                            // Each one-row rectangle spans the data width at the
                                            // found row, offset by the row start, and the height
                                            // from the format sheet is copied onto it.
                                            Rectangle oRectRow = new Rectangle(oDataRect.X, rw + oRowStart.Y, oDataRect.Width, 1);
                                            var oRangeRow = sheet.RangeFromRectangle(oRectRow);
                                            FormatRowHeights(oRangeRow, namesHighlight.MemberFormatRange);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else if (applieshToAllGridsOnTab)
                {
                    // highlight filter, columns, rows, and data, if applicable
                    OnFormatRangeBegin();
                    // Whole-grid rules format header areas in one group and data in a second
                    // group. Column and row header areas are skipped when those members are
                    // hidden, and property columns get no conditional range.
                    this.FormatRange(FilterMembers, oHighlight.MemberFormat, oHighlight.MemberConditionalFormatRange);
                    // only format the column members when the grid isn't hiding input columns
                    if (!grid.HideColumnMembers)
                    {
                        FormatRange(ColumnMembers, oHighlight.MemberFormat, oHighlight.MemberConditionalFormatRange);
                        // Property member areas receive only the plain member format, without the
                        // conditional format range.
                        FormatRange(ColumnPropMembers, oHighlight.MemberFormat);
                    }
                    // only format the row members when the grid isn't hiding input rows
                    if (!grid.HideRowMembers)
                    {
                        FormatRange(RowMembers, oHighlight.MemberFormat, oHighlight.MemberConditionalFormatRange);
                        FormatRange(RowPropMembers, oHighlight.MemberFormat);
                    }
                    OnFormatRangeEnd();

                    OnFormatRangeBegin();
                    FormatRange(Data, oHighlight.DataFormat, oHighlight.DataConditionalFormatRange);
                    OnFormatRangeEnd();
                }
            }
        }

        /// <summary>
        /// True only for a client-calculated member whose unique name occurs in any member list on
        /// the column or row axis. A null axis counts as no match.
        /// </summary>
        private static bool IsCalcMemberInGrid(ILinkedMember member, Grid grid)
        {
            // A client calculation whose unique name is one of the members shown on either axis.
            return member is ClientCalculatedMember && new[] { grid.MembersOnColumns, grid.MembersOnRows }
                .Any(axis => axis != null && axis.Any(list => list.Any(m => m.UniqueName == member.UniqueName)));
        }

        /// <summary>
        /// Recognises the two special axis-index names, and only when exactly one name is entered.
        /// The axis output is Unknown whenever the method returns false.
        /// </summary>
        private bool IsIndexHighlight(IList<string> enteredHierarchyNames, out Axes axis)
        {
            if (enteredHierarchyNames.Count == 1)
            {
                if (enteredHierarchyNames[0] == GridSerialiser.ColumnIndexHighlight || enteredHierarchyNames[0] == GridSerialiser.RowIndexHighlight)
                {
                    axis = enteredHierarchyNames[0] == GridSerialiser.ColumnIndexHighlight ? Axes.Columns : Axes.Rows;
                    return true;
                }
            }
            axis = Axes.Unknown;
            return false;
        }

        /// <summary>
        /// Find unique names for the given explicit hierarchy names.
        /// </summary>
        /// <param name="enteredHierarchyNames">Hierarchy unique name, level unique name, or level caption</param>
        /// <returns>Hierarch unique names in the cubue, or null if one of the hierarchies is not present.</returns>
        private string[] GetHierarchyUniqueNames(List<string> enteredHierarchyNames, out string[] memPropInfo)
        {
            // An index highlight is returned unchanged, with no property information, because it
            // names an axis rather than a hierarchy.
            if (IsIndexHighlight(enteredHierarchyNames, out Axes _))
            {
                memPropInfo = null;
                return new[] { enteredHierarchyNames[0] };
            }

            // Both arrays are index-aligned with the entered names. memPropInfo is filled only for
            // names that resolve through a member property, and stays null for dimension matches.
            Dimension d = null;
            string[] result = new string[enteredHierarchyNames.Count];
            memPropInfo = new string[enteredHierarchyNames.Count];
            for (int i = 0; i < result.Length; ++i)
            {
                var enteredName = enteredHierarchyNames[i];
                // Lookup order: dimension unique name, then dimension caption ignoring case, then
                // member-property forms. A name matching none of them leaves its slot null.
                if (grid.Report.TryFindDimension(enteredName, out d)
                    || grid.Report.TryFindDimension(dim => dim.Caption.Equals(enteredName, StringComparison.CurrentCultureIgnoreCase), out d))
                {
                    result[i] = d?.UniqueName;
                }
                else if (IsUniqueName(enteredName))
                {
                    try
                    {
                        // A member-property unique name resolves to the hierarchy that owns the
                        // property, and the entered name is kept so that its value can be read
                        // from each member's properties later.
                        var props = dataEngine.GetMemberPropertyProps(grid.Report.Connection, enteredName);
                        result[i] = props["HIERARCHY_UNIQUE_NAME"];
                        memPropInfo[i] = enteredName;
                    }
                    catch (MetadataException)
                    {
                        // When the property lookup raises a metadata error, a name ending in a
                        // system property suffix is split off. The remainder is looked up as a
                        // member to find its hierarchy.
                        string sysProp = MemberProperty.SystemProperties.FirstOrDefault(p => enteredName.EndsWith($".[{p}]"));
                        if (sysProp != null)
                        {
                            // Removes exactly the ".[property]" suffix, so the remainder must be a
                            // member unique name.
                            string memberUniqueName = enteredName.Substring(0, enteredName.Length - $".[{sysProp}]".Length);
                            var memprops = dataEngine.GetHierProps(grid.Report.Connection, memberUniqueName);
                            if (memprops != null)
                            {
                                result[i] = memprops["HIERARCHY_UNIQUE_NAME"];
                                memPropInfo[i] = enteredName;
                            }
                        }
                        else if (DatabaseCapabilities.Enabled(dataEngine, conn, DatabaseCapabilities.Capabilities.MemberPropertiesByHierarchy) && MdxParser.TryParseUniqueNameParts(enteredName, out var parts, checkBrackets: false) && parts.Length == 3)
                        {
                            // we have an MDX-style property, e.g. [Cat].[Product].[Category].[Property First Char]
                            try
                            {
                                // For a three-part name, the first two parts form the hierarchy
                                // unique name and the third part is the property caption. The
                                // caption is matched case-insensitively against the hierarchy's
                                // member properties.
                                var hierarchyUniqueName = parts.Take(2).Join(".");
                                var propCap = MdxParser.UnescapeNamePart(parts[2]);
                                var props = dataEngine.GetMemberPropertiesByHierarchy(grid.Report.Connection, hierarchyUniqueName)
                                    .FirstOrDefault(p => string.Equals(p["PROPERTY_CAPTION"], propCap, StringComparison.CurrentCultureIgnoreCase));
                                if (props != null)
                                {
                                    result[i] = props["HIERARCHY_UNIQUE_NAME"];
                                    memPropInfo[i] = dataEngine.FixAttributeName(grid.Report.Connection, props["PROPERTY_NAME"], hierarchyUniqueName);
                                }
                            }
                            catch (MetadataException)
                            {
                                // Parsing didn't result in a member property - fair enough
                            }
                        }
                    }
                }
            }

            // All entered names must resolve. A single unresolved name makes the whole rule
            // unusable, and null is returned instead of a partial array.
            if (!result.Any(x => x == null))
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// Detects the subtotal level keyword in the first member entry. That keyword makes the
        /// caller format every dimension on the search axis instead of only the searched
        /// hierarchies.
        /// </summary>
        private bool FormatAllMembers(GridSliceHighlight oHighlight)
        {
            bool formatEntireHierarchy = oHighlight.MemberList.FirstOrDefault() == LevelHighlightingPrefix + "SUBTOTAL";
            return formatEntireHierarchy;
        }

        /// <summary>
        /// Defers to the data engine for the current connection, so the answer depends on that
        /// engine's notion of a member unique name.
        /// </summary>
        private bool IsUniqueName(string str)
        {
            return dataEngine.IsMemberUniqueName(conn, str);
        }

        /// <summary>
        /// Builds the text test for one member entry. A wildcard pattern becomes a case-insensitive
        /// regex that rejects null text. A member unique name must match exactly and
        /// case-sensitively, and any other text is compared ignoring case.
        /// </summary>
        private Predicate<string> GetTextComparer(string mem)
        {
            bool isRegEx;
            string pattern = WildcardHelper.GetRegExWithEscapedSquareBrackets(mem, out isRegEx);
            if (isRegEx)
            {
                // The regex is built once here and captured, so each returned predicate reuses it.
                var oRegEx = new Regex(pattern, RegexOptions.IgnoreCase);
                return delegate (string txt) { return txt != null && oRegEx.IsMatch(txt); };
            }
            else if (IsUniqueName(mem))
                return delegate (string txt) { return txt == mem; };
            else
                return delegate (string txt) { return string.Equals(txt, mem, StringComparison.CurrentCultureIgnoreCase); };
        }

        /// <summary>
        /// The axis form, used with the "Columns"/"Rows" keywords, has no resolved hierarchy names.
        /// Subtotal rules get no subtotal predicate there, and tag and chart lookups search by
        /// axis.
        /// </summary>
        private List<Predicate<MemberInfo>> GetMemberFindPredicates(GridSliceHighlight oHighlight, Axes axis, int dimIndex)
            => GetMemberFindPredicates(oHighlight, null, null, axis, dimIndex);
        private List<Predicate<MemberInfo>> GetMemberFindPredicates(GridSliceHighlight oHighlight, string[] sliceHierarchyUniqueNames, string[] memPropInfo)
            => GetMemberFindPredicates(oHighlight, sliceHierarchyUniqueNames, memPropInfo, Axes.Unknown, -1);

        /// <summary>
        /// Returns one predicate per member entry, in member-list order, so the caller can pair
        /// predicates with hierarchies by index. Keyword prefixes are tested in a fixed order, and
        /// the first match decides the predicate.
        /// </summary>
        private List<Predicate<MemberInfo>> GetMemberFindPredicates(GridSliceHighlight oHighlight, 
            string[] sliceHierarchyUniqueNames, string[] memPropInfo, Axes axis, int dimIndex)
        {
            // The loop bound is the member count, while DimensionList and the hierarchy arrays are
            // indexed by the same j. The callers supply lists of equal length.
            var result = new List<Predicate<MemberInfo>>();
            for (int j = 0; j < oHighlight.MemberList.Count; j++)
            {
                var dimUn = oHighlight.DimensionList[j];
                string hierUn = sliceHierarchyUniqueNames?[j];
                var memUn = oHighlight.MemberList[j];

                // build up predicates
                var lvlno = -1;
                // Level entries are the level prefix followed by a number. Keywords such as LEAF
                // fail the integer parse here and are handled by the later tests.
                bool bLvl = !String.IsNullOrEmpty(memUn) && memUn.StartsWith(LevelHighlightingPrefix, StringComparison.Ordinal)
                         && Int32.TryParse(memUn.Substring(LevelHighlightingPrefix.Length), out lvlno);
                bool bLeaf = memUn == LevelHighlightingPrefix + "LEAF";
                bool bNotLeaf = memUn == LevelHighlightingPrefix + "NOTLEAF";
                bool bSubtotal = memUn == LevelHighlightingPrefix + "SUBTOTAL";
                bool bTag = !memUn.IsNullOrEmpty() && memUn.StartsWith(TagHighlightPrefix);

                if (bLvl)
                {
                    // Entered levels are 1-based and LevelNumber is 0-based. Prefix plus "2" gives
                    // lvlno 1 and matches members on the second level.
                    lvlno--;
                    result.Add(info => info.LevelNumber == lvlno);
                }
                else if (bLeaf)
                {
                    // Leaf and non-leaf tests only accept ordinary members, so other member types
                    // match neither keyword.
                    result.Add(info => (info.MemberType == MemberInfo.MemberTypes.Member) && !info.HasChildren);
                }
                else if (bNotLeaf)
                {
                    result.Add(info => (info.MemberType == MemberInfo.MemberTypes.Member) && info.HasChildren);
                }
                else if (sliceHierarchyUniqueNames != null && bSubtotal)
                {
                    // Subtotal members match by ordinal prefix against the resolved hierarchy
                    // name. This is only possible when hierarchy names were supplied.
                    result.Add((info) => info.IsSubtotal && info.UniqueName.StartsWith(hierUn, StringComparison.Ordinal));
                }
                else if (memUn.StartsWith(InCellChartHighlightPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    // In-cell chart entries compare the text after the prefix against chart
                    // members. Matching members are found once, and the resulting unique names go
                    // into a set for fast lookup per member.
                    var inchartMem = memUn.Substring(InCellChartHighlightPrefix.Length);
                    var ctrl = new ReportController(dataEngine, grid);
                    IEnumerable<MicroChartMember> microMembers = null;
                    var textComparer = GetTextComparer(inchartMem);
                    if (sliceHierarchyUniqueNames != null)
                    {
                        microMembers = ctrl.FindMicroChartMembers(sliceHierarchyUniqueNames[j], textComparer);
                    }
                    else if (axis != Axes.Unknown)
                    {
                        microMembers = ctrl.FindMicroChartMembers(axis, textComparer);
                    }
                    var uns = new HashSet<string>(microMembers.Select(mcm => mcm.UniqueName));
                    result.Add((info) => uns.Contains(info.UniqueName));
                }
                else if (bTag)
                {
                    // Tagged members are fetched once per rule and then matched by unique name.
                    // Without resolved hierarchy names, every hierarchy on the axis is searched.
                    var tagHierUns = sliceHierarchyUniqueNames != null
                        ? new[] { sliceHierarchyUniqueNames[j] }
                        : grid.MembersOnAxis(axis).Select(h => h.UniqueName).ToArray();
                    // The tag name is the entry text after the tag prefix. Member unique names
                    // from every searched hierarchy are merged into one set.
                    var uns = tagHierUns.SelectMany(h => dataEngine.GetTagMembers(conn, h, memUn.Substring(TagHighlightPrefix.Length)))
                        .Select(m => m["MEMBER_UNIQUE_NAME"])
                        .ToHashSet();
                    result.Add((info) => uns.Contains(info.UniqueName));
                }
                else
                {
                    Func<MemberInfo, string> getText;

                    // The property name comes from GetHierarchyUniqueNames and is only present for
                    // entries resolved through member properties.
                    string propName = memPropInfo == null || j >= memPropInfo.Length ? null : memPropInfo[j];
                    if (!string.IsNullOrEmpty(propName))
                    {
                        // Members without properties yield null text, which the wildcard comparer
                        // rejects and the plain comparers only match against a null entry.
                        getText = delegate (MemberInfo info)
                            {
                                if (info.Props == null || info.Props.Count == 0)
                                    return null;
                                string val;
                                info.Props.TryGetValue(propName, out val);
                                return val;
                            };
                    }
                    else if (IsUniqueName(memUn))
                        getText = delegate (MemberInfo info) { return info.UniqueName; };
                    else
                        getText = delegate (MemberInfo info) { return info.Caption; };

                    // The text source is chosen per entry: a member property value, the unique
                    // name when the entry is a unique name, or else the caption. The chosen source
                    // is then fed to the matching comparer.
                    var compareText = this.GetTextComparer(memUn);
                    result.Add((info) => compareText(getText(info)));
                }
            }

            return result;
        }

        /// <summary>
        /// Gives writeable data cells the writeable-data format from the workbook. Only the
        /// begin/end pair runs when no such format is defined, or when either axis has no
        /// qualifying indexes.
        /// </summary>
        private void FormatWriteableCells()
        {
            OnFormatRangeBegin();
            // A null format disables this pass.
            CellFormat oFmt = book.GridFormats.GetCellFormat(GridFormatType.WriteableData);

            if (oFmt != null)
            {
                List<int> columnIndexes;
                FindWriteableIndexes(grid.MembersOnColumns, out columnIndexes);
                List<int> rowIndexes;
                FindWriteableIndexes(grid.MembersOnRows, out rowIndexes);

                // Need index pair, and can't format data cells if there's no row or column data
                if (columnIndexes.Count > 0 && rowIndexes.Count > 0)
                {
                    // Row and column indexes are relative to the data origin, so every candidate
                    // cell is offset by it.
                    var oDataOrigin = grid.GetDataOrigin();

                    // write out key points first with "writeback" format
                    List<Point> writableCells = new List<Point>();
                    foreach (var rowpos in rowIndexes)
                        foreach (var colpos in columnIndexes)
                        {
                            // Every qualifying row index is crossed with every qualifying column
                            // index. With rows {0,2}, column {1} and origin (3,5), the candidates
                            // are (4,5) and (4,7).
                            Point p = new Point(colpos + oDataOrigin.X, rowpos + oDataOrigin.Y);
                            CellInfo ci;
                            // A candidate is kept only if the sheet recorded it with the writeable
                            // flag. It is also dropped when writeback is restricted to the lowest
                            // level and the writeback cell type is not on the data.
                            if (this.sheet.CellGrid.TryGetValue(p, out ci) && (ci.Flags & TalmeVio.Model.CellInfo.InfoFlags.IsWriteable) == TalmeVio.Model.CellInfo.InfoFlags.IsWriteable)
                                if (grid.WritebackOptions.AtLevel != WritebackAtLevel.LowestOnly || m_WritebackCellTypeOnData)
                                writableCells.Add(p);
                        }

                    // Collected points are merged into rectangles so that the format is applied
                    // per block rather than per cell.
                    var rects = Model.Range.RectanglesFromPoints(writableCells).ToList();
                    this.FormatRange(rects, oFmt);
                }
            }
            OnFormatRangeEnd();
        }

        /// <summary>
        /// Index selection is delegated to FindIndexesWhereAll. The test requires a member's
        /// display bits under HighlightMask to equal HighlightFlags exactly.
        /// </summary>
        private void FindWriteableIndexes(List<MemberInfoList> infos, out List<int> indexes)
        {
            FindIndexesWhereAll(infos, out indexes, (mi) => { return (mi.DisplayInfo & HighlightMask) == HighlightFlags; });
        }

        /// <summary>
        /// Same selection, with a test that accepts members whose display info lacks the
        /// HasChildren flag.
        /// </summary>
        private void FindLeafIndexes(List<MemberInfoList> infos, out List<int> indexes)
        {
            FindIndexesWhereAll(infos, out indexes, (mi) => { return (mi.DisplayInfo & MemberDisplayInfo.HasChildren) == 0; });
        }
    }
}
