/*
 * Holds the core URL from a reply and derives its base.
 */
using System;
using Newtonsoft.Json;

namespace TalmeVio.Data.Dorrilia
{
   public class UrlsReponse
   {
      public string coreUrl;

      [JsonIgnore]
      public string CoreBaseUrl
      {
         get
         {
            // Keeps everything up to and including the last slash, so a/b/c gives a/b/; coreUrl
            // must be non-null and contain a slash, or Substring throws.
            var lastSlash = coreUrl.LastIndexOf('/');
            var baseUrl = coreUrl.Substring(0, lastSlash) + "/";
            return baseUrl;
         }
      }
   }
}
