/*
 * Implements repository operations over SQL Server stored procedures: distribution groups,
 * scheduling and subscription checks, user settings, bookmarks, moving and copying reports and
 * folders, preview images, comment attachments and cube comments. Each public method packs its
 * arguments into a two-column name/value object array, usually led by the current user's ID from
 * _userIdentity, runs one procedure, and maps the returned DataTable rows back into model objects
 * or flags. Collections are sent as DataTables built by the CreateParameterTable overloads, whose
 * fixed column names and types define the row shape each procedure receives. Reading a cube
 * comment with descendants first widens the caller's key list through ExpandCommentKeysForDesc,
 * then queries with the widened list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Microsoft.SqlServer.Management.Common;
using TalmeVio.Collections;
using TalmeVio.Model.CubeComments;
using TalmeVio.Model.Scheduling;
using TalmeVio.Resources;

namespace TalmeVio.Repository
{
    public partial class SQLRepositoryController : RepositoryController
    {
        #region Distribution Groups

        public override DistributionGroup GetDistributionGroup(Guid id)
        {
            // Only the first row is used, even if the procedure returns several; no row at all
            // means the group is not visible or does not exist, and the method returns null rather
            // than throwing.
            DataTable results = ExecuteProcedure(_connectionString, "ap_XL3_GetDistributionGroup", new object[,]
            {
                {"nWhoAmI", _userIdentity.UserID},
                {"uniqueid", id}
            });

            if (results.Rows.Count > 0)
            {
                return this.PopulateDistributionGroup(results.Rows[0]);
            }

            return null;
        }

        public override bool AddDistributionGroup(DistributionGroup distributionGroup)
        {
            // Roles and email members are sent in the same call as the group's name and culture,
            // so the group and its membership are written together. The culture is sent by
            // Locale.Name, so a null Locale throws here before anything reaches the database.
            DataTable results = ExecuteProcedure(_connectionString, "ap_XL3_AddDistributionGroup", new object[,]
            {
                {"nWhoAmI", _userIdentity.UserID},
                {"cName", distributionGroup.Name},
                {"cCulture", distributionGroup.Locale.Name},
                {"roles", CreateParameterTable(distributionGroup.Roles)},
                {"emailmembers", this.CreateParameterTable(distributionGroup.Members)},
            });

            // Success is judged only by the procedure returning a row; on null or empty results
            // the method returns false and the group's Guid keeps whatever value it had.
            if (results != null && results.Rows.Count > 0)
            {
                DataRow result = results.Rows[0];
                // The new identifier is read back from the first row and written onto the passed
                // object, so callers must use this same instance for later update or delete calls.
                distributionGroup.Guid = new Guid(result["uniqueid"].ToString());
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a two-column table of member type and member ID; a null collection yields an
        /// empty table with the same columns rather than null, so the procedure always gets a table
        /// of the expected shape.
        /// </summary>
        private DataTable CreateMemberParameterTable(RepositoryMemberCollection values)
        {
            DataTable table = new DataTable();
            table.Columns.Add("cMemberType", typeof(string));
            table.Columns.Add("nMemberID", typeof(int));
            if (values != null)
            {
                foreach (RepositoryMember value in values)
                {
                    DataRow row = table.NewRow();
                    row["cMemberType"] = value.MemberType;
                    row["nMemberID"] = value.MemberID;
                    table.Rows.Add(row);
                }
            }

            return table;
        }

        /// <summary>
        /// Every overload below follows one pattern: fixed columns, one row per item in enumeration
        /// order, and an empty but correctly shaped table when the input is null. Rows are added
        /// without checks, so duplicates pass through unchanged.
        /// </summary>
        private DataTable CreateParameterTable(List<Tuple<string, string, string>> values)
        {
            DataTable table = new DataTable();
            table.Columns.Add("cValue1", typeof(string));
            table.Columns.Add("cValue2", typeof(string));
            table.Columns.Add("cValue3", typeof(string));
            if (values != null)
            {
                foreach (Tuple<string, string, string> value in values)
                {
                    DataRow row = table.NewRow();
                    row["cValue1"] = value.Item1;
                    row["cValue2"] = value.Item2;
                    row["cValue3"] = value.Item3;
                    table.Rows.Add(row);
                }
            }

            return table;
        }
        /// <summary>
        /// Same layout as the three-string overload except the third column is an integer named
        /// nValue, so which overload the compiler picks decides the table shape the procedure sees.
        /// </summary>
        private DataTable CreateParameterTable(List<Tuple<string, string, int>> values)
        {
            DataTable table = new DataTable();
            table.Columns.Add("cValue1", typeof(string));
            table.Columns.Add("cValue2", typeof(string));
            table.Columns.Add("nValue", typeof(int));
            if (values != null)
            {
                foreach (Tuple<string, string, int> value in values)
                {
                    DataRow row = table.NewRow();
                    row["cValue1"] = value.Item1;
                    row["cValue2"] = value.Item2;
                    row["nValue"] = value.Item3;
                    table.Rows.Add(row);
                }
            }

            return table;
        }

        /// <summary>
        /// Integer comes first here, unlike the two overloads above; this one is public and static,
        /// so it can be used without a controller instance.
        /// </summary>
        public static DataTable CreateParameterTable(List<Tuple<int, string>> values)
        {
            DataTable table = new DataTable();
            table.Columns.Add("nValue", typeof(int));
            table.Columns.Add("cValue", typeof(string));
            if (values != null)
            {
                foreach (Tuple<int, string> value in values)
                {
                    DataRow row = table.NewRow();
                    row["nValue"] = value.Item1;
                    row["cValue"] = value.Item2;
                    table.Rows.Add(row);
                }
            }

            return table;
        }

        /// <summary>
        /// Maps each cube comment member to hierarchy, member and a Y/N flag; for example a default
        /// member becomes the row (hierarchy, member, "Y").
        /// </summary>
        private DataTable CreateParameterTable(CubeCommentMemberCollection values)
        {
            DataTable table = new DataTable();
            table.Columns.Add("cValue1", typeof(string));
            table.Columns.Add("cValue2", typeof(string));
            table.Columns.Add("cValue3", typeof(string));
            if (values != null)
            {
                foreach (CubeCommentMember value in values)
                {
                    DataRow row = table.NewRow();
                    row["cValue1"] = value.Hierarchy;
                    row["cValue2"] = value.Member;
                    row["cValue3"] = value.IsDefaultMember ? "Y":"N";
                    table.Rows.Add(row);
                }
            }

            return table;
        }

        /// <summary>
        /// Reads address and display name from each item's Email property, so an item whose Email
        /// is null throws while the table is being built.
        /// </summary>
        private DataTable CreateParameterTable(EmailAddressCollection values)
        {
            DataTable table = new DataTable();
            table.Columns.Add("cEmail", typeof(string));
            table.Columns.Add("cDisplayName", typeof(string));
            if (values != null)
            {
                foreach (EmailAddress value in values)
                {
                    DataRow row = table.NewRow();
                    row["cEmail"] = value.Email.Address;
                    row["cDisplayName"] = value.Email.DisplayName;
                    table.Rows.Add(row);
                }
            }

            return table;
        }

        /// <summary>
        /// Produces a single uniqueid column of Guid type, one row per value.
        /// </summary>
        private DataTable CreateParameterTable(IEnumerable<Guid> values)
        {
            DataTable table = new DataTable();
            table.Columns.Add("uniqueid", typeof(Guid));
            if (values != null)
            {
                foreach (Guid value in values)
                {
                    DataRow row = table.NewRow();
                    row["uniqueid"] = value;
                    table.Rows.Add(row);
                }
            }

            return table;
        }

        private DataTable CreateParameterTable(IEnumerable<int> values)
        {
            DataTable table = new DataTable();
            table.Columns.Add("nValue", typeof(int));
            if (values != null)
            {
                foreach (int value in values)
                {
                    DataRow row = table.NewRow();
                    row["nValue"] = value;
                    table.Rows.Add(row);
                }
            }

            return table;
        }

        /// <summary>
        /// Used by GetCubeComments and ExpandCommentKeysForDesc to send key lists; null strings in
        /// the list become null cells.
        /// </summary>
        public static DataTable CreateParameterTable(List<string> values)
        {
            DataTable table = new DataTable();
            table.Columns.Add("cValue", typeof(string));
            if (values != null)
            {
                foreach (string value in values)
                {
                    DataRow row = table.NewRow();
                    row["cValue"] = value;
                    table.Rows.Add(row);
                }
            }

            return table;
        }

        public override bool UpdateDistributionGroup(DistributionGroup distributionGroup)
        {
            // Sends the full roles and member lists again, so the procedure receives the complete
            // membership each time, not a difference. The procedure's result is ignored and the
            // method returns true whenever no exception is thrown.
            ExecuteProcedure(_connectionString, "ap_XL3_UpdateDistributionGroup", new object[,]
            {
                {"nWhoAmI", _userIdentity.UserID},
                {"uniqueid", distributionGroup.Guid},
                {"cName", distributionGroup.Name},
                {"cCulture", distributionGroup.Locale.Name},
                {"roles", CreateParameterTable(distributionGroup.Roles)},
                {"emailmembers", this.CreateParameterTable(distributionGroup.Members)},
            });
            return true;
        }

        public override bool DeleteDistributionGroup(DistributionGroup distributionGroup)
        {
            // Only the Guid identifies the group, so it must have been set, for example by
            // AddDistributionGroup or GetDistributionGroup.
            ExecuteProcedure(_connectionString, "ap_XL3_DeleteDistributionGroup", new object[,]
            {
                {"nWhoAmI", _userIdentity.UserID},
                {"uniqueid", distributionGroup.Guid},
            });
            return true;
        }

        #endregion

        #region Subscriptions

        public override bool CanScheduleFromExcel()
        {
            // Returns false when the procedure yields no rows; otherwise the first row's
            // cAllowScheduling value is interpreted by IsTrue.
            DataTable results = ExecuteProcedureWithRole("ap_XL3_CanSchedule", new object[,] { 
                {"nWhoAmI", _userIdentity.UserID}
                }
            );

            return results.Rows.Count > 0 ? IsTrue(results.Rows[0]["cAllowScheduling"]) : false;
        }

        public override bool CanSubscribeToAlerts()
        {
            // Same pattern as CanScheduleFromExcel, reading cAllowSubscriptions from the first row
            // and defaulting to false when nothing comes back.
            DataTable results = ExecuteProcedureWithRole("ap_XL3_CanSubscribe", new object[,] { 
                {"nWhoAmI", _userIdentity.UserID}
                }
            );

            return results.Rows.Count > 0 ? IsTrue(results.Rows[0]["cAllowSubscriptions"]) : false;
        }

        public override DataTable GetScheduleRunHistory(Guid uniqueid)
        {
            // The result table is passed straight through to the caller without mapping, so its
            // columns are whatever the procedure returns.
            DataTable results = ExecuteProcedureWithRole("ap_XL3_GetScheduleRunHistory", new object[,] { 
                {"nWhoAmI", _userIdentity.UserID},
                {"uniqueid", uniqueid}
                }, "RunHistory");
            return results;
        }

        public override DataTable GetScheduleRunMessages(Guid uniqueid, int nRunID)
        {
            // Messages are scoped both to the schedule's Guid and to one run number taken from the
            // run history.
            DataTable results = ExecuteProcedureWithRole("ap_XL3_GetScheduleRunMessages", new object[,] { 
                {"nWhoAmI", _userIdentity.UserID},
                {"uniqueid", uniqueid},
                {"nRunID", nRunID}
                }, "RunMessages");
            return results;
        }

        public override bool CanAdminScheduleFromExcel()
        {
            // Administrative scheduling rights are read separately from ordinary scheduling
            // rights, from the cAllowSchedulingAdmin column, and default to false when no row
            // comes back.
            DataTable results = ExecuteProcedureWithRole("ap_XL3_CanAdminSchedule", new object[,] { 
                {"nWhoAmI", _userIdentity.UserID}
                }
            );

            return results.Rows.Count > 0 ? IsTrue(results.Rows[0]["cAllowSchedulingAdmin"]) : false;
        }

        public override void SetFolderPermission(string folderid, string sid, string permission)
        {
            // The folder path or key is resolved to its numeric ID first, because the procedure
            // takes the integer ID rather than the string.
            int nFolderID = GetFolderID(folderid);
            ExecuteProcedure(_connectionString, "ap_XL3_SetFolderPermssion", new object[,] { 
                {"nWhoAmI", _userIdentity.UserID},
                {"folderid", nFolderID},
                {"sid", sid},
                {"permission", permission},
                }
            );
        }

        public override TalmeVio.Model.Scheduling.RepositoryUser GetScheduleUserDetails(int nUserId)
        {
            // Unlike most calls in this class, no nWhoAmI is sent, so the lookup is by user ID
            // alone; returns null when no row comes back.
            DataTable results = ExecuteProcedure(_connectionString, "ap_XL3_GetUserDetails", new object[,] { 
                {"nUserID", nUserId}
                }
            );
            if (results.Rows.Count > 0)
            {
                // GetRepoUser makes one more procedure call to load the user's extra field values.
                return GetRepoUser(results.Rows[0]);
            }

            return null;
        }

        /// <summary>
        /// Turns one member entry into the concrete users it stands for, optionally narrowed to the
        /// subscribers of a schedule. Member type G expands to every user of the group, U to the
        /// single user, and R and any other type add nothing. Group expansion costs one field-value
        /// query per user, because each row goes through GetRepoUser.
        /// </summary>
        public override RepositoryUserCollection ExpandMembers(RepositoryMember memberGroup, Guid scheduleGuid)
        {
            RepositoryUserCollection results = new RepositoryUserCollection();

            if (memberGroup.MemberType == "G")
            {
                DataTable members = ExecuteProcedure(_connectionString, "ap_XL3_GetGroupAllMembers", new object[,] {
                    {"nGroupID", memberGroup.MemberID}
                    }
                );
                foreach (DataRow member in members.Rows)
                {
                    TalmeVio.Model.Scheduling.RepositoryUser user = GetRepoUser(member);
                    results.Add(user);
                }
            }
            else if (memberGroup.MemberType == "R")
            {
                // We will skip this one as we only need to find this if filtering
                // the results and it is will always return the same thing
            }
            else if (memberGroup.MemberType == "U")
            {
                // GetScheduleUserDetails returns null when the user ID has no row, and that result
                // is added as it stands.
                results.Add(this.GetScheduleUserDetails(memberGroup.MemberID));
            }


            // If this is a subscription we have more filtering to do
            //
            if (scheduleGuid != Guid.Empty)
            {
                // If this is a subscription then we have to remove the non subscribed
                //
                ReportSchedule ps = (ReportSchedule)this.GetSchedule(scheduleGuid);
                // With SubscriptionType set to NoSubscription every expanded user is kept; with
                // any other type each user is checked against the schedule one at a time.
                if (ps.SubscriptionType != SubscriptionType.NoSubscription)
                {
                    // The loop walks a copy made by ToArray so that Remove can change the
                    // collection itself while iterating.
                    foreach (TalmeVio.Model.Scheduling.RepositoryUser user in results.ToArray())
                    {
                        if (IsSubscribed(user.MemberID, scheduleGuid, ps.SubscriptionType) == false)
                        {
                            results.Remove(user);
                        }
                    }

                }
            }

            return results;
        }

        public static string GetString(object val)
        {
            // DBNull and null both become an empty string; any other non-string value makes the
            // cast throw InvalidCastException.
            return (val is DBNull || val == null) ? "" : (string)val;
        }

        static int? GetOptionalInt(object val)
        {
            // Maps DBNull or null to a null int?, keeping "no value" distinct from zero, unlike
            // GetInt below.
            return val is DBNull || val == null ? (int?)null : (int)val;
        }

        public static int GetInt(object val)
        {
            // DBNull or null become 0, so a missing value and a stored zero look the same to
            // callers.
            return val is DBNull || val == null ? 0 : (int)val;
        }

        /// <summary>
        /// Every user built here is marked with member type U, matching the U branch of
        /// ExpandMembers.
        /// </summary>
        private TalmeVio.Model.Scheduling.RepositoryUser GetRepoUser(DataRow row)
        {
            TalmeVio.Model.Scheduling.RepositoryUser user = new TalmeVio.Model.Scheduling.RepositoryUser();
            user.MemberType = "U";
            // The ID column is cast directly, so a DBNull user ID throws, while the text columns
            // below fall back to empty strings through GetString.
            user.MemberID = (int)row["nUserID"];
            user.DisplayName = GetString(row["cDisplayName"]);
            user.EmailAddress = GetString(row["cEmail"]);
            user.UserID = GetString(row["cUserName"]);

            // Get the other values
            GetRepoUserOtherFields(user);

            return user;

        }

        private void GetRepoUserOtherFields(TalmeVio.Model.Scheduling.RepositoryUser user)
        {
            // Clearing first means calling this again on the same user replaces its extra fields
            // instead of appending to them.
            user.OtherFields.Clear();
            DataTable values = ExecuteProcedure(_connectionString, "ap_XL3_GetUserFieldValues", new object[,] { 
                {"nWhoAmI", _userIdentity.UserID},
                {"nUserID", user.MemberID},
            }
            );
            foreach (DataRow row in values.Rows)
            {
                // Placeholder and value are cast directly to string, so a DBNull in either column
                // throws InvalidCastException.
                user.OtherFields.Add((string)row["cPlaceHolder"], (string)row["cValue"]);
            }
        }

        public override List<string> GetRepositoryUserFields()
        {
            List<string> results = new List<string>();
            DataTable values = ExecuteProcedure(_connectionString, "ap_XL3_GetUserFields", new object[,] { 
                {"nWhoAmI", _userIdentity.UserID},
            }
            );
            foreach (DataRow row in values.Rows)
            {
                // ToString turns a DBNull placeholder into an empty string instead of throwing,
                // unlike the cast in GetRepoUserOtherFields.
                results.Add(row["cPlaceHolder"].ToString());
            }
            return results;
        }

        public override TalmeVio.Model.Scheduling.ScheduleCollection GetReportSchedules(String path)
        {
            string reportid;
            int revision;
            // The path is split into a report ID and a revision; only the report ID is sent, so
            // schedules are listed for the report regardless of revision.
            GetReportIDwithRevision( path, out reportid, out revision);
            TalmeVio.Model.Scheduling.ScheduleCollection results = new TalmeVio.Model.Scheduling.ScheduleCollection();

            DataTable schedules = ExecuteProcedureWithRole("ap_XL3_GetReportSchedules", new object[,] { 
                {"nWhoAmI", _userIdentity.UserID},
                {"reportid", reportid},
                }
            );

            // Each row becomes one schedule through PopulateSchedule, kept in the order the
            // procedure returns them.
            foreach (DataRow row in schedules.Rows)
            {
                TalmeVio.Model.Scheduling.ReportSchedule rs = PopulateSchedule(row);
                results.Add(rs);
            }
            return results;
        }

        #endregion

        #region User Settings

        public override RepositoryUserSettings GetUserSettings()
        {
            // Starts from the base class settings, so anything the procedure does not supply keeps
            // its base value.
            RepositoryUserSettings results = base.GetUserSettings();

            DataTable values = ExecuteProcedureWithRole("ap_XL3_GetUserStartupPreferences", new object[,] { 
                {"nWhoAmI", _userIdentity.UserID},
                }
            );

            // Values are applied only when a row exists; with no row the base settings come back
            // unchanged and UserID is not set.
            if (values.Rows.Count > 0)
            {
                // These columns are cast directly to String, so a DBNull in any of them throws
                // InvalidCastException.
                results.StartupReport = (String)values.Rows[0]["cStartupReport"];
                results.DefaultView = (String)values.Rows[0]["cDefaultView"];
                results.DisplayName = (String)values.Rows[0]["cDisplayName"];
                results.UserID = _userIdentity.UserID;
            }

            return results;
        }
        #endregion

        #region Report Preferences

        public override void AddBookmark(string path)
        {
            // ParseReportID returns null when the path does not resolve to a report, and in that
            // case nothing is bookmarked and no error is raised.
            DataRow userdata = ParseReportID(path);
            if (userdata != null)
            {
                int reportid = (int)userdata["nReportID"];
                ExecuteProcedure(_connectionString, "ap_XL3_AddBookmark", new object[,] { 
                        {"nWhoAmI", _userIdentity.UserID},
                        {"nReportID", reportid},
                    }
                );
            }
        }

        public override void DeleteBookmark(string path)
        {
            // Mirrors AddBookmark: an unresolved path is a silent no-op.
            DataRow userdata = ParseReportID(path);
            if (userdata != null)
            {
                int reportid = (int)userdata["nReportID"];
                ExecuteProcedure(_connectionString, "ap_XL3_DeleteBookmark", new object[,] { 
                        {"nWhoAmI", _userIdentity.UserID},
                        {"nReportID", reportid},
                    }
                );
            }
        }
        #endregion

        #region Move/Copy
        public override void MoveReport(string reportPath, string destPath)
        {
            // The destination folder ID is looked up before the report check, so that lookup runs
            // even when the report path does not resolve and the move is skipped.
            DataRow userdata = ParseReportID(reportPath);
            int destinationFolderID = GetFolderID(destPath);
            if (userdata != null)
            {
                int reportid = (int)userdata["nReportID"];
                ExecuteProcedureWithRole("ap_XL3_MoveReport", new object[,] { 
                        {"nWhoAmI", _userIdentity.UserID},
                        {"nReportID", reportid},
                        {"nDestFolderID", destinationFolderID},
                    }
                );
            }
        }

        public override void MoveFolder(string folderPath, string destPath)
        {
            // Both paths are resolved to numeric folder IDs before the move; no check is made here
            // that they differ.
            int folderId = GetFolderID(folderPath);
            int destinationFolderID = GetFolderID(destPath);
            ExecuteProcedureWithRole("ap_XL3_MoveFolder", new object[,] { 
                        {"nWhoAmI", _userIdentity.UserID},
                        {"nFolderID", folderId},
                        {"nDestFolderID", destinationFolderID},
                    }
            );
        }

        public override void CopyReport(string reportPath, string destPath)
        {
            // As in MoveReport, the destination lookup runs before the report is known to exist.
            DataRow userdata = ParseReportID(reportPath);
            int destinationFolderID = GetFolderID(destPath);
            if (userdata != null)
            {
                int reportid = (int)userdata["nReportID"];
                // No roll back here
                ExecuteProcedure("ap_XL3_CopyReport", new object[,] { 
                        {"nWhoAmI", _userIdentity.UserID},
                        {"nReportID", reportid},
                        {"nDestFolderID", destinationFolderID},
                        {"nRoles", CreateParameterTable(_userIdentity.Roles)},
                    }
                );
            }
        }

        public override void CopyFolder(string folderPath, string destPath)
        {
            // Source and destination folders are resolved first; the copy then sends the caller's
            // roles alongside both folder IDs.
            int folderId = GetFolderID(folderPath);
            int destinationFolderID = GetFolderID(destPath);
            // No roll back here
            ExecuteProcedure("ap_XL3_CopyFolder", new object[,] { 
                    {"nWhoAmI", _userIdentity.UserID},
                    {"nFolderToCopyId", folderId},
                    {"nDestFolderID", destinationFolderID},
                    {"nRoles", CreateParameterTable(_userIdentity.Roles)},
                }
            );
        }
        #endregion

        #region Preview Image
        public override Tuple<bool,byte[]> GetPreviewImage(string path)
        {
            // The default of true with no image is returned both when the path has no report ID
            // and when the procedure returns no row.
            Tuple<bool, byte[]> results = new Tuple<bool, byte[]>(true, null);
            String reportID;
            int revision;
            GetReportIDwithRevision(path, out reportID, out revision);
            // Unlike the bookmark and move methods, this uses the report ID together with the
            // revision, so each revision can have its own preview.
            if (!String.IsNullOrEmpty(reportID))
            {
                DataTable values = ExecuteProcedureWithRole("ap_XL3_GetPreviewImage", new object[,] { 
                    {"nWhoAmI", _userIdentity.UserID},
                    {"reportid", reportID},
                    {"revision", revision},
                    }
                );
                if (values.Rows.Count > 0)
                {
                    DataRow row = values.Rows[0];
                    // No role will come back from the user data as this is for the web preview of the image only
                    results = new Tuple<bool, byte[]>(IsTrue(row["cUserLevel"]), row["preview"] as byte[]);
                }
            }
            return results;
        }

        public override void UpdatePreviewImage(string path, byte[] image)
        {
            // A path that does not resolve to a report skips the update with no error.
            DataRow userdata = ParseReportID(path);
            if (userdata != null)
            {
                int reportid = (int)userdata["nReportID"];
                ExecuteProcedureWithRole("ap_XL3_AddMainPreviewImage", new object[,] { 
                        {"nWhoAmI", _userIdentity.UserID},
                        {"nReportID", reportid},
                        {"preview", image}
                    }
                );
            }
        }
        #endregion

        #region Comment Attachments

        public override void DeleteCubeCommentAttachment(int commentID, int attachmentID)
        {
            // Both the comment ID and the attachment ID are sent, so an attachment is addressed
            // within its comment rather than by its own ID alone.
            ExecuteProcedure(_connectionString, "ap_XL3_DeleteCubeCommentAttachment", new object[,] { 
                    {"nWhoAmI", _userIdentity.UserID},
                    {"nCommentID", commentID},
                    {"nAttachmentID", attachmentID},
                }
            );
        }

        public override byte[] GetCubeCommentAttachment(int commentID, int attachmentID)
        {
            DataTable values = ExecuteProcedure(_connectionString, "ap_XL3_GetCubeCommentAttachment", new object[,] { 
                    {"nWhoAmI", _userIdentity.UserID},
                    {"nCommentID", commentID},
                    {"nAttachmentID", attachmentID},
                }
            );
            if (values.Rows.Count > 0)
            {
                // Returns null both when no row matches and when oData is DBNull, because the as
                // cast does not throw.
                return values.Rows[0]["oData"] as byte[];
            }
            return null;
        }

        public override void AddCubeCommentAttachment(string name, int commentID, byte[] data)
        {
            // The raw bytes are sent as they stand with the given name; nothing here limits their
            // size or checks the name.
            ExecuteProcedure(_connectionString, "ap_XL3_AddCubeCommentAttachment", new object[,] { 
                    {"nWhoAmI", _userIdentity.UserID},
                    {"cName", name},
                    {"nCommentID", commentID},
                    {"data", data}
                }
            );
        }

        #endregion

        #region Cube Comments

        /// <summary>
        /// If the includesdesc option is true then we need to find any comments that 
        /// are at the levels below the ones in the comment keys and add them as well.
        /// </summary>
        private Dictionary<string, List<string>> ExpandCommentKeysForDesc(List<string> commentKeys, List<string> defaultMembers)
        {
            // descKeys maps each parent key to the child keys found for it; expandedKeys starts as
            // a copy so the caller's list is only changed at the end.
            Dictionary<string, List<string>> descKeys = new Dictionary<string, List<string>>();
            List<string> expandedKeys = new List<string>(commentKeys);

            if (defaultMembers != null)
            {
                foreach (string mem in defaultMembers)
                {
                    // For each default member, every key containing "^" plus that member gains a
                    // copy with that text removed, so "A^X^B" with member X also adds "A^B".
                    // Replace removes every occurrence, and keys added for one member are searched
                    // again for later members.
                    foreach (string keystart in expandedKeys.Where(e => e.Contains("^"+mem)).ToArray())
                    {
                        expandedKeys.Add(keystart.Replace("^"+mem,""));
                    }
                }
            }

            // The sub-keys of all expanded keys, with duplicates removed, are what the children
            // query is asked about; the same list later decides which children are already known.
            var originalkeyparents = expandedKeys.SelectMany(x => x.ToSubKeys()).Distinct().ToList();

            DataTable children = ExecuteProcedure("ap_XL3_GetCubeCommentsChildrenKeys", new object[,]
            {
                {"nWhoAmI", _userIdentity.UserID},
                {"keys", CreateParameterTable(originalkeyparents)},
            });

            foreach (DataRow row in children.Rows)
            {
                string parent = GetString(row["cParent"]);
                string child = GetString(row["cChild"]);

                // Children already among the sub-keys are skipped, so only keys not yet in the set
                // cause new keys to be added.
                if (!originalkeyparents.Contains(child))
                {
                    // This row contains a child and a parent key that were not matched with a value
                    // in the original sql select.
                    // See if the one we want is one of them
                    foreach (string keystart in expandedKeys.Where(e => e.Contains(parent))
                        .ToArray())
                    {
                        // Matching is by substring: every expanded key containing the parent text
                        // gains a copy with that text replaced by the child. For example, parent P
                        // and child Q turn "P^M" into an added "Q^M". Keys added by earlier rows
                        // are searched by later rows, so deeper levels can chain when their rows
                        // come later.
                        expandedKeys.Add(keystart.Replace(parent, child));
                        if (descKeys.ContainsKey(parent))
                        {
                            // The child is recorded once per matching key, so a parent found in
                            // two keys lists the same child twice.
                            descKeys[parent].Add(child);
                        }
                        else
                        {
                            descKeys[parent] = new List<string> { child };
                        }
                    }
                }
            }

            // The caller's list is replaced in place with the expanded keys, so the widened list
            // is what the caller holds afterwards.
            commentKeys.Clear();
            commentKeys.AddRange(expandedKeys);
            return descKeys;
        }


        public override CubeCommentCollection GetCubeComments(List<string> commentKeys, bool mergeComments, bool exactMatch, int? nMinCommentID = null, int? nMaxCommentID = null, bool includedesc = false, List<string> defaultMembers = null)
        {
            Dictionary<string, List<string>> descKeys = null;
            if (includedesc)
            {
                // Expansion only runs when descendants are requested, and it rewrites commentKeys
                // before the keys are trimmed below.
                descKeys = ExpandCommentKeysForDesc(commentKeys, defaultMembers);
            }
            // All trailing carets are removed from each key, so "A^B^^" is sent as "A^B".
            List<string> keys = commentKeys.Select(c => c.TrimEnd(new[] { '^' })).ToList();
            // exactMatch picks the by-key procedure; otherwise the partial-key procedure is used,
            // with the same parameters either way.
            string commentsProcedure = "[dbo]." + (exactMatch ? "[ap_XL3_GetCubeCommentsByKey]" : "[ap_XL3_GetCubeCommentsByPartialKey]");
            DataTable results = ExecuteProcedureWithRole(commentsProcedure,
                new object[,]
                {
                            {"nWhoAmI", _userIdentity.UserID},
                            {"nMinCommentID", nMinCommentID},
                            {"nMaxCommentID", nMaxCommentID},
                            {"keys", CreateParameterTable(keys)},
                }, null, true);
            // No grid members are passed here, and descKeys stays null unless includedesc is set.
            return GenerateCommentResults(null, includedesc, mergeComments, results, descKeys);
        }

        public override CubeCommentCollection GetCubeComments(string additionalKey, CubeCommentMemberCollection gridMembers,
            bool includeDescs, bool mergeComments)
        {
            string commentsProcedure = "[dbo].[ap_XL3_GetCubeComments]";
            // Grid members and the additional key go to the procedure directly, and the descendant
            // choice is sent as Y or N instead of being expanded here.
            DataTable results = ExecuteProcedureWithRole(commentsProcedure,
                new object[,]
                {
                            {"nWhoAmI", _userIdentity.UserID},
                            {"cAdditionalKey", additionalKey},
                            {"members", CreateParameterTable(gridMembers)},
                            {"includechildren", includeDescs?"Y":"N"},
                }, null, true);
            // The grid members are handed on to result generation here, while the key-based
            // overload passes null in their place.
            return GenerateCommentResults(gridMembers, includeDescs, mergeComments, results);
        }

        #endregion
    }
}
