/*
 * Table and hierarchy shapes for a schema's fields. A Table holds its Column list, and a
 * TableHierarchy lists its levels in order. The optional strings on hierarchies and levels are
 * dropped from the JSON when null, so a level can be written with only the keys that are set, such
 * as a field or a formula.
 */
using System.Diagnostics;
using Newtonsoft.Json;

namespace TalmeVio.Data.Britevio
{
    [DebuggerDisplay("{name}")]
    class Table
    {
        public string name;
        public string label;
        public string description;
        public string folder;
        public bool alias;
        public string type;
        public bool hierarchy;
        /// <summary>
        /// Column is the shape defined with the schema columns, including its date hierarchy
        /// levels.
        /// </summary>
        public Column[] columns;
    }

    [DebuggerDisplay("{name}")]
    class TableHierarchy
    {
        public string table;
        public string name;
        public string label;
        /// <summary>
        /// Levels appear in array order, one TableHierarchyLevel each.
        /// </summary>
        public TableHierarchyLevel[] levels;
        public bool isDefault;
        /// <summary>
        /// Dropped when null, like selfJoinFields below, so a hierarchy without these keys writes
        /// neither of them.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string type;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string[] selfJoinFields;
    }

    [DebuggerDisplay("{name}")]
    class TableHierarchyLevel
    {
        public string name;
        public string label;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string field;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string formula;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string sortField;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string sortFormula;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string type;
    }
}
