/*
 * Specialises the shared two-pass optimiser for this data source by trimming lookup arguments,
 * resolving column names that may be DAX colon definitions, and creating colon measures through
 * the data engine. A column lookup tries the calculated-column path first, then the exact table
 * column, then the one column of that name. The static helpers let other code resolve columns
 * without an optimiser instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using TalmeVio.SpreadsheetFunctions.Common;

namespace TalmeVio.SpreadsheetFunctions.Britevio
{
    public class TwoPassQueryOptimiser : SpreadsheetFunctions.Common.TwoPassQueryOptimiser
    {
        public TwoPassQueryOptimiser ( Workbook wb, DataEngine de, SpreadsheetCommon ssc ) : base ( wb, de, ssc )
        {
        }

        public override MemberInfo GetMemberNavigate ( Connection conn, string hierarchy, string itemUN, string navigateType, int? offset, string [] tuple )
        {
            return this.GetMemberNavigate ( DataEngine, conn, hierarchy, itemUN, navigateType, offset, tuple );
        }

        protected override void UpdateLookupArguments ( int ConnectionID, ref string [] Hierarchies, ref string [] Members )
        {
            // Remove any default member named hierarchies from the lookup
            Connection conn = this.Workbook.Connections [ConnectionID];
            // Measures hierarchies map to null, so only real default members are compared.
            // DIMENSION_TYPE must parse as an integer.
            string [] defMems = Hierarchies.Select (
                h =>
                {
                    Dictionary<string, string> cols = DataEngine.GetHierProps ( conn, h );
                    Data.TabularModel.HierarchyType dimType = (Data.TabularModel.HierarchyType)int.Parse ( cols ["DIMENSION_TYPE"], System.Globalization.CultureInfo.InvariantCulture );

                    return dimType == Data.TabularModel.HierarchyType.Measures ? null : cols ["DEFAULT_MEMBER"];
                } ).ToArray ();

            int removeCount = 0;
            for ( int i = 0 ; i < defMems.Length ; ++i )
            {
                // Members must be at least as long as Hierarchies. A member equal to its
                // hierarchy's default, or ending in "].TotalMember", is marked with a sentinel
                // string for removal.
                if ( Members [i] == defMems [i] || IsEmptyFilterToRemove ( Members [i] ) )
                {
                    defMems [i] = "__XL3__REMOVE_ME__";
                    removeCount++;
                }
            }

            if ( removeCount == 0 )
                return;
            // The kept pairs are copied in order. For example, hierarchies [A, B, Measures] with
            // members [A's default, B.x, Measures.y] become [B, Measures] and [B.x, Measures.y].
            string [] newHiers = new string [Hierarchies.Length - removeCount];
            string [] newMems = new string [Members.Length - removeCount];

            int ix = 0;
            for ( int i = 0 ; i < Hierarchies.Length ; ++i )
            {
                if ( defMems [i] != "__XL3__REMOVE_ME__" )
                {
                    newHiers [ix] = Hierarchies [i];
                    newMems [ix] = Members [i];
                    ++ix;
                }
            }

            Hierarchies = newHiers;
            Members = newMems;
        }

        private bool IsEmptyFilterToRemove ( string un )
        {
            // Britevio does not support these, so we want to remove them (it won't have an effect on the query)
            return un.EndsWith ( "].TotalMember" );
        }

        protected override Dictionary<string, string> GetColumnFromName ( Connection conn, string colName )
        {
            return GetColumnFromName ( DataEngine, conn, colName );
        }

        internal static Dictionary<string, string> GetColumnFromName ( DataEngine de, Connection conn, string colName )
        {
            // A colon DAX definition takes precedence over any real column with the same name.
            if ( TryGetCalulatedColumnFromName ( de, conn, colName, out Dictionary<string, string> colMeta ) )
                return colMeta;

            try
            {
                return de.GetTableColumn ( conn, colName );
            }
            catch ( TalmeVio.Data.Access.MetadataException )
            {
                // If the exact lookup raises a metadata error, a single column with that name is
                // accepted wherever it is. Otherwise the original exception is rethrown with its
                // stack intact.
                if ( de.TryGetOnlyColumnCalled ( conn, colName, out colMeta ) )
                    return colMeta;

                throw;
            }
        }

        internal static bool TryGetCalulatedColumnFromName ( DataEngine de, Connection conn, string colName, out Dictionary<string, string> colMeta )
        {
            // The synthesised metadata has no table name, uses the caption as both name and
            // caption, stores the DAX text as the column summary, and always reports a String
            // type.
            if ( de.IsDaxColonMeasure ( conn, colName, out string caption, out string dax ) )
            {
                // Calculated column
                colMeta = new Dictionary<string, string> () {
                    { "XL3_TABLE_NAME", null },
                    { "XL3_COLUMN_NAME", caption },
                    { "XL3_COLUMN_CAPTION", caption },
                    { "XL3_COLUMN_SUMMARY", dax },
                    { "XL3_COLUMN_DATATYPE", "String" }
                };

                return true;
            }

            colMeta = null;
            return false;
        }

        protected override string GetDaxColonMemberDefinition ( Connection conn, string dax, string tempCap )
        {
            // The temporary caption and the DAX text are handed to the data engine, whose result
            // becomes the member definition.
            return DataEngine.CreateDaxColonMeasure ( conn, tempCap, dax );
        }
    }
}
