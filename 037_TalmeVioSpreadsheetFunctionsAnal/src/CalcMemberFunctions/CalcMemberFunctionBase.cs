/*
 * Produces calculated member definitions from two parts that subclasses supply: a name built from
 * MemberCaption qualified by the cube's measures hierarchy, and the expression from
 * ResolveWithMemberMdx.
 */
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;

namespace TalmeVio.SpreadsheetFunctions.AnalysisServices.CalcMemberFunctions {
    /// <summary>
    /// AS speciic base class for calculated members
    /// </summary>
    internal abstract class CalcMemberFunctionBase : SpreadsheetFunctions.CalcMemberFunctionBase {
        internal abstract string ResolveWithMemberMdx( DataEngine de, Connection Conn );

        public override string ResolveWithMemberUniqueName( DataEngine de, Connection Conn ) {
            string MeasureHier = de.GetCubeProp( Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME" );

            return DataAccessorBase.FixMemberNameInternal( MemberCaption, MeasureHier );
        }

        internal string ResolveWithMemberDefinition( DataEngine de, Connection Conn ) {
            string Measure    = ResolveWithMemberUniqueName( de, Conn );
            string MeasureMdx = ResolveWithMemberMdx( de, Conn );

            // The expression sits inside a single-quoted literal, so each quote inside it is
            // doubled; a member written as [It's] becomes [It''s].
            return "member " + Measure + " as '" + MeasureMdx.Replace( "'", "''" ) + "'";
        }
    }
}
