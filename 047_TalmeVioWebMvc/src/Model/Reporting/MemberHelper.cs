/*
 * Reads member captions through the data engine and holds a default format string in a static
 * property shared across the process.
 */
using System.Web;
using System.Web.SessionState;
using TalmeVio.Data;
using TalmeVio.Collections;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Web.Extensions;

namespace TalmeVio.Web.Mvc.Model.Reporting
{
    public static class MemberHelper
    {
        /// <summary>
        /// Static, so one value is shared by every caller; nothing in this class assigns it.
        /// </summary>
        static string m_DefaultFormatString;
        public static string DefaultFormatString
        {
            get
            {
                return m_DefaultFormatString;
            }
            set
            {
                m_DefaultFormatString = value;
            }
        }

        public static string GetMemberCaption(DataEngine de, TalmeVio.Model.Grid grd, string MemberUniqueName)
        {
            return GetMemberCaption(de, grd.Report.Connection, MemberUniqueName);
        }

        /// <summary>
        /// Asks the engine for the MEMBER_CAPTION property, and a null or empty result comes back
        /// as an empty string.
        /// </summary>
        public static string GetMemberCaption(DataEngine de, Connection conn, string MemberUniqueName)
        {
            string caption = de.GetMemberProp(conn, MemberUniqueName, "MEMBER_CAPTION");
            if (!string.IsNullOrEmpty(caption))
                return caption;
            return "";
        }
        /// <summary>
        /// Takes the caption from the selection's item; the engine and connection are not used.
        /// </summary>
        public static string GetMemberCaption(DataEngine de, Connection conn, MemberSelection sel)
        {
            return sel.Item.Caption;
        }
    }
}
