/*
 * Request body for running a drillthrough: the process goes either inline or as a bind path, and
 * whichever of the two is null is left out.
 */
using Newtonsoft.Json;

namespace TalmeVio.Data.TM1
{
    internal class ExecuteCubeDrillthroughParameters : HttpJsonParameters
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Process DrillthroughProcess { get; set; }

        [JsonProperty("DrillthroughProcess@odata.bind", NullValueHandling = NullValueHandling.Ignore)]
        public ProcessReference DrillthroughProcessReference { get; set; }

        public ProcessParameter[] Parameters { get; set; }
    }
}
