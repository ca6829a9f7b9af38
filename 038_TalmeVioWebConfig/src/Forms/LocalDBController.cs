using System;
using System.Data.SqlClient;
using Microsoft.Win32;

using TalmeVio.Repository.Admin;

namespace TalmeVio.Web.Config.Forms
{
    /// <summary>
    /// The local SQL Server Express instance that holds a named-user repository.
    /// </summary>
    public static class LocalDBController
    {
        private const string Instance = @"localhost\SQLEXPRESS";

        /// <summary>
        /// True when a SQL Server instance named SQLEXPRESS is installed on this machine.
        /// </summary>
        public static bool CheckForSQLExpress()
        {
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
                {
                    if (key != null && key.GetValue("SQLEXPRESS") != null)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Makes sure the blank repository database exists on the instance; false when the
        /// instance cannot be reached yet (for example while it is still starting).
        /// </summary>
        public static bool CheckLocalDBInstance(string dbSuffix)
        {
            try
            {
                using (var conn = new SqlConnection(SQLAdminController.GetConnectionString(Instance, "master")))
                using (var cmd = new SqlCommand("IF DB_ID(@db) IS NULL BEGIN DECLARE @sql nvarchar(max) = N'CREATE DATABASE ' + QUOTENAME(@db); EXEC(@sql); END", conn))
                {
                    cmd.Parameters.AddWithValue("@db", GetDatabaseName(dbSuffix));
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
                return true;
            }
            catch (SqlException)
            {
                return false;
            }
        }

        public static string GetLocalDBConnectionstring(string dbSuffix)
        {
            return SQLAdminController.GetConnectionString(Instance, GetDatabaseName(dbSuffix));
        }

        private static string GetDatabaseName(string dbSuffix)
        {
            return "TalmeVio" + dbSuffix;
        }
    }
}
