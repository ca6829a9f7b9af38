/*
 * Resolves a navigation request into member details by running a navigate query through the
 * PivotTable engine. A request is a hierarchy, a starting member, a navigate type and an optional
 * offset within a tuple. The tuple becomes a navigate tuple expression, and its with-members
 * become dynamically generated members. The reader fills a dictionary of navigate results, which
 * is then mapped to MemberInfo.
 */
namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.PivotTable
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using TalmeVio.Data;
    using TalmeVio.Model;
    using TalmeVio.SpreadsheetFunctions.Queries;
    using TalmeVio.TupleSets;

    public class TwoPassQueryOptimiser : TupleSetQueries.Common.TwoPassQueryOptimiser
    {
        public TwoPassQueryOptimiser(Workbook wb, DataEngine de, SpreadsheetCommon ssc)
            : base(wb, de, ssc)
        { }

        public override MemberInfo GetMemberNavigate(Connection conn, string hierarchy, string itemUN, string navigateType, int? offset, string[] tuple)
        {
            // Hidden members are generated only when a hierarchy is given.
            var generateHiddenMembers = TupleExpressionOptions.GeneratedHiddenMembersNone;

            if (hierarchy != null)
            {
                generateHiddenMembers = TupleExpressionOptions.GeneratedHiddenMembersForHier;
            }

            var opts = new TupleExpressionOptions()
                .AddLevelOptions(LevelTupleExpressionOptions.RequireMembers)
                .AddHierarchyOptions(HierarchyTupleExpressionOptions.GenerateLevelSet)
                .AddMemberOptions(MemberTupleExpressionOptions.IncludeMemberUN | MemberTupleExpressionOptions.IncludeNavigateType | MemberTupleExpressionOptions.IncludeOffset);
            // The Navigate gets 0 as its second argument and the caller's offset, which may be
            // null.
            var texpr = new TalmeVio.TupleSets.TupleExpression(DataEngine, conn, tuple, generateHiddenMembers).GenerateNavigateTupleExpression(hierarchy, itemUN, new Navigate(navigateType, 0, offset), opts);
            var texprs = texpr.WithMemberExpressions;

            var dynMembers = new DynamicallyGeneratedMembers(conn, texprs);

            var navRes = new Dictionary<string, NavigateResult>();

            var exec = new QueryExecutors.NavigateQueryExecutor(navRes);
            exec.ExecuteReader(DataEngine, conn, dynMembers.WithMembers, dynMembers.CalculatedMembers);

            // An empty descendants navigation is not an error. It returns an empty-level member
            // whose UN is the bracketed hierarchy, so "Date" gives "[Date]" and a null hierarchy
            // gives "[]". Any other navigation with no result throws.
            if (navRes.Count == 0)
            {
                if (navigateType == Navigate.DESCENDANTS)
                {
                    return new MemberInfo()
                    {
                        Level = Navigate.EMPTY,
                        UN = "[" + hierarchy + "]"
                    };
                }
                throw new Exception("No member result");
            }

            var memInfo = new MemberInfo();
            foreach (var kvp in navRes)
            {
                // Details come from the Unnavigated part of each result.
                var res = kvp.Value.Unnavigated;
                var m = new MemberInfo()
                {
                    Level = res.LevelCaption,
                    UN = res.UniqueName,
                    DisplayName = res.DisplayName,
                    Key1 = res.Key1,
                    Key2 = res.Key2,
                    Key3 = res.Key3,
                    KeyCount = res.KeyCount
                };

                memInfo.Add(m);
            }
            // A single match is returned on its own; several are returned inside the MemberInfo
            // that collects them.
            if (memInfo.Count == 1)
            {
                return memInfo[0];
            }
            return memInfo;
        }
    }
}
