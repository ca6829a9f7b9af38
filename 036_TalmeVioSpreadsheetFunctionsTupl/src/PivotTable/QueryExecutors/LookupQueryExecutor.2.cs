/*
 * Resolves a lookup query's tuples into numeric and text cell values by building tuple-set
 * instructions and running them through the data engine, which calls back into OnCell. Hierarchies
 * the query flags as common become where filters, with their member taken from the first tuple,
 * and the remaining hierarchies become tuple columns. With-members are expanded into the sets of
 * real members they stand for. Rows whose varying positions hold a with-member cannot go into the
 * main instruction, so they are held back and answered by follow-up instructions that group rows
 * sharing the same with-members. The _cellRefs field maps each callback's cell index to a cell
 * reference and is only set while a reader is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.SpreadsheetFunctions.Queries;
using TupleSetInstruction = TalmeVio.Data.PivotTable.TupleSetInstruction;

namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.PivotTable.QueryExecutors
{
    class LookupQueryExecutor : QueryReaderHandler
    {
        private readonly LookupQuery query;

        private const int OnWhere = 0;
        private const int MatchWithMember = 1;
        private const int NotWithMember = 2;

        public LookupQueryExecutor(LookupQuery query)
        {
            this.query = query;
        }

        public Dictionary<string, double?> NumericResults { get; set; }
        public Dictionary<string, string> TextResults { get; set; }
        /// <summary>
        /// Parallel to the tuples of the instruction currently being read: entry n is the cell
        /// reference for cell index n. Null outside a reader run.
        /// </summary>
        List<string> _cellRefs;

        /// <summary>
        /// Expects at least one tuple, since common members are read from query.Tuples[0]. Deferred
        /// rows are executed after the main read, in further reader passes.
        /// </summary>
        internal void ExecuteReader(DataEngine dataEngine, Connection conn, IDictionary<string, List<WithMember>> withMembers,
                                    IDictionary<string, CalcMemberFunctionBase> calcMembers)
        {
            // Build query
            var instruction = new TupleSetInstruction();

            var withMemLists = CreateWithMemDictionaries(withMembers);

            var commonMembers = query.IdentifyCommonMembers();
            // Registers an empty where set for each common hierarchy and a tuple column for each
            // other one; the loop below fills the returned sets, which are the same objects held
            // by the instruction.
            var whereClauses = CreateWhereClause(instruction, commonMembers);

            List<int> multiMemberTuples = new List<int>();
            WithMember withMem;

            var sampleTuple = query.Tuples[0];
            for (int i = 0; i < sampleTuple.Length; i++)
            {
                if (commonMembers[i])
                {
                    string hierItem = sampleTuple[i];
                    // A common with-member is replaced by every unique name it covers, so the
                    // filter spans all of them; a plain member is added as is.
                    if (withMemLists[i] != null && withMemLists[i].TryGetValue(hierItem, out withMem))
                        whereClauses[i].UnionWith(withMem.MemberUniqueNames);
                    else
                        whereClauses[i].Add(hierItem);
                }
            }

            for (int r = 0; r < query.Tuples.Count; r++)
            {
                int cNestedCount = 0;
                // Sized by the number of non-common hierarchies, which is how many columns
                // CreateWhereClause added.
                var tuple = new string[instruction.Hierarchies.Count];
                for (int i = 0; i < commonMembers.Length; i++)
                {
                    if (!commonMembers[i])
                    {
                        string hierItem = query.Tuples[r][i];
                        // A with-member in a varying position cannot be expressed as a single
                        // tuple entry, so the row is deferred to RunMultiMemberQueries.
                        if (withMemLists[i] != null && withMemLists[i].TryGetValue(hierItem, out withMem))
                        {
                            multiMemberTuples.Add(r);
                            // A null entry still goes into the instruction so that tuple positions
                            // keep matching query.CellRefs indexes in OnCell.
                            tuple = null;
                            break;
                        }

                        tuple[cNestedCount] = hierItem;
                        cNestedCount++;
                    }
                }

                instruction.Tuples.Add(tuple);
            }

            try
            {
                // Set only for the duration of this read and cleared in finally, so callbacks
                // outside a run cannot use a stale mapping.
                _cellRefs = query.CellRefs;
                dataEngine.ExecuteQueryReader(conn, instruction, this);
            }
            finally
            {
                _cellRefs = null;
            }

            if (multiMemberTuples.Count > 0)
            {
                RunMultiMemberQueries(dataEngine, conn, instruction, withMemLists, multiMemberTuples);
            }
        }

        /// <summary>
        /// Each pass takes the first pending row, builds an instruction for it, adds every other
        /// pending row that fits the same filters, runs it and removes those rows; the first row is
        /// always removed, so the loop ends. Example: with hierarchies A (common), B and C, rows 3
        /// and 5 have with-member W1 on B and plain members c1 and c2 on C, while row 7 has W2 on
        /// B. The first pass filters B to W1's members with tuples [c1] and [c2], and the second
        /// pass handles row 7.
        /// </summary>
        void RunMultiMemberQueries(DataEngine dataEngine, Connection conn, TupleSetInstruction originalInstruction, Dictionary<string, WithMember>[] withMemLists, List<int> multiMemberTuples)
        {
            //we start with tuples that require a member in a not common hierarchy. For this we need to run the query for the
            //members that need it and a query for the common tuples.

            while (multiMemberTuples.Count > 0)
            {
                int firstIndex = multiMemberTuples[0];
                var tuple = query.Tuples[firstIndex];

                var indexesToRun = new HashSet<int> { firstIndex };
                // Kept in the same order as instruction.Tuples so cell indexes from this run map
                // back to the right cells.
                var CellRefs = new List<string> { query.CellRefs[firstIndex] };
                // Build query
                var instruction = new TupleSetInstruction();

                // The where sets are shared by reference with the original instruction, not
                // copied.
                foreach (var wc in originalInstruction.Where)
                    instruction.Where[wc.Key] = wc.Value;

                var tupleToCommon = new List<string>();

                var requirements = new int[query.Hierarchies.Length];
                // Marks each position: 0 is already filtered by the common where, 1 is filtered to
                // this row's with-member, and 2 is carried as a tuple column.
                for (int i = 0; i < query.Hierarchies.Length; i++)
                {
                    var hierUN = query.Hierarchies[i];
                    if (instruction.Where.ContainsKey(hierUN))
                    {
                        requirements[i] = 0;
                        continue;
                    }

                    WithMember withMem;
                    if (withMemLists[i] != null && withMemLists[i].TryGetValue(tuple[i], out withMem))
                    {
                        instruction.Where[hierUN] = new HashSet<string>(withMem.MemberUniqueNames);
                        requirements[i] = 1;
                    }
                    else
                    {
                        instruction.Hierarchies.Add(hierUN);
                        tupleToCommon.Add(tuple[i]);
                        requirements[i] = 2;
                    }
                }

                instruction.Tuples.Add(tupleToCommon.ToArray());

                // now the fun begins. Run though the rest of the multi member preselection, and find all tuples that would return rows from this instruction (that weren't in the original run for this instruction).
                for (int i = 1; i < multiMemberTuples.Count; i++)
                {
                    int tupleIndex = multiMemberTuples[i];

                    var otherTuple = query.Tuples[tupleIndex];
                    // A matching row contributes only its requirement-2 members, in hierarchy
                    // order, matching the columns added above.
                    if (TupleMatches(tuple, otherTuple, requirements, withMemLists))
                    {
                        indexesToRun.Add(tupleIndex);
                        CellRefs.Add(query.CellRefs[tupleIndex]);

                        // we don't add the other members of withs to the where restrictions because that is done above
                        var commonMembers = otherTuple.Where((mem, idx) => requirements[idx] == 2).ToArray();
                        instruction.Tuples.Add(commonMembers);
                    }
                }

                try
                {
                    _cellRefs = CellRefs;
                    dataEngine.ExecuteQueryReader(conn, instruction, this);
                }
                finally
                {
                    _cellRefs = null;
                }

                // Removes the first row and every row that ran with it.
                multiMemberTuples.RemoveAll(i => indexesToRun.Contains(i));
            }
        }

        /// <summary>
        /// Checks whether one tuple would match another given the specified requirements
        /// </summary>
        bool TupleMatches(string[] tuple, string[] possible, int[] requirements, Dictionary<string, WithMember>[] withMemLists)
        {
            // Position 0 is not compared; position 1 needs the same with-member as the first row;
            // position 2 matches only a plain member, since a with-member there would need a
            // different filter.
            for (int i = 0; i < requirements.Length; i++)
            {
                switch (requirements[i])
                {
                    case 0: //we didn't find it in the original  because it's where, assume the rest of the query always restricts to it
                        break;
                    case 1:
                        if (tuple[i] != possible[i])
                            return false;
                        break;
                    case 2:
                        if (withMemLists[i] != null && withMemLists[i].ContainsKey(possible[i]))
                            return false;
                        break;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns one dictionary per hierarchy position, keyed by with-member unique name, or null
        /// where that hierarchy has none or withMembers is null. ToDictionary throws if two
        /// with-members of one hierarchy share a unique name.
        /// </summary>
        Dictionary<string, WithMember>[] CreateWithMemDictionaries(IDictionary<string, List<WithMember>> withMembers)
        {
            Dictionary<string, WithMember>[] withMemLists = new Dictionary<string, WithMember>[query.Hierarchies.Length];
            if (withMembers != null)
            {
                for (int i = 0; i < query.Hierarchies.Length; i++)
                {
                    List<WithMember> withMems;
                    if (withMembers.TryGetValue(query.Hierarchies[i], out withMems))
                    {
                        withMemLists[i] = withMems.ToDictionary(w => w.UniqueName);
                    }
                }
            }

            return withMemLists;
        }

        /// <summary>
        /// Returns an array aligned with hierarchy positions, holding the where set for common
        /// positions and null for the others.
        /// </summary>
        HashSet<string>[] CreateWhereClause(TupleSetInstruction instruction, bool[] CommonMems)
        {
            var whereClause = new HashSet<string>[CommonMems.Length];

            for (int i = 0; i < CommonMems.Length; i++)
            {
                if (CommonMems[i])
                {
                    var whereSet = new HashSet<string>();
                    whereClause[i] = whereSet;
                    instruction.Where[query.Hierarchies[i]] = whereSet;
                }
                else
                    instruction.Hierarchies.Add(query.Hierarchies[i]);
            }

            return whereClause;
        }

        /// <summary>
        /// Asks the reader to deliver cell values so that the OnCell overloads run.
        /// </summary>
        public override bool ReadCellData => true;

        /// <summary>
        /// A later write for the same cell reference overwrites an earlier one.
        /// </summary>
        public override void OnCell(int CellIndex, double? Value, string FormatString, Collections.OrderedDictionary<string, string> Properties)
        {
            NumericResults[_cellRefs[CellIndex]] = Value;
        }

        public override void OnCell(int CellIndex, string Text, Collections.OrderedDictionary<string, string> Properties)
        {
            TextResults[_cellRefs[CellIndex]] = Text;
        }
    }
}
