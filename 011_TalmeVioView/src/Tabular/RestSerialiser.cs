/*
 * Specialises the generic table serialiser to RestQuery as an abstract base, adding no behaviour
 * of its own.
 */
using TalmeVio.Data;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Model;

namespace TalmeVio.View.Tabular
{
    public abstract class RestSerialiser : DbTableSerialiser<TalmeVio.Data.Relational.RestQuery>
    {
        /// <summary>
        /// Passes every argument unchanged to the base constructor.
        /// </summary>
        public RestSerialiser(DataEngine de, Workbook book, Worksheet sheet, Table tbl) : base(de, book, sheet, tbl)
        {
        }
    }
}
