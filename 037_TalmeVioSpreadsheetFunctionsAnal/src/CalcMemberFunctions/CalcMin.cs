/*
 * Defines a calculated member giving the smallest value of a measure over the current member of a
 * hierarchy and every member beneath it.
 */
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;

namespace TalmeVio.SpreadsheetFunctions.AnalysisServices.CalcMemberFunctions {
    /// <summary>
    /// Minimum value for a measure and hierarchy
    /// </summary>
    internal class CalcMin : CalcMemberFunctionBase {
        /// <summary>
        /// Names are stored raw and are formatted only when UiCaption or ResolveWithMemberMdx is
        /// read.
        /// </summary>
        internal CalcMin( string hierarchy, string measure ) {
            Hierarchy = hierarchy;
            Measure   = measure;
        }

        private string m_Hierarchy;
        public string Hierarchy {
            get { return this.m_Hierarchy; }
            set { this.m_Hierarchy = value; }
        }

        private string m_Measure;
        public string Measure {
            get { return this.m_Measure; }
            set { this.m_Measure = value; }
        }

        public override string UiCaption {
            get {
                return "MIN:" + DataAccessorBase.FixHierarchyNameInternal(Hierarchy) + "," + DataAccessorBase.FixHierarchyNameInternal(Measure);
            }
        }

        internal override string ResolveWithMemberMdx( DataEngine de, Connection Conn ) {
            // Formatted once because the template uses it twice.
            string HierName    = DataAccessorBase.FixHierarchyNameInternal(Hierarchy);
            string MeasureHier = de.GetCubeProp( Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME" );

            // SELF_AND_AFTER keeps the current member's own level and all lower ones, so for a
            // Year member Min compares the year, its quarters, its months and so on.
            return string.Format("Min( Descendants( {0}.CurrentMember, {0}.CurrentMember.Level, SELF_AND_AFTER ), {1} )",
                HierName,
                DataAccessorBase.FixMemberNameInternal(Measure, MeasureHier)
                );
        }
    }
}
