/*
 * Builds the member formulas a worksheet uses (XL3MEMBER, XL3MEMBERLOOKUP, XL3FLEXMEMBER) and
 * drills them up or down in place. A drill reads the cell's formula through the workbook's
 * ArgumentSniffer and gets child members from DataEngine, either directly or through a flex-path
 * query. It picks a direction from the neighbouring lookup and member cells, then deletes or
 * inserts a block of cells, writes new member formulas and fills the adjacent formulas across the
 * block. Null and zero suppression for inserted blocks is queued as actions and runs only when
 * PerformPostCalculationSteps is called after recalculation; RegisterNullLookupResult feeds it
 * null positions in the meantime. The class also recognises spark-chart formulas, rebuilds member
 * selections from formula arguments, reruns flex reports and handles SUBNM cells through the
 * nested TM1FormulaController.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Drawing;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Readers;
using TalmeVio.Model;
using TalmeVio.Model.FlexReporting;
using TalmeVio.Collections;
using TalmeVio.Extensions;
using TalmeVio.Resources;
using Member = TalmeVio.Data.ReportDefinition.Member;

namespace TalmeVio.Controller
{
    using static TalmeVio.Model.Workbook.ArgumentSnifferInfo;
    using static TalmeVio.Controller.TM1Controller;

    /// <summary>
    /// Holds the DataEngine and Workbook given at construction, and keeps pending post-calculation
    /// work between a drill and the next recalculation. Subclasses override IsSparkChartChartCell
    /// and may override CreateSubControllers or GenerateXL3WebReportUrl.
    /// </summary>
    public class FormulaController
    {
        #region Constants
        /// <summary>
        /// These names are matched case-insensitively at the start of FormulaLocal, with or without
        /// "_xll.", and an opening bracket must follow them. That is why "=XL3LOOKUPRW(" is not
        /// taken for XL3LOOKUP and "=XL3MEMBERLOOKUP(" is not taken for XL3MEMBER.
        /// </summary>
        const string LOOKUP_STRING = "XL3LOOKUP";
        const string LOOKUPLEGACY_STRING = "XL3LOOKUPLEGACY";
        const string LOOKUPRW_STRING = "XL3LOOKUPRW";
        const string DIMENSION_LOOKUP_STRING = "XL3DIMENSIONLOOKUP";
        const string FLEXMEMBER_STRING = "XL3FLEXMEMBER";
        const string MEMBER_LOOKUP_STRING = "XL3MEMBERLOOKUP";
        const string MEMBER_STRING = "XL3MEMBER";
        const string PROPERTY_LOOKUP_STRING = "XL3PROPERTYLOOKUP";

        /// <summary>
        /// Public function names for callers elsewhere; within this class only the spark names are
        /// read, by GetFunctionName and IsInCellChart.
        /// </summary>
        public const string DoCommentFunctionName = "XL3DOCOMMENT";
        public const string DoWritebackFunctionName = "XL3DOWRITEBACK";
        public const string SqlAreaFunctionName = "XL3SQLAREA";
        public const string TrackChangesFunctionName = "XL3TRACKCHANGES";
        public const string RunSqlFunctionName = "XL3RUNSQL";
        public const string RefreshByNameFunctionName = "XL3REFRESHOBJECTSNAMED";
        public const string RefreshByTypeFunctionName = "XL3REFRESHOBJECTS";
        public const string RefreshBySheetFunctionName = "XL3REFRESHSHEETOBJECTS";
        public const string RefreshConnections = "XL3REFRESHCONNECTIONS";
        public const string SetPropertyFunctionName = "XL3SETPROPERTY";
        public const string FlexPathFunctionName = "XL3FLEXREPORTPATH";

        public const string SparkHorizonFunctionName = "XL3SPARKHORIZON";
        public const string SparkLineFunctionName = "XL3SPARKLINE";
        public const string SparkColumnsFunctionName = "XL3SPARKCOLUMNS";
        public const string SparkBarFunctionName = "XL3SPARKBAR";
        public const string SparkBoxFunctionName = "XL3SPARKBOX";
        public const string SparkDotFunctionName = "XL3SPARKDOTPLOT";
        public const string SparkWinLoseFunctionName = "XL3SPARKWINLOSE";
        public const string SparkBulletFunctionName = "XL3SPARKBULLET";
        public const string SparkIconFunctionName = "XL3SPARKICON";
        public const string SparkPieFunctionName = "XL3SPARKPIE";
        public const string SparkLolliplotFunctionName = "XL3SPARKLOLLIPLOT";
        public const string SparkHeatmapFunctionName = "XL3SPARKHEATMAP";
        public const string SparkCandleFunctionName = "XL3SPARKCANDLE";
        public const string SparkCompareFunctionName = "XL3SPARKCOMPARE";
        public const string SparkWaterfallFunctionName = "XL3SPARKWATERFALL";

        /// <summary>
        /// IsInCellChart recognises these alternative spark names and maps them to the same chart
        /// types as the XL3 ones, but GetFunctionName never returns them.
        /// </summary>
        public const string TGKSparkHorizonFunctionName = "TGKSPARKHORIZON";
        public const string TGKSparkLineFunctionName = "TGKSPARKLINE";
        public const string TGKSparkColumnsFunctionName = "TGKSPARKCOLUMNS";
        public const string TGKSparkBarFunctionName = "TGKSPARKBAR";
        public const string TGKSparkBoxFunctionName = "TGKSPARKBOX";
        public const string TGKSparkDotFunctionName = "TGKSPARKDOTPLOT";
        public const string TGKSparkWinLoseFunctionName = "TGKSPARKWINLOSE";
        public const string TGKSparkBulletFunctionName = "TGKSPARKBULLET";
        public const string TGKSparkIconFunctionName = "TGKSPARKICON";
        public const string TGKSparkPieFunctionName = "TGKSPARKPIE";
        public const string TGKSparkLolliplotFunctionName = "TGKSPARKLOLLIPLOT";
        #endregion

        /// <summary>
        /// Assigned by CreateSubControllers during construction, so it is set as soon as the
        /// constructor returns.
        /// </summary>
        public TM1FormulaController TM1 { get; protected set; }

        /// <summary>
        /// Stays null while nothing is pending, and HasPostCalculationSteps relies on that.
        /// RegisterFormulaBlockForNullAndZeroRemoval appends one closure per inserted block, and
        /// RemoveNullsAndZeros runs them all once calculation is complete, then sets this back to
        /// null.
        /// </summary>
        List<System.Action> m_FormulaBlocksForNullOrZeroRemoval;
        /// <summary>
        /// Sheet whose null lookup results are collected. It is set only when the first
        /// registration of a batch asks for null suppression, and it is cleared with the batch.
        /// </summary>
        private string _drillingSheetName;
        /// <summary>
        /// Cell positions, as Point(column, row), of lookups reported as null through
        /// RegisterNullLookupResult; CellIsNull compares them with cell.Location. Being a
        /// ConcurrentBag, it accepts adds from several threads at once.
        /// </summary>
        private ConcurrentBag<Point> _nullLookupRanges;

        private DataEngine DataEngine { get; set; }
        private Workbook Book { get; set; }
        /// <summary>
        /// Set near the end of TryDrillFormulaMember and read by AutoResizeDrilledColumns.
        /// ClearPostCalculationSteps resets it; RemoveNullsAndZeros does not.
        /// </summary>
        private DrillFormulaMemberResult LastDrillResult { get; set; }

        #region Formula Creation
        /// <summary>
        /// Joins the arguments with the workbook culture's list separator, so the result is meant
        /// for FormulaLocal. Null arguments become empty slots: name "F" with arguments "1", null
        /// and "2" under a ";" separator gives =F(1;;2).
        /// </summary>
        private string CreateFormula(string FormulaName, params string[] Arguments)
        {
            return "=" + FormulaName + "(" + string.Join(Book.CurrentCulture.TextInfo.ListSeparator, Arguments) + ")";
        }

        /// <summary>
        /// Determines the relevant member formula to create based on the type passed and returns it.
        /// </summary>
        /// <param name="formulaType">The formula type</param>
        /// <param name="ConnectionId">The connectionId</param>
        /// <param name="Hierarchy">The hierarchy</param>
        /// <param name="Members">The list of members</param>
        /// <param name="Format">The optional format</param>
        /// <param name="Aggregation">The optional aggregation</param>
        /// <param name="FlexPath">The optional flex path</param>
        /// <param name="FlexSetLevel">The optional flex set level</param>
        /// <returns>formula to insert in cell</returns>
        public string XL3MemberFormula(Workbook.ArgumentSnifferInfo.FormulaSniffingTypes formulaType, int ConnectionId, string Hierarchy, IEnumerable<string> Members, int? Format, int? Aggregation, string FlexPath, int? FlexSetLevel)
        {
            // The two Multi types produce an XL3MEMBER formula with one argument per member and
            // ignore format, aggregation and flex settings. Any type other than the four handled
            // here throws.
            if (formulaType == FormulaSniffingTypes.XL3MemberLookupMulti || formulaType == FormulaSniffingTypes.XL3MemberMulti)
                return XL3Member(ConnectionId, Hierarchy, Members);
            else if (formulaType == FormulaSniffingTypes.XL3MemberLookup)
                return XL3MemberLookup(ConnectionId, Hierarchy, Members, Format, Aggregation);
            else if (formulaType == FormulaSniffingTypes.XL3FlexMember)
                return XL3FlexMember(ConnectionId, Hierarchy, Members, FlexPath, FlexSetLevel);
            else
                throw new ArgumentException("formulaType");
        }

        /// <summary>
        /// Creates the member formula for a flex expand or drill of a sniffed member formula. The
        /// hierarchy is the first member hierarchy, else the first member's; the flex path is the
        /// cube level drilled to, else the sniffed path, else the hierarchy level; the flex set level
        /// is the level expanded to, else FlexSetLevel. The additional arguments follow as strings.
        /// </summary>
        public string XL3MemberFormula(Workbook.ArgumentSnifferInfo.FormulaSniffingTypes formulaType, int ConnectionId, string[] Members, string[] MemberHierarchies, int? Format, int? Aggregation, string FlexPath, int? FlexSetLevel,
            string[] AdditionalPropertyArguments, string[] AdditionalSelectionArguments, string HierarchyLevel, int? FlexLevel, string CubeLevel)
        {
            // When no member hierarchy is given, the hierarchy comes from the
            // HIERARCHY_UNIQUE_NAME property of Members[0], so Members must then have at least one
            // entry.
            string hierarchy = MemberHierarchies.Length > 0 ? MemberHierarchies[0]
                : DataEngine.GetMemberProp(Book.Connections[ConnectionId], Members[0], "HIERARCHY_UNIQUE_NAME");
            string formula = XL3MemberFormula(formulaType, ConnectionId, hierarchy, Members, Format, Aggregation,
                CubeLevel ?? FlexPath ?? HierarchyLevel, FlexLevel ?? FlexSetLevel);

            // Property arguments come before selection arguments, and each is turned into a
            // formula string literal with MakeStringForFormula.
            var additional = AdditionalPropertyArguments.Concat(AdditionalSelectionArguments).Select(arg => SpreadsheetCommon.MakeStringForFormula(arg)).ToList();
            if (additional.Count == 0)
                return formula;
            // The formula ends with ")", so the additional arguments go in before it.
            return formula.Substring(0, formula.Length - 1) + Seperator + string.Join(Seperator, additional) + ")";
        }

        /// <summary>
        /// Gives each hierarchy of a member formula its members, for a grid set up from the formula:
        /// the multi-hierarchy formulas give a hierarchy the members whose unique names start with
        /// it; the others name one hierarchy, which gets all the members.
        /// </summary>
        public IEnumerable<string>[] FormulaHierarchies(Workbook.ArgumentSnifferInfo.FormulaSniffingTypes formulaType, string[] Hierarchies, IEnumerable<string> Members)
        {
            // Prefix match with the hierarchy plus ".", ignoring case. For example, hierarchy
            // "[Date].[Year]" gets "[Date].[Year].&[X]" but not "[Date].[Month].&[X]". A member
            // that matches no hierarchy is dropped, and each hierarchy gets its own materialised
            // list.
            if (formulaType == FormulaSniffingTypes.XL3MemberLookupMulti || formulaType == FormulaSniffingTypes.XL3MemberMulti)
                return Hierarchies.Select(h => (IEnumerable<string>)Members.Where(m => m.StartsWith(h + ".", StringComparison.OrdinalIgnoreCase)).ToList()).ToArray();
            // Every hierarchy gets the same Members sequence itself, not a copy.
            return Hierarchies.Select(h => Members).ToArray();
        }

        /// <summary>
        /// Returns the formula with each argument that is a reference or expression (no literal, no
        /// nested call) replaced by the text it gives on the sniffed cell's sheet, so that the formula
        /// keeps its members wherever it is written. Arguments that give no text are kept.
        /// </summary>
        public string FormulaPreserveStrings(string Formula)
        {
            // Only the text between the first "(" and the final ")" is split. A formula with no
            // bracket, or one that does not end in ")", comes back unchanged.
            int open = Formula.IndexOf('(');
            if (open < 0 || !Formula.EndsWith(")"))
                return Formula;

            // Top-level arguments: commas inside strings or nested calls do not split.
            var args = new List<string>();
            // Each quote flips inString, so a doubled quote inside a literal flips twice and has
            // no effect. Only top-level commas split. For example, =F(A1,"x,y",G(1,2)) gives A1,
            // "x,y" and G(1,2).
            int depth = 0, start = open + 1;
            bool inString = false;
            for (int i = open + 1; i < Formula.Length - 1; i++)
            {
                char c = Formula[i];
                if (c == '"')
                    inString = !inString;
                else if (!inString && c == '(')
                    depth++;
                else if (!inString && c == ')')
                    depth--;
                else if (!inString && depth == 0 && c == ',')
                {
                    args.Add(Formula.Substring(start, i - start));
                    start = i + 1;
                }
            }
            // The last argument runs from the last split point up to the closing bracket, so
            // "=F()" yields one empty argument.
            args.Add(Formula.Substring(start, Formula.Length - 1 - start));

            // References are evaluated on the sheet the ArgumentSniffer is currently looking at,
            // which need not be the sheet that will receive the formula.
            var sheet = Book.Worksheets[Book.ArgumentSniffer.CurrentWorksheet];
            for (int i = 0; i < args.Count; i++)
            {
                string arg = args[i].Trim();
                // Empty arguments, string literals, anything containing a call, and numbers parsed
                // with the invariant culture (such as "3" or "1E5") are left alone.
                if (arg.Length == 0 || arg.StartsWith("\"") || arg.Contains("(")
                    || double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    continue;
                // Only string results replace the reference; numbers, errors and other values keep
                // the original text. For example, an A1 holding a member name becomes that name as
                // a quoted literal.
                if (sheet.EvaluateValue(arg) is string text)
                    args[i] = SpreadsheetCommon.MakeStringForFormula(text);
            }
            // Rejoined with "," rather than the local separator. Replaced arguments are trimmed;
            // arguments that were kept keep their original spacing.
            return Formula.Substring(0, open + 1) + string.Join(",", args) + ")";
        }

        /// <summary>
        /// Creates an XL3MEMBER formula using a connectionId and hierarchy.
        /// </summary>
        /// <param name="ConnectionId">The connection to use</param>
        /// <param name="Hierarchy">The hierarchy</param>
        /// <param name="Members">The list of members</param>
        private string XL3Member(int ConnectionId, string Hierarchy, IEnumerable<string> Members)
        {
            // Connection id, quoted hierarchy, then one quoted argument per member, unlike the
            // lookup and flex forms, which pack all members into one string.
            List<string> args = new List<string>();
            args.Add(ConnectionId.ToString());
            args.Add(SpreadsheetCommon.MakeStringForFormula(Hierarchy));
            foreach (string member in Members)
                args.Add(SpreadsheetCommon.MakeStringForFormula(member));
            return CreateFormula("XL3Member", args.ToArray());
        }

        /// <summary>
        /// The workbook culture's list separator, for example ";" in cultures that use a decimal
        /// comma. GetFlexMembers and the additional-argument overload of XL3MemberFormula use it
        /// when searching or building local formula text.
        /// </summary>
        private string Seperator
        {
            get { return Book.CurrentCulture.TextInfo.ListSeparator; }
        }

        /// <summary>
        /// Creates an XL3FLEXMEMBER formula using a connectionId, hierarchy, path and optional flexSetLevel.
        /// </summary>
        /// <param name="ConnectionId">The connection to use</param>
        /// <param name="Hierarchy">The hierarchy</param>
        /// <param name="Members">The list of members</param>
        /// <param name="FlexPath">The standard flex path (optional)</param>
        /// <param name="FlexSetLevel">The standard flex set level (optional)</param>
        private string XL3FlexMember(int ConnectionId, string Hierarchy, IEnumerable<string> Members, string FlexPath, int? FlexSetLevel)
        {
            // Members are joined with "," into a single string argument. For connection 2,
            // hierarchy H, members a and b, no path and level 1, the arguments are 2, quoted H,
            // quoted "a,b", an empty slot and 1.
            List<string> args = new List<string>();
            args.Add(ConnectionId.ToString());
            args.Add(SpreadsheetCommon.MakeStringForFormula(Hierarchy));
            string strMemList = "";
            string strSeperator = "";
            foreach (string member in Members)
            {
                strMemList += strSeperator + member;
                strSeperator = ",";
            }
            args.Add(SpreadsheetCommon.MakeStringForFormula(strMemList));
            // A null keeps the path slot even when there is no path, so the set level always stays
            // in the fifth position.
            if (!string.IsNullOrEmpty(FlexPath))
                args.Add(SpreadsheetCommon.MakeStringForFormula(FlexPath));
            else
                args.Add(null);
            if (FlexSetLevel.HasValue)
                args.Add(FlexSetLevel.Value.ToString());
            return CreateFormula("XL3FlexMember", args.ToArray());
        }

        /// <summary>
        /// Creates an XL3MEMBERLOOKUP formula.
        /// </summary>
        /// <param name="ConnectionId">The connection to use</param>
        /// <param name="Hierarchy">The hierarchy</param>
        /// <param name="Members">The list of members</param>
        /// <param name="Format">The format to use (optional)</param>
        /// <param name="Aggregation">The aggregation type to use (optional)</param>
        private string XL3MemberLookup(int ConnectionId, string Hierarchy, IEnumerable<string> Members, int? Format, int? Aggregation)
        {
            // Same member packing as XL3FlexMember.
            List<string> args = new List<string>();
            args.Add(ConnectionId.ToString());
            args.Add(SpreadsheetCommon.MakeStringForFormula(Hierarchy));
            string strMemList = "";
            string strSeperator = "";
            foreach (string member in Members)
            {
                strMemList += strSeperator + member;
                strSeperator = ",";
            }
            args.Add(SpreadsheetCommon.MakeStringForFormula(strMemList));
            // The arguments are positional, so Aggregation is written only after Format; an
            // Aggregation without a Format is dropped.
            if (Format.HasValue)
            {
                args.Add(Format.Value.ToString());
                if (Aggregation.HasValue)
                    args.Add(Aggregation.Value.ToString());
            }
            return CreateFormula("XL3MemberLookup", args.ToArray());
        }

        /// <summary>
        /// These overloads write the built formula into a cell's FormulaLocal, which matches the
        /// local separator used by CreateFormula; InsertFormulaReportBlock uses the first one.
        /// </summary>
        private void XL3MemberFormula(Range cell, Workbook.ArgumentSnifferInfo.FormulaSniffingTypes formulaType, int ConnectionId, string Hierarchy, IEnumerable<string> Members, int? Format, int? Aggregation, string FlexPath, int? FlexSetLevel)
        {
            cell.FormulaLocal = XL3MemberFormula(formulaType, ConnectionId, Hierarchy, Members, Format, Aggregation, FlexPath, FlexSetLevel);
        }
        private void XL3Member(Range cell, int ConnectionId, string Hierarchy, IEnumerable<string> Members)
        {
            cell.FormulaLocal = XL3Member(ConnectionId, Hierarchy, Members);
        }
        private void XL3MemberLookup(Range cell, int ConnectionId, string Hierarchy, IEnumerable<string> Members, int? Format, int? Aggregation)
        {
            cell.FormulaLocal = XL3MemberLookup(ConnectionId, Hierarchy, Members, Format, Aggregation);
        }
        #endregion

        /// <summary>
        /// CreateSubControllers runs after DataEngine and Book are set, so an override can already
        /// use them.
        /// </summary>
        public FormulaController(DataEngine de, Workbook book)
        {
            DataEngine = de;
            Book = book;

            CreateSubControllers();
        }

        /// <summary>
        /// Virtual so a subclass can supply its own TM1FormulaController.
        /// </summary>
        protected virtual void CreateSubControllers()
        {
            TM1 = new TM1FormulaController(this);
        }

        #region Drill Member
        /// <summary>
        /// Strips "_xll." and tests the "=xl3member" prefix, which also covers "=xl3memberlookup"
        /// because no bracket is required here. Any permission value other than Unset lets the
        /// drill go ahead. The final answer comes from GetDrillDirection.
        /// </summary>
        public bool CanDrillFormulaMember(Range cell)
        {
            string formula = cell.Formula.Replace("_xll.", "");
            if (Book.Permissions.IsAllowed[BookPermissions.DrillMemberFormulae] != PermissionAllowed.Unset && !string.IsNullOrEmpty(formula))
                if ((formula.StartsWith("=xl3member", StringComparison.InvariantCultureIgnoreCase))
                    || (formula.StartsWith("=xl3flexmember", StringComparison.InvariantCultureIgnoreCase)))
                    return GetDrillDirection(cell).HasValue;
            return false;
        }

        /// <summary>
        /// Determines which direction we can drill or null if can't drill.
        /// </summary>
        /// <param name="drillCell">The first cell of drilled area</param>
        /// <returns>The direction to drill or null</returns>
        private Directions? GetDrillDirection(Range drillCell)
        {
            // The edge test uses the limits of the first worksheet, whatever sheet the cell is on.
            bool lastColumn = drillCell.Column == Book.Worksheets[0].MaxColumns;
            bool lastRow = drillCell.Row == Book.Worksheets[0].MaxRows;
            Directions direction;

            // A member lookup on a Measures hierarchy never drills.
            if (IsMeasuresLookup(drillCell))
                return null;

            // Checks run in this order. A lookup to the right, skipping other-hierarchy members
            // and property lookups, means the member heads a row, so new members go below
            // (Vertical). A lookup below means Horizontal. Failing both, a same-hierarchy member
            // cell right or left means a horizontal list, and one below or above means a vertical
            // one. For example, a member in B2 with =XL3LOOKUP in C2 gives Vertical.
            if (!lastColumn && HasLookupIgnoringAcceptableFormulae(drillCell, Directions.Horizontal))
                direction = Directions.Vertical;
            else if (!lastRow && HasLookupIgnoringAcceptableFormulae(drillCell, Directions.Vertical))
                direction = Directions.Horizontal;
            else if (!lastColumn && IsMemberLookupCellOnSameHierarchy(drillCell, drillCell.Offset(0, 1)))
                direction = Directions.Horizontal;
            else if (drillCell.Column > 0 && IsMemberLookupCellOnSameHierarchy(drillCell, drillCell.Offset(0, -1)))
                direction = Directions.Horizontal;
            else if (!lastRow && IsMemberLookupCellOnSameHierarchy(drillCell, drillCell.Offset(1, 0)))
                direction = Directions.Vertical;
            else if (drillCell.Row > 0 && IsMemberLookupCellOnSameHierarchy(drillCell, drillCell.Offset(-1, 0)))
                direction = Directions.Vertical;
            else
                return null;

            // New members would have to go past the sheet edge, so there is no drill.
            if ((direction == Directions.Horizontal && lastColumn) || (direction == Directions.Vertical && lastRow))
                return null;

            return direction;
        }

        /// <summary>
        /// Uses the shorter sniffer overload, which has no flex outputs. It returns true only when
        /// the cell is a member formula, its arguments parse, and its hierarchy's type is Measures.
        /// </summary>
        private bool IsMeasuresLookup(Range drillCell)
        {
            FormulaSniffingTypes formulaType;
            int connectionId;
            string hierarchy;
            string[] memberArgs;
            int? format;
            int? aggregate;
            if (IsMemberLookupCell(drillCell)
            && Book.ArgumentSniffer.EvaluateXL3MemberFormula(drillCell, out formulaType, out connectionId, out hierarchy, out memberArgs, out format, out aggregate)
            && DataEngine.GetHierType(Book.Connections[connectionId], hierarchy) == DimensionTypes.Measures)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Steps outward from the drill cell one cell at a time. The first cell with a lookup call
        /// anywhere in its formula gives true. Member cells of another hierarchy on the same
        /// connection, and property lookups, are passed over. Any other cell, including an empty
        /// one, stops the walk with false. For example, B2 member, C2 other-hierarchy member, D2
        /// =XL3LOOKUP gives true.
        /// </summary>
        private bool HasLookupIgnoringAcceptableFormulae(Range drillCell, Directions direction)
        {
            Range curCell = drillCell;
            while (curCell.TryOffset(1, direction, out curCell))
            {
                if (CellContainsLookup(curCell))
                    return true;

                if (IsMemberLookupCellOnDifferentHierarchy(drillCell, curCell) || IsPropertyLookupCell(curCell))
                    continue;

                return false;
            }
            return false;
        }

        /// <summary>
        /// Looks at the next cell in the drill direction. If there is none, no drill; if it is not
        /// a member formula, drill Down. Otherwise an Up drill (collapse) is chosen when that cell
        /// is already a deeper flex level, or already shows one of the children.
        /// </summary>
        private DrillType? GetDrillType(Range drillCell, List<string> childMembers, Directions drillDir, FormulaSniffingTypes formulaType, int? sourceFlexLevel)
        {
            Range nextCell;
            if (!drillCell.TryOffset(1, drillDir, out nextCell))
                return null;

            if (!IsMemberLookupCell(nextCell))
                return DrillType.Down;

            if (formulaType == FormulaSniffingTypes.XL3FlexMember)
            {
                // A missing flex level counts as 0, so a neighbour at level 2 below a drilled cell
                // with no level gives Up.
                int? targetFlexLevel = GetFlexPathLevel(nextCell);
                if (!sourceFlexLevel.HasValue)
                    sourceFlexLevel = 0;
                if (!targetFlexLevel.HasValue)
                    targetFlexLevel = 0;
                if (targetFlexLevel > sourceFlexLevel)
                    return DrillType.Up;
            }
            else
            {
                // If the neighbour's arguments cannot be sniffed, the fallback searches its local
                // formula text for each child as a quoted literal, with inner quotes doubled the
                // way formulas write them.
                string[] members = GetMembersFromXL3Member(nextCell);
                if (members == null)
                {
                    string nextCellLocal = nextCell.FormulaLocal;
                    foreach (string child in childMembers)
                        if (nextCellLocal.Contains("\"" + child.Replace("\"", "\"\"") + "\""))
                            return DrillType.Up;
                }
                else
                {
                    foreach (string child in childMembers)
                        foreach (string member in members)
                            if (child == member)
                                return DrillType.Up;
                }
            }
            return DrillType.Down;
        }

        #region TryDrillMember

        /// <summary>
        /// Drills into the selected cell.
        /// </summary>
        /// <param name="cell">The cell with the formula to drill</param>
        /// <param name="skipToLevelNumber">If not null, skips straight to the given level, instead of just 
        /// going to the next level. i.e. 3</param>
        /// <param name="skipToLevel">If not null, skips straight to the given level, instead of just 
        /// going to the next level. i.e. "[Dimension].[Hierarchy].[Level]"</param>
        /// <param name="result">The details of the drill performed</param>
        /// <returns>True if any more detail was visible.</returns>
        public bool TryDrillFormulaMember(Range cell, int? skipToLevelNumber, string skipToLevel, out DrillFormulaMemberResult result)
        {
            // All out values start with defaults so the failure returns below leave result null.
            FormulaSniffingTypes formulaType = 0;
            int connectionId = 0;
            string hierarchy = null;
            string[] memberArgs = null;
            int? format = null;
            int? aggregate = null;
            string flexPath = null;
            int? flexLevel = null;
            int ?sourceFlexLevel = null;
            bool autoDrill = false;
            result = null;

            // The nine-output overload also gives the flex path name and flex set level of the
            // formula.
            if (!Book.ArgumentSniffer.EvaluateXL3MemberFormula(cell, out formulaType, out connectionId, out hierarchy, out memberArgs, out format, out aggregate, out flexPath, out flexLevel))
                return false;            

            Connection conn = Book.Connections[connectionId];
            List<string> childMembers;

            string sourceHierarchy = hierarchy;

            // Drops stale flex paths before FlexDrillFormulaMember looks them up by name or by
            // target area.
            cell.Worksheet.Workbook.FlexPaths.RemoveInvalidPaths();

            // For flex members, the children come from the flex set query, and the hierarchy is
            // replaced by the first child's, since a flex set can move to another hierarchy.
            if (formulaType == FormulaSniffingTypes.XL3FlexMember)
            {
                //Find child members of the selected member in the flexpath
                childMembers = FlexDrillFormulaMember(cell, flexPath, flexLevel, conn, hierarchy, memberArgs, skipToLevelNumber, skipToLevel, out autoDrill);
                if (childMembers.Count > 0)
                {
                    // Need to work out the set level and the hierarchy of the child, as the drill may jump levels, and even hierarchies
                    hierarchy = DataEngine.GetMemberProp(conn, childMembers[0], "HIERARCHY_UNIQUE_NAME");
                    // The new members' set level is one below the level skipped to, else one below
                    // the sniffed level, else 1. For example, sniffed level 2 with no skip gives
                    // 3.
                    if (skipToLevelNumber != null)
                        sourceFlexLevel = skipToLevelNumber + 1;
                    else
                        if (flexLevel != null)
                            sourceFlexLevel = flexLevel + 1;
                        else
                            sourceFlexLevel = 1;
                }
                else
                    sourceFlexLevel = (flexLevel != null) ? flexLevel + 1 : 1;
            }
            else
            {
                // See if we can work out the next level, i.e. a child of the selected member
                string hierUn = DataEngine.FixHierarchyName(conn, hierarchy);
                // Each member argument is resolved from caption or key to a unique name, and the
                // children of all members are concatenated in argument order as their
                // MEMBER_UNIQUE_NAME values.
                childMembers = memberArgs.Select(member => new
                {
                    member,
                    memberUn = DataEngine.GetMemberUniqueNameFromCaptionOrKey(conn, hierUn, member)
                })
                .SelectMany(a => DataEngine.GetMemberChildren(conn, a.memberUn), (a, child) => child["MEMBER_UNIQUE_NAME"])
                .ToList();
            }

            // A flex member with no children may still collapse (Up), so only non-flex formulas
            // stop here.
            if (childMembers.Count == 0 && formulaType != FormulaSniffingTypes.XL3FlexMember)
                //if we have no children, then we can't drill
                return false;
            Directions? drillDir = GetDrillDirection(cell);
            if (!drillDir.HasValue)
                return false;

            // GetDrillType gets the sniffed flex level, not the level computed for new members.
            DrillType? drillType = GetDrillType(cell, childMembers, drillDir.Value, formulaType, flexLevel);
            if (!drillType.HasValue)
                return false;
            // Expanding needs at least one child, whatever the formula type.
            if (drillType == DrillType.Down && childMembers.Count == 0)
                return false;

            // Bit of an adaption of what we do so we don't have to code it specially
            result = new DrillFormulaMemberResult();
            result.FormulaType = formulaType;
            result.Sheet = cell.Worksheet.Name;
            result.DrilledRow = cell.Row;             // The drilled row in the sheet, so we know where to insert
            result.DrilledColumn = cell.Column;       // The drilled column in the sheet, so we know where to insert

            result.Direction = drillDir.Value; // The rows or columns to drill into
            result.DrillType = drillType.Value;       // Whether to drill up or down

            result.ConnectionID = connectionId;      // The connection using to drill with
            result.Hierarchy = hierarchy;  // The hierarchy to drill into
            result.Format = format;           // The format to drill with
            result.FlexPath = flexPath;       // The optional flex path to drill with
            result.FlexSetLevel = sourceFlexLevel;  // The optional flex level used for auto drill
            result.Aggregate = aggregate;       // The aggregation to drill with

            int row1Offset;
            int column1Offset;
            int row2Offset;
            int column2Offset;
            bool result1;
            switch (drillType.Value)
            {
                case DrillType.Up:
                    // Collapsing deletes the rectangle from the first collapsed line across the
                    // whole formula width; expanding inserts a rectangle sized for the new
                    // members.
                    result1 = GatherArgumentsForDrillMemberUp(cell, conn, hierarchy, memberArgs, drillDir.Value, result,
                        out row1Offset, out column1Offset, out row2Offset, out column2Offset);
                    if (result1)
                        DeleteFormulaReportBlock(cell.Worksheet, drillDir.Value, row1Offset, column1Offset, row2Offset, column2Offset);
                    break;
                case DrillType.Down:
                    IEnumerable<string> membersToInsert;
                    result1 = GatherArgumentsForDrillMemberDown(cell, conn, hierarchy, memberArgs, childMembers, drillDir.Value,
                        result, out row1Offset, out column1Offset, out row2Offset, out column2Offset, out membersToInsert);
                    if (result1)
                    {
                        // Suppression follows the workbook's drill options. The block is only
                        // queued here, and is cleaned up after recalculation.
                        List<Range> newMems = InsertFormulaReportBlock(cell.Worksheet, drillDir.Value, membersToInsert,
                            formulaType,
                            connectionId, hierarchy, format, aggregate, cell.Row, cell.Column,
                            row1Offset, column1Offset, row2Offset, column2Offset,
                            Book.FormulaOptions.SuppressNullsOnDrill,
                            Book.FormulaOptions.SuppressZerosOnDrill,
                            result);
                        if (formulaType == FormulaSniffingTypes.XL3FlexMember)
                        {
                            // Rewrites the lookup formulas in the new lines so they refer to the
                            // new member cells or to the new hierarchy.
                            PostDrillFlexMemberFixup(cell, hierarchy, sourceHierarchy, drillDir, row1Offset, column1Offset, row2Offset, column2Offset, newMems);

                            // Auto-expanded flex sets drill each new flex member in turn. Going
                            // from the last to the first keeps the remaining cells in place,
                            // because each recursive drill only inserts beyond the member it
                            // expands. The recursive calls set LastDrillResult, but this call
                            // overwrites it afterwards.
                            if (autoDrill)
                                for (int i = newMems.Count - 1; i >= 0; i--)
                                {
                                    Range mem = newMems[i];
                                    if (IsFormulaCell(mem, "XL3Flexmember"))
                                    {
                                        // we recursively call ourselves to work the way down the flex members, until to reach the lowest member
                                        FormulaController.DrillFormulaMemberResult r = new FormulaController.DrillFormulaMemberResult();
                                        TryDrillFormulaMember(mem, null, null, out r);
                                    }
                                }
                        }
                    }
                    break;
                default:
                    throw new ArgumentException();
            }

            // When the gathering step failed, these are the -1 values it assigned.
            result.Row1 = row1Offset;
            result.Row2 = row2Offset;
            result.Column1 = column1Offset;
            result.Column2 = column2Offset;

            // Recorded whenever this point is reached, which makes HasPostCalculationSteps true
            // until ClearPostCalculationSteps runs.
            LastDrillResult = result;

            return result1;
        }

        /// <summary>
        /// For each new member cell, scans the lookup cells across its line of the drilled block
        /// (its row for a vertical drill, its column otherwise) and edits the non-local Formula
        /// text, which uses "," separators.
        /// </summary>
        private void PostDrillFlexMemberFixup(Range cell, string hierarchy, string oldHierarchy, Directions? drillDir, int row1Offset, int column1Offset, int row2Offset, int column2Offset, List<Range> newMems)
        {
            // copy flexpath 
            foreach (Range newCell in newMems)
            {
                Range drilledRange;
                if (drillDir.Value == Directions.Vertical)
                    drilledRange = cell.Worksheet.Cells[newCell.Row, column1Offset, newCell.Row, column2Offset];
                else
                    drilledRange = cell.Worksheet.Cells[row1Offset, newCell.Column, row2Offset, newCell.Column];

                foreach (Range myCell in drilledRange)
                {
                    if (IsFormulaCell(myCell, "XL3Lookup"))
                    {
                        string strFormula = myCell.Formula;
                        // With the hierarchy unchanged, the argument after the quoted hierarchy is
                        // replaced by the new member cell's address, so a filled-down lookup
                        // points at its own member.
                        if (strFormula.Contains("\"" + hierarchy + "\""))
                        {
                            // It's easier just to hack this out rather than build the whole formula up with lots of code
                            string strPattern = "\"" + hierarchy + "\",";
                            var index = strFormula.IndexOf(strPattern);
                            // The argument ends at the next comma after the pattern, or at the
                            // closing bracket when it is the last argument.
                            var lastIndex = strFormula.IndexOf(',', (index + 1 + strPattern.Length));
                            if(lastIndex == -1){
                                lastIndex = strFormula.IndexOf(')', (index + 1 + strPattern.Length));
                            }
                            if (oldHierarchy == hierarchy)
                                strFormula = strFormula.Substring(0, index)
                                    + strPattern + newCell.GetAddress(drillDir.Value != Directions.Vertical, drillDir.Value == Directions.Vertical)
                                    + strFormula.Substring(lastIndex);
                            else
                                strFormula = strFormula.Substring(0, index - 1) + strFormula.Substring(lastIndex);
                        }
                        // Then the old hierarchy keeps the drilled cell's absolute address, and
                        // the new hierarchy is inserted after it, taking the reference that
                        // followed the old one. For example, "[A]",B5 becomes "[A]",<drilled
                        // cell>,"[B]",B5.
                        if (oldHierarchy != hierarchy)
                            myCell.Formula = strFormula.Replace("\"" + oldHierarchy + "\"", "\"" + oldHierarchy + "\"" + "," + cell.GetAddress(true, true) + ",\"" + hierarchy + "\"");
                        else if (strFormula != myCell.Formula)
                            myCell.Formula = strFormula;
                    }
                }
            }
        }

        /// <summary>
        /// Finds the flex path by name, else the first valid path whose target area contains the
        /// cell. It then queries the members of the flex set for the next level, using the members
        /// the neighbouring lookups select as context. It returns an empty list when there is no
        /// set, no drill direction, no row axis, or the query reports the handled error.
        /// </summary>
        private List<string> FlexDrillFormulaMember(Range cell, string flexPathName, int? flexSetLevel, Connection conn, string hierarchy, string[] members, int? skipToLevelNumber, string skipToLevel, out bool autoDrill)
        {
            autoDrill = false;

            FlexPath myFlexPath = cell.Worksheet.Workbook.FlexPaths[flexPathName];

            if (myFlexPath == null)
            {
                myFlexPath = cell.Worksheet.Workbook.FlexPaths.FirstOrDefault(delegate (FlexPath fp) { return fp.Target != null && fp.Target.IsValid && fp.Target.ContainsPoint(cell.Location); });
            }

            string strMDXSet = null;
            string strSkipLevel = !string.IsNullOrEmpty(skipToLevel) ? skipToLevel + ".Members" : null;
            string strLevelHierarchy = null;
            string strLevel = null;
            int intLevelNumber = 0;
            // The flex set, with its AutoExpand flag, is consulted only when no skipToLevel is
            // given.
            if (myFlexPath != null && string.IsNullOrEmpty(strSkipLevel))
            {
                myFlexPath.FlexSets.RemoveInvalidSets();
                FlexSet mySet = myFlexPath.FlexSets[skipToLevelNumber != null ? skipToLevelNumber : flexSetLevel];
                if (mySet != null && mySet.MDX != null)
                {
                    strMDXSet = mySet.MDX.Value;
                    autoDrill = mySet.AutoExpand;
                    // A set written as "LEVEL:" plus a level unique name is turned into a
                    // Descendants template with a %MEMBERS% placeholder. This also gives the
                    // level's hierarchy and number for the MDX branch below.
                    if (strMDXSet.StartsWith("LEVEL:"))
                    {
                        strLevel = strMDXSet.Substring(6);
                        strMDXSet = GetFlexLevelMDX(conn, strLevel, out strLevelHierarchy, out intLevelNumber);
                    }
                }
            }

            Directions? drillDir = GetDrillDirection(cell);
            if (!string.IsNullOrEmpty(strMDXSet) && drillDir != null)
            {

                // Walks perpendicular to the drill, along the row or column of lookups beside the
                // member cell, to collect the members each lookup already pins.
                Directions lookupDir = drillDir.Value == Directions.Vertical ? Directions.Horizontal : Directions.Vertical;
                Range lookupCell = cell.Offset(1, lookupDir);

                // A fresh report for the connection, with the book's calculations registered on
                // it, so the query sees them.
                Report rep = DataEngine.BuildReport(conn, false);
                cell.Worksheet.Workbook.QueryClient.RegisterCalculations(rep);

                // Get the parent member ID
                while (lookupCell.HasFormula && !string.IsNullOrEmpty(lookupCell.Formula))
                {
                    int opType;
                    string[] opArgs;
                    string[] sniffedMembers; // The member is not necessarily able to be found from opArgs[1]
                    if (lookupCell.Worksheet.Workbook.ArgumentSniffer.EvaluateXL3LookupArguments(lookupCell, true, out opType, out opArgs, out sniffedMembers))
                    {
                        // Hierarchy arguments are paired by index with the sniffed members. A
                        // dimension pinned by a single member goes on the columns axis; once it
                        // has two or more it moves to filters.
                        for (int j = 0; j < opArgs.Length && j < sniffedMembers.Length; j++)
                        {
                            if (rep.TryFindDimension(opArgs[j], out Dimension myDim))
                            {
                                // If the member already exists in the report, then don't do anything, otherwise we can't just delete and recreate the report block
                                if (!myDim.MemberSelections.Exists(memsel => memsel.Item.UniqueName == sniffedMembers[j]))
                                {
                                    Member myMem = new Member();
                                    myMem.UniqueName = sniffedMembers[j];
                                    myDim.MemberSelections.Add(new MemberSelection(myMem));
                                    if (myDim.MemberSelections.Count > 1)
                                        myDim.Move(Axes.Filters);
                                    else
                                        myDim.Move(Axes.Columns);
                                }
                            }
                        }
                    }
                    lookupCell = lookupCell.Offset(1, lookupDir);
                }
                Axis myAxis;
                myAxis = rep.Axes[Axes.Rows];

                // Lookups seem leaf only now, so use Ancestor function - beware we can't allow users to use this
                if (DataEngine.GetProviderSupportsProp(rep.Connection, "MDX"))
                {
                    // For a LEVEL: set, %MEMBERS% becomes the last member pinned on that
                    // hierarchy, or Existing over its members when none is pinned. If that member
                    // sits deeper than the target level, its Ancestor at the level is used
                    // instead. For example, a member at level 3 with target level 2 gives
                    // Ancestor(member, level).
                    if (!string.IsNullOrEmpty(strLevelHierarchy))
                    {
                        string strColDimname = strLevelHierarchy;
                        Dimension myDimension = rep.FindDimension(strColDimname);
                        string strLevelName = "Existing(" + strColDimname + ".members)";
                        if (myDimension.MemberSelections.Count > 0)
                        {
                            strLevelName = myDimension.MemberSelections.Last().Item.UniqueName;
                            if (int.Parse(DataEngine.GetMemberProp(conn, strLevelName, "LEVEL_NUMBER")) > intLevelNumber)
                                strMDXSet = "Ancestor(%MEMBERS%," + strLevel + ")";

                        }
                        strMDXSet = strMDXSet.Replace("%MEMBERS%", strLevelName);

                        // Sort out the row dimensions and display options
                        myDimension.Move(Axes.Pages);
                    }

                    // Rows are non-empty and driven by the MDX string as the only member set on
                    // that axis.
                    myAxis.NonEmpty = true;
                    MdxStringSelectionItem mdxInfo = new MdxStringSelectionItem();
                    mdxInfo.MdxVariable = new StringVariable(strMDXSet);
                    MemberSet ms = new MemberSet();
                    myAxis.MemberSets.Add(ms);
                    ms.MemberSelections.Add(new MemberSelection(mdxInfo));
                }
                else
                {
                    // Providers without MDX support get the level's hierarchy on rows, selecting
                    // the whole level. This relies on strLevelHierarchy, which is set only for
                    // LEVEL: sets.
                    Dimension dim = rep.FindDimension(strLevelHierarchy);
                    dim.Move(myAxis.ID);
                    var firstLevel = DataEngine.InitLevel(rep.Connection, strLevel);
                    dim.MemberSelections.Add(new MemberSelection(firstLevel));
                }

                MemberReader reader = new MemberReader();
                try
                {
                    // Only read the first column i.e. the first set of members
                    DataEngine.ExecuteQueryReader(rep, reader);
                }
                catch (DataException ex)
                {
                    if (ex.ErrorCode == -1056309248) // "xml does not contain axis"
                        return new List<string>();
                    else
                        throw;
                }

                // get result
                if (reader.AxisDimensions.ContainsKey(Axes.Rows))
                {
                    List<List<string>> rows = reader.AxisDimensions[Axes.Rows];
                    if (rows.Count > 0)
                    {
                        return rows[0];
                    }
                }
            }
            return new List<string>();
        }

        /// <summary>
        /// Both properties come from level metadata. int.Parse throws if LEVEL_NUMBER is not
        /// numeric.
        /// </summary>
        private string GetFlexLevelMDX(Connection conn, string strLevel, out string strLevelHierarchy, out int levelNumber)
        {
            strLevelHierarchy = DataEngine.GetLevelProp(conn, strLevel, "HIERARCHY_UNIQUE_NAME");

            levelNumber = int.Parse(DataEngine.GetLevelProp(conn, strLevel, "LEVEL_NUMBER"));

            return "Descendants({%MEMBERS%}," + strLevel + ")";
        }

        /// <summary>
        /// Null when the cell's formula cannot be sniffed; a parsed formula without a level also
        /// gives null.
        /// </summary>
        private int? GetFlexPathLevel(Range cell)
        {
            FormulaSniffingTypes formulaType;
            int connectionId;
            string hierarchy;
            string[] memberArgs;
            int? format;
            int? aggregate;
            string flexPath;
            int? flexLevel;
            if (Book.ArgumentSniffer.EvaluateXL3MemberFormula(cell, out formulaType, out connectionId, out hierarchy, out memberArgs, out format, out aggregate, out flexPath, out flexLevel))
                return flexLevel;
            return null;
        }

        /// <summary>
        /// Null when the cell cannot be sniffed. GetDrillType then falls back to a text search.
        /// </summary>
        private string[] GetMembersFromXL3Member(Range cell)
        {
            FormulaSniffingTypes formulaType;
            int connectionId;
            string hierarchy;
            string[] memberArgs;
            int? format;
            int? aggregate;
            string flexPath;
            int? flexLevel;
            if (Book.ArgumentSniffer.EvaluateXL3MemberFormula(cell, out formulaType, out connectionId, out hierarchy, out memberArgs, out format, out aggregate, out flexPath, out flexLevel))
                return memberArgs;
            return null;
        }

        /// <summary>
        /// Returns false, with all offsets -1, when nothing below the drilled member can be
        /// removed. Otherwise it sets the delete rectangle and records the removed member arguments
        /// in result.DeletedMembers so an undo can reinsert them.
        /// </summary>
        private bool GatherArgumentsForDrillMemberUp(Range drillCell, Connection conn, string hierarchy, string[] members, Directions drillDir, DrillFormulaMemberResult result, out int row1DeleteOffset, out int column1DeleteOffset, out int row2DeleteOffset, out int column2DeleteOffset)
        {
            row1DeleteOffset = column1DeleteOffset = row2DeleteOffset = column2DeleteOffset = -1;

            string hierUn = DataEngine.FixHierarchyName(conn, hierarchy);

            // Ends up as the smallest LEVEL_NUMBER among the drilled cell's resolvable members;
            // members whose level does not parse are skipped.
            int maxLevel = int.MaxValue; //the level number of the most detailed member which we are collapsing up from

            foreach (string member in members)
            {
                string memberUn = DataEngine.GetMemberUniqueNameFromCaptionOrKey(conn, hierUn, member);
                int level;
                //if they specify the aggregate we might not actually be able to resolve a member
                if (int.TryParse(DataEngine.GetMemberProp(conn, memberUn, "LEVEL_NUMBER"), out level) && level < maxLevel)
                    maxLevel = level; //this gets the level of the leaf we are drilling up from
            }

            Range memberToRemove;
            if (!drillCell.TryOffset(1, drillDir, out memberToRemove))
                return false;

            // Find the last one to remove
            // Don't look past the first null value so we don't remove results of other formulae
            Range lastRemovableMemberCell = null;
            result.DeletedMembers = new List<string[]>();

            // Collects consecutive member cells after the drilled one. The walk stops at the first
            // cell on another connection, on another hierarchy (not checked for flex), or without
            // exactly one member argument.
            while (IsMemberLookupCell(memberToRemove))
            {
                FormulaSniffingTypes formulaType;
                int connectionId;
                string memberLocalHierarchy;
                string[] memberArgs;
                int? format;
                int? aggregate;
                string flexPath;
                int? flexLevel;
                Book.ArgumentSniffer.EvaluateXL3MemberFormula(memberToRemove, out formulaType, out connectionId, out memberLocalHierarchy, out memberArgs, out format, out aggregate, out flexPath, out flexLevel);
                if (connectionId != conn.Id || (result.FormulaType != FormulaSniffingTypes.XL3FlexMember && memberLocalHierarchy != hierarchy) || (memberArgs == null || memberArgs.Length != 1))
                    break;

                int level = -1;
                try
                {
                    if (!int.TryParse(DataEngine.GetMemberProp(conn, memberArgs[0], "LEVEL_NUMBER"), out level))
                        break;
                }
                catch (MetadataException)
                {
                    break;
                }

                // 0 is the root, can't go more abstract
                if (result.FormulaType != FormulaSniffingTypes.XL3FlexMember && level <= maxLevel)
                    break;

                // A flex cell is removed only when it has a level that is at least the level of
                // new members from this drill (sniffed level plus one).
                if (result.FormulaType == FormulaSniffingTypes.XL3FlexMember)
                {
                    int? targetFlexLevel = flexLevel;
                    if (!targetFlexLevel.HasValue)
                        break;
                    if (targetFlexLevel < result.FlexSetLevel)
                        break;

                }
                result.DeletedMembers.Add(memberArgs);
                lastRemovableMemberCell = memberToRemove;

                if (!memberToRemove.TryOffset(1, drillDir, out memberToRemove))
                    break;
            }

            if (lastRemovableMemberCell == null)
                return false;
            // Remove from the first to the last cell that shouldn't be shown and that aren't empty

            Range firstFormulaCell;
            // The rectangle starts one line past the drilled cell, at the first formula cell
            // across from it, and ends at the last removable line and the last formula cell. For
            // example, drilling B3 vertically with formulas in A3:E3 and removable B4:B6 deletes
            // A4:E6.
            if (!FindLastFormulaCell(drillCell, drillDir, SearchDirections.Backward).TryOffset(1, drillDir, out firstFormulaCell))
                return false;
            Range lastFormulaCell = FindLastFormulaCell(drillCell, drillDir, SearchDirections.Forward);

            row1DeleteOffset = firstFormulaCell.Row;
            column1DeleteOffset = firstFormulaCell.Column;
            row2DeleteOffset = drillDir == Directions.Vertical ? lastRemovableMemberCell.Row : lastFormulaCell.Row;
            column2DeleteOffset = drillDir == Directions.Vertical ? lastFormulaCell.Column : lastRemovableMemberCell.Column;
            return true;
        }


        /// <summary>
        /// Sizes the insertion. It starts one line after the drilled cell at the first formula cell
        /// across from it, and extends past the last formula cell by as many lines as there are new
        /// members.
        /// </summary>
        private bool GatherArgumentsForDrillMemberDown(Range drillCell, Connection conn, string hierarchy, string[] members, List<string> children, Directions drillDir, DrillFormulaMemberResult result, out int row1Offset, out int column1Offset, out int row2Offset, out int column2Offset, out IEnumerable<string> membersToInsert)
        {
            row1Offset = column1Offset = row2Offset = column2Offset = -1;
            membersToInsert = null;

            Range firstFormulaCell;
            if (!FindLastFormulaCell(drillCell, drillDir, SearchDirections.Backward).TryOffset(1, drillDir, out firstFormulaCell))
                return false;

            // Children already listed as arguments are skipped, and Except also removes duplicate
            // children. For example, drilling B3 vertically with formulas in A3:E3 and three new
            // children gives A4:E6.
            IEnumerable<string> toInsert = children.Except(members);
            Range lastCellInNewArea;
            if (!FindLastFormulaCell(drillCell, drillDir, SearchDirections.Forward).TryOffset(toInsert.Count(), drillDir, out lastCellInNewArea))
                return false;

            row1Offset = firstFormulaCell.Row;
            column1Offset = firstFormulaCell.Column;
            row2Offset = lastCellInNewArea.Row;
            column2Offset = lastCellInNewArea.Column;
            membersToInsert = toInsert.ToArray();
            return true;
        }

        /// <summary>
        /// A horizontal drill's columns close up leftwards; a vertical drill's rows close upwards.
        /// </summary>
        private static void DeleteFormulaReportBlock(Worksheet sheet, Directions drillDir, int row1Offset, int column1Offset, int row2Offset, int column2Offset)
        {
            sheet.DeleteCells(row1Offset, column1Offset, row2Offset, column2Offset, drillDir == Directions.Horizontal ? DeleteShiftDirection.Left : DeleteShiftDirection.Up);
        }

        /// <summary>
        /// Inserts blank cells for the block, writes one member formula per new member after the
        /// drill cell, copies the drill line's other formulas into the new lines, applies indent
        /// and lighter backgrounds, and queues suppression. It returns the new member cells in
        /// insertion order.
        /// </summary>
        private List<Range> InsertFormulaReportBlock(Worksheet sheet, Directions drillDir, IEnumerable<string> membersToInsert, FormulaSniffingTypes formulaType, int connectionId, string hierarchy, int? format, int? aggregateFunction, int drillCellRow, int drillCellColumn, int insertStartRangeRow, int insertStartRangeColumn, int endRangeRow, int endRangeColumn, bool suppressNulls, bool suppressZeros, DrillFormulaMemberResult result)
        {
            List<Range> newMems = new List<Range>();

            switch (drillDir)
            {
                case Directions.Vertical:
                    sheet.InsertCells(insertStartRangeRow, insertStartRangeColumn, endRangeRow, endRangeColumn, InsertShiftDirection.Down, InsertedValueHandling.SmartValue);
                    break;
                case Directions.Horizontal:
                    sheet.InsertCells(insertStartRangeRow, insertStartRangeColumn, endRangeRow, endRangeColumn, InsertShiftDirection.Right, InsertedValueHandling.SmartValue);
                    break;
                default:
                    return newMems;
            }

            Range cell = sheet.Cells[drillCellRow, drillCellColumn];

            CellFormat isolatedFormat = null;
            // Indent applies only to vertical drills. A source indent of -1 counts as none, so the
            // new rows get 1; otherwise they get one more, for example 2 becomes 3.
            if (drillDir == Directions.Vertical && Book.FormulaOptions.IndentOnDrill)
            {
                CellFormat initialFormat = CellFormat.Get(cell);
                isolatedFormat = new CellFormat();
                if (initialFormat.IndentLevel > -1)
                    isolatedFormat.IndentLevel = initialFormat.IndentLevel + 1;
                else
                    isolatedFormat.IndentLevel = 1;
            }

            CellFormat lightenedFormat = null;
            // The new member cells get the drilled cell's back colour moved a quarter of the way
            // to white, when its BackColorOle is not -1. The rest of the block uses the same
            // lightening of the neighbouring cell's colour.
            if (Book.FormulaOptions.LightenBackgroundOnDrill)
            {
                CellFormat realInitialFormat = CellFormat.Get(cell);
                if (isolatedFormat == null)
                    isolatedFormat = new CellFormat();

                if (realInitialFormat.BackColorOle != -1)
                    isolatedFormat.BackColor = ColorPalette.Lerp(realInitialFormat.BackColor, Color.White, 0.25f);

                Range neighbourCell;
                if (cell.TryOffset(1, drillDir == Directions.Vertical ? Directions.Horizontal : Directions.Vertical, out neighbourCell))
                {
                    CellFormat neighbourInitialFormat = CellFormat.Get(neighbourCell);
                    if (neighbourInitialFormat.BackColorOle != -1)
                    {
                        lightenedFormat = new CellFormat();
                        lightenedFormat.BackColor = ColorPalette.Lerp(neighbourInitialFormat.BackColor, Color.White, 0.25f);
                    }
                }
            }

            foreach (string toInsert in membersToInsert)
            {
                // Each member goes one step further on, so the first lands directly after the
                // drill cell, inside the inserted block.
                cell = cell.Offset(1, drillDir);
                newMems.Add(cell);

                // During an undo, result is null, so the reinserted formulas lose their flex path
                // and level.
                XL3MemberFormula(cell, formulaType, connectionId, hierarchy, new string[] { toInsert }, format, aggregateFunction, result?.FlexPath, result?.FlexSetLevel);

                if (isolatedFormat != null)
                    CellFormat.Apply(isolatedFormat, cell);
            }

            if (drillDir == Directions.Vertical)
            {
                // Fills down from the drill row into the new rows, across every block column
                // except the drill column, which already holds member formulas. For example, block
                // A4:E6 with drill column B fills A3:A6 and C3:E6.
                if (insertStartRangeColumn != endRangeColumn) //If there was nothing in the report drilling into, then there's no need to fill subsequent cells
                {
                    if (drillCellColumn == insertStartRangeColumn)
                    {
                        sheet.Cells[insertStartRangeRow - 1, insertStartRangeColumn + 1, endRangeRow, endRangeColumn].FillDown();
                    }
                    else if (drillCellColumn == endRangeColumn)
                    {
                        sheet.Cells[insertStartRangeRow - 1, insertStartRangeColumn, endRangeRow, endRangeColumn - 1].FillDown();
                    }
                    else
                    {
                        sheet.Cells[insertStartRangeRow - 1, insertStartRangeColumn, endRangeRow, drillCellColumn - 1].FillDown();
                        sheet.Cells[insertStartRangeRow - 1, drillCellColumn + 1, endRangeRow, endRangeColumn].FillDown();
                    }
                }
            }
            else if (insertStartRangeRow != endRangeRow) //If there was nothing in the report drilling into, then there's no need to fill subsequent cells
            {
                if (drillCellRow == insertStartRangeRow)
                {
                    sheet.Cells[insertStartRangeRow + 1, insertStartRangeColumn - 1, endRangeRow, endRangeColumn].FillRight();
                }
                else if (drillCellRow == endRangeRow)
                {
                    sheet.Cells[insertStartRangeRow, insertStartRangeColumn - 1, endRangeRow - 1, endRangeColumn].FillRight();
                }
                else
                {
                    sheet.Cells[insertStartRangeRow, insertStartRangeColumn - 1, drillCellRow - 1, endRangeColumn].FillRight();
                    sheet.Cells[drillCellRow + 1, insertStartRangeColumn - 1, endRangeRow, endRangeColumn].FillRight();
                }
            }

            if (Book.FormulaOptions.LightenBackgroundOnDrill && lightenedFormat != null)
            {
                // The lightened area leaves out the drill column or row, which got the isolated
                // format.
                Range newRange = sheet.Cells[insertStartRangeRow + (drillDir == Directions.Horizontal ? 1 : 0), insertStartRangeColumn + (drillDir == Directions.Horizontal ? 0 : 1), endRangeRow, endRangeColumn];
                CellFormat.Apply(lightenedFormat, newRange);
            }

            // Suppression is deferred because lookup values are only known after the new formulas
            // calculate.
            if (suppressNulls || suppressZeros)
                RegisterFormulaBlockForNullAndZeroRemoval(sheet, insertStartRangeRow, insertStartRangeColumn, endRangeRow, endRangeColumn, drillDir, suppressNulls, suppressZeros, result);

            return newMems;
        }

        /// <summary>
        /// Reverses a drill from its result. An expansion is undone by deleting its recorded
        /// rectangle (already shrunk by any suppression). A collapse is undone by reinserting the
        /// first argument of each deleted member, without suppression.
        /// </summary>
        public void UndoDrillFormulaMember(DrillFormulaMemberResult result)
        {
            if (result.DrillType == DrillType.Down)
            {
                DeleteFormulaReportBlock(Book.Worksheets[result.Sheet], result.Direction, result.Row1, result.Column1, result.Row2, result.Column2);
            }
            else
            {
                var membersToInsert = result.DeletedMembers.Where(memlist => memlist.Length > 0).Select(memlist => memlist[0]);
                InsertFormulaReportBlock(Book.Worksheets[result.Sheet], result.Direction,
                                membersToInsert,
                                result.FormulaType,
                                result.ConnectionID, result.Hierarchy, result.Format, result.Aggregate, result.DrilledRow, result.DrilledColumn,
                                result.Row1, result.Column1, result.Row2, result.Column2, false, false, null);
            }
        }
        #endregion
        #endregion

        #region Post Calc
        /// <summary>
        /// The first registration of a batch creates the queue. Null tracking for the drilled sheet
        /// starts only when that first call asks for null suppression. Each closure keeps its
        /// block's bounds and options until RemoveNullsAndZeros runs it.
        /// </summary>
        private void RegisterFormulaBlockForNullAndZeroRemoval(Worksheet drillSheet, int insertStartRangeRow, int insertStartRangeColumn, int endRangeRow, int endRangeColumn, Directions drillDir, bool suppressNulls, bool suppressZeros, DrillFormulaMemberResult result)
        {
            if (m_FormulaBlocksForNullOrZeroRemoval == null)
            {
                if (suppressNulls)
                {
                    _drillingSheetName = drillSheet.Name;
                    _nullLookupRanges = new ConcurrentBag<Point>();
                }

                m_FormulaBlocksForNullOrZeroRemoval = new List<System.Action>();
            }

            m_FormulaBlocksForNullOrZeroRemoval.Add(() => RemoveNullsAndZerosFromFormulaBlock(drillSheet, insertStartRangeRow, insertStartRangeColumn, endRangeRow, endRangeColumn, drillDir, suppressNulls, suppressZeros, result));
        }

        /// <summary>
        /// True after any drill that reached the end of TryDrillFormulaMember, or while suppression
        /// work is queued.
        /// </summary>
        public bool HasPostCalculationSteps
        {
            get { return m_FormulaBlocksForNullOrZeroRemoval != null || LastDrillResult != null; }
        }

        public void ClearPostCalculationSteps()
        {
            m_FormulaBlocksForNullOrZeroRemoval = null;
            LastDrillResult = null;
        }

        /// <summary>
        /// Suppression runs before autofit, so columns are sized for the cells that remain.
        /// </summary>
        public void PerformPostCalculationSteps()
        {
            RemoveNullsAndZeros();
            AutoResizeDrilledColumns();
        }

        /// <summary>
        /// Runs every queued block once, then clears the queue together with the null tracking
        /// state.
        /// </summary>
        private void RemoveNullsAndZeros()
        {
            // Now that calculations are complete, we know which cells didn't get a value

            if (m_FormulaBlocksForNullOrZeroRemoval == null)
                return;

            foreach (System.Action remover in m_FormulaBlocksForNullOrZeroRemoval)
                remover();

            m_FormulaBlocksForNullOrZeroRemoval = null;
            _nullLookupRanges = null;
            _drillingSheetName = null;
        }

        private void AutoResizeDrilledColumns()
        {
            // Runs only when the option is on and the drill was an expansion or vertical. The
            // width is inclusive; for example Column1 2 and Column2 5 autofit 4 columns starting
            // at 2.
            if (LastDrillResult != null && Book.FormulaOptions.AutoResizeColumnsOnDrill && (LastDrillResult.DrillType == DrillType.Down || LastDrillResult.Direction == Directions.Vertical))
                Book.Worksheets[LastDrillResult.Sheet].AutoFitColumns(LastDrillResult.Column1, LastDrillResult.Column2 - LastDrillResult.Column1 + 1);
        }

        /// <summary>
        /// Deletes each row (vertical drill) or column (horizontal drill) of the inserted block
        /// that has at least one lookup and in which every lookup is empty, null when nulls are
        /// suppressed, or numeric zero when zeros are suppressed. It then shrinks the recorded
        /// rectangle by the number deleted.
        /// </summary>
        private void RemoveNullsAndZerosFromFormulaBlock(Worksheet drillSheet, int insertStartRangeRow, int insertStartRangeColumn, int endRangeRow, int endRangeColumn, Directions drillDir, bool suppressNulls, bool suppressZeros, DrillFormulaMemberResult result)
        {
            if (!suppressNulls && !suppressZeros)
                return;

            // The collected null positions are copied into a set for lookups; with no null
            // tracking, the set is empty.
            HashSet<Point> nullLookRanges = new HashSet<Point>(_nullLookupRanges ?? Enumerable.Empty<Point>());

            var rows = new List<Range>();

            foreach (var row in GetRowsOrColumns(drillSheet, insertStartRangeRow, insertStartRangeColumn, endRangeRow, endRangeColumn, drillDir))
            {
                bool equalsNullOrZero = true;
                bool hasLookups = false;

                foreach (var cell in row)
                {
                    if (IsLookupCell(cell))
                    {
                        hasLookups = true;
                        if (cell.ValueType != CellValueTypes.Empty)
                        {
                            if (!suppressNulls || !CellIsNull(cell, nullLookRanges))
                            {
                                // Only numeric values can count as zero; text, or an error when
                                // only zeros are suppressed, keeps the line.
                                if (!suppressZeros || cell.ValueType != CellValueTypes.Number || (double)cell.Value != 0)
                                {
                                    equalsNullOrZero = false;
                                    break;
                                }
                            }
                        }
                    }
                }
                if (equalsNullOrZero && hasLookups)
                    rows.Add(row);
            }
            // Loop in reverse so the data doesn't shift and get messed up

            for (int i = rows.Count - 1; i >= 0; i--)
            {
                Range row = rows[i];
                drillSheet.DeleteCells(row.Row, row.Column, row.Row + row.RowCount - 1, row.Column + row.ColumnCount - 1, drillDir == Directions.Horizontal ? DeleteShiftDirection.Left : DeleteShiftDirection.Up);
            }

            // The flag is OR-ed so it stays set across several blocks sharing one result. For
            // example, five inserted rows with two suppressed reduce Row2 by 2.
            result.InsertedRangesSupressed |= (rows.Count > 0);
            if (result.InsertedRangesSupressed)
            {
                if (drillDir == Directions.Horizontal)
                    result.Column2 -= rows.Count;
                else
                    result.Row2 -= rows.Count;
            }
        }

        /// <summary>
        /// When the workbook replaces null values, a null lookup no longer shows #N/A, so the
        /// positions registered during calculation decide. Otherwise a #N/A error marks a null.
        /// </summary>
        private bool CellIsNull(Range cell, HashSet<Point> nullLookRanges)
        {
            if (Book.FormulaOptions.ReplaceNullValues)
                return nullLookRanges.Contains(cell.Location);
            return cell.ValueType == CellValueTypes.Error && cell.Error == CellErrorType.NA;
        }

        /// <summary>
        /// Only reports from this workbook and for the sheet being drilled are kept.
        /// </summary>
        public void RegisterNullLookupResult(Workbook callerWorkbook, string sheetName, int column, int row)
        {
            if (callerWorkbook == Book && _drillingSheetName == sheetName)
                _nullLookupRanges.Add(new Point(column, row));
        }

        /// <summary>
        /// Lazily yields one single-column range per column for a horizontal drill, or one
        /// single-row range per row for a vertical one. Because it is an iterator, an unknown
        /// direction throws only when enumeration starts.
        /// </summary>
        private IEnumerable<Range> GetRowsOrColumns(Worksheet drillSheet, int insertStartRangeRow, int insertStartRangeColumn, int endRangeRow, int endRangeColumn, Directions drillDir)
        {
            Range drillingArea = drillSheet.Cells[insertStartRangeRow, insertStartRangeColumn, endRangeRow, endRangeColumn];
            switch (drillDir)
            {
                case Directions.Horizontal:
                    for (int i = 0; i < drillingArea.ColumnCount; i++)
                        yield return drillSheet.Cells[drillingArea.Row, drillingArea.Column + i, drillingArea.Row + drillingArea.RowCount - 1, drillingArea.Column + i];
                    break;
                case Directions.Vertical:
                    for (int i = 0; i < drillingArea.RowCount; i++)
                        yield return drillSheet.Cells[drillingArea.Row + i, drillingArea.Column, drillingArea.Row + i, drillingArea.Column + drillingArea.ColumnCount - 1];
                    break;
                default:
                    throw new InvalidEnumArgumentException("drillDir", (int)drillDir, typeof(Directions));
            }
        }
        #endregion

        /// <summary>
        /// Walks across the drill line (perpendicular to the drill) from the drill cell, forward or
        /// backward, and returns the last cell in the run of formula cells. The walk stops at the
        /// sheet edge. If the drill cell itself fails the test, the drill cell is returned.
        /// </summary>
        private Range FindLastFormulaCell(Range drillCell, Directions drillDir, SearchDirections searchDirection)
        {
            int mult = (searchDirection == SearchDirections.Forward) ? 1 : -1;

            Directions? findDirection;
            switch (drillDir)
            {
                case Directions.Horizontal:
                    findDirection = Directions.Vertical;
                    break;
                case Directions.Vertical:
                    findDirection = Directions.Horizontal;
                    break;
                default:
                    throw new InvalidEnumArgumentException("drillDir", (int)drillDir, typeof(Directions));
            }

            Range lastFormulaCell = drillCell;
            Range curCell = drillCell;
            // && binds tighter than ||, so a cell continues the run if it has a formula that is
            // not a dimension lookup, or if it is a spark chart cell. IsSparkChartChartCell is
            // reached whenever the first part fails, so a subclass must override it.
            while (curCell.HasFormula && !IsDimensionLookupCell(curCell) || IsSparkChartChartCell(curCell))
            {
                lastFormulaCell = curCell;
                if (!curCell.TryOffset(mult, findDirection.Value, out curCell))
                    break;
            }
            return lastFormulaCell;
        }

        /// <summary>
        /// True only when both cells are member formulas that parse, on the same connection, with
        /// hierarchies equal ignoring case.
        /// </summary>
        private bool IsMemberLookupCellOnSameHierarchy(Range cellToMatch, Range cellThatMayMatch)
        {
            FormulaSniffingTypes type1;
            int connection1;
            int connection2;
            string hierarchy1;
            string hierarchy2;
            string[] memberArgs1;
            int? format;
            int? aggregation;
            if (IsMemberLookupCell(cellToMatch) && IsMemberLookupCell(cellThatMayMatch)
            && Book.ArgumentSniffer.EvaluateXL3MemberFormula(cellToMatch, out type1, out connection1, out hierarchy1, out memberArgs1, out format, out aggregation)
            && Book.ArgumentSniffer.EvaluateXL3MemberFormula(cellThatMayMatch, out type1, out connection2, out hierarchy2, out memberArgs1, out format, out aggregation))
            {
                return connection1 == connection2 && string.Equals(hierarchy1, hierarchy2, StringComparison.InvariantCultureIgnoreCase);
            }
            return false;
        }

        /// <summary>
        /// True only for two parsed member formulas on the same connection with different
        /// hierarchies; different connections give false.
        /// </summary>
        private bool IsMemberLookupCellOnDifferentHierarchy(Range cellToMatch, Range cellThatMayMatch)
        {
            FormulaSniffingTypes type1;
            int connection1;
            int connection2;
            string hierarchy1;
            string hierarchy2;
            string[] memberArgs1;
            int? format;
            int? aggregation;
            if (IsMemberLookupCell(cellToMatch) && IsMemberLookupCell(cellThatMayMatch)
            && Book.ArgumentSniffer.EvaluateXL3MemberFormula(cellToMatch, out type1, out connection1, out hierarchy1, out memberArgs1, out format, out aggregation)
            && Book.ArgumentSniffer.EvaluateXL3MemberFormula(cellThatMayMatch, out type1, out connection2, out hierarchy2, out memberArgs1, out format, out aggregation))
            {
                return connection1 == connection2 && !string.Equals(hierarchy1, hierarchy2, StringComparison.InvariantCultureIgnoreCase);
            }
            return false;
        }

        /// <summary>
        /// The base class throws; subclasses decide how spark chart cells are recognised.
        /// </summary>
        public virtual bool IsSparkChartChartCell(Range targetRange)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Case-insensitive substring test of the font family against the fixed marker text; null
        /// gives false.
        /// </summary>
        protected static bool IsFontFamilySparkChartFont(string fontFamily)
        {
            return (fontFamily != null && fontFamily.Contains("TalmeVio", StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Line, FillQuartile and Area all map to the spark line function. Only the XL3 names are
        /// returned, and unlisted chart types throw NotImplementedException.
        /// </summary>
        public string GetFunctionName(MicroChartTypes ChartType)
        {
            switch (ChartType)
            {
                case MicroChartTypes.Columns:
                    return SparkColumnsFunctionName;
                case MicroChartTypes.Line:
                case MicroChartTypes.FillQuartile:
                    return SparkLineFunctionName;
                case MicroChartTypes.WinLose:
                    return SparkWinLoseFunctionName;
                case MicroChartTypes.Bullet:
                    return SparkBulletFunctionName;
                case MicroChartTypes.Icon:
                    return SparkIconFunctionName;
                case MicroChartTypes.Horizon:
                    return SparkHorizonFunctionName;
                case MicroChartTypes.Pie:
                    return SparkPieFunctionName;
                case MicroChartTypes.Box:
                    return SparkBoxFunctionName;
                case MicroChartTypes.Dot:
                    return SparkDotFunctionName;
                case MicroChartTypes.Lolliplot:
                    return SparkLolliplotFunctionName;
                case MicroChartTypes.Bar:
                    return SparkBarFunctionName;
                case MicroChartTypes.Area:
                    return SparkLineFunctionName;
                case MicroChartTypes.Heatmap:
                    return SparkHeatmapFunctionName;
                case MicroChartTypes.Compare:
                    return SparkCompareFunctionName;
                default:
                    throw new NotImplementedException(string.Format("'{0}' is not a recognised {1}.", ChartType, "ChartType"));
            }
        }

        /// <summary>
        /// Tests the XL3 names, then the TGK names, then Compare. The bracket after each name stops
        /// one name from matching another's prefix. A cell without a formula, or with none of these
        /// names, reports Line with a null function name and false.
        /// </summary>
        public bool IsInCellChart(Range cell, out MicroChartTypes type, out string functionName)
        {
            if (!cell.HasFormula)
            {
                type = MicroChartTypes.Line;
                functionName = null;
                return false;
            }
            string formulaLocal = cell.FormulaLocal;
            if (IsFormulaFormulaName(formulaLocal, FormulaController.SparkLineFunctionName))
            {
                type = MicroChartTypes.Line;
                functionName = FormulaController.SparkLineFunctionName;
                return true;
            }
            if (IsFormulaFormulaName(formulaLocal, FormulaController.SparkColumnsFunctionName))
            {
                type = MicroChartTypes.Columns;
                functionName = FormulaController.SparkColumnsFunctionName;
                return true;
            }
            if (IsFormulaFormulaName(formulaLocal, FormulaController.SparkBarFunctionName))
            {
                type = MicroChartTypes.Bar;
                functionName = FormulaController.SparkBarFunctionName;
                return true;
            }
            if (IsFormulaFormulaName(formulaLocal, FormulaController.SparkWinLoseFunctionName))
            {
                type = MicroChartTypes.WinLose;
                functionName = FormulaController.SparkWinLoseFunctionName;
                return true;
            }
            if (IsFormulaFormulaName(formulaLocal, FormulaController.SparkBulletFunctionName))
            {
                type = MicroChartTypes.Bullet;
                functionName = FormulaController.SparkBulletFunctionName;
                return true;
            }
            if (IsFormulaFormulaName(formulaLocal, FormulaController.SparkIconFunctionName))
            {
                type = MicroChartTypes.Icon;
                functionName = FormulaController.SparkIconFunctionName;
                return true;
            }
            if (IsFormulaFormulaName(formulaLocal, FormulaController.SparkHorizonFunctionName))
            {
                type = MicroChartTypes.Horizon;
                functionName = FormulaController.SparkHorizonFunctionName;
                return true;
            }
            if (IsFormulaFormulaName(formulaLocal, FormulaController.SparkPieFunctionName))
            {
                type = MicroChartTypes.Pie;
                functionName = FormulaController.SparkPieFunctionName;
                return true;
            }
            if (IsFormulaFormulaName(formulaLocal, FormulaController.SparkBoxFunctionName))
            {
                type = MicroChartTypes.Box;
                functionName = FormulaController.SparkBoxFunctionName;
                return true;
            }
            if (IsFormulaFormulaName(formulaLocal, FormulaController.SparkDotFunctionName))
            {
                type = MicroChartTypes.Dot;
                functionName = FormulaController.SparkDotFunctionName;
                return true;
            }
            if (IsFormulaFormulaName(formulaLocal, FormulaController.SparkLolliplotFunctionName))
            {
                type = MicroChartTypes.Lolliplot;
                functionName = FormulaController.SparkLolliplotFunctionName;
                return true;
            }
            if (IsFormulaFormulaName(formulaLocal, FormulaController.SparkHeatmapFunctionName))
            {
                type = MicroChartTypes.Heatmap;
                functionName = FormulaController.SparkHeatmapFunctionName;
                return true;
            }
            if (IsFormulaFormulaName(formulaLocal, FormulaController.TGKSparkLineFunctionName))
            {
                type = MicroChartTypes.Line;
                functionName = FormulaController.TGKSparkLineFunctionName;
                return true;
            }
            if (IsFormulaFormulaName(formulaLocal, FormulaController.TGKSparkColumnsFunctionName))
            {
                type = MicroChartTypes.Columns;
                functionName = FormulaController.TGKSparkColumnsFunctionName;
                return true;
            }
            if (IsFormulaFormulaName(formulaLocal, FormulaController.TGKSparkBarFunctionName))
            {
                type = MicroChartTypes.Bar;
                functionName = FormulaController.TGKSparkBarFunctionName;
                return true;
            }
            if (IsFormulaFormulaName(formulaLocal, FormulaController.TGKSparkWinLoseFunctionName))
            {
                type = MicroChartTypes.WinLose;
                functionName = FormulaController.TGKSparkWinLoseFunctionName;
                return true;
            }
            if (IsFormulaFormulaName(formulaLocal, FormulaController.TGKSparkBulletFunctionName))
            {
                type = MicroChartTypes.Bullet;
                functionName = FormulaController.TGKSparkBulletFunctionName;
                return true;
            }
            if (IsFormulaFormulaName(formulaLocal, FormulaController.TGKSparkIconFunctionName))
            {
                type = MicroChartTypes.Icon;
                functionName = FormulaController.TGKSparkIconFunctionName;
                return true;
            }
            if (IsFormulaFormulaName(formulaLocal, FormulaController.TGKSparkHorizonFunctionName))
            {
                type = MicroChartTypes.Horizon;
                functionName = FormulaController.TGKSparkHorizonFunctionName;
                return true;
            }
            if (IsFormulaFormulaName(formulaLocal, FormulaController.TGKSparkPieFunctionName))
            {
                type = MicroChartTypes.Pie;
                functionName = FormulaController.TGKSparkPieFunctionName;
                return true;
            }
            if (IsFormulaFormulaName(formulaLocal, FormulaController.TGKSparkBoxFunctionName))
            {
                type = MicroChartTypes.Box;
                functionName = FormulaController.TGKSparkBoxFunctionName;
                return true;
            }
            if (IsFormulaFormulaName(formulaLocal, FormulaController.TGKSparkDotFunctionName))
            {
                type = MicroChartTypes.Dot;
                functionName = FormulaController.TGKSparkDotFunctionName;
                return true;
            }
            if (IsFormulaFormulaName(formulaLocal, FormulaController.TGKSparkLolliplotFunctionName))
            {
                type = MicroChartTypes.Lolliplot;
                functionName = FormulaController.TGKSparkLolliplotFunctionName;
                return true;
            }
            if (IsFormulaFormulaName(formulaLocal, FormulaController.SparkCompareFunctionName))
            {
                type = MicroChartTypes.Compare;
                functionName = FormulaController.SparkCompareFunctionName;
                return true;
            }

            type = MicroChartTypes.Line;
            functionName = null;
            return false;
        }

        #region Formula helper measures

        /// <summary>
        /// True only when the formula starts with one of the three lookup functions.
        /// </summary>
        private static bool IsLookupCell(Range cell)
        {
            return (IsFormulaCell(cell, LOOKUP_STRING) || IsFormulaCell(cell, LOOKUPLEGACY_STRING) || IsFormulaCell(cell, LOOKUPRW_STRING));
        }

        private static bool IsDimensionLookupCell(Range cell)
        {
            return (IsFormulaCell(cell, FormulaController.DIMENSION_LOOKUP_STRING));
        }

        private static bool IsMemberLookupCell(Range cell)
        {
            return (IsFormulaCell(cell, MEMBER_STRING)
                || IsFormulaCell(cell, MEMBER_LOOKUP_STRING)
                || IsFormulaCell(cell, FLEXMEMBER_STRING));
        }

        private static bool IsPropertyLookupCell(Range cell)
        {
            return (IsFormulaCell(cell, PROPERTY_LOOKUP_STRING));
        }

        /// <summary>
        /// Cells without a formula never match, so FormulaLocal is read only when there is one.
        /// </summary>
        private static bool IsFormulaCell(Range cell, string formulaName)
        {
            if (!cell.HasFormula)
                return false;

            return IsFormulaFormulaName(cell.FormulaLocal, formulaName);
        }

        /// <summary>
        /// For example, "=_xll.XL3Lookup(" matches XL3LOOKUP, while "=XL3LookupRW(" does not.
        /// </summary>
        private static bool IsFormulaFormulaName(string cellFormulaLocal, string formulaName)
        {
            return (cellFormulaLocal.StartsWith("=" + formulaName + "(", StringComparison.InvariantCultureIgnoreCase)
                || cellFormulaLocal.StartsWith("=_xll." + formulaName + "(", StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Unlike IsLookupCell, finds a lookup call anywhere in the formula, for example inside an
        /// IF.
        /// </summary>
        private static bool CellContainsLookup(Range cell)
        {
            return (CellContainsFormula(cell, LOOKUP_STRING) || CellContainsFormula(cell, LOOKUPLEGACY_STRING) || CellContainsFormula(cell, LOOKUPRW_STRING));
        }

        private static bool CellContainsFormula(Range cell, string formulaName)
        {
            if (!cell.HasFormula)
                return false;

            string strCell = cell.FormulaLocal;

            if (IsFormulaFormulaName(strCell, formulaName))
                return true;

            // A hit counts only when the name stands alone, with no letter or digit just before it
            // and a character that is neither letter nor digit just after it. So XL3LOOKUP inside
            // "XL3LOOKUPRW(" is skipped and the search continues one character further on.
            int myIndex = strCell.IndexOf(formulaName, StringComparison.InvariantCultureIgnoreCase);
            while (myIndex != -1)
            {
                if (!char.IsLetterOrDigit(strCell[myIndex - 1]) && (strCell.Length > myIndex + formulaName.Length) && !char.IsLetterOrDigit(strCell[myIndex + formulaName.Length]))
                    return true;

                myIndex = strCell.IndexOf(formulaName, myIndex + 1, StringComparison.InvariantCultureIgnoreCase);
            }
            return false;
        }

        #endregion

        /// <summary>
        /// Turns the member arguments of a parsed member formula into report member selections.
        /// Quoted members are resolved to members, and unresolved names go to invalidMembers;
        /// references become range selections. For the lookup and flex forms, the arguments after
        /// the third are returned as remainingArguments; for the Multi form it is null, and other
        /// types throw.
        /// </summary>
        public List<MemberSelection> GetMemberSelectionsForMemberFormula(FormulaSniffingTypes formulaType, Worksheet worksheet, Connection connection, string hierarchy, string[] parsedArguments, out List<string> remainingArguments, out List<string> invalidMembers)
        {
            List<MemberSelection> selections = new List<MemberSelection>();
            IEnumerable<string> memberArgs;
            switch (formulaType)
            {
                case FormulaSniffingTypes.XL3MemberLookup:
                case FormulaSniffingTypes.XL3FlexMember:
                    string memList = parsedArguments[2];
                    // A quoted list is split on commas, and every piece after the first gets a
                    // leading quote back, so each later step sees a quoted member. For example,
                    // "a,b,c" in quotes gives "a, "b and "c". An unquoted list is a single
                    // reference.
                    if (memList.StartsWith("\""))
                        memberArgs = memList.Split(',').Select((a, i) => (i == 0 ? "" : "\"") + a);
                    else
                        memberArgs = new string[] { memList };
                    remainingArguments = parsedArguments.Skip(3).ToList();
                    break;
                case FormulaSniffingTypes.XL3MemberLookupMulti:
                    memberArgs = parsedArguments.Skip(2);
                    remainingArguments = null;
                    break;
                default:
                    throw new InvalidEnumArgumentException("formulaType", (int)formulaType, typeof(FormulaSniffingTypes));
            }

            invalidMembers = new List<string>();

            // Empty pieces are skipped and the rest trimmed before classification.
            foreach (string memberArg in memberArgs.Where(s => !String.IsNullOrEmpty(s)).Select(s => s.Trim()))
            {
                if (memberArg.StartsWith("\""))
                {
                    // The member argument might be a cell reference that's been qualified with the sheet name, in which case we can use EvaluateValue
                    // that will create a correctly quoted argument that can be parsed as a large string by the subsequent call
                    string unQuotedMember = worksheet.EvaluateValue(memberArg) as string ?? memberArg.Trim('"');
                    // DAX colon measures produce neither a selection nor an invalid entry.
                    if(!DataEngine.IsDaxColonMeasure(connection, unQuotedMember, out var dimensionUniqueName, out var measureField))
                    {
                        // Captions or keys are resolved to a unique name first; a name that
                        // TryInitMember cannot build is reported as invalid.
                        unQuotedMember = DataEngine.GetMemberUniqueNameFromCaptionOrKey(connection, hierarchy, unQuotedMember);

                        Member memberDef;
                        if (DataEngine.TryInitMember(connection, unQuotedMember, out memberDef))
                        {
                            selections.Add(new MemberSelection(memberDef));
                        }
                        else
                        {
                            invalidMembers.Add(unQuotedMember);
                        }
                    }
                }
                else
                {
                    // An unquoted argument is taken as a range reference; a reference that does
                    // not evaluate to a range is dropped silently.
                    Range range = worksheet.EvaluateRangeAndDollaring(memberArg);
                    if (range != null)
                        selections.Add(new MemberSelection(new RangeSelectionItem(range)));
                }
            }

            return selections;
        }

        /// <summary>
        /// Adds a trailing slash to the server if missing, appends the report page with the escaped
        /// report name, then one query pair per parameter value. Array values repeat the key, for
        /// example p=[1,2] gives &amp;p=1&amp;p=2. Null values are skipped, and keys are added
        /// unescaped.
        /// </summary>
        public virtual string GenerateXL3WebReportUrl(string server, string report, Dictionary<string, object> parameters)
        {
            string url = server;
            if (url[url.Length - 1] != '/')
                url += "/";
            url += "WebForm/ShowReport.aspx?rep=" + Uri.EscapeDataString(report);
            foreach (var parameter in parameters)
            {
                foreach (var value in parameter.Value is Array ? (Array)parameter.Value : new object[] { parameter.Value })
                {
                    if (value != null)
                        url += "&" + parameter.Key + "=" + Uri.EscapeDataString(value.ToString());
                }
            }
            return url;
        }

        /// <summary>
        /// Lazily walks from startCell (included) in steps of nOffset until an empty cell or the
        /// sheet edge, yielding cells whose formula starts with the given function.
        /// </summary>
        public IEnumerable<Range> FindCellsWithFormula(Range startCell, string function, Directions direction, int nOffset)
        {
            Range curCell = startCell;
            while (curCell != null && curCell.ValueType != CellValueTypes.Empty)
            {
                if (IsFormulaCell(curCell, function))
                    yield return curCell;
                if (!curCell.TryOffset(nOffset, direction, out curCell))
                    curCell = null;
            }
        }

        //To allow re-running an entire flex report we need to detect all expanded members in the flexpath and re-expand them
        //First find the XL3FLEXMEMBER formulae that refer to the edited cell and record each drilled member with its level and ancestors
        //Drill the root members again
        //Then repeatedly match the flexmember formulae against the recorded members and drill down those whose ancestors still match
        public void ReRunFlexReport(Range editedCell)
        {
            //find all flexpath formulae
            IEnumerable<Range> flexMembers = GetFlexMembers(editedCell);

            // drilledMembers records each expanded flex member with its level and its ancestors;
            // drilledRootMembers holds the expanded members at level 0, which are drilled first.
            List<FlexMember> drilledMembers = new List<FlexMember>();
            List<Range> drilledRootMembers = new List<Range>();
            foreach (Range flexMember in flexMembers)
            {
                // Both directions are checked because a flex report may run down rows or across
                // columns.
                CheckFlexMember(flexMember, drilledMembers, drilledRootMembers, Directions.Vertical, 1);
                CheckFlexMember(flexMember, drilledMembers, drilledRootMembers, Directions.Horizontal, 1);
            }

            foreach (Range flexMember in drilledRootMembers)
            {
                DrillFormulaMemberResult r;
                TryDrillFormulaMember(flexMember, null, null, out r);
            }

            // Each pass finds the first current flex member whose formula contains a recorded
            // unique name, ignoring case, and whose ancestors still match. It drills that member
            // unless it already has a child, drops the record, and restarts, since drilling moves
            // cells. The loop ends after a pass with no match.
            bool deletingFlexmems = true;
            while (deletingFlexmems)
            {
                deletingFlexmems = false;
                foreach (Range flexMember in GetFlexMembers(editedCell))
                {
                    FlexMember myMem = drilledMembers.FirstOrDefault(mem => flexMember.Formula.Contains(mem.UniqueName, StringComparison.InvariantCultureIgnoreCase));
                    if (myMem != null)
                    {
                        bool matches = true; // Assume yes
                        // An ancestor level that cannot be found is ignored; only a found ancestor
                        // that is not in the recorded list rejects the match.
                        for (int i = myMem.Level - 1; i >= 0; i--)
                        {

                            string strParent;
                            if (FindFlexMemberFormula(flexMember, i, -1, out strParent) && !myMem.Ancestors.Contains(strParent, StringComparer.InvariantCultureIgnoreCase))
                            {
                                matches = false;
                                break;
                            }
                        }

                        if (matches)
                        {
                            // also drill into this one
                            string nextChild;
                            // An existing child at the next level means the member is already
                            // expanded, so it is not drilled twice.
                            if (!FindFlexMemberFormula(flexMember, myMem.Level + 1, 1, out nextChild))
                            {
                                DrillFormulaMemberResult r;
                                TryDrillFormulaMember(flexMember, null, null, out r);
                            }
                            drilledMembers.Remove(myMem);
                            deletingFlexmems = true;
                            break;
                        }
                    }
                }
            }
        }

        private IEnumerable<Range> GetFlexMembers(Range editedCell)
        {
            // Finds formulas that pass the edited cell's absolute address as a later argument,
            // followed either by another separator or by the closing bracket. From each hit it
            // walks backwards, left and up, collecting XL3FlexMember cells until an empty cell.
            IEnumerable<Range> found1 = editedCell.Worksheet.UsedRange.FindAll(Seperator + editedCell.GetAddress(true, true) + Seperator, editedCell, FindLookIn.Formulas, LookAt.Part, SearchOrder.ByRows);
            IEnumerable<Range> found2 = editedCell.Worksheet.UsedRange.FindAll(Seperator + editedCell.GetAddress(true, true) + ")", editedCell, FindLookIn.Formulas, LookAt.Part, SearchOrder.ByRows);
            List<Range> flexMembers = new List<Range>();
            // Need to significantly loosen the parameters of the find dialog to get this to work 
            foreach (Range cell in found1.Union(found2))
            {
                flexMembers.AddRange(FindCellsWithFormula(cell, "xl3flexmember", Directions.Horizontal, -1));
                flexMembers.AddRange(FindCellsWithFormula(cell, "xl3flexmember", Directions.Vertical, -1));
            }

            return flexMembers.Distinct();
        }

        /// <summary>
        /// Counts a flex member as expanded when the cell nOffset away in the given direction is an
        /// XL3FlexMember formula with a higher level. It then records the member's first argument,
        /// its level and its ancestors, and adds level-0 members to the roots.
        /// </summary>
        private void CheckFlexMember(Range flexMember, List<FlexMember> drilledMembers, List<Range> drilledRootMembers, Directions direction, int nOffset)
        {
            FormulaSniffingTypes formulaType;
            int connectionId;
            string memberDim;
            string[] memberArgs;
            int? format;
            int? aggregate;
            string flexPath;
            int? flexLevel;
            if (Book.ArgumentSniffer.EvaluateXL3MemberFormula(flexMember, out formulaType, out connectionId, out memberDim, out memberArgs, out format, out aggregate, out flexPath, out flexLevel))
            {
                int ownLevel = flexLevel ?? 0;
                Range childCell = null;
                if (flexMember.TryOffset(nOffset, direction, out childCell))
                {
                    if (IsFormulaCell(childCell, "xl3flexmember"))
                    {
                        FormulaSniffingTypes formulaType2;
                        int connectionId2;
                        string memberDim2;
                        string[] memberArgs2;
                        int? format2;
                        int? aggregate2;
                        string flexPath2;
                        int? flexLevel2;
                        if (Book.ArgumentSniffer.EvaluateXL3MemberFormula(childCell, out formulaType2, out connectionId2, out memberDim2, out memberArgs2, out format2, out aggregate2, out flexPath2, out flexLevel2))
                        {
                            int childLevel = flexLevel2 ?? 0;

                            // Parent flexmembers always have a lower level than child flexmembers
                            if (formulaType2 == FormulaSniffingTypes.XL3FlexMember && childLevel > ownLevel)
                            {
                                List<string> ancestors = new List<string>();
                                // Looks for ancestors at each lower level in the opposite
                                // direction and inserts them at the front, so the list runs from
                                // the root. The walk stops at the first missing level. For
                                // example, a level-2 member under P (level 1) and R (level 0) gets
                                // [R, P].
                                for (int i = ownLevel - 1; i >= 0; i--)
                                {
                                    string strParent;
                                    if (!FindFlexMemberFormula(flexMember, i, direction, nOffset * -1, out strParent))
                                        break;
                                    ancestors.Insert(0, strParent);
                                }

                                FlexMember myFlexMem = new FlexMember();
                                myFlexMem.UniqueName = memberArgs[0];
                                myFlexMem.Ancestors.AddRange(ancestors);
                                myFlexMem.Level = ownLevel;
                                drilledMembers.Add(myFlexMem);

                                // If this is the root member, then we need to drill down on it later
                                if (ownLevel == 0)
                                    drilledRootMembers.Add(flexMember);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tries horizontal first and uses vertical only when nothing is found.
        /// </summary>
        private bool FindFlexMemberFormula(Range flexMember, int nTargetLevel, int nOffset, out string strParent)
        {
            if (FindFlexMemberFormula(flexMember, nTargetLevel, Directions.Horizontal, nOffset, out strParent))
                return true;
            return FindFlexMemberFormula(flexMember, nTargetLevel, Directions.Vertical, nOffset, out strParent);
        }

        /// <summary>
        /// Steps from the cell by nOffset through formula cells, passing over non-flex ones. It
        /// returns the first argument of the first XL3FlexMember cell whose level equals the
        /// target, with a missing level counted as 0. The walk ends at an empty formula or the
        /// sheet edge.
        /// </summary>
        private bool FindFlexMemberFormula(Range flexMember, int nTargetLevel, Directions direction, int nOffset, out string strParent) 
        {
            Range parentCell = null;
            flexMember.TryOffset(nOffset, direction, out parentCell);
            while (parentCell != null && !string.IsNullOrEmpty(parentCell.Formula))
            {
                if (IsFormulaCell(parentCell, "XL3FlexMember"))
                {
                    FormulaSniffingTypes formulaType;
                    int connectionId;
                    string memberDim;
                    string[] memberArgs;
                    int? format;
                    int? aggregate;
                    string flexPath;
                    int? flexLevel;
                    if (Book.ArgumentSniffer.EvaluateXL3MemberFormula(parentCell, out formulaType, out connectionId, out memberDim, out memberArgs, out format, out aggregate, out flexPath, out flexLevel))
                    {
                        int parentLevel = flexLevel ?? 0;
                        if (parentLevel == nTargetLevel)
                        {
                            strParent = memberArgs[0];
                            return true;
                        }
                    }
                }
                if (!parentCell.TryOffset(nOffset, direction, out parentCell))
                    parentCell = null;
            }
            strParent = null;
            return false;
        }

        /// <summary>
        /// Record of an expanded flex member: its first member argument, its flex level (0 when the
        /// formula has none), and its ancestors from the root down.
        /// </summary>
        private class FlexMember
        {
            public string UniqueName { get; set; }
            public List<string> Ancestors { get; private set; }

            public int Level { get; set; }

            public FlexMember()
            {
                Ancestors = new List<string>();
            }
        }

        /// <summary>
        /// RW connections always use writeable formulas. Standard connections use them only when
        /// the grid allows writeback; a null connection or grid, or any other type, gives false.
        /// </summary>
        public bool UseWriteableFormulaeByDefault(Connection conn, Grid grid)
        {
            if (conn == null)
                return false;

            switch (conn.Type)
            {
                case ConnectionType.RW:
                    return true;
                case ConnectionType.Standard:
                    if (grid == null)
                        return false;
                    return grid.WritebackOptions?.AllowWriteback == true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The only reason checked here is hidden row or column members. The reasons are stored as
        /// resource keys and joined, as localised text, with newlines into message.
        /// </summary>
        public bool CanConvertGridToFormula(Grid grid, out string message)
        {
            List<string> invalidReasons = new List<string>();

            if (grid.HideColumnMembers || grid.HideRowMembers)
                invalidReasons.Add("convertGridToFormulaInvalidColumnOrRowMembersHidden");

            if (invalidReasons.Any())
            {
                message = invalidReasons.Select(s => TextResources.GetString(s)).Join(Environment.NewLine);
                return false;
            }

            message = null;
            return true;
        }

        /// <summary>
        /// Given a nicely formatted dimension (such as generated by <see cref="FormulaController.XL3MemberFormula"/>), and the dimension's cell, find the dimension's unique name. 
        /// This is the same as formatting a "hierarchy:nicelyFormattedCaption" case, but you can avoid creating a hierarchy key by using this method instead and supplying your own cell.
        /// </summary>
        public string GetHierarchyUniqueNameFromCell(Connection conn, Range cell)
        {
            string hierarchyStr = cell.Value?.ToString();
            if (!string.IsNullOrEmpty(hierarchyStr))
            {
                return Book.QueryClient.GetHierarchyUniqueNames(conn, new[] { hierarchyStr })[0];
            }

            return null;
        }

        #region TM1
        /// <summary>
        /// Handles SUBNM cells, reading the outer controller's private DataEngine and Book through
        /// its reference to that controller.
        /// </summary>
        public class TM1FormulaController
        {
            readonly FormulaController _formulaController;

            DataEngine DataEngine => _formulaController.DataEngine;
            Workbook Workbook => _formulaController.Book;

            public TM1FormulaController(FormulaController formulaController)
            {
                _formulaController = formulaController;
            }

            /// <summary>
            /// Tests the non-local Formula, ignoring case, after removing any "_xll." prefix.
            /// </summary>
            public bool IsSUBNM(Range cell)
            {
                return cell.Formula.Replace("_xll.", "").StartsWith("=SUBNM(", StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Sniffs the SUBNM arguments, finds the connection and hierarchy for the dimension
            /// name, and builds a report with that hierarchy on rows. It returns the arguments with
            /// a single-select list slicer on that report. Null means the cell could not be
            /// sniffed; a missing connection or unknown subset throws.
            /// </summary>
            public SUBNMInfo GetSUBNMInfo(Range cell)
            {
                string subset;
                if (Workbook.ArgumentSniffer.EvaluateSUBNM(cell, out var tm1DimName, out subset, out var selection, out var alias))
                {
                    // Get hierarchy
                    Connection conn = GetTM1ConnectionForDimension(DataEngine, Workbook, tm1DimName);
                    if (conn == null)
                        throw new ArgumentException("Could not find connection for " + tm1DimName);

                    TM1Controller tcntrl = new TM1Controller(DataEngine, Workbook);
                    string hierarchy = tcntrl.GetHierarchyFromTM1DimName(conn, tm1DimName);

                    // Build report
                    Report rep = DataEngine.BuildReport(conn, false);
                    Dimension dim = rep.FindDimension(hierarchy);
                    dim.Move(Axes.Rows);

                    // If necessary, check they haven't passed an invalid subset
                    if (!subset.IsNullOrEmpty())
                    {
                        // The subset name is compared, ignoring case, with the TM1_SET_NAME of
                        // each named set of the hierarchy; no match throws MetadataException.
                        var match = DataEngine.GetNamedSets(conn, hierarchy).FirstOrDefault(s => string.Equals(s["TM1_SET_NAME"], subset, StringComparison.CurrentCultureIgnoreCase));
                        if (match == null)
                            throw new MetadataException("Invalid set: " + subset);
                    }

                    // A hierarchy with no selection gets its first level, level 0, so the slicer
                    // has members to list.
                    if (dim.MemberSelections.Count == 0)
                    {
                        // Add first level
                        string firstLevel = DataEngine.GetLevelProp(conn, dim.UniqueName, 0, "LEVEL_UNIQUE_NAME");
                        var lvl = DataEngine.InitLevel(conn, firstLevel);
                        dim.MemberSelections.Add(new MemberSelection(lvl));
                    }

                    DimensionSlicer slicer = CreateDimensionSlicer();
                    slicer.Report = rep;
                    slicer.SlicerType = DimensionSlicer.DimensionSlicerType.Listbox;
                    slicer.MultiSelect = false;
                    slicer.ShowTitle = false;

                    return new SUBNMInfo
                    {
                        Dimension = tm1DimName,
                        Subset = subset,
                        Selection = selection,
                        Alias = alias,
                        Slicer = slicer
                    };
                }
                return null;
            }

            /// <summary>
            /// Virtual so a subclass can supply its own slicer type.
            /// </summary>
            protected virtual DimensionSlicer CreateDimensionSlicer()
            {
                return new DimensionSlicer();
            }

            /// <summary>
            /// Rewrites only the third SUBNM argument. Missing arguments are padded with empty
            /// slots so index 2 exists, and the formula is rebuilt with "," in non-local form.
            /// </summary>
            public void SetSUBNM(Range cell, SUBNMInfo subnumInfo)
            {
                List<string> parse = new List<string>(new SpreadsheetCommon(Workbook.CurrentCulture).ParseFormulaArguments(cell.Formula, "SUBNM"));
                while (parse.Count < 3)
                    parse.Add(null);

                // Original DLL Just replaces the selection, does not set other arguments
                parse[2] = Escape(subnumInfo.Selection);

                // Need to add arguments to the string
                string newForm = "=SUBNM(" + string.Join(",", parse) + ")";
                cell.Formula = newForm;
            }

            /// <summary>
            /// Strings are quoted with inner quotes doubled, and doubles are written in the
            /// invariant culture. Booleans become bool.TrueString or bool.FalseString, and anything
            /// else becomes null, which the join writes as an empty argument.
            /// </summary>
            private string Escape(object o)
            {
                if (o is string)
                    return "\"" + ((string)o).Replace("\"", "\"\"") + "\"";
                if (o is double)
                    return ((double)o).ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (o is bool)
                    return (bool)o ? bool.TrueString : bool.FalseString;
                return null;
            }

            /// <summary>
            /// The parsed SUBNM arguments plus the slicer built for picking a new selection; only
            /// the owning assembly can set Slicer.
            /// </summary>
            public class SUBNMInfo
            {
                public string Dimension { get; set; }
                public string Subset { get; set; }
                public object Selection { get; set; }
                public string Alias { get; set; }

                public DimensionSlicer Slicer { get; internal set; }
            }
        }
        #endregion

        /// <summary>
        /// Everything an undo or the post-calculation steps need. Row1 to Column2 is the inserted
        /// or deleted rectangle, and suppression shrinks Row2 or Column2. DeletedMembers is filled
        /// only by a collapse.
        /// </summary>
        public class DrillFormulaMemberResult
        {
            public Directions Direction { get; internal set; }
            public DrillType DrillType { get; internal set; }

            public FormulaSniffingTypes FormulaType { get; internal set; }
            public string Sheet { get; internal set; }
            public int DrilledRow { get; internal set; }
            public int DrilledColumn { get; internal set; }
            public int Row1 { get; internal set; }
            public int Row2 { get; internal set; }
            public int Column1 { get; internal set; }
            public int Column2 { get; internal set; }
            public bool InsertedRangesSupressed { get; internal set; }
            public int ConnectionID { get; internal set; }
            public string Hierarchy { get; internal set; }
            public int? Format { get; internal set; }
            public int? Aggregate { get; internal set; }
            public int? FlexSetLevel { get; internal set; }
            public string FlexPath { get; internal set; }
            public List<string[]> DeletedMembers { get; internal set; }

            public DrillFormulaMemberResult()
            {
            }
        }

        /// <summary>
        /// Down expands a member into its children; Up collapses the deeper members that follow it.
        /// </summary>
        public enum DrillType
        {
            Up,
            Down
        }
    }
}
