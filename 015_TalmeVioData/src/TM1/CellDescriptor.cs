using Newtonsoft.Json;

namespace TalmeVio.Data.TM1
{
    /// <summary>
    /// Describes a cell in a cube.
    /// </summary>
    internal class CellDescriptor
    {
        /// <summary>Provide a list of objects</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Element[] Tuple { get; set; }

        /// <summary>Provide a list of paths</summary>
        [JsonProperty("Tuple@odata.bind", NullValueHandling = NullValueHandling.Ignore)]
        public ElementReference[] TupleReference { get; set; }
    }
}
