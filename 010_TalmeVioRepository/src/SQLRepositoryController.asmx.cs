/*
 * Reads and writes a user's subscriptions, schedule listings, tagging choice and license log
 * through stored procedures, and turns matching cube comments into subscription results. Every
 * procedure call passes the current user's id as nWhoAmI. For comment alerts,
 * PrepareCommentSubscriptions builds a LIKE pattern and fetches the matching comments.
 * CreateCommentSubResult then fills each result field through FormatAlertResult, which replaces
 * %Name% placeholders from either a comment or a repository data row. Schedule rows are grouped
 * into a folder tree by AddToFolder, which splits each row's path and builds one nested folder per
 * segment.
 */
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Data.SqlClient;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using TalmeVio.Controller;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Model.Scheduling;
using TalmeVio.Model.Subscriptions;
using TalmeVio.Repository.Properties;
using TalmeVio.Resources;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Repository
{
    public partial class SQLRepositoryController : RepositoryController
    {
        #region Field Declarations
        public enum SqlMode
        {
            Standard,
            RoleBased,
            MixedMode
        }

        public enum SQLRepositoryFolderLocations : int
        {
            RepositoryRoot = -1,
            Preview = -2,
            Connections = -3,
            Templates = -4,
            Grids = -5,
            SQLQueries = -6,
            Schedules = -7,
            MyReports = -8
        }
        #endregion
        #region Subscriptions
        /// <summary>
        /// Appends one result per matching comment to result, newest first; minCommentID and
        /// maxCommentID are passed straight on to GetCubeComments to narrow the range.
        /// </summary>
        private void PrepareCommentSubscriptions(SubscriptionResults result, AlertSubscription sub
            , int? minCommentID = null, int? maxCommentID = null)
        {
            // The key is escaped for LIKE and wrapped in % wildcards, so it can match anywhere in
            // the stored key; for AllComments the pattern is "%%", which matches any key.
            string regContent = "%" + (sub.CommentType == AlertCommentSubscriptionType.AllComments ? "" : CubeCommentController.EscapeForLike(CubeCommentController.GetCommentKey(sub.CommentSlice))) + "%";
            if (!string.IsNullOrEmpty(sub.CommentWorkbookKey))
            {
                // The workbook key is put in front without a leading wildcard, so the stored key
                // must start with it; with workbook key W and AllComments the pattern becomes
                // "W%%".
                regContent = sub.CommentWorkbookKey + regContent;
            }
            string locale = GetUserLocale(sub.UserId);
            string email = GetUserEmail(sub.UserId);
            bool forEmail = sub.AlertType == AlertType.Email;
            var allMatchingComments = GetCubeComments(new List<string> { regContent }, false, false, minCommentID, maxCommentID);

            foreach (var c in allMatchingComments.OrderByDescending(com => com.Created))
            {
                // With LimitResults set, ResultLimit is a count of hours: for a limit of 24, a
                // comment made 30 hours ago is skipped and one made 5 hours ago is kept.
                if (sub.LimitResults && (DateTime.Now - c.Created).TotalHours >= sub.ResultLimit)
                {
                    continue;
                }
                var result_to_add = CreateCommentSubResult(c, sub.ContentTemplate, sub.AuthorTemplate, sub.TitleTemplate, locale, forEmail, email);
                result.Add(result_to_add);
            };
        }

        private SubscriptionResult CreateCommentSubResult(CubeComment c,
                string contentTemplate, string authorTemplate, string titleTemplate, string locale, bool foremail, string email)
        {
            // Description, Author and Title all go through FormatAlertResult with the same
            // comment, so each template may use any comment placeholder.
            var result_to_add = new SubscriptionResult()
            {
                Description = FormatAlertResult(contentTemplate, locale, c: c, forEmail: foremail),
                Author = FormatAlertResult(authorTemplate, locale, c: c, forEmail: foremail),
                Link = $"https://www.reports.example/{c.CommentID.ToString()}",
                PubDate = c.Created,
                Title = FormatAlertResult(titleTemplate, locale, c: c, forEmail: foremail),
                Recipient = email
            };
            return result_to_add;
        }

        /// <summary>
        /// Either c or repoResult supplies the values: when c is not null its fields are used,
        /// otherwise the named columns of repoResult are read.
        /// </summary>
        private string FormatAlertResult(string template, string locale, CubeComment c = null, DataRow repoResult = null, bool forEmail = false)
        {
            var result = template ?? "";
            // Each enum member is replaced as %MemberName%, ignoring case, and members share a
            // case in pairs, so a comment template and a repository template reach the same value
            // under different names.
            foreach (AlertCommentPlaceholders target in System.Enum.GetValues(typeof(AlertCommentPlaceholders)))
            {
                string replacement = "";
                switch (target)
                {
                    case AlertCommentPlaceholders.CommentText:
                    case AlertCommentPlaceholders.ReportPath:
                        replacement = c != null ? (c.Text ?? "") : GetRepoPath(repoResult);
                        break;
                    case AlertCommentPlaceholders.CreatedBy:
                    case AlertCommentPlaceholders.PublishedBy:
                        replacement = c?.CreatedBy ?? GetString(repoResult["Who"]);
                        break;
                    case AlertCommentPlaceholders.DateCreated:
                    case AlertCommentPlaceholders.DatePublished:
                        replacement = (c?.Created.ToString() ?? GetDateValue(repoResult["When"]).ToString());
                        break;
                    case AlertCommentPlaceholders.FormattedComment:
                    case AlertCommentPlaceholders.ChangeDescription:
                        if (c == null)
                        {
                            replacement = GetRepoFullText(repoResult, locale);
                        }
                        else
                        {
                            replacement = (forEmail ? c.MHtml : c.Html);
                        }
                        break;
                    case AlertCommentPlaceholders.ShortText:
                    case AlertCommentPlaceholders.ReportName:
                        if (c != null)
                        {
                            if (c.Text != null)
                            {
                                // The short text is at most the first 50 characters, so a
                                // 20-character comment is used whole and a 120-character one is
                                // cut to 50.
                                replacement = c.Text.Substring(0, Math.Min(50, c.Text.Length));
                            }
                        }
                        else
                        {
                            replacement = GetString(repoResult["cName"]);
                        }
                        break;
                    default:
                        break;
                }
                // Replacement runs once per enum member in enum order; the template "%ShortText%
                // by %createdby%" becomes the short text, then " by ", then the comment's author.
                result = result.Replace($"%{target.ToString()}%", replacement, StringComparison.InvariantCultureIgnoreCase);
            }
            return result;
        }

        private string GetRepoPath(DataRow repoResult)
        {
            // Joins the row's folder path and item name with "/", so cPath "Reports" and cName
            // "Q1" give "Reports/Q1".
            return GetString(repoResult["cPath"]) + "/" + GetString(repoResult["cName"]);
        }

        private string GetRepoFullText(DataRow repoResult, string userLocale)
        {
            var action = GetString(repoResult["cAction"]);
            // The resource key is built from the row's cAction value, and the localized text is
            // formatted with the item path as {0} and the user in the Who column as {1}.
            return String.Format(TextResources.GetString("alertRepoAction" + action, userLocale),
                GetRepoPath(repoResult), GetString(repoResult["Who"]));
        }

        public override AlertSubscriptionCollection GetAlertSubscriptions()
        {
            var result = new AlertSubscriptionCollection();
            foreach (DataRow row in ExecuteProcedure("ap_XL3_GetSubscriptions", new object[,] { { "nWhoAmI", _userIdentity.UserID } }).Rows)
            {
                var alert = PopulateAlertSubscription(row);
                result.Add(alert);
            }
            return result;
        }

        public override ScheduleCollection GetScheduleSubscriptions()
        {
            var result = new ScheduleCollection();
            // Only rows whose cSubscribed column is "Y" are kept;
            // GetAvailableScheduleSubscriptions calls the same procedure but keeps every row.
            foreach (DataRow row in ExecuteProcedureWithRole("ap_XL3_GetScheduleSubscriptions", new object[,] { { "nWhoAmI", _userIdentity.UserID } }).Rows)
            {
                if (GetString(row["cSubscribed"]) == "Y")
                {
                    ReportSchedule schedule = PopulateSchedule(row);
                    result.Add(schedule);
                }
            }
            return result;
        }

        #region Tagging
        public override void UpdateAllowTagging(bool allow)
        {
            _ = ExecuteProcedure("ap_XL3_UpdateAllowTagging", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "allow", allow ? 'Y' : 'N' } });
        }

        public override bool GetTaggingSetting()
        {
            string val = GetUserField(_userIdentity.UserID, "cAllowTagging");
            // An empty or missing value counts as allowed, so tagging stays on until the field
            // holds something other than "Y".
            if (string.IsNullOrEmpty(val) || val == "Y")
            {
                return true;
            }

            return false;
        }
        #endregion

        // Schedule subscriptions - so that viewers can see schedules run for reports they can see
        public override RepositoryFolder GetAvailableCanRunSchedules()
        {
            return GetAvailableSubscriptionItems("ap_XL3_GetSchedulesForRunNow");
        }
        public override RepositoryFolder GetAvailableScheduleSubscriptions()
        {
            return GetAvailableSubscriptionItems("ap_XL3_GetScheduleSubscriptions");
        }
        /// <summary>
        /// Each returned schedule becomes a file named after the schedule whose Path holds the
        /// schedule's Guid as text, placed under the folder path from the row's cPath column.
        /// </summary>
        private RepositoryFolder GetAvailableSubscriptionItems(string procName)
        {
            var result = new RepositoryFolder();
            foreach (DataRow row in ExecuteProcedureWithRole(procName, new object[,] { { "nWhoAmI", _userIdentity.UserID } }).Rows)
            {
                ReportSchedule schedule = PopulateSchedule(row);

                string path = GetString(row["cPath"]);
                RepositoryFile file = new RepositoryFile
                {
                    Name = schedule.Name,
                    Path = schedule.Guid.ToString()
                };
                // Both forward and back slashes split the path, so "Sales\East" and "Sales/East"
                // produce the same folders.
                AddToFolder(result, file, path.Split(new char[2] { '/', '\\' }).ToList());
            }
            return result;
        }

        /// <summary>
        /// Walks one path segment per call: a folder with that segment's name is reused if present
        /// or added if not, then the segment is removed from the list and the call recurses into
        /// that folder. For "Sales/East" the file ends up in Sales, then East. Once the list is
        /// empty, or its first segment is empty, the file is added to the current folder; so a path
        /// that starts with a slash puts the file at the top level.
        /// </summary>
        private void AddToFolder(RepositoryFolder result, RepositoryFile file, List<string> path)
        {
            if (path.Count > 0 && !string.IsNullOrEmpty(path[0]))
            {
                var folder = result.SubFolders.FirstOrDefault(f => f.Name == path[0]);
                if (folder == null)
                {
                    folder = new RepositoryFolder();
                    folder.Name = path[0];
                    result.SubFolders.Add(folder);
                }
                // Removing the used segment changes the list that was passed in, which is how each
                // deeper call sees only the segments still to place.
                path.RemoveAt(0);
                AddToFolder(folder, file, path);
            }
            else
            {
                result.Files.Add(file);
            }
        }
        #region License checking
        public static bool UserMustHaveRoles { get; set; } = true;
        public static void LogLicenseHistory(string connstr, int nuserid, int curcount, int maxConcurrentUsers, bool useAppPoolUser)
        {
            var args = new object[,] { { "nWhoAmI", nuserid }, { "current", curcount }, { "licensed", maxConcurrentUsers } };
            if (useAppPoolUser)
            {
                // Impersonating IntPtr.Zero reverts to the process identity until the using block
                // disposes the context, so the log call connects as the application pool account
                // rather than as the caller.
                using (var id = WindowsIdentity.Impersonate(IntPtr.Zero))
                {
                    QueryTable.ExecuteProcedureWithResult(connstr, "ap_XL3_LogLicenseEvent", args, ConfigureConn);
                }
            }
            else
            {
                QueryTable.ExecuteProcedureWithResult(connstr, "ap_XL3_LogLicenseEvent", args, ConfigureConn);
            }
        }

        public override void LogLicenseHistory(int curcount, int maxConcurrentUsers)
        {
            LogLicenseHistory(_connectionString, _userIdentity.UserID, curcount, maxConcurrentUsers, _useAppPoolIdentity);
        }
        #endregion
        public override void AddScheduleSubscription(Guid guid)
        {
            // Subscribing and unsubscribing call the same procedure and differ only in the
            // csubscribe flag, "Y" here and "N" in DeleteScheduleSubscription.
            ExecuteProcedure("ap_XL3_UpdateScheduleSubscription", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "guid", guid }, { "csubscribe", "Y" } });
        }

        public override void DeleteScheduleSubscription(Guid guid)
        {
            ExecuteProcedure("ap_XL3_UpdateScheduleSubscription", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "guid", guid }, { "csubscribe", "N" } });
        }

        #region Alert Subscriptions
        private static AlertSubscription PopulateAlertSubscription(DataRow row)
        {
            var alert = new AlertSubscription();
            // The Xml property is set inside this reader scope, and the scope ends before the
            // other columns are read.
            using (new UnknownElementReader(DetachedUnknownElementReader.ReadCustomXml))
            {
                alert.Xml = GetString(row["cXml"]);
            }
            alert.Guid = (Guid)row["uniqueid"];
            // The numeric subscription type column is cast directly to the enum, and cEnabled
            // counts as enabled only when it is exactly "Y".
            alert.SubscriptionId = GetInt(row["nSubscriptionID"]);
            alert.SubscriptionType = (AlertSubscriptionType)GetInt(row["nSubscriptionType"]);
            alert.IsEnabled = GetString(row["cEnabled"]) == "Y";
            alert.UserId = GetInt(row["nUserID"]);
            return alert;
        }

        /// <summary>
        /// Brings the stored subscriptions in line with the supplied collection: stored entries
        /// whose Guid is not in alerts are deleted, entries with SubscriptionId -1 are added, and
        /// others are written only when Updated is set.
        /// </summary>
        public override void UpdateAlertSubscriptions(AlertSubscriptionCollection alerts)
        {
            //Check supplied collection
            var oldAlerts = GetAlertSubscriptions().Where(a => !alerts.Any(a2 => a.Guid == a2.Guid));
            using (new UnknownElementReader(DetachedUnknownElementReader.ReadCustomXml))
            {
                // oldAlerts is a deferred query, so the stored subscriptions are read here inside
                // the reader scope, and all deletions finish before any add or update runs.
                foreach (AlertSubscription alert in oldAlerts)
                {
                    _ = ExecuteProcedure("ap_XL3_DeleteSubscription"
                        , new object[,] { { "nWhoAmI", _userIdentity.UserID }
                    , { "nSubscriptionID", alert.SubscriptionId } });
                }
                //Speed things up a little by only updating new or changed subscriptions
                foreach (AlertSubscription sub in alerts)
                {
                    // An id of -1 marks an entry with no stored row yet; it is added by Guid, and
                    // the stored id is not written back to the object.
                    if (sub.SubscriptionId == -1) //add new
                    {
                        _ = ExecuteProcedure("ap_XL3_AddSubscription"
                            , new object[,] { { "nWhoAmI", _userIdentity.UserID }
                            , { "uniqueid", sub.Guid }, { "nSubscriptionType", (int)sub.SubscriptionType }
                            , { "cEnabled", sub.IsEnabled ? "Y" : "N" }, { "cXml", sub.Xml } });
                    }
                    else if (sub.Updated)
                    {
                        _ = ExecuteProcedure("ap_XL3_UpdateSubscription"
                            , new object[,] { { "nWhoAmI", _userIdentity.UserID }
                            , { "nSubscriptionID", sub.SubscriptionId }, { "nSubscriptionType", (int)sub.SubscriptionType }
                            , { "cEnabled", sub.IsEnabled ? "Y" : "N" }, { "cXml", sub.Xml } });
                    }
                }
            }
        }

#endregion
        #endregion
    }
}
