/*
 * Modifies a table query by naming one column, with an OrderBy string left null unless set.
 */
namespace TalmeVio.Data.Relational
{
    public class ColumnQuery : QueryModifier
    {
        public string Column { get; set; }

        public string OrderBy { get; set; }

        public ColumnQuery(ITableQuery query, string column)
            : base(query)
        {
            Column = column;
        }
    }
}
