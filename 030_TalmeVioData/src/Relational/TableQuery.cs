/*
 * Describes a table-based query: wraps an existing query and records a table name plus the select
 * and order-by column lists, which start empty.
 */
using System.Collections.Generic;
using TalmeVio.Data.Access;


namespace TalmeVio.Data.Relational
{
    public class TableQuery : QueryModifier
    {
        public string Table { get; set; }
        public List<string> Select { get; private set; }
        public List<string> OrderBy { get; private set; }

        public TableQuery(ITableQuery query, string table) : base(query)
        {
            Table = table;
            Select = new List<string>();
            OrderBy = new List<string>();
        }
    }
}
