/*
 * Abstract base binding the database table serialiser to RangeTable with a pass-through
 * constructor.
 */
using TalmeVio.Data;
using TalmeVio.Model;

namespace TalmeVio.View.Tabular
{
    public abstract class RangeQuerySerialiser : DbTableSerialiser<RangeTable>
    {
        public RangeQuerySerialiser(DataEngine de, Workbook book, Worksheet sheet, Table tbl) : base(de, book, sheet, tbl)
        {
        }
    }
}
