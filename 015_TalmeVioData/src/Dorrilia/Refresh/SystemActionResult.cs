/*
 * Result of a system action; all five fields, including the success flag, are strings.
 */
using TalmeVio.Resources;

namespace TalmeVio.Data.Dorrilia.Refresh
{
    public class SystemActionResult
    {
        public string actionId;
        public string useDetailedResults;
        public string successful;
        public string taskId;
        public string auditLog;
    }
}
