/*
 * Constant resource and application identifiers for Power BI API access.
 */
namespace TalmeVio.Data.AnalysisServices.Settings
{
    public static class PowerBISettings
    {
        public const string Resource = "https://analysis.windows.net/powerbi/api";
        public const string ApplicationID = "00000009-0000-0000-c000-000000000000";
    }
}
