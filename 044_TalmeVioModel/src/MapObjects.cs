/*
 * Declares the small value types a map uses: enums for location format, colour type, start-up view
 * and base map type, plus the LatLng point. Map.ReadXml and WriteXml store these enums as integer
 * attributes and the point as two float attributes.
 */
namespace TalmeVio.Model {
    using TalmeVio.Data;
    using System.Xml.Serialization;
    using Newtonsoft.Json;
    using TalmeVio.Xml.Serialization;
    using System.Xml.Schema;
    using TalmeVio.Resources;
    using System.Diagnostics;
    using Serilog;
    using TalmeVio.Data.ReportDefinition;
    using TalmeVio.Data.Access;
    using MarkerShapes = TalmeVio.Model.Map.MarkerInfo.MarkerShapes;

    public partial class Map {

        public enum LocationDataFormats {
            LatLng,
            PlaceCodeSet,
            SqlGeography,
        }

        public enum ColorTypes {
            Value,
            Text,
            Categorise,
            Pie,
        }

        public enum StartupViewTypes {
            ZoomToFit,
            Save,
            Custom,
        }

        /// <summary>
        /// An immutable latitude/longitude pair. Json.NET serialises the two private fields, which
        /// are marked JsonProperty, and ignores the read-only properties, so the JSON form has lat
        /// and lng members. default(LatLng) and Empty are both 0, 0.
        /// </summary>
        [DebuggerDisplay("{Latitude}, {Longitude}")]
        public struct LatLng {
            [JsonProperty]
            private float lat;
            [JsonProperty]
            private float lng;

            public static LatLng Empty = new LatLng(0f, 0f);

            public LatLng(float lat, float lng) {
                this.lat = lat;
                this.lng = lng;
            }

            [JsonIgnore]
            public float Latitude {
                get {
                    return lat;
                }
            }

            [JsonIgnore]
            public float Longitude {
                get {
                    return lng;
                }
            }
        }

        public enum MapTypes {
            /// <summary>
            /// Auto is stored as "-1" in the maptype attribute; the other members are stored as 0
            /// to 3.
            /// </summary>
            Auto = -1,
            Roadmap = 0,
            Hybrid = 1,
            Satellite = 2,
            Terrain = 3,
        }
    }
}
