/*
 * Posts a JSON body to a cluster-resolve web API and turns the JSON reply into a typed object.
 * GetClusterInfo builds the request and hands it to ExecuteRequest. ExecuteRequest builds the POST
 * with CreateRequest, sends it on the shared client while blocking for the result, and passes the
 * response to CheckResponse before deserializing it. When the status is not a success,
 * CheckResponse reads the body and throws an AggregateException built from the service's error
 * JSON. If that JSON cannot be used, it throws the original HttpRequestException instead.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace TalmeVio.Data.AnalysisServices.AzureCommon
{
    public class AzureApiUtility
    {
        /// <summary>
        /// One client, made in the constructor, serves every request this instance sends.
        /// </summary>
        private readonly HttpClient _httpClient;

        internal AzureApiUtility()
        {
            _httpClient = Net.GetHttpClient(true, false);
        }

        internal AzureJson.ClusterResolveResponse GetClusterInfo(string resource, string serverName)
        {
            var resolveRequest = new AzureJson.ClusterResolveRequest()
            {
                ServerName = serverName
            };

            // Only ServerName is set, so DatabaseName goes out as null and
            // PremiumPublicXmlaEndpoint as false; a resource "R" is posted to
            // "R/webapi/clusterResolve".
            return ExecuteRequest<AzureJson.ClusterResolveResponse>(resource + "/webapi/clusterResolve", resolveRequest);
        }

        private T ExecuteRequest<T>(string path, object data)
        {
            using (var req = CreateRequest(path, data))
            {
                // ResponseHeadersRead completes once headers arrive, and .Result blocks the
                // calling thread; the body is read inside the using, before the response is
                // disposed.
                using (var resp = _httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).Result)
                {
                    CheckResponse(resp);
                    return Net.DeserializeJsonFromResponse<T>(resp);
                }
            }
        }

        private void CheckResponse(HttpResponseMessage resp)
        {
            if (resp.IsSuccessStatusCode)
            {
                return;
            }

            var statusCode = resp.StatusCode;
            var reason = resp.ReasonPhrase;
            // The body is read before EnsureSuccessStatusCode so the error JSON is still available
            // to parse in the catch.
            var content = resp.Content.ReadAsStringAsync().Result;

            try
            {
                // The status is already known to be a failure, so this always throws and supplies
                // the HttpRequestException that is kept as a fallback.
                resp.EnsureSuccessStatusCode();
            }
            catch (HttpRequestException e)
            {
                try
                {
                    IEnumerable<Exception> newExceptions = Enumerable.Empty<Exception>();
                    // With no details in the reply, the original exception stays the only inner
                    // exception.
                    newExceptions = newExceptions.Concat(new[] { e });
                    var err = JsonConvert.DeserializeObject<AzureJson.ErrorResponse>(content);
                    if (err.Details != null)
                    {
                        // Details replace the original exception rather than adding to it; each
                        // becomes "code: message".
                        newExceptions = err.Details.Select(detail => new Exception(detail.Code + ": " + detail.Message));
                    }
                    // For example, code "X", status 401 and message "m" give the message "X,401:
                    // m".
                    throw new AggregateException(err.Code + "," + err.HttpStatusCode.ToString() + ": " + err.Message, newExceptions);
                }
                catch (AggregateException)
                {
                    // Rethrown here so the catch-all below does not swallow the built exception.
                    throw;
                }
                catch
                {
                    // Bad or empty JSON, or a null parse result, lands here and surfaces the
                    // original HTTP exception.
                    throw e;
                }
            }
        }

        private HttpRequestMessage CreateRequest(string url, object data)
        {
            var req = new HttpRequestMessage
            {
                RequestUri = new Uri(url),
                Method = HttpMethod.Post,
                Headers =
                {
                    { "Accept", "application/json; charset=utf-8" },
                    { "Accept-Encoding", "gzip, deflate" }
                }
            };

            var serialisedData = JsonConvert.SerializeObject(data);
            req.Content = new StringContent(serialisedData);
            // StringContent defaults to a text/plain content type, so it is removed before the
            // JSON type is added.
            req.Content.Headers.Remove("Content-Type");
            req.Content.Headers.Add("Content-Type", "application/json; charset=utf-8");
            return req;
        }
    }
}
