/*
 * Request body and reply for the cluster-resolve call made by AzureApiUtility.GetClusterInfo. The
 * request properties have no null handling, so unset values are still serialized. Reply fields
 * that are missing stay null.
 */
using Newtonsoft.Json;

namespace TalmeVio.Data.AnalysisServices.AzureCommon.AzureJson
{
    internal class ClusterResolveRequest
    {
        [JsonProperty("serverName")]
        public string ServerName { get; set; }
        /// <summary>
        /// Serialized as null when unset, because default null handling writes nulls.
        /// </summary>
        [JsonProperty("databaseName")]
        public string DatabaseName { get; set; }
        [JsonProperty("premiumPublicXmlaEndpoint")]
        public bool PremiumPublicXmlaEndpoint { get; set; }
    }

    internal class ClusterResolveResponse
    {
        [JsonProperty("clusterFQDN", NullValueHandling = NullValueHandling.Ignore)]
        public string ClusterFQDN { get; set; }
        [JsonProperty("coreServerName", NullValueHandling = NullValueHandling.Ignore)]
        public string CoreServerName { get; set; }
        [JsonProperty("tenantId", NullValueHandling = NullValueHandling.Ignore)]
        public string TenantId { get; set; }
    }
}
