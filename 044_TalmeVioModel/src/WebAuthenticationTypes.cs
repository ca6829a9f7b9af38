/*
 * Names the sign-in methods a web connection can use; members have no set values, so each takes
 * its position from 0.
 */
namespace TalmeVio.Model
{
    /// <summary>
    /// The sign-in a web connection uses.
    /// </summary>
    public enum WebAuthenticationTypes
    {
        /// <summary>
        /// Being 0, None is the default of an unset value.
        /// </summary>
        None,
        ActiveDirectory,
        AzureActiveDirectory,
        AzureOAuth,
        AzureAppRegistration,
        AzureSaaS,
        OAuth,
        Dorrilia,
        Britevio,
        Lordanor,
        Qlik,
        QlikSingleSignOn,
        PowerBI,
        AwsCognito,
        FormsBern,
        FormsSaml2,
        FormsIbcCamPassport,
        OneStream,
        NsRest,
        IbmIam,
        Hortonworks,
        Gui,
        Databricks,
        DatabricksToken,
        Sso,
        FormsTalmeVio
    }
}
