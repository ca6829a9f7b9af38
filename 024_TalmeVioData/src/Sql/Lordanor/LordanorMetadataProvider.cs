using System.Data;
using ActiveQueryBuilder.Core;
using TalmeVio.Data.Access;
using TalmeVio.Data.Lordanor;

namespace TalmeVio.Data.Sql.Lordanor
{
    /// <summary>
    /// Metadata provider that executes SQL through the data accessor and reads the result from an in-memory data table.
    /// </summary>
    public class LordanorMetadataProvider : BaseMetadataProvider
    {
        /// <summary>
        /// Set only by InitProvider, so running SQL before that call fails.
        /// </summary>
        private LordanorDataAccessor _accessor;

        private Connection _conn;
        private string _datasource;

        #region Construction

        /// <summary>
        /// Creates new instance of LordanorMetadataProvider class.
        /// </summary>
        public LordanorMetadataProvider()
        {
        }

        #endregion

        #region BaseMetadataProvider overrides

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
        /// Runs the query through the accessor using the connection and data source passed to
        /// InitProvider, not the builder's own Connection. The whole result is held in memory as a
        /// DataTable.
        /// </summary>
        protected override IDataReader PrepareSQLDatasetInternalImpl(string sql, bool schemaOnly)
        {
            var conn = Connection;
            var dt = _accessor.ExecuteQueryRelational(_conn, _datasource, sql);
            return new DataTableReader(dt);
        }

        public override bool CanCreateInternalConnection()
        {
            return true;
        }

        /// <summary>
        /// Always reports connected and DoConnect does nothing, because all access goes through the
        /// accessor.
        /// </summary>
        protected override bool IsConnected()
        {
            return true;
        }
        #endregion

        public void InitProvider(IDataAccessor dataAccessor, Connection mdc, string datasource)
        {
            // The cast throws unless the accessor is a LordanorDataAccessor.
            _accessor = (LordanorDataAccessor)dataAccessor;
            _conn = mdc;
            _datasource = datasource;
        }
    }
}
