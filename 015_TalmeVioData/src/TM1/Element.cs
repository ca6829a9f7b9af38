/*
 * Describes a dimension element for JSON exchange. Every property is left out of the output when
 * null, so a request carries only the fields that were set. The nullable numbers keep "not set"
 * apart from zero.
 */
using Newtonsoft.Json;

namespace TalmeVio.Data.TM1
{
    internal class Element : NamedObject
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string UniqueName { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Type { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? Level { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? Index { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Element[] Components { get; set; }

        [JsonProperty("Components@odata.count", NullValueHandling = NullValueHandling.Ignore)]
        public int? ComponentCount { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Element[] Parents { get; set; }

        [JsonProperty("Parents@odata.count", NullValueHandling = NullValueHandling.Ignore)]
        public int? ParentCount { get; set; }
    }
}
