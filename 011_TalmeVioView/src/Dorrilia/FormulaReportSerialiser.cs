using System;
using System.Drawing;
using TalmeVio.Model;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using System.Data;
using System.Globalization;

namespace TalmeVio.View.Dorrilia
{
    internal class FormulaReportSerialiser : View.FormulaReportSerialiser
    {
        internal FormulaReportSerialiser(DataEngine de, Workbook book, Worksheet sheet, Grid oGrid)
            : base(de, book, sheet, oGrid)
        { }

        internal FormulaReportSerialiser(DataEngine de, Workbook book, Worksheet sheet, Point target, TalmeVio.Data.ReportDefinition.Report oReport)
            : base(de, book, sheet, target, oReport)
        { }

        /// <summary>
        /// Allows lookups to use a hierarchy caption when no stable id is found.
        /// </summary>
        protected override bool CanUseHierarchyCaptionInLookups => true;

        /// <summary>
        /// Uses the numeric ANA_ID for the hierarchy argument when it has one, and falls back to
        /// the base argument when it doesn't. Only a whole integer in invariant culture counts: a
        /// null, empty, decimal or non-numeric ANA_ID uses the base argument.
        /// </summary>
        protected override string GetXL3HierarchyLookupHierarchyArg(string un)
        {
            // If we're asking for an IBM_DIMS_HIER and it has an ANA_ID in Dorrilia
            // we can use that to do a lookup instead of a caption, which gives
            // better header stability if the system is updated.
            if (Int64.TryParse(m_oDataEngine.GetHierProp(Connection, un, "ANA_ID"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var dorriliaId))
            {
                // The parsed number is written back rather than the raw property text, so padding
                // or a leading plus sign does not reach the formula.
                return dorriliaId.ToString();
            }

            return base.GetXL3HierarchyLookupHierarchyArg(un);
        }

        /// <summary>
        /// Uses the member's MEMBER_KEY as the member argument and falls back to the base argument
        /// only when that lookup fails.
        /// </summary>
        protected override string GetXL3MemberMemberArg(string un)
        {
            try
            {
                // Whatever string comes back is returned as is, null included. Only a failed
                // lookup reaches the fallback.
                return m_oDataEngine.GetMemberProp(Connection, un, "MEMBER_KEY");
            }
            catch (TalmeVio.Data.Access.MetadataException)
            {
                // MEMBER_KEY not available, defer to base definition.
            }

            return base.GetXL3MemberMemberArg(un);
        }
    }
}
