/*
 * Writes a report's result onto a worksheet as live spreadsheet formulas rather than static
 * values. Create picks a Qlik, Dorrilia or default serialiser from the connection type. Serialise
 * then runs the report through the DataEngine and writes, in order: filter labels and member
 * lookups, axis hierarchy labels, axis member lookups with optional property cells, and one value
 * lookup formula spread over the data block. Hierarchy arguments pass through hierLookups: the
 * label-writing steps record them and the later formula builders read them back through
 * GetHierarchyArg, so labels must be written before member and value formulas. The slice count
 * gathered along the way selects the value lookup function name, so the value formula is built
 * last.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;

using TalmeVio.Collections;
using TalmeVio.Model;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Mdx;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Controller;
using TalmeVio.View.Grids;
using System.Linq;
using TalmeVio.View.Formulae;
using TalmeVio.Features;

namespace TalmeVio.View
{
    /// <summary>
    /// Base serialiser, which subclasses adjust through the virtual hooks. Its constructors are
    /// protected, so instances come from Create.
    /// </summary>
    public class FormulaReportSerialiser
    {
        /// <summary>
        /// The flag is read on every Create call. Qlik is tested before Dorrilia, so a Qlik
        /// connection never reaches the flag check.
        /// </summary>
        private static bool UseDorriliaSerialiser => ServiceProvider.Current.GetInstance<ILaunchDarklyFeatureService>().GetBoolFeatureValue("calrotia.formulae.useDorriliaSerialiser");

        /// <summary>
        /// Selects the serialiser for a report that has no grid yet; the chosen constructor builds
        /// a Grid placed at target.
        /// </summary>
        public static FormulaReportSerialiser Create(DataEngine de, Workbook book, Worksheet sheet, Point target, Report oReport)
        {
            if (oReport.Connection.Type.IsQlik())
                return new Qlik.FormulaReportSerialiser(de, book, sheet, target, oReport);
            if (oReport.Connection.Type == ConnectionType.Dorrilia && UseDorriliaSerialiser)
                return new Dorrilia.FormulaReportSerialiser(de, book, sheet, target, oReport);

            return new FormulaReportSerialiser(de, book, sheet, target, oReport);
        }

        /// <summary>
        /// Makes the same selection for an existing grid, whose report supplies the connection
        /// type.
        /// </summary>
        public static FormulaReportSerialiser Create(DataEngine de, Workbook book, Worksheet sheet, Grid oGrid)
        {
            if (oGrid.Report.Connection.Type.IsQlik())
                return new Qlik.FormulaReportSerialiser(de, book, sheet, oGrid);
            if (oGrid.Report.Connection.Type == ConnectionType.Dorrilia && UseDorriliaSerialiser)
                return new Dorrilia.FormulaReportSerialiser(de, book, sheet, oGrid);

            return new FormulaReportSerialiser(de, book, sheet, oGrid);
        }

        /// <summary>
        /// Shared state set by the constructors and used by every serialising step; Serialise
        /// passes the grid to the query handler and reads its member lists, origins and sizes
        /// afterwards.
        /// </summary>
        protected Grid m_oGrid;
        protected DataEngine m_oDataEngine;
        protected Workbook m_oBook;
        protected Worksheet m_oSheet;

        /// <summary>
        /// Number of slicing hierarchies: one per filter hierarchy plus one per member list on
        /// columns and rows, counted in Serialise; it feeds XL3LookupFormulaName.
        /// </summary>
        private int _sliceCount;

        /// <summary>
        /// We build up a dictionary of Hierarchy UniqueNames to lookup arguments.
        /// There are two styles:
        /// - member arguments as strings, eg. "[Time]"
        /// - member arguments as references to hierarchy labels, eg. B5.
        /// </summary>
        protected Dictionary<string, string> hierLookups = new Dictionary<string,string>();

        /// <summary>
        /// Starts a fresh grid for oReport at target; the rest of its layout comes from running the
        /// report in Serialise.
        /// </summary>
        protected FormulaReportSerialiser(DataEngine de, Workbook book, Worksheet sheet, Point target, Report oReport)
        {
            m_oDataEngine = de;
            m_oBook = book;
            m_oSheet = sheet;

            m_oGrid = new Grid();
            m_oGrid.Position = target;
            m_oGrid.Report = oReport;
        }

        /// <summary>
        /// Reuses a grid that already holds its report and position.
        /// </summary>
        protected FormulaReportSerialiser(DataEngine de, Workbook book, Worksheet sheet, Grid oGrid)
        {
            m_oDataEngine = de;
            m_oBook = book;
            m_oSheet = sheet;

            m_oGrid = oGrid;
        }

        protected Connection Connection { get { return m_oGrid.Report.Connection; } }

        public Grid Grid { get { return m_oGrid; } }

        /// <summary>
        /// When true, member lookups become XL3FlexMember formulas that carry FlexPath as an extra
        /// quoted argument.
        /// </summary>
        public bool FlexReport { get; set; }
        public string FlexPath { get; set; }

        public bool UseWriteableFormulae { get; set; }
        /// <summary>
        /// The name depends on _sliceCount, so it is only meaningful once Serialise has counted the
        /// slices; before that the count is zero.
        /// </summary>
        public string XL3LookupFormulaName => LookupSerialiser.GetLookupFormulaName(UseWriteableFormulae, _sliceCount);

        /// <summary>
        /// Hook called for each hierarchy with the reference the value formula uses for its member:
        /// a cell address, or inline lookup text for hierarchies that get no cell. It does nothing
        /// here.
        /// </summary>
        protected virtual void OnMemberReference(string hierUN, string address) { }

        /// <summary>
        /// Returns the member argument string for a hierarchy.
        /// </summary>
        protected string GetHierarchyArg(string un)
        {
            // Falls back to the quoted unique name when nothing was recorded. In this class that
            // happens every time, because SetHierarchyArg stores nothing unless
            // CanUseHierarchyCaptionInLookups is overridden to return true.
            if (!hierLookups.TryGetValue(un, out var ret))
            {
                ret = SpreadsheetCommon.MakeStringForFormula(un);
            }

            return ret;
        }

        /// <summary>
        /// Set the member argument string for a hierarchy.
        /// </summary>
        protected void SetHierarchyArg(string un, string arg)
        {
            // Writes are dropped when captions can't be used, so later GetHierarchyArg calls keep
            // returning the quoted unique name.
            if (CanUseHierarchyCaptionInLookups)
                hierLookups[un] = arg;
        }

        protected virtual bool CanUseHierarchyCaptionInLookups => false;

        /// <summary>
        /// Argument passed to XL3HierarchyLookup in label cells; subclasses may change its form.
        /// </summary>
        protected virtual string GetXL3HierarchyLookupHierarchyArg(string un)
        {
            return SpreadsheetCommon.MakeStringForFormula(un);
        }

        // this is the un-formatted member argument used in dimension and filter
        // cells and axis headers for the given hierarchy
        protected virtual string GetXL3MemberMemberArg(string un) { return un; }

        /// <summary>
        /// Example: for connection Id 7 this returns =XL3HierarchyLookup(7,arg), where arg comes
        /// from GetXL3HierarchyLookupHierarchyArg.
        /// </summary>
        protected string GetHierarchyLabelFormula(string un)
        {
            return "=XL3HierarchyLookup(" + m_oGrid.Report.Connection.Id.ToString() + "," + GetXL3HierarchyLookupHierarchyArg(un) + ")";
        }

        public virtual void Serialise()
        {
            // The grid member handler receives the query results; for asymmetric drilling it is
            // wrapped so that the drill handler sits in front of it.
            QueryReaderHandler handler = new GridMemberHandler(m_oDataEngine, m_oBook, m_oSheet, m_oGrid);
            if (m_oGrid.Report.DrillMode == DrillModes.Asymmetric)
                handler = AsymmetricDrillQueryReaderHandler.CreateAndInit(m_oDataEngine.GetAccessor(m_oGrid.Report.Connection), m_oGrid.Report, handler);

            // Runs the query; everything below reads the grid's members, origins and sizes, so
            // this has to come first.
            m_oDataEngine.ExecuteQueryReader(m_oGrid.Report, handler);
            m_oGrid.HasBeenExecuted = true;
            StringBuilder sbFilters = new StringBuilder();
            // With filters hidden, no filter cells are written, so this origin and range stay
            // unused.
            Point pntFilter = m_oGrid.FiltersHidden ? Point.Empty : m_oGrid.GetFiltersOrigin();
            Range rngFilter = m_oGrid.FiltersHidden ? null : m_oSheet.Cells[pntFilter.Y, pntFilter.X];
            var dt = m_oDataEngine.GetFilterHierarchiesAndMembers(m_oGrid.Report, true);

            // Reset so that a repeated Serialise does not carry over an earlier count.
            _sliceCount = 0;
            int depth = 0;
            foreach (var (hierUN, memberUNs) in dt)
            {
                Dimension oDim = m_oGrid.Report.FindDimension(hierUN);

                // Hierarchies on the filter axis never get their own cells here; only visible
                // hierarchies on other axes do, and only when filters are shown.
                bool filter = oDim.Dimensions.Axis.ID == Axes.Filters;
                bool created = !m_oGrid.FiltersHidden && oDim.Visible && !filter;

                string hierLabel = GetHierarchyLabelFormula(oDim.UniqueName);

                string hierLookup;

                // Records the hierarchy argument. It is the absolute address of the label cell
                // when label and member occupy separate cells; otherwise it is the label formula
                // without its equals sign, so it can be nested as an argument.
                if (created && !m_oGrid.FilterLabelAndMemberInSameCell)
                {
                    // Hierachy arg is the top left address of the added hierarchy/member caption
                    var addr = rngFilter.GetAddress(true, true);

                    SetHierarchyArg(oDim.UniqueName, addr);
                }
                else
                {
                    SetHierarchyArg(oDim.UniqueName, hierLabel.TrimStart('='));
                }

                // Simple selections on non-filter hierarchies become an XL3Member over the
                // dimension's own selections; every other case uses the member unique names
                // returned by the data engine.
                if (!filter && IsSimpleMemberLookup(oDim))
                {
                    hierLookup = GetMemberLookup(oDim);
                }
                else
                {
                    hierLookup = GetMemberLookup(oDim.UniqueName, memberUNs, true);
                }

                // sbFilters collects comma-separated pairs of hierarchy argument and member
                // argument; after one created hierarchy it holds, for example, the hierarchy
                // argument, a comma, then the member cell address.
                if (sbFilters.Length > 0)
                    sbFilters.Append(",");

                sbFilters.Append(GetHierarchyArg(oDim.UniqueName)); // The hierarchy label address
                sbFilters.Append(",");

                // A created hierarchy gets a label cell and a member cell to its right, and the
                // value formula refers to that member cell; the range then moves down one row for
                // the next hierarchy.
                if (created)
                {
                    rngFilter.Formula = hierLabel;

                    rngFilter.Offset(0, 1).Formula = hierLookup;

                    string addr = rngFilter.Offset(0, 1).GetAddress(true, true);
                    sbFilters.Append(addr);

                    OnMemberReference(oDim.UniqueName, addr);

                    rngFilter = rngFilter.Offset(1, 0);
                }
                else
                {
                    // Without a cell, the member lookup is nested directly inside the value
                    // formula, so its leading equals sign is removed.
                    var hierLookupLookup = hierLookup.TrimStart('=');
                    sbFilters.Append(hierLookupLookup);

                    OnMemberReference(oDim.UniqueName, hierLookupLookup);
                }

                depth++;
                _sliceCount++;
            }

            Point pntDataOrigin = m_oGrid.GetDataOrigin();
            Range rngData = m_oSheet.Cells[pntDataOrigin.Y, pntDataOrigin.X];

            // An empty result leaves only a text marker in the first data cell; no axis labels,
            // members or value formulas are written.
            if (m_oGrid.EmptyCellset)
            {
                rngData.Value = "No Data";
                return;
            }

            // Axis labels come before members because they record the hierarchy arguments that
            // CreateAxisMembers reads.
            SerialiseAxisLabels(Axes.Columns);
            SerialiseAxisLabels(Axes.Rows);

            // The skip lists hold the sheet columns and rows whose members were skipped, such as
            // unmapped calculations or in-cell charts; those lines get no value formula.
            var colSkip = new List<int>();
            string strCols = CreateAxisMembers(m_oGrid.MembersOnColumns, m_oGrid.Report.Axes[Axes.Columns], m_oGrid.GetColumnsMemberOrigin(), true, m_oGrid.IndentDrilledMembers, out colSkip);

            var rowSkip = new List<int>();
            string strRows = CreateAxisMembers(m_oGrid.MembersOnRows, m_oGrid.Report.Axes[Axes.Rows], m_oGrid.GetRowsMemberOrigin(), false, m_oGrid.IndentDrilledMembers, out rowSkip);
            // Adds one slice per member list on each axis to the filter count from above; this
            // must happen before GetValueLookupFormula reads the function name.
            _sliceCount += m_oGrid.MembersOnColumns?.Count ?? 0;
            _sliceCount += m_oGrid.MembersOnRows?.Count ?? 0;

            // Inclusive bottom-right cell of the data block; for example, origin X=3, Y=5 with
            // width 3 and height 2 ends at X=5, Y=6.
            Point end = new Point(pntDataOrigin.X + m_oGrid.DataWidth - 1, pntDataOrigin.Y + m_oGrid.DataHeight - 1);

            string strFormula = GetValueLookupFormula(sbFilters, strCols, strRows);
            // The formula is written once to the first data cell and read back in R1C1 form, so
            // its relative references shift when the same R1C1 text is assigned to the whole
            // block.
            rngData.Formula = strFormula;
            string strFormulaR1C1 = rngData.FormulaR1C1;

            Range union = null;
            // The block is split into runs of columns and runs of rows that avoid the skip
            // positions; each pair of runs gives one rectangle, and the rectangles are unioned so
            // a single assignment fills them all.
            foreach (var cx in GetBlocks(pntDataOrigin.X, end.X, colSkip))
            {
                foreach (var cy in GetBlocks(pntDataOrigin.Y, end.Y, rowSkip))
                {
                    var rng = m_oSheet.Cells[cy.Item1, cx.Item1, cy.Item2, cx.Item2];
                    union = union == null ? rng : union.Union(rng);
                }
            }

            // No rectangles means every column or every row was skipped, which leaves the formula
            // only in the first data cell.
            if (union != null)
                union.FormulaR1C1 = strFormulaR1C1;
        }

        /// <param name="axis">The axis to output</param>
        private void SerialiseAxisLabels(Axes axis)
        {
            // Does nothing for an axis without member lists.
            var mem = m_oGrid.MembersOnAxis(axis);
            if (mem == null) return;
            // Labels for both axes are stacked downward from the label origin: one cell per
            // hierarchy, plus one per property.
            var orig = axis == Axes.Columns ? m_oGrid.GetColumnsLabelOrigin() : m_oGrid.GetRowsLabelOrigin();
            Range rng = m_oSheet.Cells[orig];
            foreach (var mil in mem)
            {
                // The absolute address of each label cell becomes the hierarchy argument for later
                // formulas.
                rng.Formula = GetHierarchyLabelFormula(mil.UniqueName);

                var address = rng.GetAddress(true, true);

                SetHierarchyArg(mil.UniqueName, address);
                rng = rng.Offset(1, Directions.Vertical);

                // The cursor moves once per property even when the name can't be parsed, so that
                // cell is left untouched but still reserved.
                if (m_oGrid.MemberPropertyInSeperateCell && mil.Properties != null)
                {
                    string[] uniqueNameParts = null;
                    foreach (string prop in mil.Properties)
                    {
                        if (MdxParser.TryParseUniqueNameParts(prop, out uniqueNameParts, true))
                        {
                            // The last part of the parsed unique name serves as the label.
                            string strProperty = uniqueNameParts.Last();

                            // Property label is just the property name
                            SetTextIfEmpty(rng, strProperty);
                        }

                        rng = rng.Offset(1, Directions.Vertical);
                    }
                }
            }
        }

        // This can be overriden to do something more advanced than just passing on the arguments to XL3Lookup
        protected virtual string GetValueLookupFormula(StringBuilder sbFilters, string strCols, string strRows)
        {
            // Example: with connection Id 7, strCols A, no rows and filters B, this gives
            // =NAME(7,A,B), where NAME is XL3LookupFormulaName; an empty part adds no comma.
            StringBuilder sb = new StringBuilder("=" + XL3LookupFormulaName + "(");
            sb.Append(m_oGrid.Report.Connection.Id.ToString());

            if (strCols != "")
            {
                sb.Append(",");
                sb.Append(strCols);
            }

            if (strRows != "")
            {
                sb.Append(",");
                sb.Append(strRows);
            }

            if (sbFilters.Length > 0)
            {
                sb.Append(",");
                sb.Append(sbFilters.ToString());
            }

            sb.Append(")");

            return sb.ToString();
        }

        /// <summary>
        /// True only when the dimension has no set functions, at most one member set and no set
        /// functions on it, and every selection is an unoffset member selection of a Member,
        /// DefaultMember or range item. Having no selections at all also counts as simple.
        /// </summary>
        private bool IsSimpleMemberLookup(Dimension oDim)
        {
            if (oDim.SetFunctions.Count == 0 && oDim.MemberSets.Count < 2)
            {
                if (oDim.MemberSets.Count == 0 || oDim.MemberSets[0].SetFunctions.Count == 0)
                {
                    return oDim.MemberSelections.All((sel) =>
                        sel.SelectionType == MemberSelectionType.Member && sel.Offset.Value == 0 && IsSimpleMemberSelectionItem(sel.Item)
                    );
                }
            }
            return false;
        }

        private bool IsSimpleMemberSelectionItem(Object item)
        {
            return item is Member || item is DefaultMember || item is RangeSelectionItem;
        }

        protected virtual string GetMemberLookup(Dimension oDim)
        {
            StringBuilder sb = new StringBuilder();
            // Member arguments follow in the order of the member sets and their selections.
            sb.Append("=XL3Member(" + m_oGrid.Report.Connection.Id.ToString() + "," + GetHierarchyArg(oDim.UniqueName));
            bool found = false;
            foreach (var set in oDim.MemberSets)
            {
                foreach (var selection in set.MemberSelections)
                {
                    if (selection.Item is Member)
                    {
                        string memArg = GetXL3MemberMemberArg(((Member)selection.Item).UniqueName);
                        sb.Append("," + SpreadsheetCommon.MakeStringForFormula(memArg));
                    }
                    else if (selection.Item is DefaultMember)
                    {
                        string memArg = GetXL3MemberMemberArg(oDim.DefaultMember);
                        sb.Append("," + SpreadsheetCommon.MakeStringForFormula(memArg));
                    }
                    else if (selection.Item is RangeSelectionItem)
                    {
                        var rangeSel = (RangeSelectionItem)selection.Item;
                        // A range item adds its address unquoted, so the formula reads members
                        // from those cells; an invalid range adds nothing but still counts as
                        // found.
                        if (rangeSel.RangeIsOK)
                        {
                            sb.Append("," + rangeSel.Range.GetAddress());
                        }
                    }
                    else
                    {
                        // Any other item type stops serialisation with an exception.
                        throw new System.ArgumentException("Invalid selection type to convert to formula");
                    }

                    found = true;
                }
            }
            // With no selections, the quoted default member is used, so XL3Member always receives
            // a member argument.
            if (!found)
                sb.Append("," + SpreadsheetCommon.MakeStringForFormula(oDim.DefaultMember));
            
            sb.Append(")");

            return sb.ToString();
        }

        /// <summary>
        /// Converts a list of skip gap positions into a list of contiguous blocks (as Tuples of start, end) within a range.
        /// </summary>
        /// <param name="start">The start of the range (inclusive)</param>
        /// <param name="end">The end of the range (inclusive)</param>
        /// <param name="skips">A list of discontinuity positions in the range.</param>
        /// <returns>An enumeration of Tuples of contiguous block start and ends.</returns>
        private IEnumerable<Tuple<int, int>> GetBlocks(int start, int end, List<int> skips)
        {
            // end + 1 is added as a sentinel so that the last open block is closed when the loop
            // reaches it.
            var hsSkips = new HashSet<int>(skips);
            hsSkips.Add(end + 1);
            int blockStart = -1;
            // Example: start 5, end 10 and skips {7} yield (5,6) and (8,10). A skip at start only
            // delays the first block, and if every position is skipped nothing is yielded.
            for (int idx = start; idx <= end + 1; idx++)
            {
                if (hsSkips.Contains(idx))
                {
                    if (blockStart != -1)
                    {
                        yield return System.Tuple.Create(blockStart, idx - 1);
                    }
                    blockStart = -1;
                }
                else if (blockStart == -1)
                {
                    blockStart = idx;
                }
            }
        }

        private string GetFlexMemberLookup(string dimUN, List<string> strMembers, bool blnFilter)
        {
            // Empty member names are dropped; the rest have their quotes doubled and are joined
            // into one comma-separated string, passed as a single quoted argument and followed by
            // FlexPath in quotes.
            string strFormula = "=XL3FlexMember(" + m_oGrid.Report.Connection.Id.ToString();

            strFormula += "," + GetHierarchyArg(dimUN);

            string strMemberLookups = "";
            foreach (string strMember in strMembers)
            {
                if (!string.IsNullOrEmpty(strMember))
                {
                    if (strMemberLookups != "")
                        strMemberLookups += ",";

                    strMemberLookups += strMember.Replace("\"", "\"\"");
                }
            }

            strFormula += "," + SpreadsheetCommon.MakeStringForFormula(strMemberLookups) + ",\"" + FlexPath + "\"";

            // Filter lookups get a trailing -1 argument.
            strFormula += (blnFilter ? ",-1" : "") + ")";

            return strFormula;
        }

        /// <summary>
        /// Returns XL3Member or XL3FlexMember formula for given cells
        /// </summary>
        /// <param name="dimUN">The UniqueName of the dimension</param>
        /// <param name="strMembers">A list of the Members UniqueNames</param>
        /// <returns>The formula</returns>
        protected virtual string GetMemberLookup(string dimUN, List<string> strMembers, bool blnFilter)
        {
            // blnFilter affects only the flex form.
            if (FlexReport)
                return GetFlexMemberLookup(dimUN, strMembers, blnFilter);

            // Calculations for this dimension map member unique names to replacement arguments.
            var calcs = MemberLookupSerialiser.GetCalculations(m_oDataEngine, m_oGrid.Report.Connection, m_oGrid.Report.FindDimension(dimUN));

            string strFormula = "=XL3Member(" + m_oGrid.Report.Connection.Id.ToString();

            strFormula += "," + GetHierarchyArg(dimUN);

            string strMemberArgs = "";
            foreach (string strMember in strMembers)
            {
                if (!string.IsNullOrEmpty(strMember))
                {
                    if (strMemberArgs != "")
                        strMemberArgs += ",";

                    // use the calculation argument if it exists, otherwise the member argument
                    var memberArg = GetXL3MemberMemberArg(strMember);

                    // Example: if calcs maps member M to C, the argument is C rather than
                    // GetXL3MemberMemberArg(M); in either case it is quoted and comma-separated.
                    if (calcs.TryGetValue(strMember, out var calculatedArg))
                        memberArg = calculatedArg;

                    strMemberArgs += SpreadsheetCommon.MakeStringForFormula(memberArg);
                }
            }
            strFormula += "," + strMemberArgs + ")";

            return strFormula;
        }

        /// <summary>
        /// Returns a Cell formula or Member lookup for a member
        /// </summary>
        /// <param name="dimUN">The Dimensions UniqueName</param>
        /// <param name="oMem">The member</param>
        /// <param name="blnSkipMe">Whether this members cell should be skipped (e.g. Microcharts, calculations).</param>
        /// <param name="blnBlankMe">Whether the prior cell sould be blanked, for microcharts.</param>
        private string GetMemberLookup(string dimUN, MemberInfo oMem, Dictionary<string, string> calcMems, out bool blnSkipMe, out bool blnBlankMe)
        {
            List<string> strMembers;
            Dimension oDim;

            blnBlankMe = false;

            // A plain member on the column or row axis that is shown as a micro chart gets a text
            // placeholder instead of a lookup and is skipped for data.
            if (oMem.MemberType == MemberInfo.MemberTypes.Member)
            {
                oDim = m_oGrid.Report.FindDimension(dimUN);
                if (oDim.Dimensions.Axis.ID == Axes.Columns || oDim.Dimensions.Axis.ID == Axes.Rows)
                {
                    if (oDim.MemberSelections.Exists((memsel) =>
                    {
                        return ((OlapObject)memsel.Item).UniqueName == oMem.UniqueName && memsel.IsMicroChart;
                    }))
                    {
                        blnSkipMe = true;
                        blnBlankMe = true;
                        return "InCell Chart";
                    }
                }

                strMembers = new List<string>();
                strMembers.Add(oMem.UniqueName);             
                blnSkipMe = false;
                // The member's info is offered to the data engine cache before its single-member
                // lookup is built.
                m_oDataEngine.TryCacheMemberInfo(m_oGrid.Report.Connection, dimUN, oMem);
                return GetMemberLookup(dimUN, strMembers, false);
            }
            else
            {
                // A non-member entry gets a lookup only when the report calculations map its
                // unique name. Otherwise null is returned, no formula is written and the position
                // is skipped.
                string strCalculatedMem;
                if (calcMems.TryGetValue(oMem.UniqueName, out strCalculatedMem))
                {
                    strMembers = new List<string>();
                    strMembers.Add(strCalculatedMem);

                    blnSkipMe = false;
                    return GetMemberLookup(dimUN, strMembers, false);
                }
                blnSkipMe = true;
                return null;
            }
        }

        /// <summary>
        /// Iterates over the set of members, serialises labels and members and collects skip info for this axis.
        /// </summary>
        private string CreateAxisMembers(List<MemberInfoList> oMembers, Axis oAxis, Point oStartPos, bool blnIsCols, bool indent, out List<int> nSkipPositions)
        {
            // nDimCount indexes the axis dimensions in step with the member lists, so list n is
            // paired with dimension n.
            int nDimCount = 0;
            nSkipPositions = new List<int>();
            Range rng = m_oSheet.Cells[oStartPos.Y, oStartPos.X];
            StringBuilder sb = new StringBuilder();

            foreach (MemberInfoList setMem in oMembers)
            {
                if (sb.Length > 0)
                    sb.Append(",");

                // build a hierarchy argument for data cells
                // the hierarchy caption cell is already pre-written
                string rnga1 = blnIsCols ? rng.GetAddress(true, false) : rng.GetAddress(false, true);
                // The address is fixed only along the axis, so after the R1C1 fill each data cell
                // refers to the member cell in its own column (columns) or its own row (rows).
                sb.Append(GetHierarchyArg(setMem.UniqueName));
                sb.Append(",");
                sb.Append(rnga1);

                OnMemberReference(setMem.UniqueName, rnga1);

                Dimension oDim = null;
                // check that the using dimension selections is not set first
                // otherwise it will launch the new dimension inspection dialog
                // which you can't do while executing a report
                if(oAxis.UsingDimensionSelections)
                    oDim = oAxis.Dimensions[nDimCount];
                // Calculations for the whole report; they are fetched again for each member list.
                var dictCalcs = MemberLookupSerialiser.GetCalculations(m_oDataEngine, m_oGrid.Report.Connection, m_oGrid.Report);
                
                foreach (MemberInfo oMem in setMem)
                {
                    bool blnSkipMe, blnBlankMe;
                    string strLookup;
                    // A null lookup leaves the cell as it is.
                    if ((strLookup = GetMemberLookup(setMem.UniqueName, oMem, dictCalcs, out blnSkipMe, out blnBlankMe)) != null)
                    {
                        rng.Formula = strLookup;

                        // Row members are indented by their level number when drilled members are
                        // indented; column members are not.
                        if (indent && oAxis.ID == Axes.Rows)
                        {
                            rng.IndentLevel = oMem.LevelNumber;
                        }
                    }

                    // do the member properties here, if any
                    if (m_oGrid.MemberPropertyInSeperateCell && oDim != null && oDim.MemberProperties.Count > 0)
                    {
                        // Property formulas reference the member cell with the same mixed address
                        // used for the member argument.
                        string propMemberAddress = blnIsCols ? rng.GetAddress(true, false) : rng.GetAddress(false, true);

                        var propCell = rng;

                        IEnumerable<string> propNames;

                        if(!m_oGrid.MemberPropertyGroupByName)
                        {
                            propNames = oDim.MemberProperties.Select((mp) => mp.Name);
                        }
                        else
                        {
                            propNames = Grid.GetMemberPropertiesGroupedByName(oDim);
                        }

                        foreach (string prop in propNames)
                        {
                            // Property cells run perpendicular to the member run. For a column
                            // member they go down, and for a row member they go right.
                            propCell = propCell.Offset(1, blnIsCols ? Directions.Vertical : Directions.Horizontal);
                            propCell.Formula = GetMemberPropertyLookupFormula(oDim, prop, propMemberAddress);
                        }
                    }

                    // For a micro chart in the innermost list, the next cell along the run is
                    // cleared straight away.
                    if(blnBlankMe && setMem == oMembers.Last())
                    {
                        // there are no subsequent members to overwrite the blank cell, so we do it now
                        rng.Offset(1, blnIsCols ? Directions.Horizontal : Directions.Vertical).Formula = "";
                    }

                    // Skips are recorded by sheet column or row; a skip from any nested list
                    // excludes that whole line from the data block.
                    if (blnSkipMe)
                        nSkipPositions.Add(blnIsCols ? rng.Column : rng.Row);

                    if (blnIsCols)
                        rng = rng.Offset(0, 1);
                    else
                        rng = rng.Offset(1, 0);
                }

                // Moves to the next hierarchy's start, past this list and its property cells; for
                // example, columns starting at row 4 with two property rows put the next list at
                // row 7, back at the start column.
                var propRows = m_oGrid.MemberPropertyInSeperateCell && oDim != null ? m_oGrid.GetMemberPropertiesCellCount(oDim) : 0;

                if (blnIsCols)
                    rng = m_oSheet.Cells[rng.Row+1+propRows, oStartPos.X];
                else
                    rng = m_oSheet.Cells[oStartPos.Y, rng.Column+1+propRows];

                nDimCount++;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds =XL3PropertyLookup(Id,"dimUN",memAddress,"prop"), inserting the names between
        /// quotes as they stand.
        /// </summary>
        protected virtual string GetMemberPropertyLookupFormula(Dimension oDim, string prop, string memAddress)
        {
            return "=XL3PropertyLookup(" + m_oGrid.Report.Connection.Id.ToString() + ",\"" + oDim.UniqueName + "\"," + memAddress + ",\"" + prop + "\")";
        }

        /// <summary>
        /// Writes txt with a leading apostrophe, which the spreadsheet treats as a text marker, and
        /// only when the cell shows no text, so existing labels are kept.
        /// </summary>
        internal static void SetTextIfEmpty(Range rng, string txt)
        {
            if (rng.Text.IsNullOrEmpty())
                rng.Value = "'" + txt;
        }
    }
}
