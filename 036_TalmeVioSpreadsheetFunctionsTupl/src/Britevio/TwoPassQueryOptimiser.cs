/*
 * Britevio variant of the two-pass optimiser that trims lookup arguments and resolves column
 * names. UpdateLookupArguments drops each hierarchy whose filter is its default member or a total
 * member, keeping Hierarchies and Members aligned. Column names resolve first as DAX colon
 * measures, which are turned into a synthetic metadata dictionary, then as table columns, then as
 * the only column with that name. The static helpers are also used by the tabular lookup executor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions.TupleSetQueries.Common;

namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.Britevio
{
   /// <summary>
   /// Britevio variant of the two-pass optimiser: trims default and total member filters from
   /// lookups and resolves calculated columns before falling back to table columns.
   /// </summary>
   public class TwoPassQueryOptimiser : Common.TwoPassQueryOptimiser
   {
      public TwoPassQueryOptimiser(Workbook wb, DataEngine de, SpreadsheetCommon ssc) : base(wb, de, ssc) { }

      /// <summary>
      /// Forwards to the overload that takes the data engine explicitly.
      /// </summary>
      public override MemberInfo GetMemberNavigate(Connection conn, string hierarchy, string itemUN, string navigateType, int? offset, string[] tuple)
      {
         return this.GetMemberNavigate(DataEngine, conn, hierarchy, itemUN, navigateType, offset, tuple);
      }

      /// <summary>
      /// Each hierarchy's DEFAULT_MEMBER is read, except that dimension type 2 gets null instead.
      /// Positions to drop are overwritten with a marker and counted, and the survivors are copied
      /// in order into new arrays. For example, Hierarchies [A, B, C] with Members [A's default,
      /// b1, [C].TotalMember] become [B] and [b1]. When nothing matches, the ref arrays are left as
      /// they were.
      /// </summary>
      protected override void UpdateLookupArguments(int ConnectionID, ref string[] Hierarchies, ref string[] Members)
      {
         Connection conn = Workbook.Connections[ConnectionID];
         var defaultHierarchyMembers = Hierarchies
            .Select(h =>
            {
               var hierProps = DataEngine.GetHierProps(conn, h);
               var dimType = int.Parse(hierProps["DIMENSION_TYPE"], CultureInfo.InvariantCulture);
               if (dimType == 2) { return null; }
               return hierProps["DEFAULT_MEMBER"];
            })
            .ToArray();

         var removeCount = 0;
         for (var hier = 0; hier < defaultHierarchyMembers.Length; hier++)
         {
            if (Members[hier] == defaultHierarchyMembers[hier] || IsEmptyFilterToRemove(Members[hier]))
            {
               defaultHierarchyMembers[hier] = "__XL3__REMOVE_ME__";
               removeCount++;
            }
         }

         if (removeCount == 0) { return; }

         var newHiers = new string[Hierarchies.Length - removeCount];
         var newMembers = new string[Members.Length - removeCount];
         var newIndex = 0;
         for (var i = 0; i < Hierarchies.Length; i++)
         {
            if (defaultHierarchyMembers[i] != "__XL3__REMOVE_ME__")
            {
               newHiers[newIndex] = Hierarchies[i];
               newMembers[newIndex] = Members[i];
               newIndex++;
            }
         }
         Hierarchies = newHiers;
         Members = newMembers;
      }

      /// <summary>
      /// Britevio does not need the total member as a filter,
      /// so total member filters are removed as well.
      /// </summary>
      bool IsEmptyFilterToRemove(string un)
      {
         // The suffix check is case-sensitive, so any unique name ending in "].TotalMember"
         // matches.
         return un.EndsWith("].TotalMember");
      }

      protected override Dictionary<string, string> GetColumnFromName(Connection conn, string colName)
      {
         return GetColumnFromName(DataEngine, conn, colName);
      }

      /// <summary>
      /// A DAX colon name returns synthetic metadata. Otherwise GetTableColumn is tried, and if it
      /// throws MetadataException the only column with that name is used. When there is no such
      /// column, the original exception is rethrown.
      /// </summary>
      internal static Dictionary<string, string> GetColumnFromName(DataEngine de, Connection conn, string colName)
      {
         if (TryGetCalulatedColumnFromName(de, conn, colName, out var colMeta)) { return colMeta; }

         try
         {
            return de.GetTableColumn(conn, colName);
         }
         catch (MetadataException)
         {
            if (de.TryGetOnlyColumnCalled(conn, colName, out colMeta)) { return colMeta; }
            throw;
         }
      }

      /// <summary>
      /// A DAX colon name yields metadata with a null table, the caption as both column name and
      /// caption, the DAX text as XL3_COLUMN_SUMMARY and the type String. Callers read that summary
      /// as the column's expression. Otherwise colMeta is null and false is returned.
      /// </summary>
      internal static bool TryGetCalulatedColumnFromName(DataEngine de, Connection conn, string colName, out Dictionary<string, string> colMeta)
      {
         if (de.IsDaxColonMeasure(conn, colName, out var capGen, out var daxGen))
         {
            colMeta = new Dictionary<string, string>
                        {
                            {"XL3_TABLE_NAME", null},
                            {"XL3_COLUMN_NAME", capGen},
                            {"XL3_COLUMN_CAPTION", capGen},
                            {"XL3_COLUMN_SUMMARY", daxGen},
                            {"XL3_COLUMN_DATATYPE", "String"}
                        };
            return true;
         }
         else
         {
            colMeta = null;
            return false;
         }
      }

      /// <summary>
      /// The engine creates the DAX colon measure from the temporary caption and the DAX text.
      /// </summary>
      protected override string GetDaxColonMemberDefinition(Connection conn, string dax, string tempCap)
      {
         return DataEngine.CreateDaxColonMeasure(conn, tempCap, dax);
      }
   }
}
