/*
 * Reads a token string into TokenInfo by trying three shapes in turn: a JSON TokenInfo with a
 * tokenValue, then an OAuth-style object, then the raw text as the token itself. Parse failures at
 * each stage are swallowed and the next shape is tried, so only null or empty input yields null.
 */
using Newtonsoft.Json;
using TalmeVio.Identity;

namespace TalmeVio.Data.Dorrilia
{
   public class JsonParsing
   {
      private readonly TalmeVioLogger _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();

      public TokenInfo GetTokenFromString(string json)
      {
         if (string.IsNullOrEmpty(json))
         {
            return null;
         }
         try
         {
            TokenInfo ti = JsonConvert.DeserializeObject<TokenInfo>(json);
            if (ti.tokenValue != null)
            {
               return ti;
            }
         }
         catch (JsonException)
         {
         }

         //Fallback for SML as TMC response is not yet identical
         try
         {
            OAuthTokenInfo ti = JsonConvert.DeserializeObject<OAuthTokenInfo>(json);
            // An embedded dorrilia_token extra property wins over the access token; it arrives
            // untyped, so it is serialized back to JSON and read as TokenInfoResponse, and if that
            // fails a warning is logged and the access-token check runs next.
            if ((ti.ExtraProperties?.TryGetValue("dorrilia_token", out object tokenResponse) ?? false))
            {
               try
               {
                  return JsonConvert.DeserializeObject<TokenInfoResponse>(JsonConvert.SerializeObject(tokenResponse)).tokenInfo;
               }
               catch (JsonException)
               {
                  _logger.Warning("Could not deserialise tokenResponse as TokenInfoResponse.");
               }
            }

            if (ti.AccessToken != null)
            {
               return new TokenInfo { tokenValue = ti.AccessToken };
            }
         }
         catch (JsonException)
         {
         }

         if (!string.IsNullOrEmpty(json))
         {
            //No-Json, assume it is the DORRILIA Token and nothing else
            if(json[0] == '"' && json[json.Length-1] == '"')
            {
               json = json.Substring(1, json.Length - 2);
            }
            return new TokenInfo { tokenValue = json };
         }
         return null;
      }
   }
}
