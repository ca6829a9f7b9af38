/*
 * Groups extension helpers for connection handling. Predicates sort ConnectionType and
 * RelationalConnectionType values into families, with the broader checks composed from the
 * narrower ones. Readers pull a connection string, and optionally command details, out of an Excel
 * workbook or an ODC file; converters turn row data into a DataTable; and a cleaner strips
 * passwords from connection strings. The workbook path opens the file as an Open Packaging package
 * and follows relationships from the package root to the connections part before reading it with
 * an XmlReader, while ODC files are searched as plain text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using TalmeVio.Data.Access;

namespace TalmeVio.Data
{
    public static class DataExtensions
    {
        public static bool IsPowerPivot(this ConnectionType type)
        {
            return type == ConnectionType.PowerPivot || type == ConnectionType.PowerPivotNative;
        }

        public static bool IsPowerBi(this ConnectionType type)
        {
            return type == ConnectionType.PowerBiCloud || type == ConnectionType.PowerBiDesktop || type == ConnectionType.PowerBiCloudXmla || type == ConnectionType.PowerBiReportServer;
        }

        public static bool IsPowerProduct(this ConnectionType type)
        {
            return type.IsPowerPivot() || type.IsPowerBi();
        }

        public static bool IsPivotDefinition(this ConnectionType type)
        {
            return type == ConnectionType.PivotTable || type == ConnectionType.AnalysisServicesPivotDefinition || type == ConnectionType.AnalysisServicesPivotDefinitionWithParameters;
        }

        public static bool HasSeparateConnectionPerObject(this ConnectionType type)
        {
            return type == ConnectionType.AnalysisServicesPivotDefinitionWithParameters;
        }

        public static bool IsAnalysisServicesServer(this ConnectionType type)
        {
            return type == ConnectionType.AnalysisServices || type == ConnectionType.AnalysisServicesCom || type == ConnectionType.AnalysisServicesAzure || type == ConnectionType.AnalysisServicesTabularVertipaq || type == ConnectionType.AnalysisServicesTabularDirectQuery;
        }

        public static bool IsAnalysisServicesLocalCube(this ConnectionType type)
        {
            return type == ConnectionType.AnalysisServicesLocalCube || type == ConnectionType.AnalysisServicesPivotDefinition || type == ConnectionType.AnalysisServicesPivotDefinitionWithParameters;
        }

        /// <summary>
        /// A type counts as Analysis Services if it is a server type, a PowerPivot or Power BI
        /// type, or a local cube type; the pivot-definition types count through the local-cube
        /// check.
        /// </summary>
        public static bool IsAnalysisServices(this ConnectionType type)
        {
            return type.IsAnalysisServicesServer() || type.IsPowerProduct() || type.IsAnalysisServicesLocalCube();
        }

        public static IEnumerable<ConnectionType> AnalysisServicesTypes
        {
            get
            {
                // Filters every defined enum value through IsAnalysisServices each time the
                // property is read.
                return System.Enum.GetValues(typeof(ConnectionType)).Cast<ConnectionType>().Where(IsAnalysisServices);
            }
        }

        public static bool IsSap(this ConnectionType type)
        {
            return type == ConnectionType.SapHana || type == ConnectionType.SapBW;
        }

        public static bool IsEssbase(this ConnectionType type)
        {
            return type == ConnectionType.Essbase || type == ConnectionType.EssbaseRest;
        }

        public static bool IsQlik(this ConnectionType type)
        {
            return type == ConnectionType.QlikSense || type == ConnectionType.QlikSensePersonal;
        }

        public static bool IsLordanor(this ConnectionType type)
        {
            return type == ConnectionType.Lordanor || type == ConnectionType.LordanorTag;
        }

        public static bool IsTalmeVioMultidimensional(this ConnectionType type)
        {
            return type.IsLordanor() || type == ConnectionType.Dorrilia || type == ConnectionType.Britevio;
        }

        public static bool SessionCalcsSupportSets(this ConnectionType type)
        {
            // False only for the Qlik types; every other type supports sets.
            return type.IsQlik() ? false : true;
        }

        public static bool CanHaveInteractiveSignIn(this ConnectionType type)
        {
            return type == ConnectionType.AnalysisServicesAzure || type == ConnectionType.PowerBiCloud || type == ConnectionType.PowerBiCloudXmla || type == ConnectionType.TM1 || type == ConnectionType.TalmeVioDataProxy
               || type == ConnectionType.Lordanor || type == ConnectionType.LordanorTag || type == ConnectionType.QlikSense || type == ConnectionType.Britevio
               || type == ConnectionType.Dorrilia || type == ConnectionType.Ixnelia || type == ConnectionType.Atoti;
        }

        public static bool CanHaveInteractiveSignIn(this RelationalConnectionType type)
        {
            // Spark covers SparkSql and Databricks via IsSpark.
            return type == RelationalConnectionType.Azure || type == RelationalConnectionType.TalmeVioDataProxy || type == RelationalConnectionType.Snowflake || type.IsSpark();
        }

        public static bool IsSpark(this RelationalConnectionType type)
        {
            return type == RelationalConnectionType.SparkSql || type == RelationalConnectionType.Databricks;
        }

        public static bool UseInteractiveSignInForUsernamePassword(this IConnection conn)
        {
            // Both conditions are required, so a connection with OAuth that does not require logon
            // gets neither sign-in path.
            return conn.RequiresLogon && conn.AuthenticationType == AuthenticationTypes.OAuth;
        }

        public static bool UsePromptForUsernamePassword(this IConnection conn)
        {
            // The prompt covers plain username/password and the Pat type; OAuth is handled by the
            // interactive check above.
            return conn.RequiresLogon && (conn.AuthenticationType == AuthenticationTypes.UsernamePassword || conn.AuthenticationType == AuthenticationTypes.Pat);
        }

        public static bool IsDorriliaHost(this Connection conn)
        {
            // A server value that is not an absolute URI, such as a bare host name, returns false
            // without consulting Net.IsDorriliaHost.
            return Uri.TryCreate(conn.Server.Value, UriKind.Absolute, out var uri) && Net.IsDorriliaHost(uri);
        }

        public static string ParseFile(string filePath)
        {
            // Only a .xlsx extension, in any case, is read as a workbook; every other path,
            // including one with no extension, is read as an ODC file.
            if (Path.HasExtension(filePath) && Path.GetExtension(filePath).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
            {
                return ParseXlsxfile(filePath, out var _, out var _, out var _);
            }

            return ParseOdcfile(filePath);
        }

        /// <summary>
        /// Same dispatch, but this overload also returns whether the source is multidimensional,
        /// its connection type text and its command text.
        /// </summary>
        public static string ParseFile(string filePath, out bool isMultidimensional, out string connType, out string cmdText)
        {
            if (Path.HasExtension(filePath) && Path.GetExtension(filePath).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
            {
                return ParseXlsxfile(filePath, out isMultidimensional, out connType, out cmdText);
            }

            return ParseOdcfile(filePath, out isMultidimensional, out connType, out cmdText);
        }

        /// <summary>
        /// If the target URI is rejected with ArgumentException, the lookup is retried with "/"
        /// prefixed to the target, and any second failure propagates.
        /// </summary>
        private static PackagePart GetPart(Package pkg, Uri uri)
        {
            try
            {
                return pkg.GetPart(uri);
            }
            catch (ArgumentException)
            {
                return pkg.GetPart(new Uri("/" + uri.ToString(), UriKind.Relative));
            }
        }

        /// <summary>
        /// Resolves a relationship target that may be relative to the part declaring it, e.g.
        /// target "connections.xml" relative to "/xl/workbook.xml" becomes "/xl/connections.xml".
        /// </summary>
        private static PackagePart GetRelativePart(Package pkg, Uri uri, Uri relativeTo)
        {
            string GetPathDir()
            {
                // Takes everything before the last slash as the directory; a source with no slash
                // yields an empty directory, so the target is tried as "/" plus its own name.
                var lastSlash = relativeTo.OriginalString.LastIndexOf('/');
                if (lastSlash != -1) return relativeTo.OriginalString.Substring(0, lastSlash);
                else return "";
            }

            Uri GetRelativeUrl()
            {
                return new Uri(GetPathDir() + "/" + uri.ToString(), UriKind.Relative);
            }

            // Tries the target as given first and falls back to the directory-relative form only
            // when that lookup fails with either exception.
            try
            {
                return GetPart(pkg, uri);
            }
            catch (ArgumentException)
            {
                return GetPart(pkg, GetRelativeUrl());
            }
            catch (InvalidOperationException)
            {
                return GetPart(pkg, GetRelativeUrl());
            }
        }

        private static string ParseXlsxfile(string filePath, out bool isMultidimensional, out string connType, out string cmdText)
        {
            string conn = null;
            isMultidimensional = false;
            connType = null;
            cmdText = null;

            // Opened read-only with ReadWrite sharing so a workbook still open elsewhere can be
            // read.
            using (Package pkg = Package.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Follows the package-level officeDocument relationship to the main workbook part,
                // then that part's connections relationship; a missing link at either step throws.
                var mainRel = pkg.GetRelationshipsByType("http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument").FirstOrDefault();
                if (mainRel == null) throw new Exception("Could not find officeDocument");

                var conRel = GetPart(pkg, mainRel.TargetUri).GetRelationshipsByType("http://schemas.openxmlformats.org/officeDocument/2006/relationships/connections").FirstOrDefault();
                if (conRel == null) throw new Exception("Could not find connections");

                // The connections target is resolved relative to the workbook part, since the
                // relationship belongs to that part.
                using (var stream = GetRelativePart(pkg, conRel.TargetUri, mainRel.TargetUri).GetStream(FileMode.Open, FileAccess.Read))
                {
                    using (var xr = XmlReader.Create(stream))
                    {
                        xr.MoveToContent();
                        // Only the first connection element is read; its type attribute holds a
                        // number that is mapped to a name.
                        if (xr.ReadToFollowing("connection", "http://schemas.openxmlformats.org/spreadsheetml/2006/main") == false)
                        {
                            throw new Exception("Could not find connection");
                        }

                        while (xr.MoveToNextAttribute())
                        {
                            if (xr.Name == "type")
                            {
                                // int.Parse throws if the attribute is not numeric.
                                int type = int.Parse(xr.Value);
                                connType = XlsxConnectionTypeToString(type);
                            }
                        }

                        // Continues forward to the next dbPr, whose connection and command
                        // attributes give the connection string and command text; other attributes
                        // are ignored.
                        if (xr.ReadToFollowing("dbPr", "http://schemas.openxmlformats.org/spreadsheetml/2006/main") == false)
                        {
                            throw new Exception("Could not find dbPr");
                        }
                        while (xr.MoveToNextAttribute())
                        {
                            switch (xr.Name)
                            {
                                case "connection":
                                    conn = xr.Value;
                                    break;
                                case "command":
                                    cmdText = xr.Value;
                                    break;
                            }
                        }

                        // The source counts as multidimensional when an olapPr element appears
                        // later in the connections part.
                        isMultidimensional = xr.ReadToFollowing("olapPr", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
                    }
                }
            }

            // A dbPr without a connection attribute ends in an exception instead of returning
            // null.
            if (conn == null)
            {
                throw new Exception("Could not find connection string");
            }

            return conn;
        }

        /// <summary>
        /// Maps the numeric connection type codes 1 to 8 to their names; any other code yields an
        /// empty string.
        /// </summary>
        private static string XlsxConnectionTypeToString(int i)
        {
            switch (i)
            {
                case 1: return "ODBC";
                case 2: return "DAO";
                case 3: return "FILE";
                case 4: return "WEB";
                case 5: return "OLEDB";
                case 6: return "TEXT";
                case 7: return "RECORDSET";
                case 8: return "DSP";
            }
            return "";
        }

        public static string ParseOdcfile(string filePath)
        {
            // Only the connection string is read here, so the other ODC elements need not be
            // present.
            return ReadElementContent(File.ReadAllText(filePath), "odc:ConnectionString");
        }

        public static string ParseOdcfile(string filePath, out bool isMultidimensional, out string connType, out string cmdText)
        {
            var text = File.ReadAllText(filePath);
            // The file counts as multidimensional when the CommandType element's text is "Cube",
            // ignoring case; each read below throws if its element or attribute is missing.
            isMultidimensional = string.Equals(ReadElementContent(text, "odc:CommandType"), "Cube", StringComparison.InvariantCultureIgnoreCase);
            connType = ReadAttributeContent(text, "odc:Type");
            cmdText = ReadElementContent(text, "odc:CommandText");
            return ReadElementContent(text, "odc:ConnectionString");
        }

        /// <summary>
        /// Searches the raw text rather than parsing XML. It takes the first "&lt;name" occurrence,
        /// skips to that tag's '&gt;' and returns everything up to the closing tag, so
        /// "&lt;odc:CommandType&gt;Cube&lt;/odc:CommandType&gt;" yields "Cube". Entities in the
        /// content are returned as written, not decoded.
        /// </summary>
        private static string ReadElementContent(string text, string elementName)
        {
            string startElement = "<" + elementName;
            string endElement = "</" + elementName + ">";

            int tagStart = text.IndexOf(startElement);
            int tagEnd = tagStart == -1 ? -1 : text.IndexOf('>', tagStart);
            int elementEnd = tagEnd == -1 ? -1 : text.IndexOf(endElement, tagEnd);

            // A self-closing element has no closing tag and so throws here, just like a missing
            // one.
            if (tagEnd == -1 || elementEnd == -1 || tagEnd > elementEnd)
            {
                throw new Exception("Could not find " + elementName + " element in the file.");
            }

            return text.Substring(tagEnd + 1, elementEnd - tagEnd - 1);
        }

        /// <summary>
        /// Finds the first occurrence of a space, the name and =" and returns the text from there
        /// to the next double quote, so ' odc:Type="OLEDB"' yields "OLEDB".
        /// </summary>
        private static string ReadAttributeContent(string text, string attrName)
        {
            string beginAttr = " " + attrName + "=\"";
            char endAttr = '"';

            int attrStart = text.IndexOf(beginAttr);
            int attrEnd = text.IndexOf(endAttr, attrStart + beginAttr.Length);

            if (attrStart == -1 || attrEnd == -1 || attrStart > attrEnd)
            {
                throw new Exception("Could not find " + attrName + " attribute in the file.");
            }

            return text.Substring(attrStart + beginAttr.Length, attrEnd - attrStart - beginAttr.Length);
        }

        /// <summary>
        /// Fixed and end positions are the positioned link types; IsRegular is defined as the
        /// negation of this check.
        /// </summary>
        public static bool IsPositioned(this ReportDefinition.LinkedMemberType linkType)
        {
            return linkType == ReportDefinition.LinkedMemberType.FixedPosition || linkType == ReportDefinition.LinkedMemberType.EndPosition;
        }

        /// <summary>A calculation linked to members rather than to a position on an axis.</summary>
        public static bool IsRegular(this ReportDefinition.LinkedMemberType linkType)
        {
            return !linkType.IsPositioned();
        }

        /// <summary>
        /// Wraps the single table built by ToDataTable in a new DataSet.
        /// </summary>
        public static DataSet ToDataSet(this List<Dictionary<string, string>> rowset)
        {
            return new DataSet { Tables = { ToDataTable(rowset) } };
        }

        /// <summary>
        /// Columns, all of type string, come from the first row's keys in that row's order. A later
        /// row lacking a key leaves that cell DBNull, and keys that appear only in later rows are
        /// not added. An empty list gives a table with no columns or rows.
        /// </summary>
        public static DataTable ToDataTable(this List<Dictionary<string, string>> rowset)
        {
            var dataTable = new DataTable();

            if (rowset.Count > 0)
            {
                foreach (string key in rowset[0].Keys)
                {
                    dataTable.Columns.Add(key, typeof(string));
                }

                foreach (var row in rowset)
                {
                    var dataRow = dataTable.NewRow();
                    foreach (DataColumn column in dataTable.Columns)
                    {
                        if (row.TryGetValue(column.ColumnName, out var value))
                        {
                            dataRow[column.ColumnName] = value;
                        }
                    }

                    dataTable.Rows.Add(dataRow);
                }
            }

            return dataTable;
        }

        /// <summary>
        /// Column types come from ConstTypes.GetType for each column's data type.
        /// </summary>
        public static DataTable ToDataTable(this Rowset rowset)
        {
            var dataTable = new DataTable();

            foreach (RowsetColumn column in rowset.Columns)
            {
                dataTable.Columns.Add(column.FieldName, ConstTypes.GetType(column.DataType));
            }

            foreach (var data in rowset.Data)
            {
                var dataRow = dataTable.NewRow();
                // Values are assigned by position, so each data array must follow the column
                // order.
                dataRow.ItemArray = data;
                dataTable.Rows.Add(dataRow);
            }

            return dataTable;
        }

        /// <summary>
        /// Drops each password or pwd pair with its leading separator and keeps the following ";", so
        /// "a=1;pwd=x;b=2" becomes "a=1;b=2".
        /// </summary>
        public static string SanitiseConnectionString(this string connStr)
        {
            // Matching ignores case, so "PWD=" and "Password=" are both removed. A pair at the
            // very start has no separator to drop, so "pwd=x;a=1" becomes ";a=1".
            return Regex.Replace(connStr, "(^|;)(password|pwd)=.*?(?=$|;)", "", RegexOptions.IgnoreCase);
        }
    }
}
