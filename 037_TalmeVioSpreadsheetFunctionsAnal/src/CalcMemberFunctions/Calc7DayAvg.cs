/*
 * Defines a calculated member that averages a measure over the seven periods ending at the current
 * member of a time hierarchy. The names are kept raw and are only formatted when UiCaption or
 * ResolveWithMemberMdx is read.
 */
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;

namespace TalmeVio.SpreadsheetFunctions.AnalysisServices.CalcMemberFunctions {
    /// <summary>
    /// 7 day average of a measure
    /// </summary>
    /// <remarks>
    /// Base on a time hierarchy, and a measure
    /// </remarks>
    internal class Calc7DayAvg : CalcMemberFunctionBase {
        private string m_TimeHierarchy;
        private string m_Measure;

        internal Calc7DayAvg( string timeHierarchy, string measure ) {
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
                return "7DAYAVG:"
                    + DataAccessorBase.FixHierarchyNameInternal( TimeHierarchy )
                    + "," + DataAccessorBase.FixHierarchyNameInternal( Measure );
            }
        }

        internal override string ResolveWithMemberMdx( DataEngine de, Connection Conn ) {
            string MeasureHier = de.GetCubeProp( Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME" );

            // With fixed names H and M this yields Avg( LastPeriods( 7, H.CurrentMember ), M ):
            // the current member and the six before it on its level.
            return "Avg( LastPeriods( 7, " + DataAccessorBase.FixHierarchyNameInternal( TimeHierarchy )
                + ".CurrentMember ), " + DataAccessorBase.FixMemberNameInternal( Measure, MeasureHier ) + " )";
        }
    }
}
