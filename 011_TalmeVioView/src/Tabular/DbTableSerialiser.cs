/*
 * Base for table serialisers whose query is of type T: it exposes that query typed and gives
 * DateTime columns the default date format, leaving other columns without a format string.
 */
using System;
using TalmeVio.Model;
using TalmeVio.Data;

namespace TalmeVio.View.Tabular
{
    public abstract class DbTableSerialiser<T> : TableSerialiser where T : ITableQuery
    {
        protected T Query { get { return (T)_tbl.Query; } }

        public DbTableSerialiser(DataEngine de, Workbook book, Worksheet sheet, Table tbl)
            : base(de, book, sheet, tbl)
        { }

        protected override string GetColumnFormatString(TalmeVio.Data.Access.RowsetColumn column)
        {
            if(column.DataType == Data.DataTypes.DateTime)
            {
                return DefaultDateFormat;
            }
            return null;
        }
    }
}
