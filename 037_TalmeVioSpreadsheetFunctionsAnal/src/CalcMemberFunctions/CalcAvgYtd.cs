/*
 * Defines a calculated member that averages a measure over the year-to-date periods of a time
 * hierarchy's current member. The stored names are only formatted when UiCaption or
 * ResolveWithMemberMdx is read.
 */
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;

namespace TalmeVio.SpreadsheetFunctions.AnalysisServices.CalcMemberFunctions {
    /// <summary>
    /// Average Year to Date
    /// </summary>
    /// <remarks>
    /// Base on a time hierarchy, and a measure
    /// </remarks>
    internal class CalcAvgYtd : CalcMemberFunctionBase {
        private string m_TimeHierarchy;
        private string m_Measure;

        internal CalcAvgYtd( string timeHierarchy, string measure ) {
            TimeHierarchy = timeHierarchy;
            Measure       = measure;
        }

        public string TimeHierarchy {
            get { return this.m_TimeHierarchy; }
            set { this.m_TimeHierarchy = value; }
        }

        public string Measure {
            get { return this.m_Measure; }
            set { this.m_Measure = value; }
        }

        public override string UiCaption {
            get {
                return "AVGYTD:" 
                    + DataAccessorBase.FixHierarchyNameInternal(TimeHierarchy) + ","
                    + DataAccessorBase.FixHierarchyNameInternal(Measure);
            }
        }

        internal override string ResolveWithMemberMdx( DataEngine de, Connection Conn ) {
            string MeasureHier = de.GetCubeProp( Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME" );

            // Yields Avg( Ytd( H.CurrentMember ), M ) for fixed names H and M; Ytd spans from the
            // year's first period to the current member.
            return "Avg( Ytd( " + DataAccessorBase.FixHierarchyNameInternal(TimeHierarchy) 
                + ".CurrentMember ), " + DataAccessorBase.FixMemberNameInternal( Measure, MeasureHier ) + " )";
        }
    }
}
