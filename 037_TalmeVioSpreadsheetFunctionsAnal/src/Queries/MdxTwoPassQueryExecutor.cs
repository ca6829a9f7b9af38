/*
 * Provides the MDX-building steps for a two-pass query over a window of its tuples, starting at
 * StartIndex and holding at most MaxTupleCount tuples. Callers set both properties and call
 * CalculateTupleCount before the other helpers, since every loop here runs over TupleCount. A flag
 * array from IdentifyCommonMembers, one flag per hierarchy, splits each tuple: flagged positions
 * are written once into the where tuple from the first tuple of the window, and the others go into
 * the tuple set. The same flags decide how many tuples must be scanned to find the calculated
 * measures the window uses. On Mondrian servers the where members are grouped by dimension.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.SpreadsheetFunctions.QueryGenerators;

namespace TalmeVio.SpreadsheetFunctions.AnalysisServices.Queries
{
    abstract class MdxTwoPassQueryExecutor : FormulaQueryBaseExecutor
    {
        readonly MdxTwoPassQuery m_tpq;

        internal MdxTwoPassQueryExecutor(TalmeVio.Model.Workbook wb, MdxTwoPassQuery tpq)
            : base(wb, tpq)
        {
            m_tpq = tpq;
        }

        internal MdxTwoPassQuery TwoPassQuery
        {
            get { return m_tpq; }
        }

        /// <summary>
        /// Index in TwoPassQuery.Tuples of the first tuple in the window.
        /// </summary>
        internal int StartIndex { get; set; }

        internal int MaxTupleCount { get; set; }

        protected int TupleCount { get; private set; }

        protected override string[] Hierarchies
        {
            get { return m_tpq.Hierarchies; }
        }

        /// <summary>
        /// With 250 tuples, StartIndex 200 and MaxTupleCount 100, TupleCount is Math.Min(50, 100) =
        /// 50. A StartIndex at or past the end gives zero or less, and then the tuple loops do not
        /// run.
        /// </summary>
        protected void CalculateTupleCount()
        {
            TupleCount = Math.Min(TwoPassQuery.Tuples.Count - StartIndex, MaxTupleCount);
        }

        /// <summary>
        /// Returns one flag per hierarchy for the current window; callers below treat true as a
        /// member to put in the where tuple.
        /// </summary>
        protected bool[] IdentifyCommonMembers()
        {
            return TwoPassQuery.IdentifyCommonMembers(StartIndex, TupleCount);
        }

        /// <summary>
        /// Returns null when no calculated measures are given or when the cube's measures hierarchy
        /// is not among the query's hierarchies; otherwise it returns the distinct calculated
        /// measures that appear in the window's measure position.
        /// </summary>
        protected List<CalcMemberFunctions.CalcMemberFunctionBase> GetCalcMeasuresRequired(DataEngine de, Connection conn, bool[] CommonMems, IDictionary<string, SpreadsheetFunctions.CalcMemberFunctionBase> CalcMeasures)
        {
            if (CalcMeasures == null || CalcMeasures.Count == 0)
                return null;

            // The query's hierarchy names are resolved first so they can be compared exactly with
            // the cube's measures hierarchy name.
            string[] ResolvedHiers = m_hierNameFixer.FixHierNames(conn, TwoPassQuery.Hierarchies);
            string MeasHier = de.GetCubeProp(conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");

            int MeasHierIndex = -1;

            for (int i = 0; i < ResolvedHiers.Length; i++)
            {
                if (ResolvedHiers[i] == MeasHier)
                {
                    MeasHierIndex = i;
                    break;
                }
            }

            if (MeasHierIndex == -1)
                return null;

            List<CalcMemberFunctions.CalcMemberFunctionBase> CalcsRequired = new List<CalcMemberFunctions.CalcMemberFunctionBase>();

            // Create a dictionary keyed on fully qualified member's unique name so that we can
            // look up the calc member based on the tuple value
            Dictionary<string, CalcMemberFunctions.CalcMemberFunctionBase> CalcMeasuresByResolvedUNs = new Dictionary<string,CalcMemberFunctions.CalcMemberFunctionBase>();

            // Dictionary.Add throws if two calculated measures resolve to the same unique name.
            foreach (CalcMemberFunctions.CalcMemberFunctionBase calc in CalcMeasures.Values)
            {
                CalcMeasuresByResolvedUNs.Add(calc.ResolveWithMemberUniqueName(de, conn), calc);
            }

            // if the measure is a common member we can just read it from the first tuple in the query
            if (CommonMems[MeasHierIndex])
            {
                // One tuple is enough when the measure position is flagged as common.
                AddCalcMeasures(TwoPassQuery.Tuples[StartIndex], MeasHierIndex, CalcMeasuresByResolvedUNs, CalcsRequired);
            }
            else
            {
                for (int tupleNum = 0; tupleNum < TupleCount; tupleNum++)
                {
                    AddCalcMeasures(TwoPassQuery.Tuples[StartIndex + tupleNum], MeasHierIndex, CalcMeasuresByResolvedUNs, CalcsRequired);

                    // Stops scanning once every supplied calculated measure has been found.
                    if (CalcsRequired.Count == CalcMeasures.Count)
                        break;
                }
            }

            return CalcsRequired;
        }

        /// <summary>
        /// Tuple values that are not calculated measures are ignored, and the Contains check keeps
        /// CalcsRequired free of duplicates.
        /// </summary>
        protected void AddCalcMeasures(string[] Tuple, int HierarchyIndex, Dictionary<string, CalcMemberFunctions.CalcMemberFunctionBase> CalcMeasuresByResolvedUNs, List<CalcMemberFunctions.CalcMemberFunctionBase> CalcsRequired)
        {
            CalcMemberFunctions.CalcMemberFunctionBase CalcReqd;

            if (CalcMeasuresByResolvedUNs.TryGetValue(Tuple[HierarchyIndex], out CalcReqd) && !CalcsRequired.Contains(CalcReqd))
                CalcsRequired.Add(CalcReqd);
        }

        /// <summary>
        /// Writes the window as a set of tuples, leaving out flagged positions. With tuples
        /// (a1,b1,c1) and (a1,b2,c2) and flags [true,false,false], it writes "{(b1,c1),(b2,c2)}".
        /// CommonMembers must have at least as many entries as each tuple.
        /// </summary>
        protected void WriteTuples(bool[] CommonMembers, StringBuilder MdxWriter)
        {
            string prefix;
            string suffix = "";

            MdxWriter.Append("{");

            for (int tupleNum = 0; tupleNum < TupleCount; tupleNum++)
            {
                MdxWriter.Append(suffix + "(");
                suffix = ",";
                prefix = "";

                string[] Tuple = TwoPassQuery.Tuples[StartIndex + tupleNum];

                for (int hierNum = 0; hierNum < Tuple.Length; hierNum++)
                {
                    if (!CommonMembers[hierNum])
                    {
                        MdxWriter.Append(prefix + Tuple[hierNum]);
                        prefix = ",";
                    }
                }

                MdxWriter.Append(")");
            }

            MdxWriter.Append("}");
        }

        protected void WriteWhereTuple(DataEngine de, Connection conn, bool[] CommonMembers, StringBuilder MdxWriter)
        {
            // Mondrian gets the where members grouped by dimension; every other server type gets a
            // flat tuple.
            if (de.GetServerType(conn) == ServerTypes.Mondrian)
                WriteWhereTupleGroupedByDimension(de, conn, CommonMembers, MdxWriter);
            else
                WriteWhereTuple(CommonMembers, MdxWriter);
        }

        /// <summary>
        /// Pairs each flagged hierarchy name with its member taken from the first tuple of the
        /// window. It is virtual, so a subclass can supply other where members.
        /// </summary>
        protected virtual IEnumerable<(string Hierarchy, string Tuple)> GetWhereClauseMembers(bool[] CommonMembers)
        {
            string[] Mems = m_tpq.Tuples[StartIndex];

            for (int i = 0; i < Mems.Length; i++)
            {
                if (CommonMembers[i])
                    yield return (m_tpq.Hierarchies[i], Mems[i]);
            }
        }

        /// <summary>
        /// With flags [true,false,true] and first tuple (a1,b1,c1), it writes "(a1,c1)"; with no
        /// flags set it writes "()".
        /// </summary>
        private void WriteWhereTuple(bool[] CommonMembers, StringBuilder MdxWriter)
        {
            string prefix = "";
            MdxWriter.Append("(");

            foreach (var (Hierarchy, Tuple) in GetWhereClauseMembers(CommonMembers))
            {
                string Mem = Tuple;
                MdxWriter.Append(prefix + Mem);
                prefix = ",";
            }

            MdxWriter.Append(")");
        }

        /// <summary>
        /// Groups the where members by the DIMENSION_UNIQUE_NAME of each one's hierarchy, then
        /// writes one entry per dimension. Members m1 and m2 of one dimension and m3 of another
        /// give "((m1,m2),m3)".
        /// </summary>
        private void WriteWhereTupleGroupedByDimension(DataEngine de, Connection conn, bool[] CommonMembers, StringBuilder MdxWriter)
        {
            Dictionary<string, List<string>> MembersByDimension = new Dictionary<string, List<string>>();

            // Put the members into dictionary based on consisting dimension 
            foreach (var (Hierarchy, Tuple2) in GetWhereClauseMembers(CommonMembers))
            {
                string mem = Tuple2;
                // The hierarchy name is normalized with FixHierarchyNameInternal before the
                // property lookup.
                string DimensionName = de.GetHierProp(conn, DataAccessorBase.FixHierarchyNameInternal(Hierarchy), "DIMENSION_UNIQUE_NAME");

                if (!MembersByDimension.TryGetValue(DimensionName, out List<string> MemberList))
                {
                    MemberList = new List<string>();
                    MembersByDimension.Add(DimensionName, MemberList);
                }

                MemberList.Add(mem);
            }

            // iterate over each key in the dictionary
            string prefix = "";
            MdxWriter.Append("(");

            foreach (List<string> Members in MembersByDimension.Values)
            {
                // A lone member is written bare, while two or more are wrapped in their own
                // parentheses inside the outer tuple.
                if (Members.Count == 1)
                {
                    // just add a single member if only one
                    MdxWriter.Append(prefix + Members[0]);
                    prefix = ",";
                }
                else
                {
                    // add a set of members in round brackets if more than one
                    string innerPrefix = "";
                    MdxWriter.Append(prefix + "(");

                    foreach (string member in Members)
                    {
                        MdxWriter.Append(innerPrefix + member);
                        innerPrefix = ",";
                    }

                    MdxWriter.Append(")");
                    prefix = ",";
                }
            }

            MdxWriter.Append(")");
        }
    }
}
