using System.Diagnostics;
using Newtonsoft.Json;

namespace TalmeVio.Data.Britevio
{
    /// <summary>
    /// Response to requesting schema details API
    /// </summary>
    [DebuggerDisplay("{name}")]
    class SchemaDetailsResponse : Response
    {
        public string name;
        public int schemaId;
        public string description;
        /// <summary>
        /// Is a string here, while Schema.permissionCode is an int.
        /// </summary>
        public string permissionCode;
        public SchemaDetailsTable[] tables;
        public SchemaDetailsJoin[] joins;
    }

    /// <summary>
    /// Table details for schema details response
    /// </summary>
    [DebuggerDisplay("{name}")]
    class SchemaDetailsTable
    {
        public string name;
        public string type;
        public SchemaDetailsColumn[] columns;
    }

    /// <summary>
    /// Column details for schema details response
    /// </summary>
    [DebuggerDisplay("{name}")]
    class SchemaDetailsColumn
    {
        public string name;
        public string function;
        public string mappedDataType;
    }

    /// <summary>
    /// Join details for schema details response
    /// </summary>
    class SchemaDetailsJoin
    {
        public SchemaDetailsJoinCondition[] conditions;
    }

    /// <summary>
    /// Individual join condition
    /// </summary>
    [DebuggerDisplay("{parent} - {child}")]
    class SchemaDetailsJoinCondition
    {
        public string parent;
        public string child;
        /// <summary>
        /// "operator" is a C# keyword, so the field is named op and mapped back to the wire name.
        /// </summary>
        [JsonProperty(PropertyName = "operator")]
        public string op;
    }
}
