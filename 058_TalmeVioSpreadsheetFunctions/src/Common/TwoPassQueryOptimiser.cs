/*
 * Builds member-set strings for the optimiser in the form "XML:" + hierarchy unique name + ":=" +
 * the XML of a selection collection. Each GetMemberSet overload gathers the hierarchy and the
 * selections from the data engine for its kind of input, then hands them to XmlColon to produce
 * the string.
 */
using TalmeVio;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.SpreadsheetFunctions.Common
{
    public abstract class TwoPassQueryOptimiser : TalmeVio.SpreadsheetFunctions.TwoPassQueryOptimiser
    {
        public TwoPassQueryOptimiser(TalmeVio.Model.Workbook wb, DataEngine de, TalmeVio.SpreadsheetCommon ssc)
            : base(wb, de, ssc)
        {
        }

        public override string GetMemberSet(int ConnectionID, string level)
        {
            var conn = Workbook.Connections[ConnectionID];
            var l = DataEngine.InitLevel(conn, level);
            string hierarchyUn = DataEngine.GetLevelProp(conn, l.UniqueName, "HIERARCHY_UNIQUE_NAME");
            var selections = new MemberSelectionCollection("selections");
            // Selects the whole level within the hierarchy that owns it.
            selections.Add(new MemberSelection(l));
            return XmlColon(hierarchyUn, selections);
        }

        public override string GetMemberSet(int ConnectionID, string member, string descLevel)
        {
            var conn = Workbook.Connections[ConnectionID];
            var mem = DataEngine.InitMember(conn, member);
            string hierarchyUn = DataEngine.GetLevelProp(conn, descLevel, "HIERARCHY_UNIQUE_NAME");
            // The target level number is parsed from metadata, and a non-numeric value makes
            // int.Parse throw. The member is then selected down to that level through a Levels
            // selection.
            int desc = int.Parse(DataEngine.GetLevelProp(conn, descLevel, "LEVEL_NUMBER"));
            var selections = new MemberSelectionCollection("selections");
            selections.Add(new MemberSelection(mem, MemberSelectionType.Levels, desc));
            return XmlColon(hierarchyUn, selections);
        }

        public override string GetMemberSet(int ConnectionID, string hierarchy, MemberSelectionCollection selections)
        {
            // Selections built by the caller are wrapped unchanged.
            return XmlColon(hierarchy, selections);
        }

        private string XmlColon(string hierarchy, MemberSelectionCollection selections)
        {
            // For example, hierarchy [Time] gives "XML:[Time]:=" followed by the selection XML.
            return "XML:" + hierarchy + ":=" + selections.Xml;
        }
    }
}
