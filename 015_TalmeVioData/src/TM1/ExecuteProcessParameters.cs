/*
 * Request body that names a process by bind path and passes its parameters as name-value pairs.
 */
using Newtonsoft.Json;

namespace TalmeVio.Data.TM1
{
    internal class ExecuteProcessParameters : HttpJsonParameters
    {
        [JsonProperty("Process@odata.bind", NullValueHandling = NullValueHandling.Ignore)]
        public ProcessReference ProcessReference { get; set; }

        public NameValuePair[] Parameters { get; set; }
    }
}
