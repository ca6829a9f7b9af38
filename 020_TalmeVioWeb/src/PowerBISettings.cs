/*
 * Holds compile-time constants for Power BI and Azure Analysis Services sign-in: a client
 * identifier and secret, a redirect target and two API resource identifiers.
 */
namespace TalmeVio.Web
{
    static class PowerBISettings
    {
        internal const string ClientID = "<POWERBI_CLIENT_ID>";
        internal const string ClientSecret = "<POWERBI_CLIENT_SECRET>";
        internal const string RedirectUrl = "https://www.talmevio.com/getpowerbitokenweb.html";
        internal const string PowerBiApiID = "https://analysis.windows.net/powerbi/api";
        internal const string AzureAnalysisServicesApiID = "4ac7d521-0382-477b-b0f8-7e1d95f85ca2";
    }
}
