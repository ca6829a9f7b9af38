/*
 * Singleton factory for the CSV provider's objects. CsvConnection returns Instance as its
 * DbProviderFactory, and each Create method returns a new, unconfigured object.
 */
namespace TalmeVio.Data.CsvClient
{
    using System.Data.Common;

    public class CsvProviderFactory : DbProviderFactory
    {
        public static readonly CsvProviderFactory Instance = new CsvProviderFactory();

        public override bool CanCreateDataSourceEnumerator => false;

        public override DbConnection CreateConnection() => new CsvConnection();

        /// <summary>
        /// Unlike a command created by CsvConnection, this one has no connection until one is
        /// assigned.
        /// </summary>
        public override DbCommand CreateCommand() => new CsvCommand();

        public override DbParameter CreateParameter() => new CsvParameter();

        public override DbCommandBuilder CreateCommandBuilder() => new CsvCommandBuilder();

        public override DbConnectionStringBuilder CreateConnectionStringBuilder() => new CsvConnectionStringBuilder();

        public override DbDataAdapter CreateDataAdapter() => new CsvDataAdapter();

        public override DbDataSourceEnumerator CreateDataSourceEnumerator() => new CsvDataSourceEnumerator();
    }
}
