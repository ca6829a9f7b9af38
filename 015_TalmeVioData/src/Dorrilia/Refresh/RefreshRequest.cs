/*
 * Body of a refresh call, which can carry submissions, view requests and system actions together
 * with the workspace and model ids. Fields marked to ignore nulls are left out of the JSON when
 * unset. The two booleans are always written with their defaults.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace TalmeVio.Data.Dorrilia.Refresh
{
    public class RefreshRequest
    {
        public string requestType;
        public string workspaceId;
        public string modelId;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public long? modelDefinitionSerialNumber;
        public bool fetchAllModelSummaries = false;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<Submission> submissions;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<ViewRequest> viewRequests;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<SystemAction> systemActions;
        public bool includeDetailsInErrorInfo = true;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string taskId;
    }
}
