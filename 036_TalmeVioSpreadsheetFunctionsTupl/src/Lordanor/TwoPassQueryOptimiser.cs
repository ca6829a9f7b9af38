/*
 * Lordanor variant of the two-pass optimiser that preloads cube metadata and normalises hierarchy
 * arguments. Before the spreadsheet is accessed, each Lordanor connection's cube properties,
 * hierarchies and dimensions are fetched. FixHierNames and GetHierarchiesForRole later read those
 * hierarchy and dimension lists. UpdateLookupArguments removes every hierarchy whose member is a
 * ".[*]" wildcard, keeping Hierarchies and Members aligned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions.TupleSetQueries.Common;


namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.Lordanor
{
   public class TwoPassQueryOptimiser : Common.TwoPassQueryOptimiser
   {
      public TwoPassQueryOptimiser(Workbook wb, DataEngine de, SpreadsheetCommon ssc) : base(wb, de, ssc) { }

      /// <summary>
      /// Loads cube props, hierarchies and dimensions for every Lordanor connection before the base
      /// pass runs.
      /// </summary>
      public override void BeforeSpreadsheetAccess()
      {
         // Cube props, hierarchies and dimensions are fetched up front so that each connection
         // knows its cube before the spreadsheet is accessed.
         foreach (var conn in Workbook.Connections.Where(c => c.Type.IsLordanor()))
         {
            DataEngine.GetCubeProps(conn);
            DataEngine.GetHierarchies(conn);
            DataEngine.GetDimensions(conn);
         }
         base.BeforeSpreadsheetAccess();
      }

      /// <summary>
      /// Forwards to the overload that takes the data engine explicitly.
      /// </summary>
      public override MemberInfo GetMemberNavigate(Connection conn, string hierarchy, string itemUN, string navigateType, int? offset, string[] tuple)
      {
         return this.GetMemberNavigate(DataEngine, conn, hierarchy, itemUN, navigateType, offset, tuple);
      }


      /// <summary>
      /// Dimensions whose ROLE equals the requested role, ignoring case, are sorted by
      /// DIMENSION_UNIQUE_NAME, so the order is the same on every call. Their DEFAULT_HIERARCHY
      /// values are returned, and no match gives an empty list.
      /// </summary>
      public override List<string> GetHierarchiesForRole(int connectionID, string role)
      {
         var conn = Connections[connectionID];
         return DataEngine.GetDimensions(conn)
            .Where(d => d["ROLE"].ToLower() == role.ToLower())
            .OrderBy(d => d["DIMENSION_UNIQUE_NAME"])
            .Select(d => d["DEFAULT_HIERARCHY"])
            .ToList();
      }


      /// <summary>
      /// After the base fix, a name that matches a hierarchy unique name, ignoring case, takes the
      /// server's spelling. Otherwise, a match on a dimension unique name is replaced by that
      /// dimension's default hierarchy, and any other name stays as the base left it. For example,
      /// "[time]" matching dimension "[Time]" with default hierarchy "[Time].[Calendar]" becomes
      /// "[Time].[Calendar]".
      /// </summary>
      public override string[] FixHierNames(Connection conn, string[] Hierarchies)
      {
         var outParams = base.FixHierNames(conn, Hierarchies);

         var dimensions = DataEngine.GetDimensions(conn);
         var hierarchies = DataEngine.GetHierarchies(conn);
         for (int i = 0; i < outParams.Length; i++)
         {
            var originalUn = outParams[i];
            var match = hierarchies.FirstOrDefault(h => string.Equals(originalUn, h["HIERARCHY_UNIQUE_NAME"], StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
               outParams[i] = match["HIERARCHY_UNIQUE_NAME"];
            }
            else
            {
               var dimMatch = dimensions.FirstOrDefault(d => string.Equals(originalUn, d["DIMENSION_UNIQUE_NAME"], StringComparison.OrdinalIgnoreCase));
               if (dimMatch != null)
               {
                  outParams[i] = dimMatch["DEFAULT_HIERARCHY"];
               }
            }
         }

         return outParams;
      }

      /// <summary>
      /// With no member ending in ".[*]", the arguments are untouched. Otherwise the first wildcard
      /// and every later one are flagged by position, and the remaining entries are copied in
      /// order. For example, Members [a, [H].[*], c, [K].[*]] over four hierarchies leave two
      /// hierarchies with members [a, c].
      /// </summary>
      protected override void UpdateLookupArguments(int ConnectionID, ref string[] Hierarchies, ref string[] Members)
      {
         int FindWildCard(string[] arr, Predicate<string> match)
         {
            return Array.FindIndex(arr, match);
         }
         bool IsAllMember(string memberUn)
         {
            return memberUn.EndsWith(".[*]");
         }

         var indexOfFirstAllMember = FindWildCard(Members, IsAllMember);
         if (indexOfFirstAllMember == -1) return;

         var members = Members;
         int RemoveTrailingWildcards(bool[] arr)
         {
            // index of first all member has already been confirmed
            arr[indexOfFirstAllMember] = true;
            // Preserve index positions -> don't use FindWildCard
            var count = 1;
            // Scanning starts after the first wildcard, which is flagged before the loop and
            // already counted in the starting count of 1.
            for (int i = indexOfFirstAllMember + 1; i < members.Length; i++)
            {
               var isAll = IsAllMember(members[i]);
               if (isAll)
               {
                  arr[i] = isAll;
                  count++;
               }
            }
            return count;
         }

         var hierarchiesToRemove = new bool[Members.Length];
         var removeCount = RemoveTrailingWildcards(hierarchiesToRemove);

         var newHiers = new string[Hierarchies.Length - removeCount];
         var newMembers = new string[Members.Length - removeCount];
         var newIndex = 0;
         for (var i = 0; i < Hierarchies.Length; i++)
         {
            if (!hierarchiesToRemove[i])
            {
               newHiers[newIndex] = Hierarchies[i];
               newMembers[newIndex] = Members[i];
               newIndex++;
            }
         }
         Hierarchies = newHiers;
         Members = newMembers;
      }
   }
}
