/*
 * Resolves cube comments for the cells of a CubeCommentQuery, one window of tuples at a time.
 * Execute moves through the tuples in steps of Settings.TwoPassQueryMaxTupleCount and calls
 * ExecuteReader once per window, each time pointing the executor at the same result dictionary.
 * ExecuteReader builds a lookup key for each tuple from the workbook's comment key and the tuple's
 * non-default members, then fetches either the last comments or all comments. It writes each cell
 * reference's comment, or null when none matches, into the shared dictionary. Failures are
 * recorded on the query instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using TalmeVio.SpreadsheetFunctions.Queries;


namespace TalmeVio.SpreadsheetFunctions.QueryExecutors
{
    public class CubeCommentQueryExecutor
    {
        private readonly CubeCommentQuery m_ccq;
        private Dictionary<string, CubeComment> m_commentresults;

        public CubeCommentQueryExecutor(CubeCommentQuery ccq)
        {
            m_ccq = ccq;
        }

        public CubeCommentQuery CubeCommentQuery => m_ccq;

        /// <summary>
        /// The first tuple index of the current window. Execute sets it before each ExecuteReader
        /// call.
        /// </summary>
        public int StartIndex
        {
            get;
            set;
        }

        public int MaxTupleCount
        {
            get;
            set;
        }

        protected int TupleCount
        {
            get;
            private set;
        }

        public Dictionary<string, CubeComment> CommentResults
        {
            get { return m_commentresults; }
            set { m_commentresults = value; }
        }

        protected void CalculateTupleCount()
        {
            // The count is the tuples left after StartIndex, capped at MaxTupleCount. With 250
            // tuples, StartIndex 200 and a maximum of 100, this gives min(50, 100) = 50.
            TupleCount = Math.Min(CubeCommentQuery.Tuples.Count - StartIndex, MaxTupleCount);
        }

        public void ExecuteReader(DataEngine dataEngine, Workbook book, Connection conn)
        {
            try
            {
                CalculateTupleCount();
                List<string> memberToSearch = new List<string>();
                for (int i = 0; i < TupleCount; i++)
                {
                    int idx = StartIndex + i;
                    string[] tupHiers = CubeCommentQuery.Hierarchies[idx];
                    string[] members = CubeCommentQuery.Tuples[idx];
                    string cellRef = CubeCommentQuery.CellRefs[idx];

                    List<Tuple<string, string>> tupleHierMembers = new List<Tuple<string, string>>();
                    for (int hIdx = 0; hIdx < tupHiers.Length; hIdx++)
                    {
                        string hier = tupHiers[hIdx];
                        string member = members[hIdx];
                        // The default member is fetched per hierarchy for each tuple. A member
                        // equal to its hierarchy's default is left out of the key, so a tuple that
                        // differs from another only by default members produces the same key.
                        var defHierMember = dataEngine.GetHierProp(conn, tupHiers[hIdx], "DEFAULT_MEMBER");
                        if (defHierMember != member)
                        {
                            tupleHierMembers.Add(new Tuple<string, string>(tupHiers[hIdx], members[hIdx]));
                        }
                    }

                    // The key is the workbook key followed by the remaining members, joined by '^'
                    // and ordered by hierarchy name, so the order of hierarchies in the tuple does
                    // not change it. For example, key K with [Product] P and [Date] D gives
                    // "K^D^P". When every member is a default, the key is "K^".
                    var simpleKey = book.CommentsKeyToUse + "^" + string.Join("^", tupleHierMembers.OrderBy(a => a.Item1).Select(a => a.Item2));

                    memberToSearch.Add(simpleKey);
                }

                CubeCommentCollection comments;
                if (CubeCommentQuery.IsLastComment)
                {
                    comments = book.GetLastCubeCommentsByKey(memberToSearch);
                }
                else
                {
                    comments = book.GetCubeCommentsByKey(memberToSearch);
                }

                var toBeProcessed = new HashSet<int>();
                if (comments != null)
                {
                    // Default members are collected from every hierarchy of the connection, not
                    // only the tuple's hierarchies. They are then removed from each tuple's
                    // members by value.
                    var defHierMems = new HashSet<string>(dataEngine.GetHierarchies(conn).Select(hier => hier["DEFAULT_MEMBER"]));
                    foreach (var c in comments)
                    {
                        var commMems = c.Members.Where(mem => !mem.IsDefaultMember).Select(mem => mem.Member).ToArray();
                        for (int i = 0; i < TupleCount; i++)
                        {
                            var idx = i + StartIndex;
                            // Except is a set difference, so it also drops duplicate members from
                            // the tuple before the length comparison.
                            var tupleMems = CubeCommentQuery.Tuples[idx].Except(defHierMems).ToArray();

                            // Compare with no particular order
                            if (commMems.Length == tupleMems.Length && commMems.ContainsAll(tupleMems))
                            {
                                // For the last comment, keep only the first match
                                if (!CubeCommentQuery.IsLastComment || !toBeProcessed.Contains(idx))
                                {
                                    // CommentResults must be assigned before this runs. In
                                    // all-comments mode, each later match overwrites the cell's
                                    // entry, so the last matching comment in the collection's
                                    // order is the one that remains.
                                    CommentResults[CubeCommentQuery.CellRefs[idx]] = c;
                                    toBeProcessed.Add(idx);
                                }
                            }
                        }
                    }
                }

                // Every cell in the window that found no match gets an explicit null, so the
                // dictionary ends up with an entry for each processed cell reference.
                for (int i = 0; i < TupleCount; i++)
                {
                    var idx = i + StartIndex;
                    if (!toBeProcessed.Contains(idx))
                        CommentResults[CubeCommentQuery.CellRefs[idx]] = null;
                }
            }
            catch (Exception e)
            {
                // A failure is recorded on the query under an empty key and then swallowed, so
                // Execute carries on with the next window.
                CubeCommentQuery.SetException("", e);
            }
        }

        public static void Execute(DataEngine dataEngine, Workbook workbook, Connection conn, CubeCommentQuery query, Dictionary<string, CubeComment> commentResults)
        {
            CubeCommentQueryExecutor tpqe = new CubeCommentQueryExecutor(query);
            // The windows step by the maximum count. For example, 250 tuples with a maximum of 100
            // run at start indexes 0, 100 and 200, and the last window covers 50 tuples.
            tpqe.MaxTupleCount = Settings.TwoPassQueryMaxTupleCount;

            int startIdx = 0;
            while (startIdx < tpqe.CubeCommentQuery.Tuples.Count)
            {
                tpqe.StartIndex = startIdx;
                tpqe.CommentResults = commentResults;
                tpqe.ExecuteReader(dataEngine, workbook, conn);
                startIdx += Settings.TwoPassQueryMaxTupleCount;
            }
        }
    }
}
