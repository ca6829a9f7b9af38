/*
 * Builds a calculated member that counts the members on a named level beneath a hierarchy's
 * current member whose measure passes a comparison, built from an operator and a value given as
 * text.
 */
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;

namespace TalmeVio.SpreadsheetFunctions.AnalysisServices.CalcMemberFunctions {
    /// <summary>
    /// Count of descendants at a level whose measure meets a condition.
    /// </summary>
    internal class CalcRangeAtLevel : CalcMemberFunctionBase {
        /// <summary>
        /// All five values are stored raw. They are formatted only when read, except that Operation
        /// and Parameter go into the MDX exactly as given.
        /// </summary>
        internal CalcRangeAtLevel( string hierarchy, string level, string measure, string operation, string parameter ) {
            Hierarchy = hierarchy;
            Level     = level;
            Measure   = measure;
            Operation = operation;
            Parameter = parameter;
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

        private string m_Operation;
        public string Operation {
            get { return this.m_Operation; }
            set { this.m_Operation = value; }
        }

        private string m_Parameter;
        public string Parameter {
            get { return this.m_Parameter; }
            set { this.m_Parameter = value; }
        }

        /// <summary>
        /// Shares the CALCRANGE: prefix with CalcRange; the two captions differ only in having five
        /// comma-separated parts instead of four.
        /// </summary>
        public override string UiCaption {
            get {
                return "CALCRANGE:" + DataAccessorBase.FixHierarchyNameInternal(Hierarchy) + "," + DataAccessorBase.FixHierarchyNameInternal(Level) + "," + DataAccessorBase.FixHierarchyNameInternal(Measure) + "," + DataAccessorBase.FixHierarchyNameInternal(Operation) + "," + DataAccessorBase.FixHierarchyNameInternal(Parameter);
            }
        }

        internal override string ResolveWithMemberMdx( DataEngine de, Connection Conn ) {
            // Used as the start of the descendant search and to qualify the level name.
            string HierName    = DataAccessorBase.FixHierarchyNameInternal(Hierarchy);
            string MeasureHier = de.GetCubeProp( Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME" );

            // Descendants starts from the current member's children rather than from the member
            // itself, and Operation and Parameter go in unformatted. For example, level Month,
            // Operation >= and Parameter 50 keep the months whose measure is at least 50 and count
            // them.
            return string.Format("DistinctCount( Filter( Descendants( {0}.CurrentMember.Children, {1} ), {2} {3} {4} ) )",
                HierName,
                DataAccessorBase.FixLevelNameInternal(Level, HierName),
                DataAccessorBase.FixMemberNameInternal( Measure, MeasureHier ), 
                Operation, 
                Parameter );
        }
    }
}
