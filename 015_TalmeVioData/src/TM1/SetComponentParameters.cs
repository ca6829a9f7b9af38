/*
 * Element request body with an optional component weight, which is omitted from the JSON when
 * null.
 */
using Newtonsoft.Json;

namespace TalmeVio.Data.TM1
{
    internal class SetComponentParameters : SetElementParameters
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? Weight { get; set; }
    }
}
