/*
 * Defines a calculated member that totals a measure over the month-to-date periods of a time
 * hierarchy's current member. The stored names are only formatted when UiCaption or
 * ResolveWithMemberMdx is read.
 */
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;

namespace TalmeVio.SpreadsheetFunctions.AnalysisServices.CalcMemberFunctions {
    /// <summary>
    /// Total Month to Date
    /// </summary>
    /// <remarks>
    /// Base on a time hierarchy, and a measure
    /// </remarks>
    internal class CalcSumMtd : CalcMemberFunctionBase {
        private string m_TimeHierarchy;
        private string m_Measure;

        internal CalcSumMtd( string timeHierarchy, string measure ) {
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
                return "SUMMTD:" + DataAccessorBase.FixHierarchyNameInternal( TimeHierarchy )
                    + "," + DataAccessorBase.FixHierarchyNameInternal( Measure );
            }
        }

        internal override string ResolveWithMemberMdx( DataEngine de, Connection Conn ) {
            string MeasureHier = de.GetCubeProp( Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME" );

            // Yields Sum( Mtd( H.CurrentMember ), M ); when the current day is the fifteenth of a
            // month, Mtd spans days one through fifteen.
            return "Sum( Mtd( " + DataAccessorBase.FixHierarchyNameInternal( TimeHierarchy )
                + ".CurrentMember ), " + DataAccessorBase.FixMemberNameInternal( Measure, MeasureHier ) + " )";
        }
    }
}
