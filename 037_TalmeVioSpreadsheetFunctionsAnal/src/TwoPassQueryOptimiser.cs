/*
 * Analysis Services version of the two-pass optimiser. Its Calc* functions wrap their arguments in
 * calculated-member function objects stored in m_CalcMeasures under their UiCaption, so repeated
 * requests with the same caption share one entry and one generated member caption.
 * GetMemberNavigate turns a navigation type and offset into an MDX set expression, optionally
 * filtered by NonEmpty against a tuple and wrapped in Head/Tail. It runs that set as a one-axis
 * SELECT and returns the first member read back, or the default value when none is read. The
 * GetMemberSet overloads build MDX set text and route it through MdxColon, which passes it to the
 * data engine's CreateMdxColonMember for the connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.Access;
using TalmeVio.Data.Readers;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions.AnalysisServices;
namespace TalmeVio.SpreadsheetFunctions.AnalysisServices
{
    public class TwoPassQueryOptimiser : TalmeVio.SpreadsheetFunctions.TwoPassQueryOptimiser, ICalcFunctionsOptimiser
    {
        public TwoPassQueryOptimiser(Workbook wb, DataEngine de, SpreadsheetCommon ssc)
            : base(wb, de, ssc)
        {
        }

        #region ICalcFunctions
        /// <summary>
        /// GetOrAdd runs the factory only when no entry has this caption, so
        /// GetNextCalculatedMemberCaption is consumed only for new entries and a duplicate request
        /// reuses the stored function.
        /// </summary>
        private string AddCalcAsNecessary(CalcMemberFunctionBase calc)
        {
            return m_CalcMeasures.GetOrAdd(calc.UiCaption, k =>
            {
                calc.MemberCaption = GetNextCalculatedMemberCaption();
                return calc;
            }).UiCaption;
        }
        /// <summary>
        /// sheet, col and row are not used by this or the other Calc* methods. Two calls are merged
        /// only when their function objects report the same UiCaption.
        /// </summary>
        public string Calc7DayAvg(string timeHierarchy, string measure, string sheet, int col, int row)
        {
            var cmf = new CalcMemberFunctions.Calc7DayAvg(timeHierarchy, measure);
            return AddCalcAsNecessary(cmf);
        }
        public string CalcAvgMtd(string timeHierarchy, string measure, string sheet, int col, int row)
        {
            var cmf = new CalcMemberFunctions.CalcAvgMtd(timeHierarchy, measure);
            return AddCalcAsNecessary(cmf);
        }
        public string CalcAvgPeriodsToDate(string timeHierarchy, string timeLevel, string measure, string sheet, int col, int row)
        {
            var cmf = new CalcMemberFunctions.CalcAvgPeriodsToDate(timeHierarchy, timeLevel, measure);
            return AddCalcAsNecessary(cmf);
        }
        public string CalcAvgYtd(string timeHierarchy, string measure, string sheet, int col, int row)
        {
            var cmf = new CalcMemberFunctions.CalcAvgYtd(timeHierarchy, measure);
            return AddCalcAsNecessary(cmf);
        }
        public string CalcBasketAnalysis(string hierarchy, string level, string member, string sheet, int col, int row)
        {
            var cmf = new CalcMemberFunctions.CalcBasketAnalysis(hierarchy, level, member);
            return AddCalcAsNecessary(cmf);
        }
        public string CalcMax(string hierarchy, string measure, string sheet, int col, int row)
        {
            var cmf = new CalcMemberFunctions.CalcMax(hierarchy, measure);
            return AddCalcAsNecessary(cmf);
        }
        public string CalcMaxAtLevel(string hierarchy, string level, string measure, string sheet, int col, int row)
        {
            var cmf = new CalcMemberFunctions.CalcMaxAtLevel(hierarchy, level, measure);
            return AddCalcAsNecessary(cmf);
        }
        public string CalcMin(string hierarchy, string measure, string sheet, int col, int row)
        {
            var cmf = new CalcMemberFunctions.CalcMin(hierarchy, measure);
            return AddCalcAsNecessary(cmf);
        }
        public string CalcMinAtLevel(string hierarchy, string level, string measure, string sheet, int col, int row)
        {
            var cmf = new CalcMemberFunctions.CalcMinAtLevel(hierarchy, level, measure);
            return AddCalcAsNecessary(cmf);
        }
        /// <summary>
        /// operation and parameter are passed through unchanged to the function object.
        /// </summary>
        public string CalcRange(string hierarchy, string measure, string operation, string parameter, string sheet, int col, int row)
        {
            var cmf = new CalcMemberFunctions.CalcRange(hierarchy, measure, operation, parameter);
            return AddCalcAsNecessary(cmf);
        }
        public string CalcRangeAtLevel(string hierarchy, string level, string measure, string operation, string parameter, string sheet, int col, int row)
        {
            var cmf = new CalcMemberFunctions.CalcRangeAtLevel(hierarchy, level, measure, operation, parameter);
            return AddCalcAsNecessary(cmf);
        }
        public string CalcSumMtd(string timeHierarchy, string measure, string sheet, int col, int row)
        {
            var cmf = new CalcMemberFunctions.CalcSumMtd(timeHierarchy, measure);
            return AddCalcAsNecessary(cmf);
        }
        public string CalcSumPeriodsToDate(string timeHierarchy, string timeLevel, string measure, string sheet, int col, int row)
        {
            var cmf = new CalcMemberFunctions.CalcSumPeriodsToDate(timeHierarchy, timeLevel, measure);
            return AddCalcAsNecessary(cmf);
        }
        public string CalcSumYtd(string timeHierarchy, string measure, string sheet, int col, int row)
        {
            var cmf = new CalcMemberFunctions.CalcSumYtd(timeHierarchy, measure);
            return AddCalcAsNecessary(cmf);
        }
        #endregion

        #region GIL:5308
        public override MemberInfo GetMemberNavigate(Connection conn, string hierarchy, string itemUN, string navigateType, int? offset, string[] tuple)
        {
            // A null or zero offset becomes 1. Negative values survive so that Shift, SiblingShift
            // and ChildShift can flip direction below.
            var o = offset ?? 1;
            if (o == 0) o = 1; 
            var hasTuple = tuple != null && tuple.Length != 0;
            string set;
            string head = null;
            string tail = null;
            var type = GetMemberNavigateType(navigateType);
            switch (type)
            {
                // Direction comes from the sign: o = -3 becomes 3 and goes to RightShift, while a
                // positive o goes to LeftShift.
                case MemberNavigateTypes.Shift:
                    if (o < 0)
                    {
                        o *= -1;
                        goto case MemberNavigateTypes.RightShift;
                    }
                    goto case MemberNavigateTypes.LeftShift;
                case MemberNavigateTypes.LeftShift:
                    // o = 1 produces Head(X.Members), the first member. o = 3 produces
                    // Tail(Head(X.Members, 3)), the third member from the start.
                    if (o == 1)
                    {
                        set = itemUN + ".Members";
                        head = "Head(";
                        tail = ")";
                    }
                    else 
                    {
                        set = itemUN + ".Members";
                        head = "Tail(Head(";
                        tail = ", " + o + "))";
                    }
                    break;
                // The mirror of LeftShift: o = 3 produces Head(Tail(X.Members, 3)), the third
                // member from the end.
                case MemberNavigateTypes.RightShift:
                    if (o == 1)
                    {
                        set = itemUN + ".Members";
                        head = "Tail(";
                        tail = ")";
                    }
                    else
                    {
                        set = itemUN + ".Members";
                        head = "Head(Tail(";
                        tail = ", " + o + "))";
                    }
                    break;
                case MemberNavigateTypes.ShiftUp:
                    // Builds the member expression by appending Repeat(o) applied to ".Parent"
                    // after itemUN.
                    set = itemUN + ".Parent".Repeat(o);
		            break;
                case MemberNavigateTypes.ShiftDown:
                    // The offset is taken as one more than the zero-based LEVEL_NUMBER, so o = 1
                    // picks level 0. A missing level throws here, and a non-numeric LEVEL_NUMBER
                    // makes int.Parse throw. Both happen outside the try below, so the caller sees
                    // the exception.
                    var lvlno = (o - 1);
                    var lvl = DataEngine.GetHierLevels(conn, hierarchy).FirstOrDefault(l => int.Parse(l["LEVEL_NUMBER"]) == lvlno);
                    if (lvl == null)
                    {
                        throw new Exception("Invalid level number.");
                    }
                    set = "Ancestor(" + itemUN + ", " + lvl["LEVEL_UNIQUE_NAME"] + ")";
                    break;
                // Without a tuple the item's Lead(o) is used. With a tuple the range runs from
                // NextMember to the end, and Tail(Head(..., o)) picks the o-th member after
                // NonEmpty filtering, so o = 2 gives the second non-empty member after the item.
                case MemberNavigateTypes.LeadShift:
                    if (!hasTuple)
                    {
                        set = itemUN + ".Lead(" + o + ")";
                    }
                    else
                    {
                        set = "{" + itemUN + ".NextMember:Null}";
                        head = "Tail(Head(";
                        tail = ", " + o + "))";
                    }
                    break;
                case MemberNavigateTypes.LagShift:
                        // With a tuple the range runs from the start to PrevMember, and
                        // Head(Tail(..., o)) picks the o-th non-empty member counting back from
                        // the item.
                        if (!hasTuple)
                        {
                            set = itemUN + ".Lag(" + o + ")";
                        }
                        else
                        {
                            set = "{Null:" + itemUN + ".PrevMember}";
                            head = "Head(Tail(";
                            tail = ", " + o + "))";
                        }
                    break;
                case MemberNavigateTypes.SiblingShift:
                    if (o < 0)
                    {
                        o *= -1;
                        goto case MemberNavigateTypes.LastSiblingShift;
                    }
                    goto case MemberNavigateTypes.FirstSiblingShift;
                // The cheap FirstSibling form is used only for o = 1 without a tuple. Otherwise
                // the o-th member of Siblings is taken from the start.
                case MemberNavigateTypes.FirstSiblingShift:
                    if (o == 1 && !hasTuple)
                    {
                        set = itemUN + ".FirstSibling";
                    }
                    else
                    {
                        set = itemUN + ".Siblings";
                        head = "Tail(Head(";
                        tail = ", " + o + "))";
                    }
                    break;
                case MemberNavigateTypes.LastSiblingShift:
                    // Mirror of FirstSiblingShift, counting from the end of Siblings.
                    if (o == 1 && !hasTuple)
                    {
                        set = itemUN + ".LastSibling";
                    }
                    else
                    {
                        set = itemUN + ".Siblings";
                        head = "Head(Tail(";
                        tail = ", " + o + "))";
                    }
                    break;
                case MemberNavigateTypes.ChildShift:
                    if (o < 0)
                    {
                        o *= -1;
                        goto case MemberNavigateTypes.LastChildShift;
                    }
                    goto case MemberNavigateTypes.FirstChildShift;
                // Same pattern as the sibling cases but over Children: FirstChild/LastChild when o
                // = 1 without a tuple, otherwise the o-th child from the start or end.
                case MemberNavigateTypes.FirstChildShift:
                    if (o == 1 && !hasTuple)
                    {
                        set = itemUN + ".FirstChild";
                    }
                    else
                    {
                        set = itemUN + ".Children";
                        head = "Tail(Head(";
                        tail = ", " + o + "))";
                    }
                    break;
                case MemberNavigateTypes.LastChildShift:
                    if (o == 1 && !hasTuple)
                    {
                        set = itemUN + ".LastChild";
                    }
                    else
                    {
                        set = itemUN + ".Children";
                        head = "Head(Tail(";
                        tail = ", " + o + "))";
                    }
                    break;
                case MemberNavigateTypes.NLeftShift:
                case MemberNavigateTypes.NRightShift:
                    // o indexes the ordered level list at o - 1, so it is clamped to at least 1.
                    // For example, o = 2 selects the second level in that order.
                    if (o < 1) o = 1;
                    var lvl1 = DataEngine.GetHierLevelsOrdered(conn, hierarchy)[o - 1];
                    var mdxLvl = lvl1["LEVEL_UNIQUE_NAME"];
                    set = "Descendants(" + itemUN + ", " + mdxLvl + ", SELF)";
                    // Both types share the Descendants set; the left variant keeps its first
                    // member and the right variant its last.
                    head = type == MemberNavigateTypes.NLeftShift ? "Head(" : "Tail(";
                    tail = ")";
                    break;
                case MemberNavigateTypes.NLevelLeftShift:
                case MemberNavigateTypes.NLevelRightShift:
                    // Here o is passed as a numeric level distance to Descendants rather than
                    // being looked up as a level name, and it is not clamped.
                    set = "Descendants(" + itemUN + ", " + o + ", SELF)";
                    head = type == MemberNavigateTypes.NLevelLeftShift ? "Head(" : "Tail(";
                    tail = ")";
                    break;
                case MemberNavigateTypes.DefaultMember:
                    // Ignores itemUN and the offset, so head and tail stay null.
                    set = "{" + hierarchy + ".DefaultMember}";
                    break;
                case MemberNavigateTypes.TupleShift:
                    // Converts the one-based offset to the zero-based Item index: o = 1 becomes
                    // .Item(0).
                    var p = o - 1;
                    set = itemUN;
                    tail = ".Item(" + p + ")";
                    break;
                default:
                    // Unknown navigation types throw before the query runs, outside the try below.
                    throw new MetadataException("Invalid Shift.");
            }
            // NonEmpty goes inside and head/tail go outside, so Head/Tail count only non-empty
            // members. For example, LeftShift with o = 3 and a tuple yields
            // Tail(Head(NonEmpty(X.Members, (a,b)), 3)). When head and tail are null they add
            // nothing to the string.
            var st = hasTuple ? "NonEmpty(" + set + ", (" + tuple.Join(",") + "))" : set;
            st = head + st + tail;
            var dimPropString = GetDimProps(conn, hierarchy);      
            // The set sits on axis 0 with an empty axis 1, and the cube name is bracketed from the
            // connection.
            var inst = new TalmeVio.Data.AnalysisServices.MdxSelectInstruction("Select { " + st + " } " + dimPropString + " On 0 , { } on 1 from [" + conn.Cube.Value + "]", null);
            var m = new MemberInfoReader();
            try
            {
                DataEngine.ExecuteQueryReader(conn, inst, m);
                // No axis data, an empty list or an empty first entry all lead to the default
                // MemberInfo instead of an index error.
                var sl = (m.AxisMembers.Count == 0) ? null : m.AxisMembers[TalmeVio.Data.ReportDefinition.Axes.Rows];
                if (sl == null || sl.Count == 0 || sl[0].Count == 0) return default(MemberInfo);
                return sl[0][0];
            }
            catch (DataException)
            {
                // Only DataException from running the query is turned into the default value;
                // exceptions raised while building the MDX above still propagate.
                return default(MemberInfo);
            }
        }
        private string GetDimProps(Connection conn, string hierarchy)
        {
            // The engine call takes a collection, so the single hierarchy is wrapped in a list.
            List<string> hierarchies = new List<string>();
            hierarchies.Add(hierarchy);
            var dimPropString = DataEngine.GenerateMemberPropertiesForAliases(conn, hierarchies, null);
            if(!string.IsNullOrEmpty(dimPropString))
            {
                // The keyword prefix is added only when properties exist, so an empty result
                // leaves no dangling Dimension Properties clause in the SELECT.
                dimPropString = " Dimension Properties " + dimPropString;
            }

            return dimPropString;
        }
        public override string GetMemberSet(int ConnectionID, string level)
        {
            string mdx = level + ".Members";
            return MdxColon(ConnectionID, mdx);
        }
        public override string GetMemberSet(int ConnectionID, string member, string descLevel)
        {
            // AddCalculatedMembers includes calculated members in the SELF descendants of member
            // at descLevel.
            string mdx = "AddCalculatedMembers({Descendants(" + member + "," + descLevel + ",SELF)} )";
            return MdxColon(ConnectionID, mdx);
        }
        public override string GetMemberSet(int ConnectionID, string hierarchy, TalmeVio.Data.ReportDefinition.MemberSelectionCollection selections)
        {
            // The selections are turned into set text by the data engine for the connection looked
            // up by ID.
            string mdx = DataEngine.GenerateMemberSetString(Workbook.Connections[ConnectionID], hierarchy, selections);
            return MdxColon(ConnectionID, mdx);
        }

        private string MdxColon(int ConnectionID, string mdx)
        {
            // All GetMemberSet overloads end here: the connection is fetched by ID from the
            // workbook and the MDX text is handed to CreateMdxColonMember.
            Connection conn = Workbook.Connections[ConnectionID];
            return DataEngine.CreateMdxColonMember(conn, mdx);
        }
        #endregion
    }
}
