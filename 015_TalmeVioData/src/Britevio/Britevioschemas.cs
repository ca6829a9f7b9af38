/*
 * Schema listing shapes. Schema accepts both short and prefixed JSON names through private alias
 * properties, and SchemaTypeJsonConverter turns a text or numeric schemaType into an int.
 * SchemasResponse adds the paging fields and reads its list from schemasDetails into schemas.
 */
using System.Diagnostics;
using Newtonsoft.Json;

namespace TalmeVio.Data.Britevio
{
    class CreationInfo
    {
        public long creationDate;
        public Creator creator;
    }

    [DebuggerDisplay("{name}")]
    class Creator
    {
        public int id;
        public string name;
    }

    [DebuggerDisplay("{name}")]
    class Schema
    {
        public int id;
        [JsonProperty("schemaID")]
        private int schemaID { get { return id; } set { id = value; } }
        public string name;
        [JsonProperty("schemaName")]
        private string schemaName { get { return name; } set { name = value; } }
        public int ownerID;
        public int status;
        public long memory;
        public string lastLoadState;
        public string lastLoadStateKey;
        public string lastUpdateState;
        public string lastUpdateStateKey;
        public int lastUpdateStateValue;
        public long loadTime;
        public string errorMessage;
        public int permissionCode;
        public CreationInfo creation;
        /// <summary>
        /// Read through the converter below, so text and number forms both end up as an int.
        /// </summary>
        [JsonConverter(typeof(SchemaTypeJsonConverter))]
        public int schemaType;
        public string description;
        [JsonProperty("schemaDescription")]
        private string schemaDescription { get { return description; } set { description = value; } }
        /// <summary>
        /// The int values the converter returns for the text form.
        /// </summary>
        public const int TypeTable = 0;
        public const int TypeView = 1;
        public string owner;
        public long lastModified;
        public bool isEmpty;
    }

    class SchemaTypeJsonConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {

        }

        /// <summary>
        /// The string BUSINESS gives TypeView (1) and any other string gives TypeTable (0). A JSON
        /// integer, which Json.NET reads as Int64, is cast to int, so 5 gives 5. Any other token,
        /// such as null or a boolean, falls back to TypeTable.
        /// </summary>
        public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.ValueType == typeof(string))
            {
                return ((string)reader.Value == "BUSINESS") ? Schema.TypeView : Schema.TypeTable;
            }
            else if (reader.ValueType == typeof(System.Int64))
            {
                return (int)(long)reader.Value;
            }
            return Schema.TypeTable;
        }

        public override bool CanConvert(System.Type objectType)
        {
            return true;
        }
    }


    class SchemasResponse : PagedResponse
    {
        /// <summary>
        /// Private alias, so a schemasDetails key fills schemas.
        /// </summary>
        [JsonProperty("schemasDetails")]
        private TalmeVio.Data.Britevio.Schema[] schemasDetails { get { return schemas; } set { schemas = value; } }
        public TalmeVio.Data.Britevio.Schema[] schemas;
    }
}
