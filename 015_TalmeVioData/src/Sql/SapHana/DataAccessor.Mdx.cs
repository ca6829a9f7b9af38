using System;
using System.Collections.Generic;
using System.IO;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;

namespace TalmeVio.Data.Sql.SapHana
{
    /// <summary>
    /// HANA is reached through the relational accessor (SQL and "mdx "-prefixed BIMC statements), so
    /// it keeps no connection object of its own and returns no raw MDX streams; these members of
    /// DataAccessorBase are not implemented, as in the other accessors that do not speak XMLA.
    /// </summary>
    public partial class DataAccessor
    {
        protected override object CreateConnectionObject(Connection Conn, SessionHandling sessionHandling) => throw new NotImplementedException();

        public override Stream ExecuteQueryReader(Connection Conn, string Mdx) => throw new NotImplementedException();

        public override Stream ExecuteQueryRowsetReader(Connection Conn, string Mdx) => throw new NotImplementedException();

        public override void ExecuteWriteback(Connection Conn, IEnumerable<CustomInstruction> Instructions) => throw new NotImplementedException();

        protected override void DoExecuteWritebackAsync(object args) => throw new NotImplementedException();

        protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, string Schema, params Tuple<string, object>[] Restrictions) => throw new NotImplementedException();
    }
}
