/*
 * Builds a calculated member that counts the members at a given level below a hierarchy's current
 * member where both the current measure and its pairing with a chosen member are non-empty.
 */
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;

namespace TalmeVio.SpreadsheetFunctions.AnalysisServices.CalcMemberFunctions {
    /// <summary>
    /// Does the job of counting how many transactions contain a particular purchase
    /// </summary>
    /// <remarks>
    /// function calculates the number of transactions containing a particular purchase
    /// </remarks>
    internal class CalcBasketAnalysis : CalcMemberFunctionBase {
        internal CalcBasketAnalysis( string hierarchy, string level, string member ) {
            Hierarchy = hierarchy;
            Level     = level;
            Member    = member;
        }

        private string m_Hierarchy;
        public string Hierarchy {
            get { return this.m_Hierarchy; }
            set { this.m_Hierarchy = value; }
        }

        private string m_Level;
        public string Level {
            get { return this.m_Level; }
            set { this.m_Level = value; }
        }

        /// <summary>
        /// Backs the Member property, despite its name.
        /// </summary>
        private string m_Measure;
        public string Member {
            get { return this.m_Measure; }
            set { this.m_Measure = value; }
        }

        public override string UiCaption {
            get {
                return "BASKETANALYSIS:" + DataAccessorBase.FixHierarchyNameInternal(Hierarchy) + "," + DataAccessorBase.FixHierarchyNameInternal(Level) + "," + DataAccessorBase.FixHierarchyNameInternal(Member);  
            }
        }

        internal override string ResolveWithMemberMdx( DataEngine de, Connection Conn ) {
            string MeasureHier = de.GetCubeProp( Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME" );
            string HierName    = DataAccessorBase.FixHierarchyNameInternal(Hierarchy);

            // Each descendant adds 1 when both cells hold data and 0 otherwise, so three such
            // descendants out of five give 3. Member goes into the tuple unformatted, so it must
            // already be a valid MDX member expression; in UiCaption, by contrast, it is
            // formatted.
            return string.Format( "Sum( Descendants( {0}.CurrentMember, {1} ), IIf( IsEmpty( {2}.CurrentMember ) Or IsEmpty( ({3}, {2}.CurrentMember) ), 0, 1 ) )",
                HierName,
                DataAccessorBase.FixLevelNameInternal(Level, HierName),
                MeasureHier,
                Member );
        }
    }
}
