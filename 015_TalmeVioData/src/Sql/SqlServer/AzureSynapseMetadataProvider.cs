using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using ActiveQueryBuilder.Core;
using TalmeVio.Extensions;


// This Metadata Provider is needed so that we can override the "PrepareSQLDatasetInternal" method and provide custom logic
// for executing the query on Azure SQL Synapse which doesn't support CLR assemblies

namespace TalmeVio.Data.Sql.SqlServer
{
    /// <summary>
    /// Rewrites metadata queries that the query builder issues for SQL Server into forms that Azure
    /// Synapse can run, then runs them through the base provider.
    /// </summary>
    public class AzureSynapseMetadataProvider : MSSQLMetadataProvider
    {
        protected override IDataReader PrepareSQLDatasetInternalImpl(string sql, bool schemaOnly)
        {
            // The sys.servers query is replaced by a query with the same column names and a false
            // filter, so the caller gets the expected shape with zero rows.
            if (SqlHasObjectName(sql, "sys.servers"))
            {
                // Query to retrive ditrbited queries servers. Not supported by Azure SQL Synapse and returned by metadata provider when strating XL3 Live Query Designer
                sql =
                @"select '' as [server_id]
                                ,'' as [name]
                                ,'' as [product]
                                ,'' as [provider]
                                ,'' as [data_source]
                                ,'' as [location]
                                ,'' as [provider_string]
                                ,'' as [catalog]
                                ,'' as [connect_timeout]
                                ,'' as [query_timeout]
                                ,'' as [is_linked]
                                ,'' as [is_remote_login_enabled]
                                ,'' as [is_rpc_out_enabled]
                                ,'' as [is_data_access_enabled]
                                ,'' as [is_collation_compatible]
                                ,'' as [uses_remote_collation]
                                ,'' as [collation_name]
                                ,'' as [lazy_schema_validation]
                                ,'' as [is_system]
                                ,'' as [is_publisher]
                                ,'' as [is_subscriber]
                                ,'' as [is_distributor]
                                ,'' as [is_nonsql_subscriber]
                                ,'' as [is_remote_proc_transaction_promotion_enabled]
                                ,'' as [modify_date]
                                ,'' as [is_rda_server]
                            where 0<>0";
            }
            else if (SqlHasObjectName(sql, "master.sys.databases"))
            {
                // Query to retrive databases. Removes [master]. or master. from the query so that it works when Azure SQL Synapse 
                sql = sql.Replace("[master].", "", StringComparison.OrdinalIgnoreCase).Replace("master.", "", StringComparison.OrdinalIgnoreCase);
            }

            // Any SQL that matches neither object name is passed on unchanged.
            return base.PrepareSQLDatasetInternalImpl(sql, schemaOnly);
        }

        /// <summary>
        /// Matches either the plain name or its bracketed form; for example "sys.servers" also
        /// matches "[sys].[servers]". The match is case-insensitive and is a substring test, not a
        /// parse.
        /// </summary>
        private static bool SqlHasObjectName(string sql, string objectName)
        {
            return sql.Contains(objectName, StringComparison.OrdinalIgnoreCase) || (objectName.Contains('.') && sql.Contains($"[{objectName.Replace(".", "].[")}]", StringComparison.OrdinalIgnoreCase));
        }
    }
}
