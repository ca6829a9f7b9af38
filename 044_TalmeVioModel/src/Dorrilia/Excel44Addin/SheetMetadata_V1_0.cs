/*
 * Per-sheet display data, a color and a tab prefix, serialized through Json.NET.
 */
using Newtonsoft.Json;
using System.Drawing;

namespace TalmeVio.Model.Dorrilia.Excel44Addin
{
    public class SheetMetadata_V1_0
    {
        [JsonProperty]
        public Color Color { get; set; }

        [JsonProperty]
        public string SheetTabPrefix { get; set; }
    }
}
