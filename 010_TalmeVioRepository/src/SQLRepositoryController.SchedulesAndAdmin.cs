/*
 * Reads and writes report schedules, and runs admin folder and role commands, all through stored
 * procedures. Each private loader empties one collection on a ReportSchedule and refills it from
 * rows matched by the schedule's Guid. GetSchedule builds a schedule from the first row returned,
 * or gives null when there is none. AddSchedule works only on a ReportSchedule: it sets the next
 * run time, sends the child collections as table parameters, then links the returned report rows
 * and raises the change event. The admin getters turn result rows into dictionaries, and a root
 * folder permission update is followed by a folder structure rebuild.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace TalmeVio.Repository
{
    public partial class SQLRepositoryController : RepositoryController
    {
        #region Schedules and Subscription Controls

        private void GetScheduleFailureEmailMembers(Model.Scheduling.ReportSchedule sch)
        {
            // Clearing first means a repeated call replaces the recipients rather than appending
            // to them.
            sch.FailureRecipients.Clear();

            var dt = this.ExecuteProcedureWithRole("ap_CALROTIA_GetScheduleFailureEmailMembers", new object[,]
                               {
                                   { "nWhoAmI", _userIdentity.UserID },
                                   { "uniqueid", sch.Guid }
                               });

            foreach (DataRow r in dt.Rows)
            {
                var eml = new Model.Scheduling.EmailAddress();
                // The MailAddress constructor throws on a malformed address, which stops the loop
                // and leaves the list only partly filled.
                eml.Email = new System.Net.Mail.MailAddress(r["cEmailAddress"].ToString(), r["cDisplayName"].ToString());
                sch.FailureRecipients.Add(eml);
            }
        }

        private void GetScheduleDistributionList(Model.Scheduling.ReportSchedule sch)
        {
            sch.DistributionLists.Clear();

            var dt = this.ExecuteProcedureWithRole("ap_CALROTIA_GetScheduleDistributionLists", new object[,]
                               {
                                   { "nWhoAmI", _userIdentity.UserID },
                                   { "uniqueid", sch.Guid }
                               });

            foreach (DataRow r in dt.Rows)
            {
                // Each row causes a separate GetDistributionList lookup; the Guid constructor
                // throws if the stored uniqueid text is not a valid Guid.
                var dlu = GetDistributionList(new Guid(r["uniqueid"].ToString()));
                sch.DistributionLists.Add(dlu);
            }
        }

        private void GetScheduleRecurrences(Model.Scheduling.ReportSchedule sch)
        {
            sch.WeeklyRecurrenceDays.Clear();
            sch.MonthlyRecurrenceDays.Clear();
            sch.MonthlyRecurrenceMonths.Clear();

            var dt = this.ExecuteProcedureWithRole("ap_CALROTIA_GetScheduleRecurrences", new object[,]
                               {
                                   { "nWhoAmI", _userIdentity.UserID },
                                   { "uniqueid", sch.Guid }
                               });

            foreach (DataRow r in dt.Rows)
            {
                // The row's type code picks the target list: W for weekdays, D for days of the
                // month, M for months. Rows with any other code are skipped silently.
                switch (r["cRecurrenceType"].ToString())
                {
                    case "W":
                        // The unboxing cast needs nValue to hold an int; any other numeric type
                        // throws InvalidCastException. For example, a W row with value 1 becomes
                        // DayOfWeek.Monday, because Sunday is 0.
                        sch.WeeklyRecurrenceDays.Add((DayOfWeek)((int)r["nValue"]));
                        break;
                    case "D":
                        sch.MonthlyRecurrenceDays.Add((int)r["nValue"]);
                        break;
                    case "M":
                        sch.MonthlyRecurrenceMonths.Add((int)r["nValue"]);
                        break;
                }
            }

        }
        
        public override Model.Scheduling.Schedule GetSchedule(Guid id)
        {
            var dt = ExecuteProcedureWithRole("ap_CALROTIA_GetSchedule", new object[,]{
                                           { "nWhoAmI", _userIdentity.UserID },
                                           { "uniqueid", id }
                                           });
            // Only the first row is used, and an empty result gives null instead of an exception.
            if (dt.Rows.Count > 0)
            {
                return PopulateSchedule(dt.Rows[0]);
            }
            return null;
        }
        
        public override bool AddSchedule(Model.Scheduling.Schedule sch)
        {
            // Any other Schedule subtype returns false without calling the database.
            var s = sch as Model.Scheduling.ReportSchedule;

            if (s != null)
            {
                // This must run before the parameter array is built, because dtNextRunTime reads
                // NextRunTime.
                UpdateNextRunTime(sch);
                // A FolderID of -1 is sent as -7, and any other ID is sent unchanged. Recipients,
                // distribution list Guids and recurrence values go in as table parameters.
                var dt = this.ExecuteProcedure(_connectionString, "ap_CALROTIA_AddSchedule", new object[,]
                    {
                        { "nFolderID", s.FolderID == -1 ? -7 : s.FolderID },
                        { "nWhoAmI", _userIdentity.UserID },
                        { "cName", s.Name },
                        { "cDescription", s.Description },
                        { "cEnabled", s.Enabled ? "Y" : "N" },
                        { "cEMailSubject", s.EmailSubjectTemplate },
                        { "cEmailBody", s.EmailBodyTemplate },
                        { "cIsHTML", s.IsHTML ? "Y" : "N" },
                        { "nSubscriptionType", (int)s.SubscriptionType },
                        { "cMergeFiles", s.MergeFiles ? "Y" : "N" },
                        { "cAllowUserRun", s.AllowUserRun ? "Y" : "N" },
                        { "cRecurrenceType", ConvertRecurrenceType(s.RecurrenceType) },
                        { "dtFirstRunTime", s.FirstRunTime },
                        { "dtNextRunTime", s.NextRunTime },
                        { "nRecurEvery", s.RecurEvery },
                        { "recurrencevalues", CreateParameterReccurenceTable(s) },
                        { "emailmembers", CreateParameterTable(s.Recipients) },
                        { "distributionlists", CreateParameterTable(s.DistributionLists.Select(list => list.Guid)) },
                        { "failureemailmembers", CreateParameterTable(s.FailureRecipients) }
                    });

                // Success needs at least one returned row. The report link-up and the change
                // notification happen only in that case.
                if (dt != null && dt.Rows.Count > 0)
                {
                    AddScheduleReport(s, dt);
                    OnSchedulesChanged(sch);
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region Admin Panel stored procs
        public override Dictionary<int, string> GetAdminRootFolders()
        {
            var rootFolders = ExecuteProcedure("adm_GetFolders", new object[0, 0]);
            var resulttable = new Dictionary<int, string>();

            foreach (DataRow r in rootFolders.Rows)
            {
                // Dictionary.Add throws on a duplicate key, so a repeated folder ID in the result
                // fails the whole call.
                resulttable.Add(GetInt(r["nFolderID"]), GetString(r["cName"]));
            }
            return resulttable;
        }

        //Get list of all permissions for a given root folder.
        public override Dictionary<int, string> GetAdminFolderPermissions(int folder)
        {
            var folderPerms = ExecuteProcedure("role.adm_FolderPermissions", new object[,]
                {
                    { "nWhoAmI", _userIdentity.UserID },
                    { "nFolderID", folder }
                });

            var result = new Dictionary<int, string>();

            foreach (DataRow r in folderPerms.Rows)
            {
                // Keys are member IDs, so two rows for the same member would throw here.
                result.Add(GetInt(r["nMemberID"]), GetString(r["cAccessRight"]));
            }

            return result;
        }

        //Get list of comment levels.
        public override Dictionary<string, string> GetAdminCommentLevels()
        {
            var commentLevels = ExecuteProcedure("adm_GetCommentLevels", new object[0, 0]);
            var result = new Dictionary<string, string>();

            foreach (DataRow r in commentLevels.Rows)
            {
                // Level codes become keys and descriptions become values, and a repeated level
                // code throws.
                result.Add(GetString(r["cLevel"]), GetString(r["cDescription"]));
            }
            return result;
        }

        //Delete a role from the repository.
        public override void AdminDeleteRole(int id)
        {
            ExecuteProcedure("Role.adm_DeleteRole",
                new object[,] {
                        { "nWhoAmI", _userIdentity.UserID },
                        { "nRoleID", id }
                    });
        }

        // Set the permissions on a root folder.
        public override void AdminSetRootFolderPermissions(int folderID, List<object> permissions)
        {
            var updatedPermissions = new List<Tuple<int, string>>();

            // Binding is dynamic, so each item must expose roleid and accesslevel values that can
            // be cast to int and string. A missing member or a wrong type fails only at runtime.
            foreach (dynamic p in permissions)
            {
                updatedPermissions.Add(new Tuple<int, string>((int)p.roleid, (string)p.accesslevel));
            }

            this.ExecuteProcedure("Role.adm_UpdateRootFolderPermissions",
                new object[,] {
                        { "nWhoAmI", _userIdentity.UserID },
                        { "nFolderID", folderID },
                        { "permissions", CreateParameterTable(updatedPermissions) }
                    });
            
            // The rebuild runs after the permission update; if the update throws, the rebuild is
            // skipped.
            this.ExecuteProcedure("ap_CALROTIA_RebuildFolderStructure",
                new object[,] {
                        { "nWhoAmI", _userIdentity.UserID }
                    });
        }
        #endregion
    }
}
