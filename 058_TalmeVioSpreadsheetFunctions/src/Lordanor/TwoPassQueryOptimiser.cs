/*
 * Lordanor form of the two-pass optimiser. On its first BeforeCalculate it loads hierarchy
 * metadata for every Lordanor connection. It resolves names given either as hierarchies or as
 * dimensions to a hierarchy unique name. It also lists default hierarchies by dimension role and
 * removes lookup arguments whose member ends in ".[*]".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions.Common;

namespace TalmeVio.SpreadsheetFunctions.Lordanor
{
    public class TwoPassQueryOptimiser : TalmeVio.SpreadsheetFunctions.Common.TwoPassQueryOptimiser
    {
        /// <summary>
        /// Cleared after the first BeforeCalculate, so the hierarchy preload happens once per
        /// optimiser instance.
        /// </summary>
        bool isFirstExecution = true;

        public TwoPassQueryOptimiser(TalmeVio.Model.Workbook wb, DataEngine de, TalmeVio.SpreadsheetCommon ssc)
            : base(wb, de, ssc)
        { }

        public override void BeforeCalculate()
        {
            // Loads the hierarchies of every Lordanor connection before the base calculation runs.
            // The returned lists are discarded.
            if (isFirstExecution)
            {
                foreach (var conn in Workbook.Connections.Where(c => c.Type.IsLordanor()))
                {
                    // Called only for its effect of fetching the metadata ahead of calculation.
                    DataEngine.GetHierarchies(conn);
                }

                isFirstExecution = false;
            }

            base.BeforeCalculate();
        }

        public override MemberInfo GetMemberNavigate(Connection conn, string hierarchy, string itemUN, string navigateType, int? offset, string[] tuple)
        {
            // Forwards to the overload that takes the data engine explicitly.
            return this.GetMemberNavigate(DataEngine, conn, hierarchy, itemUN, navigateType, offset, tuple);
        }

        public override List<string> GetHierarchiesForRole(int connectionID, string role)
        {
            var conn = Connections[connectionID];

            var dimensions = DataEngine.GetDimensions(conn);
            // Roles are compared case-insensitively through ToLower; a role that matches no
            // dimension gives an empty list.
            var forRole = dimensions.Where(d => d["ROLE"].ToLower() == role.ToLower());
            // Sorting by dimension unique name keeps the order stable across calls, and each
            // matching dimension contributes its default hierarchy.
            var hierarchyUns = forRole.OrderBy(d => d["DIMENSION_UNIQUE_NAME"]).Select(d => d["DEFAULT_HIERARCHY"]);

            return hierarchyUns.ToList();
        }

        // Lordanor uses [dimension] to refer to hierarchies in expressions. This function transforms the hierarchy
        // names ot their full form
        protected override string[] FixHierNames(Connection conn, string[] Hierarchies)
        {
            var result = base.FixHierNames(conn, Hierarchies);

            var dimensions = DataEngine.GetDimensions(conn);
            var allHiers = DataEngine.GetHierarchies(conn);

            for (int i = 0; i < result.Length; i++)
            {
                var originalUn = result[i];

                // A hierarchy match takes precedence over a dimension match, and the stored unique
                // name replaces the input, so [time].[year] comes back in the metadata's casing.
                var matchingHier = allHiers.FirstOrDefault(h => string.Equals(originalUn, h["HIERARCHY_UNIQUE_NAME"], StringComparison.OrdinalIgnoreCase));

                if (matchingHier != null)
                {
                    result[i] = matchingHier["HIERARCHY_UNIQUE_NAME"];
                }
                else
                {
                    var matchingDim = dimensions.FirstOrDefault(d => string.Equals(originalUn, d["DIMENSION_UNIQUE_NAME"], StringComparison.OrdinalIgnoreCase));

                    if (matchingDim != null)
                    {
                        // A bare dimension name resolves to that dimension's default hierarchy.
                        // Names that match neither are left as the base returned them.
                        result[i] = matchingDim["DEFAULT_HIERARCHY"];
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Expects Hierarchies and Members to be parallel arrays of equal length. Every pair whose
        /// member ends in ".[*]" is removed from both.
        /// </summary>
        protected override void UpdateLookupArguments(int ConnectionID, ref string[] Hierarchies, ref string[] Members)
        {
            bool IsAllMember(string memberUn)
            {
                return memberUn.EndsWith(".[*]");
            }

            var firstAllIndex = Array.FindIndex(Members, IsAllMember);

            if(firstAllIndex == -1)
            {
                // With no such member, both arrays are left untouched.
                return;
            }

            var removalLookup = new bool[Members.Length];
            removalLookup[firstAllIndex] = true;
            var itemsToRemove = 1;

            for (int i = firstAllIndex + 1; i < Members.Length; i++)
            {
                var isAll = IsAllMember(Members[i]);

                if (isAll)
                {
                    removalLookup[i] = isAll;
                    itemsToRemove++;
                }
            }

            // For example, members [A].[*], [B].[x], [C].[*] mark positions 0 and 2, so
            // itemsToRemove is 2 and the result keeps hierarchy B with [B].[x].
            var resultHiers = new string[Hierarchies.Length - itemsToRemove];
            var resultMems = new string[Members.Length - itemsToRemove];
            var resultI = 0;

            for (int i = 0; i < Hierarchies.Length; i++)
            {
                var shouldRemove = removalLookup[i];

                if (!shouldRemove)
                {
                    resultHiers[resultI] = Hierarchies[i];
                    resultMems[resultI] = Members[i];
                    resultI++;
                }
            }

            // Both ref arguments are replaced with new, shorter arrays; the caller's original
            // arrays are not modified.
            Hierarchies = resultHiers;
            Members = resultMems;
        }
    }
}
