/*
 * Exposes the two keys the CSV provider reads, Data Source and Schema Path, as typed properties
 * over the base key-value store. Reading a key that is not set returns null.
 */
namespace TalmeVio.Data.CsvClient
{
    using System.Data.Common;
    using System.IO;

    public class CsvConnectionStringBuilder : DbConnectionStringBuilder
    {
        public CsvConnectionStringBuilder() { }
        public CsvConnectionStringBuilder(string connectionString) { ConnectionString = connectionString; }
        public string DataSource { get { object v; TryGetValue("Data Source", out v); return v as string; } set { this["Data Source"] = value; } }
        /// <summary>
        /// The file-name part of DataSource. For example, data\sales.csv gives sales.csv.
        /// </summary>
        public string Database { get { return Path.GetFileName(DataSource); } }

        public string SchemaPath { get { object v; TryGetValue("Schema Path", out v); return v as string; } set { this["Schema Path"] = value; } }
    }
}
