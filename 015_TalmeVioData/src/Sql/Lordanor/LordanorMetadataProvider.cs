/*
 * ActiveQueryBuilder metadata provider that runs SQL through this data source's accessor and
 * returns the resulting table as a DataTableReader. InitProvider must be called before any query,
 * because it sets the accessor, connection and datasource used for execution. The connection,
 * execution and internal-connection checks all simply return true.
 */
using ActiveQueryBuilder.Core;
using System.Data;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.Sql.Lordanor
{
    public class LordanorMetadataProvider : BaseMetadataProvider
    {
        private TalmeVio.Data.Lordanor.DataAccessor _accessor;
        private Connection _conn;
        private string _datasource;

        public LordanorMetadataProvider()
        {
        }

        protected override void DoConnect()
        {
        }

        protected override bool GetCanExecSQL()
        {
            return true;
        }

        protected override IDataReader PrepareSQLDataset(string sql, bool schemaOnly)
        {
            return base.PrepareSQLDataset(sql, schemaOnly);
        }

        /// <summary>
        /// The query runs in full whether or not schemaOnly is set. The base Connection property is
        /// read and discarded first.
        /// </summary>
        protected override IDataReader PrepareSQLDatasetInternalImpl(string sql, bool schemaOnly)
        {
            _ = Connection;

            return new DataTableReader(_accessor.ExecuteQueryRelational(_conn, _datasource, sql));
        }

        public override bool CanCreateInternalConnection()
        {
            return true;
        }

        protected override bool IsConnected()
        {
            return true;
        }


        public void InitProvider(IDataAccessor dataAccessor, Connection mdc, string datasource)
        {
            // Throws InvalidCastException if given an accessor of another type.
            _accessor = (TalmeVio.Data.Lordanor.DataAccessor)dataAccessor;
            _conn = mdc;
            _datasource = datasource;
        }
    }
}
