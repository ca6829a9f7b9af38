using Google.Apis.Http;
using Google.Apis.Services;

namespace TalmeVio.Data.Google
{
    /// <summary>
    /// What every Google API service of the Google accessors is built with: the credentials the host registered
    /// (the add-in and the site register an <see cref="IConfigurableHttpClientInitializer"/> at start).
    /// </summary>
    internal static class Common
    {
        internal static BaseClientService.Initializer GetInitializer()
        {
            return new BaseClientService.Initializer
            {
                HttpClientInitializer = ServiceProvider.Current.GetInstance<IConfigurableHttpClientInitializer>(),
                ApplicationName = "TalmeVio"
            };
        }
    }
}
