/*
 * Action to run by id; its parameters serialize as params and are omitted when null.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace TalmeVio.Data.Dorrilia.Refresh
{
    public class SystemAction
    {
        public string actionId;

        [JsonProperty("params", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, object> parameters;
    }
}
