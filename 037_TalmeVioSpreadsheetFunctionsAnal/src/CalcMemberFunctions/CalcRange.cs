/*
 * Builds a calculated member that counts the children of a hierarchy's current member whose
 * measure passes a comparison, built from an operator and a value given as text.
 */
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;

namespace TalmeVio.SpreadsheetFunctions.AnalysisServices.CalcMemberFunctions {
    /// <summary>
    /// Count of children whose measure meets a condition.
    /// </summary>
    internal class CalcRange : CalcMemberFunctionBase {
        /// <summary>
        /// Operation and Parameter are later placed into the MDX as given, so they must be valid
        /// MDX fragments, such as &gt; and 100.
        /// </summary>
        internal CalcRange( string hierarchy, string measure, string operation, string parameter ) {
            Hierarchy = hierarchy;
            Measure   = measure;
            Operation = operation;
            Parameter = parameter;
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

        public override string UiCaption {
            get {
                return "CALCRANGE:" + DataAccessorBase.FixHierarchyNameInternal(Hierarchy) + "," + DataAccessorBase.FixHierarchyNameInternal(Measure) + "," + DataAccessorBase.FixHierarchyNameInternal(Operation) + "," + DataAccessorBase.FixHierarchyNameInternal(Parameter);
            }
        }

        internal override string ResolveWithMemberMdx( DataEngine de, Connection Conn ) {
            // Read from the cube on every call to qualify Measure.
            string MeasureHier = de.GetCubeProp( Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME" );

            // With Operation > and Parameter 100 this yields DistinctCount( Filter(
            // H.CurrentMember.Children, M > 100 ) ). Only Hierarchy and Measure are formatted, and
            // a current member with no children gives an empty set to count.
            return string.Format("DistinctCount( Filter( {0}.CurrentMember.Children, {1} {2} {3} ) )",
                DataAccessorBase.FixHierarchyNameInternal(Hierarchy),
                DataAccessorBase.FixMemberNameInternal( Measure, MeasureHier ), 
                Operation, 
                Parameter );
        }
    }
}
