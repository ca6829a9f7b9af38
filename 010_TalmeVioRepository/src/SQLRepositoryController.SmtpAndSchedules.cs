/*
 * Reads and writes report view history, workbook comments, preview images, home reports, report
 * events, SMTP servers, send-to schedules and report schedules, each by running a named stored
 * procedure. Parameters travel as two-column object arrays of name/value pairs, and nearly every
 * call passes the current user's ID as nWhoAmI first. The procedure calls funnel into the
 * four-argument ExecuteProcedure, which may revert to the process identity before handing off to
 * QueryTable. ExecuteProcedureWithRole adds a leading nRoles table in role-based mode and
 * schema-qualifies the name first. Comments and schedules are built in layers: each top-level row
 * is mapped, then more procedures run per row to fill its parameters, reports, roles and
 * recipients.
 */
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using TalmeVio.Controller;
using TalmeVio.Model;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Model.Scheduling;
using static TalmeVio.Model.Workbook;
using TalmeVio.Model.WorkbookComments;
using TalmeVio.Security.Cryptography;
using static System.Net.WebRequestMethods;

namespace TalmeVio.Repository
{
    public partial class SQLRepositoryController : RepositoryController
    {
        public override DataTable GetUserReportViewHistory(DateTime startDate, DateTime endDate, string dateFormat)
        {

            string procName = "rep_GetUserReportViewHistory";
            // DateTime.MinValue marks an open end of the range and is sent as null. The (object)
            // cast lets the conditional's two branches share one type.
            var parameters = new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "dtFrom", startDate == DateTime.MinValue ? null : (object)startDate }, { "dtTo", endDate == DateTime.MinValue ? null : (object)endDate }, { "dateformat", dateFormat } };
            DataTable results = ExecuteProcedureWithRole(procName, parameters);
            return results;
        }

        public override DataTable GetRepositoryTree()
        {
            return ExecuteProcedureWithRole("rep_GetRepositoryTree", new object[,] { { "nWhoAmI", _userIdentity.UserID } });
        }

        public override string DownloadXmlFile(string path)
        {
            // The prefix test ignores case, and Remove(0, 5) drops exactly the five characters of
            // "repo:", so "REPO:/Sales/Q1" becomes "/Sales/Q1".
            if (path.ToLower().StartsWith("repo:"))
            {
                path = path.Remove(0, 5);
            }

            // The result is keyed by entry name, with the bytes of that entry as each value.
            var result = DownloadReport(path);
            // A single entry is decoded as UTF-8 whatever its name. With several entries only
            // workbook.xl3xml is used, and with none of them an empty string is returned.
            if (result.Count==1) {
                return Encoding.UTF8.GetString(result.First().Value);
            } 
            else if (result.ContainsKey("workbook.xl3xml"))
            { 
                return Encoding.UTF8.GetString(result["workbook.xl3xml"]);
            }
            else
            {
                return "";
            }
        }

        public override List<WorkbookComment> GetWorkbookComments(string path, string sheetName, Tuple<string, object>[] parameters)
        {
            List<WorkbookComment> result = new List<WorkbookComment>();

            // A null path returns the empty list without touching the database.
            if (path == null)
            {
                return result;
            }

            // ParseReportID gives null when the path resolves to no report, and then the empty
            // list comes back. The parameter table is built either way.
            DataRow parsed = ParseReportID(path);
            DataTable commentParam = CreateCommentParameters(parameters);
            if (parsed != null)
            {
                // The caller's cell parameters go in as the "parameters" table, in the same
                // three-column shape that AddWorkbookComment stores.
                DataTable comments =  ExecuteProcedureWithRole("ap_XL3_GetReportComments", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "nReportID", (int)parsed["nReportID"] }, { "cSheetName", sheetName }, { "parameters", commentParam } });
                PopuplateComments(comments.Rows, result);
            }

            return result;
        }

        /// <summary>
        /// Maps each comment row, then runs one more procedure per comment to load its parameters.
        /// A result of N comments costs N+1 database calls in all.
        /// </summary>
        private void PopuplateComments(DataRowCollection comments, List<WorkbookComment> result)
        {
			foreach (DataRow comment in comments)
			{
				WorkbookComment wkcomment = new WorkbookComment();
				wkcomment.ID = (int)comment["nCommentID"];
				// Only the exact string "Y" counts as read; DBNull and any other value count as
				// unread.
				wkcomment.Read = comment["cRead"].ToString() == "Y";
				wkcomment.Sheet = comment["cSheetName"].ToString();
				wkcomment.When = (DateTime)comment["dtCreated"];
				wkcomment.Who = comment["cWho"].ToString();
				wkcomment.Text = comment["cComment"].ToString();
				// The is-check skips DBNull or any non-binary value, so WhoImage stays unset when
				// the author has no image.
				if (comment["smallImage"] is byte[])
				{
					wkcomment.WhoImage = comment["smallImage"] as byte[];
				}

				// This call goes through the plain overload, so no roles are added and the name is
				// not schema-qualified.
				DataTable paramData = ExecuteProcedure(_connectionString, "ap_XL3_GetReportCommentParameters", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "nCommentID", wkcomment.ID } });
				var parameters = new List<Tuple<string, object>>();
				foreach (DataRow row in paramData.Rows)
				{
					string address = row["cAddress"].ToString();
					string dtype = row["cDataType"].ToString();
					string value = row["cValue"].ToString();
					object realValue = value;

					// The type names compared here are the Type.Name strings that
					// CreateCommentParameters stores. For example, 42 is stored as ("Int32", "42")
					// and parsed back to the int 42. Names not listed stay as strings. Parsing and
					// ToString both use the current culture.
					if (dtype == typeof(string).Name)
						realValue = value;
					else if (dtype == typeof(int).Name)
						realValue = int.Parse(value);
					else if (dtype == typeof(double).Name)
						realValue = double.Parse(value);
					else if (dtype == typeof(DateTime).Name)
						realValue = DateTime.Parse(value);

					parameters.Add(new Tuple<string, object>(address, realValue));
				}

				// When a comment has no parameters, Parameters keeps its default rather than
				// becoming an empty array.
				if (parameters.Count > 0)
				{
					wkcomment.Parameters = parameters.ToArray();
				}

				result.Add(wkcomment);
			}
		}

		/// <summary>
		/// Nothing is written, and no error is raised, when the path resolves to no report.
		/// </summary>
		public override void AddWorkbookComment(string path, string sheetName, Tuple<string, object>[] parameters, string text)
        {
            DataRow parsed = ParseReportID(path);
            if (parsed != null)
            {
                DataTable commentParam = CreateCommentParameters(parameters);

                ExecuteProcedure(_connectionString, "ap_XL3_AddReportComment", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "nReportID", (int)parsed["nReportID"] }, { "cSheetName", sheetName }, { "cComment", text }, { "parameters", commentParam } });
            }
        }

        /// <summary>
        /// Flattens each (address, value) pair into strings: the address, the runtime type name of
        /// the value, and the value's ToString. A null array yields an empty table that still has
        /// the three columns. Each Item2 must be non-null, because its type is read.
        /// </summary>
        private DataTable CreateCommentParameters(Tuple<string, object>[] parameters)
        {
            DataTable result = new DataTable();

            result.Columns.Add("cAddress", typeof(string));
            result.Columns.Add("cDataType", typeof(string));
            result.Columns.Add("cValue", typeof(string));

            if (parameters != null)
            {
                foreach (var pair in parameters)
                {
                    DataRow row = result.NewRow();
                    row["cAddress"] = pair.Item1;
                    row["cDataType"] = pair.Item2.GetType().Name;
                    row["cValue"] = pair.Item2.ToString();
                    result.Rows.Add(row);
                }
            }

            return result;
        }

        /// <summary>
        /// Reuses the list-based mapper and returns the first comment, or null when the ID matches
        /// no row.
        /// </summary>
        public override WorkbookComment GetComment(int id)
        {
            List<WorkbookComment> result = new List<WorkbookComment>();

            DataTable comments = ExecuteProcedure(_connectionString, "ap_XL3_GetComment", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "nCommentID", id } });
            PopuplateComments(comments.Rows, result);

            return result.FirstOrDefault();
        }

        public override void UploadPreviewImage(string path, byte[] bytes)
        {
            DataRow parsed = ParseReportID(path);
            if (parsed != null)
            {
                ExecuteProcedure(_connectionString, "ap_XL3_AddPreviewImage", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "nReportID", (int)parsed["nReportID"] }, {"preview", bytes} });
            }
        }

        public override bool HandlesRecentReports
        {
            get { return true; }
        }

        public override List<RepositoryFile> GetHomeReports(string activeView)
        {
            List<RepositoryFile> result = new List<RepositoryFile>();

            DataTable homeReports = ExecuteProcedureWithRole("ap_XL3_GetHomeReports", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "activeView", activeView } });
            foreach (DataRow row in homeReports.Rows)
            {
                string strType = GetString(row["cReportType"]);
                // Only "absql" maps to SQLAnalyticsbook. Any other value, including null or empty,
                // is treated as an ordinary Analyticsbook.
                FileFormats formatType = strType == "absql" ? FileFormats.SQLAnalyticsbook : FileFormats.Analyticsbook;
                RepositoryFile newFile = CreateRepoFile(row, formatType);
                result.Add(newFile);
            }

            return result;
        }

        public override void LogReportEvent(string path, DateTime dtStartTime, DateTime dtEndTime, string strEventType, string strActiveSheet, string fileType)
        {
            if (String.IsNullOrEmpty(path))
            {
                return;
            }

            // Splits the path into a report ID string and a revision number. Only IDs that parse
            // as a GUID are logged, so other paths are skipped without error.
            GetReportIDwithRevision(path, out string strReportID, out int nRevision);
            Guid guid;

            if (Guid.TryParse(strReportID, out guid))
            {
                ExecuteProcedure(_connectionString, "ap_XL3_LogReportEvent", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "reportid", guid }, { "nRevision", nRevision }, { "dtStartTime", dtStartTime }, { "dtEndTime", dtEndTime }, { "cEvent", strEventType }, { "cActiveSheet", strActiveSheet }, { "cFileType", fileType } });
            }
        }

        /// <summary>
        /// In role-based mode, or when alwaysIncludeRole is set, an nRoles table is put in front of
        /// the given parameters. It is built from manualRoles when these are supplied, and from the
        /// user's own roles otherwise. Names that start with "[" are used as given; others become
        /// Schema.[name]. For example, with Schema "dbo", rep_GetRepositoryTree is called as
        /// dbo.[rep_GetRepositoryTree].
        /// </summary>
        protected internal DataTable ExecuteProcedureWithRole(string procName, object[,] parameters, string tablename = null, bool alwaysIncludeRole = false, List<int> manualRoles = null)
        {
            if (this.SqlRepositoryMode == SqlMode.RoleBased || alwaysIncludeRole)
            {
                // The new array has one extra row, and each existing pair is copied one row down.
                // Two parameters therefore become three rows, with row 0 left free for nRoles.
                var parametersWithRoles = new object[parameters.GetLength(0) + 1, 2];
                for (int i = 0; i < parameters.GetLength(0); i++)
                {
                    for (int j = 0; j < parameters.GetLength(1); j++)
                    {
                        parametersWithRoles[i + 1, j] = parameters[i, j];
                    }
                }

                parametersWithRoles[0, 0] = "nRoles";
                if (manualRoles != null)
                {
                    parametersWithRoles[0, 1] = this.CreateParameterTable(manualRoles);
                }
                else
                {
                    parametersWithRoles[0, 1] = this.CreateParameterTable(this._userIdentity.Roles);
                }

                parameters = parametersWithRoles;
            }

            return this.ExecuteProcedure(this._connectionString, (procName.StartsWith("[") ? procName : Schema + ".[" + procName + "]"), parameters, tablename);
        }

        /// <summary>
        /// This overload uses the instance connection string and passes parameters through as
        /// given: no roles and no schema prefix.
        /// </summary>
        internal DataTable ExecuteProcedure(string procName, object[,] parameters)
        {
            return ExecuteProcedure(_connectionString, procName, parameters);
        }

        private DataTable ExecuteProcedure(string connstr, string procName, object[,] parameters)
        {
            return ExecuteProcedure(connstr, procName, parameters, null);
        }

        /// <summary>
        /// Follows the same identity handling as the DataTable overload below but returns an int
        /// result from QueryTable.
        /// </summary>
        private int ExecuteProcedureWithResult(string connstr, string procName, object[,] parameters)
        {
            int result;
            // Impersonate(IntPtr.Zero) reverts to the process identity while the using block is
            // open, so the query runs as the service account rather than as an impersonated
            // caller. Disposing the context restores the caller's identity.
            if (_useAppPoolIdentity)
            {
                using (WindowsIdentity.Impersonate(IntPtr.Zero))
                {
                    result = QueryTable.ExecuteProcedureWithResult(connstr, procName, parameters, ConfigureConn);
                }
            }
            else
            {
                return QueryTable.ExecuteProcedureWithResult(connstr, procName, parameters, ConfigureConn);
            }

            return result;
        }

        /// <summary>
        /// Handed to QueryTable as a callback so that ConnectionController can apply its
        /// managed-identity settings to the connection.
        /// </summary>
        private static void ConfigureConn(DbConnection conn)
        {
            ConnectionController.ConfigureConnectionForManagedIdentity(conn);
        }

        /// <summary>
        /// All DataTable-returning procedure calls in this class arrive here. tableName is passed
        /// through to QueryTable unchanged.
        /// </summary>
        private DataTable ExecuteProcedure(string connstr, string procName, object[,] parameters, string tableName)
        {
            DataTable result;
            if (_useAppPoolIdentity)
            {
                using (WindowsIdentity.Impersonate(IntPtr.Zero))
                {
                    result = QueryTable.ExecuteProcedure(connstr, procName, parameters, tableName, ConfigureConn );
                }
            }
            else
            {
                return QueryTable.ExecuteProcedure(connstr, procName, parameters, tableName, ConfigureConn);
            }

            return result;
        }

        /// <summary>
        /// Runs raw SQL text rather than a stored procedure, with the same identity switch and
        /// connection callback.
        /// </summary>
        private DataTable RunSql(string connstr, string strSQL, object[,] parameters)
        {
            DataTable result;
            if (_useAppPoolIdentity)
            {
                using (WindowsIdentity.Impersonate(IntPtr.Zero))
                {
                    result = QueryTable.ExecuteSql(connstr, strSQL, parameters, ConfigureConn);
                }
            }
            else
            {
                return QueryTable.ExecuteSql(connstr, strSQL, parameters, ConfigureConn);
            }

            return result;
        }

        public override DistributionListCollection GetDistributionLists(Guid scheduleID)
        {
            DistributionListCollection result = new DistributionListCollection();
            // The lists come from the user's ID alone.
            DataTable distData = ExecuteProcedure(_connectionString, "ap_XL3_GetDistributionLists", new object[,] { { "nWhoAmI", _userIdentity.UserID } });

            foreach (DataRow row in distData.Rows)
            {
                DistributionList newList = PopulateDistributionList(row);
                result.Add(newList);
            }

            return result;
        }

        public override SmtpServerCollection GetSmtpServers()
        {
            SmtpServerCollection result = new SmtpServerCollection();
            DataTable smtpServersData = ExecuteProcedure(_connectionString, "ap_XL3_GetSmtpServers", new object[,] { { "nWhoAmI", _userIdentity.UserID } });

            foreach (DataRow row in smtpServersData.Rows)
            {
                SmtpServer newSmtpServer = PopulateSmtpServer(row);
                result.Add(newSmtpServer);
            }

            return result;
        }

        /// <summary>
        /// The password is decrypted on read. UseSSL is true only for "Y". The port is narrowed to
        /// ushort. FromAddress = { Email = ... } sets Email on the FromAddress object that
        /// SmtpServer already holds, so that object must exist after construction. The MailAddress
        /// constructor throws when the stored address is empty or malformed.
        /// </summary>
        private static SmtpServer PopulateSmtpServer(DataRow row)
        {
            SmtpServer result = new SmtpServer
            {
                Server = GetString(row["cServer"].ToString()),
                AccountName = GetString(row["cAccountName"]),
                Guid = (Guid)row["uniqueid"],
                FromAddress = { Email = new MailAddress(GetString(row["cFromAddress"]), GetString(row["cFromDisplayName"])) },
                Password = Decrypt(GetString(row["cPassword"])),
                UseSSL = GetString(row["cUseSSl"]) == "Y",
                ConnectionTimeout = GetInt(row["nConnectionTimeout"]),
                Port = (ushort)GetInt(row["nPort"])
            };

            return result;
        }

        public override SmtpServer GetSmtpServer(Guid id)
        {
            DataTable smtpServerData = ExecuteProcedure(_connectionString, "ap_XL3_GetSmtpServer", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "uniqueid", id } });
            // Only the first row is used; no row at all raises a general Exception instead of
            // returning null.
            if (smtpServerData.Rows.Count > 0)
            {
                return PopulateSmtpServer(smtpServerData.Rows[0]);
            }

            throw new Exception("Invalid SmtpServer");
        }

        public override DataTable GetSendToHistoryDetails(int runid)
        {
            return ExecuteProcedure(_connectionString, "ap_XL3_GetSendToHistoryDetails", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "runid", runid } });
        }

        public override DataTable GetSendToHistoryRecent(string range, Guid? sendtoid, string status)
        {
            return ExecuteProcedure(_connectionString, "ap_XL3_GetSendToRecentHistory", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "range", range }, { "sendtoid", sendtoid }, { "status", status } });
        }

        /// <summary>
        /// Stores the server with an encrypted password, and always with cIsGlobal "N". The
        /// uniqueid the procedure returns is written back onto the passed object. It returns false
        /// when no row comes back; database errors propagate as exceptions.
        /// </summary>
        public override bool AddSmtpServer(SmtpServer smtpServer)
        {
            DataTable newId = ExecuteProcedure(_connectionString, "ap_XL3_AddSmtpServer", new object[,]
            { 
                { "nWhoAmI", _userIdentity.UserID }, 
                { "cServer", smtpServer.Server },
                { "nPort", (int)smtpServer.Port },
                { "cAccountName", smtpServer.AccountName },
                { "cPassword", Encrypt(smtpServer.Password) },
                { "cFromAddress", smtpServer.FromAddress.Email.Address },
                { "cFromDisplayName", smtpServer.FromAddress.Email.DisplayName },
                { "nConnectionTimeout", smtpServer.ConnectionTimeout },
                { "cUseSSL", smtpServer.UseSSL ? "Y" : "N"},
                { "cIsGlobal", "N" },
            });
            
            if (newId != null && newId.Rows.Count > 0)
            {
                smtpServer.Guid = new Guid(newId.Rows[0]["uniqueid"].ToString());
                return true;
            }

            return false;
        }

        /// <summary>
        /// Null or empty values pass through unchanged, so a blank password stays blank in storage.
        /// Decrypt keeps the same rule on the way back.
        /// </summary>
        public static string Encrypt(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            
            return StringCipher.Encrypt_PasswordEncoder(value, "PASSWORD_ENCODER_KEY_PLACEHOLDER");
        }

        private static string Decrypt(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            return StringCipher.Decrypt_PasswordEncoder(value, "");
        }

        /// <summary>
        /// It returns true whenever the call does not throw. The password is re-encrypted on every
        /// update, and cIsGlobal is always written as "N".
        /// </summary>
        public override bool UpdateSmtpServer(SmtpServer smtpServer)
        {
            ExecuteProcedure(_connectionString, "ap_XL3_UpdateSmtpServer", new object[,]
            { 
                { "nWhoAmI", _userIdentity.UserID },
                { "uniqueid", smtpServer.Guid }, 
                { "cServer", smtpServer.Server },
                { "nPort", (int)smtpServer.Port },
                { "cAccountName", smtpServer.AccountName },
                { "cPassword", Encrypt(smtpServer.Password) },
                { "cFromAddress", smtpServer.FromAddress.Email.Address },
                { "cFromDisplayName", smtpServer.FromAddress.Email.DisplayName },
                { "nConnectionTimeout", smtpServer.ConnectionTimeout },
                { "cUseSSL", smtpServer.UseSSL ? "Y" : "N"},
                { "cIsGlobal", "N" },
            });

            return true;
        }

        public override bool DeleteSmtpServer(SmtpServer smtpServer)
        {
            // Rows are matched by the server's Guid alone. The method returns true whenever the
            // call does not throw.
            ExecuteProcedure(_connectionString, "ap_XL3_DeleteSmtpServer", new object[,] 
            { 
                { "nWhoAmI", _userIdentity.UserID }, 
                { "uniqueid", smtpServer.Guid }
            });

            return true;
        }

        public override void AddSendToSchedule(SendToSchedule sendto)
        {
            // Adding goes through the update path, because the single procedure both inserts and
            // updates by guid.
            UpdateSendToSchedule(sendto);
        }

        public override void UpdateSendToSchedule(SendToSchedule sendto)
        {
            // This uses the two-argument overload, so the name is not schema-qualified and no
            // roles are sent.
            ExecuteProcedure("ap_XL3_AddOrUpdateSendToSchedule", new object[,] 
            { 
                { "nWhoAmI", _userIdentity.UserID },
                { "guid", sendto.Guid },
                { "name", sendto.Name },
                { "path", sendto.Path },
                { "cron", sendto.CRON }
            });

            // Listeners are notified with a new, empty ReportSchedule rather than with the send-to
            // schedule itself. Deletion does the same.
            OnSchedulesChanged(new ReportSchedule());
        }

        public override void DeleteSendToSchedule(Guid id)
        {
            ExecuteProcedure("ap_XL3_DeleteSendToSchedule", new object[,] 
            { 
                { "nWhoAmI", _userIdentity.UserID },
                { "guid", id }
            });

            OnSchedulesChanged(new ReportSchedule());
        }

        public override SendToScheduleCollection GetSendToSchedules()
        {
            SendToScheduleCollection result = new SendToScheduleCollection();
            DataTable scheduleData = ExecuteProcedure("ap_XL3_GetSendToSchedules", new object[,] { { "nWhoAmI", _userIdentity.UserID } });

            foreach (DataRow row in scheduleData.Rows)
            {
                SendToSchedule newSchedule = new SendToSchedule();
                // The GUID is rebuilt from the column's string form, so the column must hold a
                // GUID-formatted value.
                newSchedule.Guid = new Guid(row["uniqueid"].ToString());
                newSchedule.Path = GetString(row["cPath"]);
                newSchedule.CRON = GetString(row["cCron"]);
                newSchedule.Name = GetString(row["cName"]);
                result.Add(newSchedule);
            }

            return result;
        }

        public override ScheduleCollection GetSchedules()
        {
            // With allSchedules set, folderId is not used, so 0 here is only a placeholder for the
            // required argument.
            return GetSchedules(0, true);
        }

        /// <summary>
        /// It reads either every schedule, without roles, or one folder's contents through the
        /// role-aware call. Only rows whose cType is "S" become schedules; rows of any other type
        /// are skipped.
        /// </summary>
        ScheduleCollection GetSchedules(int folderId, bool allSchedules=false)
        {
            ScheduleCollection result = new ScheduleCollection();

            DataTable scheduleData = null;

            if (allSchedules)
            {
                scheduleData = ExecuteProcedure("ap_XL3_GetAllSchedules", new object[,] { { "nWhoAmI", _userIdentity.UserID } });
            }
            else
            {
                scheduleData = ExecuteProcedureWithRole("ap_XL3_GetScheduleFolderContents", new object[,] { { "nWhoAmI", _userIdentity.UserID }, {"nFolderID", folderId} });
            }

            foreach (DataRow row in scheduleData.Rows)
            {
                if (row["cType"].ToString() == "S")
                {
                    ReportSchedule newSchedule = PopulateSchedule(row);
                    result.Add(newSchedule);
                }
            }

            return result;
        }

        public override string GetReportPathForSearchResults(string report)
        {
            GetReportIDwithRevision(report, out string reportid, out int revision);
            var path = GetReportPath_Core(reportid);
            // When no repository path is found for the ID, the search string itself is returned
            // unchanged.
            return path ?? report;
        }

        public override string GetReportPathForPowerBIVisual(string guid)
        {
            // Guid.Parse throws on a malformed ID. When no row comes back, the method returns
            // null.
            DataTable folderData = ExecuteProcedure(_connectionString, "ap_XL3_GetPowerBiVisualReportPath", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "uniqueid", Guid.Parse(guid) } });
            if (folderData.Rows.Count > 0) { 
                return GetReportPath(folderData.Rows[0]["uniqueid"].ToString(), FileFormats.Analyticsbook);
            }

            return null;
        }

        public override void SetReportPathForPowerBIVisual(string guid, string path)
        {
            // The link is written only when the path resolves to a report; otherwise the method
            // does nothing.
            DataRow parsed = ParseReportID(path);
            if (parsed != null)
            {
                ExecuteProcedure(_connectionString, "ap_XL3_SetPowerBiVisualReportPath", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "uniqueid", Guid.Parse(guid) }, { "nReportID", (int)parsed["nReportID"] } });
            }
        }

        /// <summary>
        /// DBNull, null or any non-DateTime value becomes DateTime.MaxValue, which stands for "no
        /// date". PopulateSchedule checks for that value to decide whether to recompute the next
        /// run time.
        /// </summary>
        DateTime GetDateValue(object val)
        {
            if (val == null || (!(val is DateTime)))
            {
                return DateTime.MaxValue;
            }

            return (DateTime)val;
        }

        public override string GetScheduleOwner(Guid guid)
        {
            // This goes through the role-aware call, so in role-based mode the user's roles take
            // part in the lookup. With no row, the base class supplies the owner.
            var schedule = ExecuteProcedureWithRole("ap_XL3_GetSchedule", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "uniqueid", guid } });
            if (schedule.Rows.Count > 0)
            {
                return GetString(schedule.Rows[0]["cOwner"]);
            }

            return base.GetScheduleOwner(guid);
        }

        /// <summary>
        /// Maps the base columns first and reads cOwner and nFolderID only when the result set
        /// contains them. It then loads recurrences, the distribution list, recipients, failure
        /// recipients and reports through further procedure calls. nRecurEvery and
        /// nSubscriptionType are read directly, so those columns must be present, and nRecurEvery
        /// must be non-null.
        /// </summary>
        protected virtual ReportSchedule PopulateSchedule(DataRow row)
        {
            ReportSchedule result = new ReportSchedule();
            result.Name = row["cName"].ToString();
            result.Description = row["cDescription"].ToString();
            result.Guid = new Guid(row["uniqueid"].ToString());
            result.Enabled = row["cEnabled"].ToString() == "Y";
            result.RecurrenceType = ConvertRecurrenceType(row["cRecurrenceType"].ToString());
            result.FirstRunTime = GetDateValue(row["dtFirstRunTime"]);
            result.NextRunTime = GetDateValue(row["dtNextRunTime"]);
            result.LastRunTime = GetDateValue(row["dtLastRunTime"]);
            result.EmailSubjectTemplate = row["cEmailSubject"].ToString();
            result.EmailBodyTemplate = row["cEmailBody"].ToString();
            result.IsHTML = IsTrue(row["cIsHtml"]);
            result.MergeFiles = IsTrue(row["cMergeFiles"]);
            result.AllowUserRun = IsTrue(row["cAllowUserRun"]);

            if (row.Table.Columns.Contains("cOwner")) {
                result.Owner = GetString(row["cOwner"]);
            }

            if (row.Table.Columns.Contains("nFolderID")) {
                result.FolderID = GetOptionalInt(row["nFolderID"]) ?? 0;
            }

            result.SubscriptionType = (SubscriptionType)(GetOptionalInt(row["nSubscriptionType"]) ?? 0);

            // A missing stored next run time is recomputed by the schedule itself. This happens
            // before RecurEvery and the recurrences below are loaded.
            if (result.NextRunTime == DateTime.MaxValue)
            {
                result.UpdateNextRunTime();
            }

            result.RecurEvery = (int)row["nRecurEvery"];
            GetScheduleRecurrences(result);
            GetScheduleDistributionList(result);
            GetScheduleEmailMembers(result);
            GetScheduleFailureEmailMembers(result);

            // Mixed mode loads reports stored by file path; other modes load repository reports.
            if (SqlRepositoryMode == SqlMode.MixedMode)
            {
                GetScheduleNTFSReports(result);
            }
            else
            {
                GetScheduleReports(result);
            }

            return result;
        }


        /// <summary>
        /// Clears the schedule's reports and reloads them. The cPath value then overwrites whatever
        /// Path PopulateScheduleReport has set.
        /// </summary>
        public void GetScheduleNTFSReports(ReportSchedule sch)
        {
            sch.Reports.Clear();
            DataTable scheduleReports = ExecuteProcedure(_connectionString, "ap_XL3_GetScheduleNTFSReports", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "uniqueid", sch.Guid } });
            foreach (DataRow row in scheduleReports.Rows)
            {
                ReportDetails newReport = PopulateScheduleReport(row);
                newReport.Path = GetString(row["cPath"]);
                sch.Reports.Add(newReport);
            }
        }

        void GetScheduleReports(ReportSchedule sch)
        {
            sch.Reports.Clear();
            // SchedulingUsesPath picks the procedure here, and PopulateScheduleReport reads the
            // matching columns based on the same flag.
            DataTable scheduleReports = ExecuteProcedureWithRole(SchedulingUsesPath ? "ap_XL3_GetScheduleAllReports" : "ap_XL3_GetScheduleReports", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "uniqueid", sch.Guid } });
            foreach (DataRow row in scheduleReports.Rows)
            {
                ReportDetails newReport = PopulateScheduleReport(row);
                sch.Reports.Add(newReport);
            }
        }

        /// <summary>
        /// Only the exact string "Y" is true; DBNull turns into an empty string and so counts as
        /// false.
        /// </summary>
        private static bool IsTrue(object datarowvalue)
        {
            return datarowvalue.ToString() == "Y";
        }

        /// <summary>
        /// With SchedulingUsesPath, the name is the file name without its extension, so
        /// "/Sales/Q1.xlsx" gives "Q1". Otherwise the path is rebuilt from the report's unique ID
        /// and the name comes from cName. Each report then costs two more procedure calls, one for
        /// its parameters and one for its roles.
        /// </summary>
        ReportDetails PopulateScheduleReport(DataRow row)
        {
            ReportDetails result = new ReportDetails();
            int nScheduleReportID = (int)row["nScheduleReportID"];

            if (SchedulingUsesPath)
            {
                result.Path = GetString(row["cPath"]);
                result.Name = Path.GetFileNameWithoutExtension(result.Path);
            }
            else
            {
                result.Path = GetReportPath(row["reportuniqueid"].ToString(), FileFormats.Analyticsbook);
                result.Name = row["cName"].ToString();
            }

            result.EmailHyperlink = IsTrue(row["cEmailHyperlink"]);
            result.IncludeHyperlinkToolbarParameter = IsTrue(row["cIncludeToolbarParameterInHyperlink"]);
            result.EmailAttachment = IsTrue(row["cEmailAttachment"]);
            result.SaveReportToFile = IsTrue(row["cSaveReportToFile"]);
            result.SaveReportToFilePath = row["cSaveReportToFilePath"].ToString();
            result.OverrideFilename = row["cOverrideFilename"].ToString();
            // These enum casts unbox the columns directly, so both must hold non-null ints.
            result.RenderType = (ReportRenderType)row["nRenderType"];
            result.RenderAreaType = (RenderAreaType)row["nRenderAreaType"];
            result.RenderAreaDetail = row["cRenderAreaDetail"].ToString();
            result.MultiSheetSelections = GetString(row["cMultiSheetSelections"]);
            result.ConvertFormulasToValues = IsTrue(row["cConvertToValues"]);
            // A null nOrder becomes 0.
            result.Order = GetOptionalInt(row["nOrder"]) ?? 0;

            GetScheduleReportParameters(nScheduleReportID, result);
            GetScheduleReportRoles(nScheduleReportID, result);

            return result;
        }

        /// <summary>
        /// Existing role names are cleared first, so repeated loads do not pile up duplicates.
        /// </summary>
        void GetScheduleReportRoles(int nScheduleReportID, ReportDetails scheduleReport)
        {
            scheduleReport.RoleNames.Clear();
            DataTable reportRoles = ExecuteProcedure(_connectionString, "ap_XL3_GetScheduleReportRoles", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "nScheduleReportID", nScheduleReportID } });
            foreach (DataRow row in reportRoles.Rows)
            {
                scheduleReport.RoleNames.Add(row["cRole"].ToString());
            }
        }

        /// <summary>
        /// Parameter values stay plain strings here, unlike comment parameters, whose types are
        /// restored from their stored type name.
        /// </summary>
        void GetScheduleReportParameters(int nScheduleReportID, ReportDetails scheduleReport)
        {
            scheduleReport.Parameters.Clear();
            DataTable reportParams = ExecuteProcedure(_connectionString, "ap_XL3_GetScheduleReportParameters", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "nScheduleReportID", nScheduleReportID } });
            foreach (DataRow row in reportParams.Rows)
            {
                Parameter newParam = new Parameter();
                newParam.Name = row["cName"].ToString();
                newParam.Value = row["cValue"].ToString();
                scheduleReport.Parameters.Add(newParam);
            }
        }

        /// <summary>
        /// Clears the recipients and rebuilds them, one MailAddress per row. An empty or malformed
        /// cEmailAddress throws from the MailAddress constructor.
        /// </summary>
        void GetScheduleEmailMembers(ReportSchedule sch)
        {
            sch.Recipients.Clear();
            DataTable scheduleData = ExecuteProcedureWithRole("ap_XL3_GetScheduleEmailMembers", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "uniqueid", sch.Guid } });
            foreach (DataRow row in scheduleData.Rows)
            {
                EmailAddress emailAddress = new EmailAddress();
                emailAddress.Email = new MailAddress(row["cEmailAddress"].ToString(), row["cDisplayName"].ToString());
                sch.Recipients.Add(emailAddress);
            }
        }
    }
}
