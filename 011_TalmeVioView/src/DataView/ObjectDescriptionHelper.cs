using System;
using System.Data.Odbc;
using System.Data.OleDb;
using TalmeVio.Data;
using TalmeVio.Extensions;
using IConnection = TalmeVio.Data.IConnection;
using TalmeVio.Model;
using TalmeVio.Resources;

namespace TalmeVio.View.DataView
{
    /// <summary>
    /// Helper functions for generating descriptions
    /// </summary>
    public static class ObjectDescriptionHelper
    {
        /// <summary>
        /// Get the Caption for this query table including the Server and database caption
        /// </summary>
        /// <param name="qry">The query</param>
        /// <returns></returns>
        public static string GetConnectionCaption(ITableQuery qry)
        {
            return GetConnectionCaption(qry, false);
        }

        /// <summary>
        /// Get the Caption for this query table including the Server and database caption
        /// </summary>
        /// <param name="qry">The query</param>
        /// <param name="includeConnectionID">Whether to prefix the caption with the connection id. Only valid for connections</param>
        /// <returns></returns>
        public static string GetConnectionCaption(ITableQuery qry, bool includeConnectionID, bool includeCubeName = true)
        {
            // The multidimensional connection takes priority over the relational one when both are
            // set; range tables only reach the Excel text when neither connection is set.
            if (qry.Connection != null)
            {
                return GetConnectionCaption(qry.Connection, includeConnectionID, includeCubeName);
            }
            else if (qry.RelationalConnection != null)
            {
                return GetConnectionCaption(qry.RelationalConnection, includeConnectionID);
            }
            else if (qry is RangeTable)
            {
                return TextResources.GetString("Excel");
            }
            // The literal "Unknown" is not passed through the text resources, unlike the server
            // fallback for relational connections.
            return "Unknown";
        }

        public static string GetConnectionCaption(IConnection conn)
        {
            return GetConnectionCaption(conn, false);
        }

        public static string GetConnectionCaption(IConnection conn, bool includeConnectionID)
        {
            // Dispatch is by runtime type because overload resolution on the static IConnection
            // type would otherwise loop back to this method.
            if (conn is Connection)
            {
                return GetConnectionCaption((Connection)conn, includeConnectionID);
            }
            else if (conn is RelationalConnection)
            {
                return GetConnectionCaption((RelationalConnection)conn, includeConnectionID);
            }
            return "Unknown";
        }

        public static string GetConnectionCaptionReversed(IConnection conn, bool includeConnectionID)
        {
            if (conn is Connection)
            {
                return GetConnectionCaptionReversed((Connection)conn, includeConnectionID);
            }
            else if (conn is RelationalConnection)
            {
                return GetConnectionCaptionReversed((RelationalConnection)conn, includeConnectionID);
            }
            return "Unknown";
        }

        /// <summary>
        /// Create a Caption from the connection
        /// </summary>
        /// <param name="conn">The connection</param>
        /// <returns></returns>
        public static string GetConnectionCaption(Connection conn)
        {
            return GetConnectionCaption(conn, false);
        }

        /// <summary>
        /// Create a Caption from the connection, optionally including the id of the connection
        /// </summary>
        /// <param name="conn">The connection</param>
        /// <param name="includeConnectionID">Whether to prefix the caption with the connection id</param>
        /// <returns></returns>
        public static string GetConnectionCaption(Connection conn, bool includeConnectionID, bool includeCubeName = true)
        {
            // Order is server, then database, then cube, joined by " -> ", e.g. "3 - srv -> db ->
            // cube (sb)" with the id shown. Database and cube segments are skipped when their
            // value is null, so a caption may be just the server.
            string r = GetIdPrefix(conn.Id, includeConnectionID) + GetServerDescription(conn);
            if (conn.Database.Value != null)
            {
                r += " -> " + GetDatabaseDescription(conn);
            }
            if (includeCubeName && conn.Cube.Value != null)
            {
                r += " -> " + GetCubeDescription(conn);
            }
            return r;
        }

