/*
 * Abstract base that ties the database table serialiser to JoinedQuery and passes the constructor
 * arguments straight through.
 */
using TalmeVio.Data.Relational;
using TalmeVio.Model;

namespace TalmeVio.View.Tabular
{
    public abstract class JoinedQuerySerialiser : DbTableSerialiser<JoinedQuery>
    {
        public JoinedQuerySerialiser(Data.DataEngine de, Workbook book, Worksheet sheet, Table tbl) 
            : base(de, book, sheet, tbl)
        {
        }
    }
}
