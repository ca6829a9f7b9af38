/*
 * Edge holds a link from a parent element to a component with its weight. EdgeResponse adds the
 * error object read from the JSON "error" key.
 */
namespace TalmeVio.Data.TM1
{
    internal class Edge
    {
        public string ParentName { get; set; }
        public string ComponentName { get; set; }
        public double Weight { get; set; }
    }

    internal class EdgeResponse : Edge, IResponse
    {
        [Newtonsoft.Json.JsonProperty("error")]
        public ErrorResponse Error { get; set; }
    }
}