        public static string GetConnectionCaptionReversed(Connection conn, bool includeConnectionID, bool includeCubeName = true, string viewCaption = null)
        {
            // Reverse ordering puts the most specific part first: optional view caption in
            // brackets, then cube, database and server joined by " <- ". The bracketed view
            // caption is followed directly by the next part with no separator.
            string r = GetIdPrefix(conn.Id, includeConnectionID);
            if (!viewCaption.IsNullOrEmpty())
            {
                r += $"[{viewCaption}]";
            }
            if (includeCubeName && conn.Cube.Value != null)
            {
                r += GetCubeDescription(conn) + " <- ";
            }
            if (conn.Database.Value != null)
            {
                r += GetDatabaseDescription(conn) + " <- ";
            }
            // The server part is always appended last, so the caption never ends with a dangling "
            // <- ".
            r += GetServerDescription(conn);
            return r;
        }

        /// <summary>
        /// Create a Caption from the connection
        /// </summary>
        /// <param name="conn">The connection</param>
        /// <returns></returns>
        public static string GetConnectionCaption(RelationalConnection conn)
        {
            return GetConnectionCaption(conn, false);
        }

        /// <summary>
        /// Create a Caption from the connection, optionally including the Id of the connection
        /// </summary>
        /// <param name="conn">The connection</param>
        /// <param name="includeConnectionID">Whether to prefix the caption with the connection id</param>
        /// <returns></returns>
        public static string GetConnectionCaption(RelationalConnection conn, bool includeConnectionID)
        {
            // Relational captions always include the database segment, even when the database
            // description is null or empty, unlike the multidimensional form.
            return GetIdPrefix(conn.Id, includeConnectionID) + GetServerDescription(conn) + " -> " + GetDatabaseDescription(conn);
        }

        public static string GetConnectionCaptionReversed(RelationalConnection conn, bool includeConnectionID)
        {
            return GetIdPrefix(conn.Id, includeConnectionID) + GetDatabaseDescription(conn) + " <- " + GetServerDescription(conn);
        }

        private static string GetIdPrefix(int Id, bool show)
        {
            if
                (show == false)
            {
                // Returning null is harmless because string concatenation treats null as empty, so
                // callers can always prepend the result.
                return null;
            }
            else
            {
                // Invariant culture keeps the id free of culture-specific digit formatting, e.g.
                // id 12 gives "12 - " as the caption prefix.
                return Id.ToString(System.Globalization.CultureInfo.InvariantCulture) + " - ";
            }
        }

        /// <summary>
        /// Get the server name taking into account Server Captions
        /// </summary>
        /// <param name="conn">The connection</param>
        /// <returns></returns>
        public static string GetServerDescription(Connection conn)
        {
            string ServerCaption;

            // First, try and get the server caption explicitly from property bag
            if (conn.Properties.TryGetValue("XL3_SERVER_CAPTION", out ServerCaption))
            {
                return ServerCaption;
            }

            // Try to get the IMS Auth Server.
            if (conn.ResolverType == ResolverTypes.Ims && conn.Properties.TryGetValue("XL3_IMS_AUTHSERVER", out ServerCaption))
            {
                return ServerCaption;
            }

            // Otherwise just use the old default path
            return conn.Server.Value;
        }

        /// <summary>
        /// Get the database name taking into account database Captions
        /// </summary>
        /// <param name="conn">The connection</param>
        /// <returns></returns>
        public static string GetDatabaseDescription(Connection conn)
        {
            string DatabaseCaption;

            // First, try and get the database caption explicitly from property bag
            if (conn.Properties.TryGetValue("XL3_DATABASE_CAPTION", out DatabaseCaption))
            {
                return DatabaseCaption;
            }

            // Try to get the IMS Customer.
            if (conn.ResolverType == ResolverTypes.Ims && conn.Properties.TryGetValue("XL3_IMS_CUSTOMER", out DatabaseCaption))
            {
                return DatabaseCaption;
            }

            // Otherwise just use the old default path
            return conn.Database.Value;
        }

        public static string GetCubeDescription(Connection conn)
        {
            string CubeCaption;
            // The cube caption replaces the cube name when present; the sandbox suffix is added in
            // either case.
            if (!conn.Properties.TryGetValue("XL3_CUBE_CAPTION", out CubeCaption))
            {
                CubeCaption = conn.Cube.Value;
            }

            // If applicable, add sandbox name
            string SandBox;
            if (conn.Properties.TryGetValue("XL3_SANDBOX", out SandBox))
            {
                // A sandbox adds a parenthesised suffix, e.g. cube "Sales" with sandbox "Draft"
                // gives "Sales (Draft)".
                CubeCaption += " (" + SandBox + ")";
            }

            return CubeCaption;
        }

