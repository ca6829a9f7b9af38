namespace TalmeVio
{
    using System;
    using System.Security.Cryptography;
    using System.Text;


    public static class GoogleMapExtensions
    {
        public static String GetApiKeyQueryStringParameter(String mapAPIKey)
        {
            if (String.IsNullOrEmpty(mapAPIKey))
            {
                return "";
            }
            else
            {
                return "&key=" + mapAPIKey;
            }
        }

        /// <summary>
        /// Convert a Google maps URL to a URL carrying the API key, suitable for anonymous download.
        ///
        /// See: https://developers.google.com/maps/documentation/url/get-api-key
        /// </summary>
        /// <param name="schemeAndDomain"></param>
        /// <param name="pathAndQuery"></param>
        /// <param name="apiKey"></param>
        /// <returns></returns>
        public static String SignGoogleRequest(string schemeAndDomain, string pathAndQuery, string apiKey)
        {
            var s = schemeAndDomain + pathAndQuery;

            // A whitespace-only key skips the key parameter, returning the URL unchanged.
            if (!String.IsNullOrWhiteSpace(apiKey))
            {
                // The API key is public and is no signing secret, so the URL is not signed. The
                // path and query must already contain '?' for "&" to form a valid query.
                s = s + "&key=" + apiKey;
            }

            return s;
        }

        public static String SignGoogleRequestLegacy(string schemeAndDomain, string pathAndQuery, string legacyClientIdKey)
        {
            var s = schemeAndDomain + pathAndQuery;

            if (!String.IsNullOrWhiteSpace(legacyClientIdKey))
            {
                // Appends a literal client parameter value; the key argument is used only as the
                // signing secret.
                s += "&client=gme-CLIENT_ID";
                return SignGoogleRequest(s, legacyClientIdKey);
            }

            return s;
        }

        /// <summary>
        /// Signs the path and query with HMAC-SHA1 using a URL-safe base64 key, then appends a
        /// URL-safe base64 signature.
        /// </summary>
        private static String SignGoogleRequest(String url, String key)
        {
            ASCIIEncoding encoding = new ASCIIEncoding();

            // convert the private key to byte array
            // http://en.wikipedia.org/wiki/Base64#URL_applications
            // need to change - and _ to + and /
            byte[] keyBytes = Convert.FromBase64String(key.Replace("-", "+").Replace("_", "/"));

            Uri currentUrl = new Uri(url);
            byte[] queryData = encoding.GetBytes(currentUrl.LocalPath + currentUrl.Query);

            // compute the hash
            using (HMACSHA1 algorithm = new HMACSHA1(keyBytes))
            {
                String signature = Convert.ToBase64String(algorithm.ComputeHash(queryData));
                // convert the signature to 'web safe' base 64
                String signedSignature = signature.Replace("+", "-").Replace("/", "_");

                // The port and any fragment are not carried into the rebuilt URL.
                return currentUrl.Scheme + "://" + currentUrl.Host + currentUrl.LocalPath + currentUrl.Query + "&signature=" + signedSignature;
            }
        }

    }
}
