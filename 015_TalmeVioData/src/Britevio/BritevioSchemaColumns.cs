/*
 * Column and date-hierarchy shapes for a table's fields; a column with date levels lists each
 * level as a HierarchyLevel carrying its own type, function and formula.
 */
using System.Diagnostics;

namespace TalmeVio.Data.Britevio
{

    [DebuggerDisplay("{name}")]
    class Column
    {
        public string name;
        public string label;
        public string description;
        public string datatype;
        public string function;
        public string formula;
        public bool isformula;
        public string source;
        public bool hierarchy;
        /// <summary>
        /// Each entry describes one level of the column's date hierarchy.
        /// </summary>
        public HierarchyLevel[] datehierarchy;
    }

    [DebuggerDisplay("{name}")]
    class HierarchyLevel
    {
        public string name;
        public string label;
        public string datatype;
        public string function;
        public string formula;
    }
}
