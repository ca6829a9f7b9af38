using System;
using System.IO;
using System.Threading;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Http;
using Google.Apis.Util.Store;

namespace TalmeVio.Excel.Addin
{
    /// <summary>
    /// The add-in's Google sign-in, used by the Google Analytics sources. The user signs in once in the browser; the
    /// tokens are kept under the add-in's application data folder until Clear (clear session passwords) deletes them.
    /// The product's OAuth client id is not in the repository, so the client secrets are empty and Google refuses
    /// the sign-in.
    /// </summary>
    internal static class Authentication
    {
        private static readonly string[] Scopes = { "https://www.googleapis.com/auth/analytics.readonly" };

        private static FileDataStore Store => new FileDataStore(Path.Combine(Core.GetAppDataPath(true), "Google"), true);

        public static IConfigurableHttpClientInitializer GetCredentials()
        {
            return GoogleWebAuthorizationBroker.AuthorizeAsync(new ClientSecrets(), Scopes, Environment.UserName, CancellationToken.None, Store).Result;
        }

        public static void Clear()
        {
            Store.ClearAsync().Wait();
        }
    }
}
