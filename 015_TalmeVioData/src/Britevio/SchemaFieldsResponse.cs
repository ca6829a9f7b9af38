/*
 * Field listing for one schema; the tables of either a view or a table listing land in the single
 * tables array through the two private aliases.
 */
using System.Diagnostics;
using Newtonsoft.Json;


namespace TalmeVio.Data.Britevio
{
    [DebuggerDisplay("{name}")]
    class SchemaFieldsResponse : PagedResponse
    {
        public string name;
        public string label;
        public Table[] tables;
        /// <summary>
        /// Both aliases set tables, so if both keys appear, the one read last wins.
        /// </summary>
        [JsonProperty("viewsDetails")]
        private Table[] viewsDetails { get { return tables; } set { tables = value; } }
        [JsonProperty("tablesDetails")]
        private Table[] tablesDetails { get { return tables; } set { tables = value; } }
        public int schemaType;
    }
}
