/*
 * Base for serialisers of tables queried through SqlQuery; the pivot column order query is read
 * from that query and is null when the table's query is not a SqlQuery.
 */
using GemBox.Document;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Relational;
using TalmeVio.Model;

namespace TalmeVio.View.Tabular
{
    public abstract class SQLSerialiser : DbTableSerialiser<SqlQuery>
    {
        public SQLSerialiser(DataEngine de, Workbook book, Worksheet sheet, Table tbl) : base(de, book, sheet, tbl) { }

        protected override ITableQuery GetPivotColumnOrderQuery()
        {
            return (_tbl.Query as SqlQuery)?.PivotColumnOrderQuery;
        }
    }
}
