/*
 * Typed shapes for metadata read from GraphQL queries: three response wrappers hold arrays of
 * modules, lists and list subsets, each item deriving from Entity, which carries a name and a long
 * id. Modules link to the dimensions they apply to and to their line items, and a list subset
 * points to its list. A list carries properties whose Format can itself point to another List, so
 * one list can lead to another through its properties.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;
using TalmeVio;

namespace TalmeVio.Data.Dorrilia.GraphQL
{
    [DebuggerDisplay("{name} - {entityLongId}")]
    public class Entity
    {
        public string name;
        public long entityLongId;
    }

    public class ModulesResponse
    {
        public Module[] Modules { get; set; }
    }

    public class Module : Entity
    {
        public Dimension[] AppliesTo { get; set; }
        public LineItem[] LineItems { get; set; }
    }

    public class Dimension : Entity
    {
    }

    public class LineItem : Entity
    {
        public string formula;
    }

    public class ListsResponse
    {
        public List[] Lists { get; set; }
    }

    [DebuggerDisplay("{name} - {entityLongId}")]
    public class List : Entity
    {
        public bool isNumberedList;
        public string topLevel;
        public Property[] properties;
        /// <summary>
        /// JsonIgnore keeps this computed flag out of System.Text.Json output; it is the negation
        /// of IsNullOrEmpty on topLevel, so it reads false when topLevel holds no text.
        /// </summary>
        [JsonIgnore]
        public bool HasTopLevel => !topLevel.IsNullOrEmpty();
    }

    public class ListSubsetsResponse
    {
        public ListSubset[] Subsets { get; set; }
    }

    [DebuggerDisplay("{name} - {entityLongId}")]
    public class ListSubset : Entity
    {
        public List list;
    }

    [DebuggerDisplay("{name} - {entityLongId}")]
    public class Property : Entity
    {
        public string formula;
        public Format format;
    }

    [DebuggerDisplay("{dataType}")]
    public class Format
    {
        public string dataType;
        public List list;
    }
}
