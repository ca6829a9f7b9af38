using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Odbc;
using System.Globalization;
using TalmeVio;

namespace TalmeVio.Data.Sql.Spark
{
    public class SparkDataAccessor : DataAccessor
    {
        public SparkDataAccessor(CultureInfo currentCulture) : base(currentCulture)
        {
        }

        protected override DbConnectionStringBuilder BuildConnectionString(RelationalConnection Conn, bool withCredentials)
        {
            OdbcConnectionStringBuilder builder = new OdbcConnectionStringBuilder();

            // SparkODBC uses the Microsoft driver name; every other type uses the braced Simba
            // driver name.
            builder.Driver = Conn.Type == RelationalConnectionType.SparkSql ? "Microsoft Spark ODBC Driver" : "{Simba Spark ODBC Driver}";

            // Extract the host, port and path from the server uri
            Uri serverUri;
			// The server may hold a full URI. It is stored in properties so that a later build,
			// where only the host may be left in Server, can still recover the port, scheme and
			// path.
			if (Uri.TryCreate(Conn.Server, UriKind.Absolute, out serverUri))
			{
                // Cache the server string as a uri in properties because we will be overriding the server to host
                Conn.Properties["XL3ServerUri"] = Conn.Server;
			}
            else if (Conn.Properties.TryGetValue("XL3ServerUri", out var serverUriString))
            {
                Uri.TryCreate(serverUriString, UriKind.Absolute, out serverUri);
            }

            if (serverUri != null)
            {
                // Used only when a URI is known: HTTP transport, SSL on for https, and host, port
                // and path taken from the URI.
                builder["ThriftTransport"] = "2";
                builder["SSL"] = serverUri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) ? "1" : "0";
                builder["Host"] = serverUri.Host;
                builder["Port"] = serverUri.Port.ToString(CultureInfo.InvariantCulture);
                builder["HTTPPath"] = serverUri.AbsolutePath;
            }
            else
            {
                // With no URI, the stored connection string is used as the base instead.
                builder = new OdbcConnectionStringBuilder(Conn.ConnectionString.Value);
            }

            // Setting the key to null leaves Database out when it is empty.
            builder["Database"] = Conn.Database.IsNullOrEmpty() ? null : Conn.Database;

            // Without prompting, AuthMech 1 is set. With prompting, credentials are added only
            // when withCredentials is true.
            if (Conn.PromptCredentials)
            {
                if (withCredentials)
                {
                    AddCredentials(Conn, builder);
                }
            }
            else
            {
                builder["AuthMech"] = 1;
            }

            return builder;
        }

        protected override void AddCredentials(RelationalConnection Conn, DbConnectionStringBuilder builder)
        {
            if (Conn.AuthenticationType == AuthenticationTypes.Pat)
            {
                // AuthMech 3 for manual username/password, as described in the ODBC Driver Guide.
                builder["AuthMech"] = 3;

                // For personal access tokens, we must use "token" as the username, and replace
                // the password with the generated token's value.
                builder["UID"] = "token";
                builder["Pwd"] = Conn.PromptedPassword;

                return;
            }

            if (Conn.AuthenticationType == AuthenticationTypes.OAuth)
            {
                builder["AuthMech"] = 11;      // 11 for Jwt
                builder["Auth_Flow"] = 2;     // 2 for Token Passthrough
                // For passthrough the password is a new random value on each build.
                builder["Pwd"] = Guid.NewGuid().ToString();
                return;
            }

            // Use username/password as the UID and PWD
            builder["UID"] = Conn.PromptedUserID + (Conn.Type == RelationalConnectionType.Snowflake ? "@" + builder["Data source"] : "");
            builder["Pwd"] = Conn.PromptedPassword;
        }

        protected override void ConfigureOpenConnection(RelationalConnection conn, DbConnection dbconn)
        {
            // The database is switched only when one is given and the open connection is on a
            // different one.
            if (dbconn.Database != conn.Database && !conn.Database.IsNullOrEmpty())
            {
                dbconn.ChangeDatabase(conn.Database);
            }
            
            base.ConfigureOpenConnection(conn, dbconn);
        }

       
        /// <summary>
        /// Lists catalogs with "show catalogs;" and keeps the first column of each row, unsorted.
        /// </summary>
        protected override List<string> GetDatabases(RelationalConnection conn, DbConnection connection)
        {
            using (AccessData())
            {
                // Overriding the default behaviour since we don't want the "master" database connection to be open at this stage
                List<string> ret = new List<string>();
                using (var cmd = CreateAndConfigureCommand(conn, connection, "show catalogs;"))
                {
                    using (BeginCommandExecution(cmd))
                    using (var rs = ExecuteReader(cmd))
                    {
                        while (rs.Read())
                        {
                            ret.Add(rs[0].ToString());
                        }
                    }
                }
                return ret;
            }
        }
    }
}
