/*
 * Describes the JSON error reply that AzureApiUtility.CheckResponse parses. Code, HttpStatusCode
 * and Message make up the AggregateException text, and each Details entry becomes an inner
 * exception. Fields missing from the reply keep their defaults: null for strings and 0 for ints.
 */
using Newtonsoft.Json;

namespace TalmeVio.Data.AnalysisServices.AzureCommon.AzureJson
{
    internal class ErrorResponse
    {
        [JsonProperty("code", NullValueHandling = NullValueHandling.Ignore)]
        public string Code { get; set; }
        [JsonProperty("subCode", NullValueHandling = NullValueHandling.Ignore)]
        public int SubCode { get; set; }
        [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
        public string Message { get; set; }
        [JsonProperty("timeStamp", NullValueHandling = NullValueHandling.Ignore)]
        public string TimeStamp { get; set; }
        /// <summary>
        /// With NullValueHandling.Ignore, a JSON null here is skipped and leaves 0, instead of
        /// failing to convert to int.
        /// </summary>
        [JsonProperty("httpStatusCode", NullValueHandling = NullValueHandling.Ignore)]
        public int HttpStatusCode { get; set; }
        [JsonProperty("details", NullValueHandling = NullValueHandling.Ignore)]
        public ErrorDetails[] Details { get; set; }
    }

    internal class ErrorDetails
    {
        [JsonProperty("code", NullValueHandling = NullValueHandling.Ignore)]
        public string Code { get; set; }
        [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
        public string Message { get; set; }
    }
}
