/*
 * Plain data holders: a wrapper for a column list, and a user-defined table type named by schema
 * and name with its columns.
 */
using System.Collections.Generic;
using System.Data.SqlClient;

namespace TalmeVio.Repository.Admin
{
    public class ColumnsColl
    {
        public List<ColumnAttr> colAttr { get; set; }
    }

    public class UDTT
    {
        public string SchemaName { get; set; }
        public string UDTTName { get; set; }
        public List<ColumnAttr> Columns { get; set; }
    }
}