        /// <summary>
        /// Get the server name taking into account Server Captions
        /// </summary>
        /// <param name="conn">The connection</param>
        /// <returns></returns>
        public static string GetServerDescription(RelationalConnection conn)
        {
            string serverCaption;

            // First, try and get the server caption explicitly from property bag
            if (conn.Properties.TryGetValue("XL3_SERVER_CAPTION", out serverCaption))
                return serverCaption;

            // Excel and joined-table sources are checked before parsing the connection string, so
            // a configured server caption is the only thing that overrides their fixed resource
            // text.
            if (conn.Type == RelationalConnectionType.Excel)
                return TextResources.GetString("queryTableConnExcel");

            if (conn.Type == RelationalConnectionType.JoinedTable)
                return TextResources.GetString("queryTableConnJoinedTable");

            string server;
            // Null-conditional check: a null ConnectionString yields null, and null != false is
            // true, so both a missing connection string and an empty value fall to the "Unknown"
            // resource instead of reaching the builders, which would otherwise parse nothing.
            if (conn.ConnectionString?.Value.IsNullOrEmpty() != false)
                server = TextResources.GetString("Unknown");
            else if (conn.IsOleDB)
            {
                OleDbConnectionStringBuilder builder = new OleDbConnectionStringBuilder(conn.ConnectionString.Value);
                server = builder.DataSource;
            }
            else
            {
                OdbcConnectionStringBuilder builder = new OdbcConnectionStringBuilder(conn.ConnectionString.Value);
                server = builder.Dsn;
            }

            // Otherwise just use the old default path
            return string.IsNullOrEmpty(server) ? conn.Server : server;
        }

        /// <summary>
        /// Get the database name taking into account database Captions
        /// </summary>
        /// <param name="conn">The connection</param>
        /// <returns></returns>
        public static string GetDatabaseDescription(RelationalConnection conn)
        {
            string databaseCaption;

            // First, try and get the database caption explicitly from property bag
            if (conn.Properties.TryGetValue("XL3_DATABASE_CAPTION", out databaseCaption))
                return databaseCaption;

            return conn.Database;
        }

        public static string GetQueryCaption(ITableQuery qry)
        {
            return GetQueryCaption(qry, false);
        }

        public static string GetQueryCaption(ITableQuery qry, bool includeConnectionID)
        {
            string title = GetConnectionCaption(qry, includeConnectionID);
            // Range tables are suffixed with the range name, or with its address when the name is
            // null or empty, while every other query type is prefixed with its runtime type name.
            if (qry is RangeTable)
            {
                Range r = ((RangeTable)qry).Range;
                title += " - " + (r.Name.IsNullOrEmpty() ? r.GetAddress(true, true, true) : r.Name);
            }
            else
            {
                // GetType().Name gives the concrete class name, so subclasses of a query show
                // their own name rather than the interface.
                title = qry.GetType().Name + " - " + title;
            }
            return title;
        }

        /// <summary>
        /// Get the Description of the server of the data view, depending on whether connection or relationalConnection
        /// </summary>
        /// <param name="conn">The connection</param>
        /// <returns></returns>
        public static string GetServerDescription(IConnection conn)
        {
            Connection asConnection = conn as Connection;
            if (asConnection != null)
            {
                return GetServerDescription(asConnection);
            }
            RelationalConnection asReln = conn as RelationalConnection;
            if (asReln != null)
            {
                return GetServerDescription(asReln);
            }
            // Connections of any other IConnection type use their plain Server value without
            // caption lookup.
            return conn.Server;
        }

        /// <summary>
        /// Get the Description of the database in the server, depending on whether connection or relationalConnection
        /// </summary>
        /// <param name="conn">The connection</param>
        /// <returns></returns>
        public static string GetDatabaseDescription(IConnection conn)
        {
            Connection asConnection = conn as Connection;
            if (asConnection != null)
                return GetDatabaseDescription(asConnection);

            RelationalConnection asReln = conn as RelationalConnection;
            if (asReln != null)
                return GetDatabaseDescription(asReln);

            return conn.Database;
        }
    }
}
