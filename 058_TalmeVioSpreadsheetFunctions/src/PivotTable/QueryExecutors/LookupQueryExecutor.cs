/*
 * Runs a lookup query as one or more tuple-set reads and writes each returned cell into the
 * numeric or text result dictionary under its cell reference. Hierarchies the query marks as
 * common become Where filters, and the rest become tuple columns. A tuple that uses a with member
 * on a varying hierarchy cannot be expressed that way. Such tuples are set aside and rerun in
 * grouped follow-up reads, where the with member becomes a filter on its member list. The
 * _cellRefs field maps each read's cell indexes to cell references and is set only for the
 * duration of a read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.PivotTable;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.SpreadsheetFunctions.Common.QueryExecutors;
using TalmeVio.SpreadsheetFunctions.Queries;

namespace TalmeVio.SpreadsheetFunctions.PivotTable.QueryExecutors;

internal class LookupQueryExecutor : QueryReaderHandler
{
    /// <summary>
    /// Per-hierarchy roles in a follow-up read: already filtered by the main Where; filtered by a
    /// with member that grouped tuples must match exactly; or a tuple column where grouped tuples
    /// must not use a with member.
    /// </summary>
    private const int OnWhere = 0;
    private const int MatchWithMember = 1;
    private const int NotWithMember = 2;

    public Dictionary<string, double?> NumericResults { get; set; }

    public Dictionary<string, string> TextResults { get; set; }

    private LookupQuery query;

    /// <summary>
    /// Cell references for the read in progress, indexed by the reader's cell index; null between
    /// reads.
    /// </summary>
    private List<string> _cellRefs;

    public LookupQueryExecutor (LookupQuery query)
    {
        this.query = query;
    }

    internal void ExecuteReader (DataEngine dataEngine, Connection conn, IDictionary<string, List<WithMember>> withMembers, IDictionary<string, CalcMemberFunctionBase> calcMembers)
    {
        var dataset = new TupleSetInstruction ();

        var withMemLists = CreateWithMemDictionaries (withMembers);

        // True entries mark hierarchies whose member is the same in every tuple.
        bool [] commonMems = query.IdentifyCommonMembers ();

        var whereClauses = CreateWhereClause (dataset, commonMems);

        List<int> multiMemberIndexes = new ();

        // Requires at least one tuple. Common members are taken from the first tuple only, since
        // every tuple shares them. A common with member filters on all of its member names instead
        // of its own name.
        string [] firstTuple = query.Tuples [0];
        for (int i = 0; i < firstTuple.Length; ++i)
        {
            if (!commonMems [i])
                continue;

            string mem = firstTuple [i];

            if (withMemLists [i] != null && withMemLists [i].TryGetValue (mem, out var withMem))
                whereClauses [i].UnionWith (withMem.MemberUniqueNames);
            else
                whereClauses [i].Add (mem);
        }

        for (int index = 0; index < query.Tuples.Count; index++)
        {
            string [] tuple = query.Tuples [index];

            // Sized to the non-common hierarchies that CreateWhereClause added to the instruction.
            string [] tempTuple = new string [dataset.Hierarchies.Count];

            int tCount = 0;

            for (int col = 0; col < commonMems.Length; col++)
            {
                if (commonMems [col])
                    continue;

                string member = tuple [col];

                // A with member in any varying column sends the whole tuple to the follow-up
                // reads.
                if (withMemLists [col] != null && withMemLists [col].ContainsKey (member))
                {
                    multiMemberIndexes.Add (index);
                    tempTuple = null;
                    break;
                }

                tempTuple [tCount] = member;
                tCount += 1;
            }

            // A null entry is still added so that the dataset keeps one entry per query tuple, in
            // the same positions as query.CellRefs, which OnCell indexes by cell position.
            dataset.Tuples.Add (tempTuple);
        }

        try
        {
            // Cleared in finally, so no later callback can write through the references of a
            // finished read.
            _cellRefs = query.CellRefs;
            dataEngine.ExecuteQueryReader (conn, dataset, this);
        }
        finally
        {
            _cellRefs = null;
        }

        if (multiMemberIndexes.Count > 0)
        {
            RunMultiMemberQueries (dataEngine, conn, dataset, withMemLists, multiMemberIndexes);
        }
    }

    private void RunMultiMemberQueries (DataEngine dataEngine, Connection conn, TupleSetInstruction originalInstruction, Dictionary<string, WithMember> [] withMemLists, List<int> multiMemberTuples)
    {
        // Each pass takes the first pending tuple, groups every compatible pending tuple with it
        // into one read, then removes the group. The first index is always in the group, so the
        // list shrinks on every pass.
        while (multiMemberTuples.Count > 0)
        {
            int firstIndex = multiMemberTuples [0];

            string [] firstTuple = query.Tuples [firstIndex];
            HashSet<int> indexesToRun = new () { firstIndex };
            List<string> cellRefs = new () { query.CellRefs [firstIndex] };

            TupleSetInstruction instruction = new ();

            // Starts from the main read's common-member filters.
            foreach (KeyValuePair<string,HashSet<string>> item in originalInstruction.Where)
            {
                instruction.Where [item.Key] = item.Value;
            }

            List<string> membersToQueryInHier = new ();
            int [] requirements = new int [((MdxTwoPassQuery)query).Hierarchies.Length];

            for (int hierIx = 0; hierIx < ((MdxTwoPassQuery)query).Hierarchies.Length; ++hierIx)
            {
                string hier = ((MdxTwoPassQuery)query).Hierarchies [hierIx];

                // Each hierarchy's role is decided from the first tuple alone.
                if (instruction.Where.ContainsKey (hier))
                {
                    requirements [hierIx] = OnWhere;
                }
                else if (withMemLists [hierIx] != null && withMemLists [hierIx].TryGetValue (firstTuple [hierIx], out var withMem))
                {
                    instruction.Where [hier] = new (withMem.MemberUniqueNames);
                    requirements [hierIx] = MatchWithMember;
                }
                else
                {
                    instruction.Hierarchies.Add (hier);
                    membersToQueryInHier.Add (firstTuple [hierIx]);
                    requirements [hierIx] = NotWithMember;
                }
            }

            instruction.Tuples.Add (membersToQueryInHier.ToArray ());

            // For example, if pending tuples 3 and 5 both use with member W on hierarchy H and
            // plain members elsewhere, H becomes a filter on W's members, the other varying
            // hierarchies become columns, and both tuples run in one read.
            for (int tupleIx = 1; tupleIx < multiMemberTuples.Count; ++tupleIx)
            {
                int ix = multiMemberTuples [tupleIx];
                string [] otherTuple = query.Tuples [ix];

                if (TupleMatches (firstTuple, otherTuple, requirements, withMemLists))
                {
                    indexesToRun.Add (ix);
                    cellRefs.Add (query.CellRefs [ix]);
                    // Only the tuple-column positions are kept, in hierarchy order, matching how
                    // membersToQueryInHier was built for the first tuple.
                    string [] members = otherTuple.Where ((mem, idx) => requirements [idx] == NotWithMember).ToArray ();

                    instruction.Tuples.Add (members);
                }
            }

            try
            {
                _cellRefs = cellRefs;
                dataEngine.ExecuteQueryReader (conn, instruction, this);
            }
            finally
            {
                _cellRefs = null;
            }

            multiMemberTuples.RemoveAll (i => indexesToRun.Contains (i));
        }
    }

    /// <summary>
    /// OnWhere hierarchies are not checked, since they hold the common member for all tuples.
    /// </summary>
    private bool TupleMatches (string [] tuple, string [] possible, int [] requirements, Dictionary<string, WithMember> [] withMemLists)
    {
        for (int ix = 0; ix < requirements.Length; ++ix)
        {
            switch (requirements [ix])
            {
                case MatchWithMember:
                    if (tuple [ix] != possible [ix])
                        return false;

                    break;

                case NotWithMember:
                    if (withMemLists [ix] != null && withMemLists [ix].ContainsKey (possible [ix]))
                        return false;

                    break;
            }
        }
        return true;
    }

    private Dictionary<string, WithMember> [] CreateWithMemDictionaries (IDictionary<string, List<WithMember>> withMembers)
    {
        // Null entries mark hierarchies without with members. Each list is keyed by unique name,
        // so duplicate names within one list make ToDictionary throw.
        var result = new Dictionary<string, WithMember> [((MdxTwoPassQuery)query).Hierarchies.Length];

        if (withMembers != null)
        {
            for (int hierIx = 0; hierIx < ((MdxTwoPassQuery)query).Hierarchies.Length; ++hierIx)
            {
                if (withMembers.TryGetValue (((MdxTwoPassQuery)query).Hierarchies [hierIx], out var withMem))
                    result [hierIx] = withMem.ToDictionary (w => w.UniqueName);
            }
        }

        return result;
    }

    /// <summary>
    /// Fills the instruction in hierarchy order. Common hierarchies get an empty Where set, which
    /// is also returned by index for the caller to fill. The others are appended as tuple
    /// hierarchies.
    /// </summary>
    private HashSet<string> [] CreateWhereClause (TupleSetInstruction instruction, bool [] CommonMems)
    {
        var result = new HashSet<string> [CommonMems.Length];

        for (int i = 0; i < CommonMems.Length; ++i)
        {
            if (CommonMems [i])
            {
                HashSet<string> members = new HashSet<string> ();
                result [i] = members;
                
                instruction.Where [query.Hierarchies [i]] = members;
            }
            else
            {
                string h = query.Hierarchies [i];
                instruction.Hierarchies.Add (h);
            }
        }

        return result;
    }

    public override bool ReadCellData => true;

    /// <summary>
    /// Both overloads expect a read in progress and a cell index within the current reference list.
    /// </summary>
    public override void OnCell (int CellIndex, double? Value, string FormatString, Collections.OrderedDictionary<string, string> Properties)
    {
        NumericResults [_cellRefs [CellIndex]] = Value;
    }

    public override void OnCell (int CellIndex, string Text, Collections.OrderedDictionary<string, string> Properties)
    {
        TextResults [_cellRefs [CellIndex]] = Text;
    }
}
