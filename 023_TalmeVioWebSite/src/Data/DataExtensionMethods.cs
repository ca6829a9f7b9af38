/*
 * Converts connections and tabular columns to and from delimited strings, and prepares per-session
 * data engines. Serialise writes connection strings and Deserialise parses them back. Both use the
 * same default separator and, when the app setting is on, the same passphrase to encrypt the whole
 * string. Deserialise first tries to return the live connection of an open book named in the
 * string, found through IReportContainer, and otherwise builds a new Connection.
 * GetCurrentDataEngine keeps one engine in session state, created by CreateDataEngine, which sets
 * per-user and shared cube cache folders and hooks up exception logging.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using TalmeVio;
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.Security.Cryptography;
using TalmeVio.Web.Core;
using TalmeVio.Web.Licensing;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Security;
using TabularDefinition = TalmeVio.Data.TabularDefinition;
using ConnectionType = TalmeVio.Data.ConnectionType;

namespace TalmeVio.Web.Site.Data
{
    using Path = System.IO.Path;
    public static class DataExtensionMethods
    {
        /// <summary>
        /// Default field delimiter, the control character with code 2. Deserialise also switches to
        /// it after decryption when the decrypted text contains it.
        /// </summary>
        private static char Seperator = Convert.ToChar(0x2);
        /// <summary>
        /// Serialise and Deserialise both pass this passphrase to StringCipher, so encrypted
        /// strings round-trip only between code using the same value.
        /// </summary>
        private static string ConnPassPhrase = @"CONNECTION_PASSPHRASE_PLACEHOLDER";

        public static Connection Deserialise(this string Properties, IReportContainer Context, List<UserPassword> Passwords)
        {
            return Deserialise(Properties, Context, Passwords, Seperator);
        }

        /// <summary>
        /// Reads the eight-field layout that Serialise writes: Id, Type, Server, Database, Cube,
        /// RequiresPassword as Y or N, SessionID and container GUID. Fields 1 to 5 are read
        /// unconditionally, so the input needs at least six fields; fields 6 and 7 are optional.
        /// </summary>
        public static Connection Deserialise(this string Properties, IReportContainer Context, List<UserPassword> Passwords, char sep)
        {
            // Encrypted strings start with '#', followed either by the cipher text itself or by a
            // JSON array whose first element is the cipher text; the array's second element is not
            // read here.
            if (AppSettings.EncryptConnectionJavascriptSerialisation && Properties.StartsWith("#"))
            {
                string inputProperties;

                if (Properties[1] == '[')
                {
                    var arr = Newtonsoft.Json.Linq.JArray.Parse(Properties.Substring(1));
                    inputProperties = ((Newtonsoft.Json.Linq.JValue)arr[0]).Value.ToString();
                }
                else
                {
                    inputProperties = Properties.Substring(1);
                }

                Properties = StringCipher.Decrypt(inputProperties, ConnPassPhrase);

                // Decrypted text that contains the default separator is split on it, even when the
                // caller passed another separator.
                if (sep != Seperator && Properties.IndexOf(Seperator) > -1)
                {
                    sep = Seperator;
                }
            }

            string[] items = Properties.Split(sep);

            // When field 7 is a GUID of an open workbook or analytics book, that book's own
            // connection at index field 0 is returned. For example, fields '2' … <open workbook
            // GUID> return that workbook's Connections[2].
            if (items.Length > 7)
            {
                if (Guid.TryParse(items[7], out Guid wbGuid))
                {
                    if (Context.OpenWorkbooks.TryGetValue(wbGuid, out MvcWorkbook wb))
                    {
                        return wb.Book.Connections[int.Parse(items[0])];
                    }
                    else if (Context.OpenAnalyticsbooks.TryGetValue(wbGuid, out AnalyticsMvcBook abBook))
                    {
                        return abBook.Book.Connections[int.Parse(items[0])];
                    }
                }
            }
            // Reached when there is no GUID field, it does not parse, or no open book has that
            // GUID; the connection is then rebuilt from the text fields.
            Connection conn = new Connection();
            // An empty Id field leaves the Connection's default Id unchanged.
            if (!string.IsNullOrEmpty(items[0]))
            {
                conn.Id = Convert.ToInt32(items[0]);
            }

            conn.Type = Enum.ParseEnum<ConnectionType>(items[1]);
            conn.Server = new StringVariable(items[2]);
            conn.Database = new StringVariable(items[3]);
            conn.Cube = new StringVariable(items[4]);
            conn.RequiresPassword = new BoolVariable(items[5] == "Y");
            if (items.Length > 6 && !string.IsNullOrEmpty(items[6]))
            {
                conn.SessionID = items[6];
            }

            // Stored credentials from the caller's list are applied only when the password field
            // was 'Y'.
            if (conn.RequiresPassword.Value)
            {
                UserPassword.SetupStoredPassword(Passwords, conn);
            }

            return conn;
        }

        public static string Serialise(this Connection conn)
        {
            return Serialise(conn, Seperator);
        }

        /// <summary>
        /// Writes the fields in the order Deserialise reads them. A null SessionID or a missing
        /// container GUID property becomes an empty field, so there are still eight fields, and
        /// Deserialise then rebuilds the connection instead of looking it up.
        /// </summary>
        public static string Serialise(this Connection conn, char sep)
        {
            conn.Properties.TryGetValue("XL3_CONTAINER_GUID", out string uid);
            string s = conn.Id + sep.ToString()
                + conn.Type + sep.ToString()
                + conn.Server.Value + sep.ToString()
                + conn.Database.Value + sep.ToString()
                + conn.Cube.Value + sep.ToString()
                + (conn.RequiresPassword.Value ? "Y" : "N") + sep.ToString()
                + conn.SessionID + sep.ToString()
                + uid;

            if (AppSettings.EncryptConnectionJavascriptSerialisation)
            {
                // The encrypted form is '#[' + cipher + ',' + hash code + ']', the array shape
                // that Deserialise parses with JArray.
                s = "#[" + StringCipher.Encrypt(s, ConnPassPhrase).EscapeString(true) + "," +
                    conn.GetHashCode() + "]";
            }

            return s;
        }

        /// <summary>
        /// Marks the connection as a web repository connection by setting its type, server URL and
        /// path properties, overwriting any existing values under those keys.
        /// </summary>
        public static void SetupFromPublishedFile(this Connection conn, string appurl, string path)
        {
            conn.Properties["XL3_CONNECTION_TYPE"] = "webrepository";
            conn.Properties["XL3_WEB_CONNECTION_SERVER"] = appurl;
            conn.Properties["XL3_WEB_CONNECTION_PATH"] = path;
        }

        public static string Serialise(this TabularDefinition.Column column)
        {
            return Serialise(column, Seperator);
        }

        /// <summary>
        /// Writes a type code followed by the column's names: TC for a table column, LC for a level
        /// column (table, hierarchy, level), M for a measure, HC for a hierarchy column. For
        /// example, measure Sales in table Fact gives M, Fact, Sales joined by the separator. Other
        /// column types throw NotSupportedException.
        /// </summary>
        public static string Serialise(this TabularDefinition.Column column, char sep)
        {
            if (column is TabularDefinition.TableColumn)
            {
                var tc = (TabularDefinition.TableColumn)column;
                return "TC" + sep.ToString() + tc.TableName + sep.ToString() + tc.ColumnName;
            }
            else if (column is TabularDefinition.LevelColumn level)
            {
                return "LC" + sep.ToString() + level.TableName + sep.ToString() + level.HierarchyName + sep.ToString() + level.LevelName;
            }
            else if (column is TabularDefinition.Measure measure)
            {
                return "M" + sep.ToString() + measure.TableName + sep.ToString() + measure.ColumnName;
            }
            else if (column is TabularDefinition.HierarchyColumn hierarchy)
            {
                return "HC" + sep.ToString() + hierarchy.TableName + sep.ToString() + hierarchy.HierarchyName;
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Physical path of the cache folder shared by all users, resolved through the current
        /// HttpContext on each access.
        /// </summary>
        public static string SharedPivotViewCache => HttpContext.Current.Server.MapPath("~/temp/PivotViewCache");

        /// <summary>
        /// The engine is kept in session under 'DataEngine' and created on first use. The culture
        /// only affects that first creation; later calls in the same session reuse the engine as it
        /// was built.
        /// </summary>
        public static DataEngine GetCurrentDataEngine(this HttpSessionState session, CultureInfo currentCulture)
        {
            var engine = (DataEngine)session["DataEngine"];
            if (engine == null)
            {
                engine = CreateDataEngine(currentCulture);
                session["DataEngine"] = engine;
            }

            return engine;
        }

        private static DataEngine CreateDataEngine(CultureInfo currentCulture)
        {
            return CreateDataEngine(currentCulture, LicenseCheck.CanConnectToCubes, true);
        }

        public static DataEngine CreateDataEngine(CultureInfo currentCulture, bool canConnectToCubes, bool canConnectToTables)
        {
            DataEngine engine = Core.Data.CreateDataEngine(currentCulture, canConnectToCubes, canConnectToTables);

            var identity = HttpContext.Current.User.Identity;
            // Each user gets a private cache folder named after the authenticated identity, or
            // after the session ID for anonymous users.
            var userPath = identity.IsAuthenticated ? identity.Name : $"anonymous_{HttpContext.Current.Session.SessionID}";
            // Characters invalid in paths become underscores, e.g. 'a<b' becomes 'a_b'.
            userPath = string.Join("_", userPath.Split(Path.GetInvalidPathChars()));
            var userPivotViewCache = HttpContext.Current.Server.MapPath("~/temp/" + userPath + "/PivotViewCache");

            // The chained assignment gives both cube connection types the same settings instance,
            // so a change to one is seen by the other.
            engine.Settings[TalmeVio.Data.ConnectionType.Cube] = engine.Settings[TalmeVio.Data.ConnectionType.AnalysisServicesLocalCube] = new CubeBuilderSettings
            {
                Path = userPivotViewCache,
                SharedCachePath = SharedPivotViewCache,
                TextDriver = AppSettings.TextDriver,
                CheckTextDriverIsRegistered = AppSettings.CheckTextDriverIsRegistered,
            };

            engine.ConnectionCalculationException += DataEngine_ConnectionCalculationException;

            return engine;
        }

        private static void DataEngine_ConnectionCalculationException(object sender, EventArgs<(Connection Conn, Exception Ex)> e)
        {
            // Only the exception is logged; the connection in the event data is not used and
            // nothing is rethrown.
            new LoggedException(e.Data.Ex).LogException();
        }
    }
}
