using Newtonsoft.Json;

namespace TalmeVio.Data.TM1
{
    /// <summary>
    /// Body for adding or moving an element; a null Element, ElementReference or Before is omitted
    /// from the JSON.
    /// </summary>
    internal class SetElementParameters : HttpJsonParameters
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Element Element { get; set; }

        [JsonProperty("Element@odata.bind", NullValueHandling = NullValueHandling.Ignore)]
        public ElementReference ElementReference { get; set; }

        /// <summary>
        /// Serialized as a bind path naming the element this one is placed before.
        /// </summary>
        [JsonProperty("Before@odata.bind", NullValueHandling = NullValueHandling.Ignore)]
        public ElementReference Before { get; set; }
    }
}
