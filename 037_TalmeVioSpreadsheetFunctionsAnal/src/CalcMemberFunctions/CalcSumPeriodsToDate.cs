/*
 * Builds a calculated member that totals a measure over the periods from the start of a chosen
 * ancestor level up to the current member of a time hierarchy. The hierarchy, level and measure
 * are stored raw and are formatted only when the caption or the MDX is built, so setting a
 * property later changes both.
 */
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;

namespace TalmeVio.SpreadsheetFunctions.AnalysisServices.CalcMemberFunctions {
    /// <summary>
    /// Sum of periods up to the current point for a measure
    /// </summary>
    /// <remarks>
    /// Base on a time hierarchy, time level and a measure
    /// </remarks>
    internal class CalcSumPeriodsToDate : CalcMemberFunctionBase {
        private string m_TimeHierarchy;
        private string m_TimeLevel;
        private string m_Measure;

        internal CalcSumPeriodsToDate( string timeHierarchy, string timeLevel, string measure ) {
            TimeHierarchy = timeHierarchy;
            TimeLevel     = timeLevel;
            Measure       = measure;
        }

        public string TimeHierarchy {
            get { return m_TimeHierarchy; }
            set { m_TimeHierarchy = value; }
        }
      
        public string TimeLevel {
            get { return m_TimeLevel; }
            set { m_TimeLevel = value; }
        }

        public string Measure {
            get { return m_Measure; }
            set { m_Measure = value; }
        }

        public override string UiCaption {
            get {
                return "SUMPERIODSTODATE:"
                    + DataAccessorBase.FixHierarchyNameInternal(TimeHierarchy )
                    + "," + DataAccessorBase.FixHierarchyNameInternal(TimeLevel)
                    + "," + DataAccessorBase.FixHierarchyNameInternal(Measure);
            }
        }
        internal override string ResolveWithMemberMdx( DataEngine de, Connection Conn ) {
            // Formatted once and used twice: to qualify the level name and as the hierarchy whose
            // current member is taken.
            string TimeHier    = DataAccessorBase.FixHierarchyNameInternal(TimeHierarchy);
            string MeasureHier = de.GetCubeProp( Conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME" );
            
            // With level Quarter and a May month as the current member, PeriodsToDate gives April
            // and May, and Sum adds the measure over those two months.
            return string.Format("Sum( PeriodsToDate( {0}, {1}.CurrentMember ), {2} )", 
                DataAccessorBase.FixLevelNameInternal( TimeLevel, TimeHier ),
                TimeHier,
                DataAccessorBase.FixMemberNameInternal( Measure, MeasureHier ) );
        }
    }
}
