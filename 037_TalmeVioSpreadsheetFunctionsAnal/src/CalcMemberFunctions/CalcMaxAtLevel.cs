/*
 * Defines a calculated member giving the largest value of a measure among the descendants of a
 * hierarchy's current member that sit on one named level.
 */
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;

namespace TalmeVio.SpreadsheetFunctions.AnalysisServices.CalcMemberFunctions {
    /// <summary>
    /// Maximum value for a measure and hierarchy
    /// </summary>
    internal class CalcMaxAtLevel : CalcMemberFunctionBase {
        /// <summary>
        /// Values are stored raw; UiCaption and ResolveWithMemberMdx format them on each read, so a
        /// later property change shows up in both.
        /// </summary>
        internal CalcMaxAtLevel( string hierarchy, string level, string measure ) {
            Hierarchy = hierarchy;
            Level     = level;
            Measure   = measure;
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

        private string m_Measure;
        public string Measure {
            get { return this.m_Measure; }
            set { this.m_Measure = value; }
        }

        public override string UiCaption {
            get {
                return "MAXATLEVEL:" + DataAccessorBase.FixHierarchyNameInternal(Hierarchy) + "," + DataAccessorBase.FixHierarchyNameInternal(Level) + "," + DataAccessorBase.FixHierarchyNameInternal(Measure);
            }
        }

        internal override string ResolveWithMemberMdx( DataEngine de, Connection Conn ) {
            // Needed both as the hierarchy whose current member is taken and to qualify the level
            // name through FixLevelNameInternal.
            string HierName    = DataAccessorBase.FixHierarchyNameInternal(Hierarchy);
            string MeasureHier = de.GetCubeProp( Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME" );

            // Unlike CalcMax, only the chosen level is searched. With level Month and a Year as
            // the current member, the set is that year's months, leaving out the year and its
            // quarters.
            return string.Format("Max( Descendants( {0}.CurrentMember, {1} ), {2} )",
                HierName,
                DataAccessorBase.FixLevelNameInternal(Level, HierName),
                DataAccessorBase.FixMemberNameInternal(Measure, MeasureHier));
        }
    }
}
