/*
 * Reads and writes comment-tag users, report schedules, immediate-run requests and distribution
 * lists for the SQL-backed repository controller. Most methods call a stored procedure with a
 * name/value array that includes the current user's ID. They then map the returned DataTable rows
 * to model objects, or count any returned row as success. Variable-length lists go to procedures
 * as two-column table parameters built by CreateParameterTable, and recurrence patterns as
 * letter/number rows from CreateParameterReccurenceTable. Role-based recipients are resolved by
 * walking directory groups recursively, and each user found can be filtered by the schedule's
 * subscription settings. Immediate-run requests are kept in an XML file in the mapped scheduling
 * directory instead of the database.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Security.Principal;
using TalmeVio.Model.Scheduling;
using TalmeVio.Repository.Admin;
using TalmeVio.Controller;
using DistributionList = TalmeVio.Model.Scheduling.DistributionList;
using IdentityReference = System.Security.Principal.IdentityReference;
using NTAccount = System.Security.Principal.NTAccount;
using SecurityIdentifier = System.Security.Principal.SecurityIdentifier;
using TalmeVio.Collections;
using System.Security.Claims;
using TalmeVio.Xml.Serialization;
using System.Net.NetworkInformation;
using TalmeVio.Model;

namespace TalmeVio.Repository
{
    public partial class SQLRepositoryController : RepositoryController
    {
        #region COMMENT TAGS

        /// <summary>
        /// Builds one RepositoryUser per row returned for the current user, filling only display
        /// name, user name and email. SID and country are left unset, and no rows gives an empty
        /// list.
        /// </summary>
        private List<RepositoryUser> GetAvailableGroupCommentTags()
        {
            var table = ExecuteProcedure("ap_XL3_GetCommentTagUsers",
                                         new object[,] { { "nWhoAmI", _userIdentity.UserID } });
            var members = new List<RepositoryUser>();
            foreach (DataRow row in table.Rows)
            {
                var user = new RepositoryUser();
                user.DisplayName = GetString(row["cDisplayName"]);
                user.UserName = GetString(row["cUserName"]);
                user.Email = GetString(row["cEmail"]);
                members.Add(user);
            }
            return members;
        }

        /// <summary>
        /// Each returned role row carries a directory path whose entry is expanded into users.
        /// Guid.Empty is passed as the schedule, so CheckScheduleSubscriptions lets every user with
        /// a display name and email through. A second pass then validates each user by SID and
        /// drops those whose row has cAllowTagging set to "N". Users for whom no validation row
        /// comes back are kept.
        /// </summary>
        private List<RepositoryUser> GetAvailableRoleCommentTags()
        {
            var table = ExecuteProcedureWithRole("ap_XL3_GetCommentTagRoles",
                                                 new object[,] { { "nWhoAmI", _userIdentity.UserID } });
            var members = new List<RepositoryUser>();
            foreach (DataRow row in table.Rows)
            {
                var roleID = GetString(row["cSid"]);
                var dse = new DirectoryEntry(GetString(row["cPath"]));
                ExpandGroupMembers(dse, members, Guid.Empty);
            }
            // Iterating a ToArray copy lets members.Remove run inside the loop; removing from the
            // list being enumerated would throw InvalidOperationException.
            foreach (var item in members.ToArray())
            {
                var userTable = ExecuteProcedure(_connectionString, "ap_Xl3_ValidateUserSID", new object[,] { { "@sid", item.SID }, { "fromservice", "Y" } });
                if (userTable.Rows.Count > 0)
                {
                    if (GetString(userTable.Rows[0]["cAllowTagging"]) == "N")
                    {
                        members.Remove(item);
                    }
                }
            }
            return members;
        }
        #endregion

        #region SCHEDULING

        private static void UpdateNextRunTime(Schedule sch)
        {
            //We need to set the next run time to somewhere if it is max value, as this just means an enabled new schedule that we need to be able to see.
            //We only update the next run time if the first run time is in the past.
            //If the first run time is in the future, we set the next run time to that, because at the moment this does not calculate future dates until the first run date is passed.
            if (sch.NextRunTime == DateTime.MaxValue)
            {
                // Example: a new enabled schedule with NextRunTime at MaxValue and FirstRunTime
                // tomorrow gets NextRunTime set to tomorrow. With FirstRunTime yesterday, the
                // schedule computes its own next time instead.
                if (sch.FirstRunTime < DateTime.Now)
                    sch.UpdateNextRunTime();
                else
                    sch.NextRunTime = sch.FirstRunTime;
            }
        }

        /// <summary>
        /// Uses the given parameters to create and populate a datatable that is required by the storedprocedures that use table values parameters to handle variable length
        /// lists of data see CreateParameterReccurenceTable for an example of how it works
        /// ***Any table value parameter types used in T-SQL procedures must be linked to the same format as this datatable.***
        /// </summary>
        private DataTable CreateParameterTable(ParameterCollection values)
        {
            // The table always has both columns, so a null collection still yields a valid, empty
            // table parameter instead of a null value the procedure would have to handle.
            DataTable dt = new DataTable();
            dt.Columns.Add("cValue1", typeof(string));
            dt.Columns.Add("cValue2", typeof(string));

            if (values != null)
            {
                foreach (var val in values)
                {
                    // Each pair becomes one row, with Name in cValue1 and Value in cValue2, in the
                    // collection's enumeration order.
                    DataRow dr = dt.NewRow();
                    dr["cValue1"] = val.Name;
                    dr["cValue2"] = val.Value;
                    dt.Rows.Add(dr);
                }
            }
            return dt;
        }

        /// <summary>
        /// Gets the days & months recurrence values from the passed schedule object and populates a recurrence datatable that can be passed to the ap_XL3_UpdateSchedules procedure
        /// to update the database accounting for any changes made to the recurrence patterns 
        /// </summary>
        private DataTable CreateParameterReccurenceTable(Schedule schedule)
        {
            // Rows are tagged by letter: "W" for a weekly day as its enum integer, "D" for a day
            // of the month and "M" for a month number. Example: a monthly schedule on days 1 and
            // 15 in months 3 and 6 gives rows (D,1), (D,15), (M,3), (M,6), with all days before
            // all months.
            DataTable dt = new DataTable();
            dt.Columns.Add("cValue", typeof(string));
            dt.Columns.Add("nValue", typeof(int));

            List<Tuple<string, int>> values = new List<Tuple<string, int>>();
            switch (schedule.RecurrenceType)
            {
                case RecurrenceType.Weekly:
                    //Add the recurring days to a list of tuples
                    schedule.WeeklyRecurrenceDays.ForEach(day => { values.Add(new Tuple<string, int>("W", (int)day)); });
                    break;
                case RecurrenceType.Monthly:
                    //Add each day and month to a single list of tuples
                    schedule.MonthlyRecurrenceDays.ForEach(day => { values.Add(new Tuple<string, int>("D", day)); });
                    schedule.MonthlyRecurrenceMonths.ForEach(month => { values.Add(new Tuple<string, int>("M", month)); });
                    break;
                default:
                    //For daily and custom no recurrence days or months are specified so we don't add anything to the table.
                    break;
            }

            //If we found schedule recurrence day or months add them to the table otherwise we will just return an empty table
            if (values.Count > 0)
            {
                foreach (var val in values)
                {
                    DataRow dr = dt.NewRow();
                    dr["cValue"] = val.Item1;
                    dr["nValue"] = val.Item2;
                    dt.Rows.Add(dr);
                }
            }
            return dt;
        }

        /// <summary>
        /// Converts the value in the dataset not in a tidy enum recurrence type, this was considered easier than handling the enum in the DB
        /// </summary>
        /// <param name="recurrenceType">the text return by the datarow for the recurence</param>
        private RecurrenceType ConvertRecurrenceType(string recurrenceType)
        {
            // This is the inverse of the enum overload below. Any letter other than D, W or M,
            // including a blank or null, comes back as default(RecurrenceType), the enum's zero
            // value.
            switch (recurrenceType)
            {
                case "D":
                    return RecurrenceType.Daily;
                case "W":
                    return RecurrenceType.Weekly;
                case "M":
                    return RecurrenceType.Monthly;
                default:
                    return default(RecurrenceType);
            }
        }

        /// <summary>
        /// Converts an enum recurrence type into an indicator letter for the database
        /// </summary>
        /// <param name="recurrenceType">the recurrence type to convert</param>
        private string ConvertRecurrenceType(RecurrenceType recurrenceType)
        {
            // Any type other than the three listed is stored as a single space. Reading that back
            // through the string overload yields default(RecurrenceType).
            switch (recurrenceType)
            {
                case RecurrenceType.Daily:
                    return "D";
                case RecurrenceType.Weekly:
                    return "W";
                case RecurrenceType.Monthly:
                    return "M";
                default:
                    return " ";
            }
        }

        /// <summary>
        /// Because the method uses yield return, the procedure runs only when the caller starts
        /// enumerating, and again on each new enumeration. Each row yields one distribution list
        /// ID.
        /// </summary>
        protected internal override IEnumerable<int> GetScheduleDistributionLists(ReportSchedule rep)
        {
            DataTable dt = ExecuteProcedureWithRole("ap_XL3_GetScheduleAllDistributionLists", new object[,] { { "uniqueid", rep.Guid }, { "nWhoAmI", _userIdentity.UserID } });

            foreach (DataRow dataRow in dt.Rows)
            {
                yield return GetInt(dataRow["nDistributionListID"]);
            }
        }
        public override void UpdateScheduleDistributionLists(ReportSchedule schedule, List<int> distributionLists)
        {
            // The whole ID list is sent in one table parameter alongside the schedule guid and the
            // current user.
            ExecuteProcedure(_connectionString, "ap_XL3_UpdateScheduleDistributionLists",
                new object[,]
                {
                    { "uniqueid", schedule.Guid },
                    { "nWhoAmI", _userIdentity.UserID },
                    { "distributionlists", CreateParameterTable(distributionLists) }
                });
        }
        /// <summary>
        /// Update a schedule object. ID not set by caller so all values are passed in apart from ID from the object
        /// </summary>
        /// <param name="sch">schedule object</param>
        /// <returns>whether whether or not the update was successful</returns>
        public override bool UpdateSchedule(Schedule sch)
        {
            // Only ReportSchedule instances are saved. Any other Schedule subtype returns false
            // without a database call and without raising OnSchedulesChanged.
            ReportSchedule rep = sch as ReportSchedule;
            if (rep != null)
            {
                // The next run time is normalised before the parameters are built, so
                // dtNextRunTime is sent as a real date for a new schedule whose value is still
                // MaxValue.
                UpdateNextRunTime(sch);
                // Flags go as "Y"/"N", the recurrence type as its single letter, and the lists of
                // recipients, failure recipients and distribution list guids as table parameters.
                // Report items are not part of this call; they are added afterwards from the
                // returned row.
                var table = ExecuteProcedure(_connectionString, "ap_XL3_UpdateSchedule",
                    new object[,]
                    {
                        { "uniqueid", rep.Guid },
                        { "nWhoAmI", _userIdentity.UserID },
                        { "cName", rep.Name },
                        { "cDescription", rep.Description },
                        { "cEnabled", rep.Enabled ? "Y" : "N" },
                        { "cEMailSubject", rep.EmailSubjectTemplate },
                        { "cEmailBody", rep.EmailBodyTemplate },
                        { "cIsHTML", rep.IsHTML ? "Y" : "N" },
                        { "nSubscriptionType", (int)rep.SubscriptionType },
                        { "cMergeFiles", rep.MergeFiles ? "Y" : "N" },
                        { "cAllowUserRun", rep.AllowUserRun ? "Y" : "N" },
                        { "cRecurrenceType", ConvertRecurrenceType(rep.RecurrenceType) },
                        { "dtFirstRunTime", rep.FirstRunTime },
                        { "dtNextRunTime", rep.NextRunTime },
                        { "nRecurEvery", rep.RecurEvery },
                        { "recurrencevalues", CreateParameterReccurenceTable(rep) },
                        { "emailmembers", CreateParameterTable(rep.Recipients) },
                        { "distributionlists", CreateParameterTable(rep.DistributionLists.Select(list => list.Guid)) },
                        { "failureemailmembers", CreateParameterTable(rep.FailureRecipients) }
                    });

                // A returned row is needed both as the success signal and as the source of the
                // schedule's uniqueid and nScheduleID. So report items are written and listeners
                // notified only after the schedule row itself was saved.
                if (table != null && table.Rows.Count > 0)
                {
                    AddScheduleReport(rep, table);
                    OnSchedulesChanged(sch);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads only the first result row. Its uniqueid is written back onto the schedule, which
        /// gives a newly created schedule its database guid, and its nScheduleID links each report
        /// row.
        /// </summary>
        private void AddScheduleReport(ReportSchedule schedule, DataTable result)
        {
            schedule.Guid = new Guid(result.Rows[0]["uniqueid"].ToString());
            // The direct cast requires the column to hold a non-null int; DBNull or another
            // numeric type throws InvalidCastException.
            int nScheduleID = (int)result.Rows[0]["nScheduleID"];

            //  Set up the order for the new report item
            int i = 0;
            // The first pass numbers reports 0, 1, 2 and so on in list order, overwriting any
            // Order values already set. This lets the second pass store the list position as
            // nOrder.
            foreach (var rd in schedule.Reports)
            {
                rd.Order = i++;
            }

            foreach (var rd in schedule.Reports)
            {
                string uniqueIDStr;
                int Rev;
                // When scheduling uses paths, the report is identified by cPath alone, and
                // reportuniqueid is sent as an empty guid. Otherwise the guid string is looked up
                // from the path.
                if (SchedulingUsesPath)
                {
                    uniqueIDStr = Guid.Empty.ToString();
                    Rev = 0;
                }
                else
                {
                    GetReportIDwithRevision(rd.Path, out uniqueIDStr, out Rev);
                }
                // One procedure call is made per report. Render and area types go as their enum
                // integers, and parameters and role names go as table parameters.
                ExecuteProcedure(_connectionString, "ap_XL3_AddScheduleReport",
                    new object[,]
                    {
                        { "nWhoAmI", _userIdentity.UserID },
                        { "nScheduleID", nScheduleID },
                        { "reportuniqueid", new Guid(uniqueIDStr) },
                        { "cEmailAttachment", rd.EmailAttachment ? "Y" : "N" },
                        { "cEmailHyperlink", rd.EmailHyperlink ? "Y" : "N" },
                        { "cIncludeToolbarParameterInHyperlink", rd.IncludeHyperlinkToolbarParameter ? "Y" : "N" },
                        { "cSaveReportToFile", rd.SaveReportToFile ? "Y" : "N" },
                        { "cSaveReportToFilePath", rd.SaveReportToFilePath },
                        { "cOverrideFilename", rd.OverrideFilename },
                        { "nRenderType", (int)rd.RenderType },
                        { "nRenderAreaType", (int)rd.RenderAreaType },
                        { "cRenderAreaDetail", rd.RenderAreaDetail },
                        { "parameters", CreateParameterTable(rd.Parameters) },
                        { "roles", CreateParameterTable(rd.RoleNames) },
                        { "cMultiSheetSelections", rd.MultiSheetSelections },
                        { "cConvertToValues", rd.ConvertFormulasToValues ? "Y" : "N" },
                        { "nOrder", rd.Order },
                        { "cPath", rd.Path }
                    });
            }
        }

        /// <summary>
        /// Any returned row counts as success. The in-memory schedule is then set to disabled
        /// before it is handed to OnSchedulesChanged. No rows leaves the object untouched and
        /// returns false.
        /// </summary>
        public override bool DeleteSchedule(Schedule schedule)
        {
            DataTable table = ExecuteProcedureWithRole("ap_XL3_DeleteSchedule",
                new object[,] { { "uniqueid", schedule.Guid }, { "nWhoAmI", _userIdentity.UserID } });

            if (table.Rows.Count > 0)
            {
                schedule.Enabled = false;
                OnSchedulesChanged(schedule);
                return true;
            }

            return false;
        }

        public override Dictionary<Guid, ScheduleRunResult> GetScheduleRunResults()
        {
            // Always returns a new empty dictionary; no run results are read here.
            return new Dictionary<Guid, ScheduleRunResult>();
        }

        protected string ImmediateRunFilePath
        {
            get
            {
                // FileInfo.FullName turns the combined path into an absolute one, so a relative
                // mapped directory still gives a full file path.
                return new FileInfo(Path.Combine(_schedulingDirectoryMapped,
                    "immediateRun.xml")).FullName;
            }
        }
        
        /// <summary>
        /// Static, so the setting is shared by every controller instance in the process.
        /// </summary>
        public static bool LimitManageToUserRoles { get; set; }

        /// <summary>
        /// Returns null when the scheduling directory does not exist. Otherwise it returns the
        /// collection loaded from the XML file, or an empty collection when the file is missing.
        /// </summary>
        public override ImmediateRunCollection GetImmediateRuns()
        {
            return GetScheduleObjectCollection<ImmediateRunCollection, ImmediateRunItem>(ImmediateRunFilePath);
        }

        public override bool AddImmediateRunEmail(MailAddress emailAddress, SmtpServer smtpServer, string subject, string bodyText)
        {
            // Reads the current file, adds the email request keyed by its guid, and saves the
            // collection back to the same path. A missing scheduling directory makes the read
            // return null, so this returns false.
            return AddScheduleObject<ImmediateRunCollection, ImmediateRunItem>(GetImmediateRuns(), new EmailImmediateRunItem(emailAddress.Address, smtpServer, subject, bodyText), ImmediateRunFilePath);
        }

        public override bool AddImmediateRunSchedule(string schedulePattern)
        {
            // Follows the same read, add and save path as the email request, with a schedule
            // pattern item. A guid already in the file raises ArgumentException from
            // AddScheduleObject.
            return AddScheduleObject<ImmediateRunCollection, ImmediateRunItem>(GetImmediateRuns(), new ScheduleImmediateRunItem(schedulePattern), ImmediateRunFilePath);
        }

        /// <summary>
        /// T is the collection type and t its item type. Nothing is created or loaded when the
        /// directory is missing. XmlWrittenIfEmpty is set on every collection returned, whether or
        /// not a file was loaded.
        /// </summary>
        private T GetScheduleObjectCollection<T,t>(string path) where T: SerialisableAbstractObjectCollection<t>, new() where t: ISerialisableObject
        {
            if (!Directory.Exists(_schedulingDirectoryMapped)) return default(T);
            var coll = new T();
            if (File.Exists(path))
                coll.LoadXml(path);
            coll.XmlWrittenIfEmpty = true;
            return coll;
        }

        /// <summary>
        /// A null collection returns false and writes nothing. A guid already present throws
        /// ArgumentException before the add, so neither the collection nor the file changes.
        /// Otherwise the item is added and the whole collection is saved to path.
        /// </summary>
        private static bool AddScheduleObject<T, t>(T coll, t obj, string path) where T: SerialisableAbstractObjectCollection<t>, IGuidObjectCollection<t> where t: ISerialisableObject, IGuidObject
        {
            if (coll == null) return false;
            if (coll[obj.Guid] != null)
                throw new ArgumentException("Object already exists.");
            coll.Add(obj);
            coll.SaveXml(path);
            return true;
        }

        public override DistributionList GetDistributionList(Guid id)
        {
            // Only the first row is mapped; no rows returns null. Mapping makes further procedure
            // calls to load the list's groups and members.
            var table = ExecuteProcedure(_connectionString, "ap_XL3_GetDistributionList", new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "uniqueid", id } });
            if (table.Rows.Count > 0)
            {
                return PopulateDistributionList(table.Rows[0]);
            }
            return null;
        }

        public override bool AddDistributionList(DistributionList distributionList)
        {
            // Groups go as a table of their guids and members through CreateMemberParameterTable.
            // On a returned row, the generated uniqueid is written back onto the list, so the
            // caller's object carries its new guid.
            var table = ExecuteProcedure(_connectionString, "ap_XL3_AddDistributionList",
                        new object[,]
                        {
                            { "nWhoAmI", _userIdentity.UserID },
                            { "cName", distributionList.Name },
                            { "groups", CreateParameterTable(distributionList.Groups.Select(g => g.Guid)) },
                            { "members", CreateMemberParameterTable(distributionList.RepositoryMembers) }
                        });

            if (table != null && table.Rows.Count > 0)
            {
                distributionList.Guid = new Guid(table.Rows[0]["uniqueid"].ToString());
                return true;
            }
            return false;
        }

        public override bool UpdateDistributionList(DistributionList distributionList)
        {
            // Has the same shape as the add, plus the existing guid. The guid in the result row
            // replaces the one on the object, and no row returns false.
            var table = ExecuteProcedure(_connectionString, "ap_XL3_UpdateDistributionList",
                        new object[,]
                        {
                            { "nWhoAmI", _userIdentity.UserID },
                            { "uniqueid", distributionList.Guid },
                            { "cName", distributionList.Name },
                            { "groups", CreateParameterTable(distributionList.Groups.Select(g => g.Guid)) },
                            { "members", CreateMemberParameterTable(distributionList.RepositoryMembers) }
                        });

            if (table != null && table.Rows.Count > 0)
            {
                distributionList.Guid = new Guid(table.Rows[0]["uniqueid"].ToString());
                return true;
            }
            return false;
        }

        public override bool DeleteDistributionList(DistributionList distributionList)
        {
            // The returned table is not inspected; true is returned whenever the call completes
            // without throwing.
            ExecuteProcedure(_connectionString, "ap_XL3_DeleteDistributionList",
                new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "uniqueid", distributionList.Guid } });
            return true;
        }

        public override DistributionGroupCollection GetDistributionGroups()
        {
            DistributionGroupCollection list = new DistributionGroupCollection();
            // Each row becomes a fully populated group, and each group costs further procedure
            // calls for its roles and email members.
            DataTable table = this.ExecuteProcedure(_connectionString, "ap_XL3_GetDistributionGroups",
                new object[,] { { "nWhoAmI", _userIdentity.UserID } });
            foreach (DataRow dataRow in table.Rows)
            {
                DistributionGroup group = this.PopulateDistributionGroup(dataRow);
                list.Add(group);
            }
            return list;
        }
        /// <summary>
        /// Reads the guid from the "uniqueID" column, then replaces the list's groups and members
        /// with separate procedure calls. Each group in turn loads its own details.
        /// </summary>
        private DistributionList PopulateDistributionList(DataRow row)
        {
            DistributionList distributionList = new DistributionList();
            distributionList.Name = row["cName"].ToString();
            distributionList.Guid = new Guid(row["uniqueID"].ToString());
            distributionList.DatabaseConnection = row["cDatabaseConnection"].ToString();
            distributionList.PopulateQuery = row["cPopulateQuery"].ToString();

            this.GetDistributionListGroups(distributionList);
            this.GetDistributionListMembers(distributionList);

            return distributionList;
        }
        #region Distribution Object Management

        /// <summary>
        /// A throwaway list carrying only the guid lets GetDistributionListMembers fill in the
        /// stored members. Only members of type "R" are expanded, each into the SIDs of that role's
        /// members. The Contains check keeps order of first appearance, so a SID shared by two
        /// roles appears once.
        /// </summary>
        public override List<string> GetRoleMembers(Guid guid, Guid scheduleGuid)
        {
            DistributionList list = new DistributionList();
            list.Guid = guid;
            GetDistributionListMembers(list);

            List<string> members = new List<string>();

            foreach (var roleMember in list.RepositoryMembers.Where(m=>m.MemberType=="R"))
            {
                foreach (DataRow row in ExecuteProcedure("[Role].[ap_XL3_GetRoleMembers]",
                                                         new object[,] { { "nRoleID", roleMember.MemberID } }).Rows)
                {
                    string sid = GetString(row["cSid"]);
                    if (!members.Contains(sid))
                    {
                        members.Add(sid);
                    }
                }
            }

            return members;
        }
        /// <summary>
        /// Uses the same role lookup as GetRoleMembers, but resolves each role member's directory
        /// path into users and passes scheduleGuid so subscription filtering applies. The result
        /// holds (display name, country, email) for each collected user with an email.
        /// </summary>
        public override List<Tuple<string, string, string>> ExpandRoleMembers(Guid guid, Guid scheduleGuid)
        {
            List<RepositoryUser> members = new List<RepositoryUser>();
            List<Tuple<string, string, string>> results = new List<Tuple<string, string, string>>();
            DistributionList list = new DistributionList();
            list.Guid = guid;
            GetDistributionListMembers(list);
            foreach (var roleMember in list.RepositoryMembers.Where(m => m.MemberType == "R"))
            {
                foreach (DataRow row in ExecuteProcedure("[Role].[ap_XL3_GetRoleMembers]", new object[,] { { "nRoleID", roleMember.MemberID } }).Rows)
                {
                    var roleID = GetString(row["cSid"]);
                    DirectoryEntry dse = new DirectoryEntry(GetString(row["cPath"]));
                    this.ExpandGroupMembers(dse, members, scheduleGuid);
                }
            }

            foreach (var member in members)
            {
                if (!string.IsNullOrEmpty(member.Email))
                {
                    results.Add(new Tuple<string, string, string>(member.DisplayName, member.CountryID, member.Email));
                }
            }
            return results;
        }

        /// <summary>
        /// The visited set is case-insensitive, so two paths that differ only in letter case count
        /// as the same group.
        /// </summary>
        private void ExpandGroupMembers(DirectoryEntry entry, List<RepositoryUser> members, Guid scheduleGuid)
        {
            ExpandGroupMembers(entry, members, scheduleGuid, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The domain root taken from the entry's path is prefixed to each member string returned
        /// for a group to form the child entry's path. Groups recurse, users and inetOrgPerson
        /// entries may be added, and any other schema class is ignored.
        /// </summary>
        private void ExpandGroupMembers(DirectoryEntry entry, List<RepositoryUser> members, Guid scheduleGuid, HashSet<string> visitedGroups)
        {
            string sRoot = "";
            SQLAdminController.GetDomainRoot(entry.Path, out sRoot);
            // Nested groups recurse with a visited set, so each group is expanded once even when
            // membership is circular.
            if (entry.SchemaClassName == "group")
            {
                if (!visitedGroups.Add(entry.Path)) return;
                foreach (var subEntry in SQLAdminController.GetGroupMembers(entry))
                {
                    DirectoryEntry gEntry = new DirectoryEntry(sRoot + subEntry);
                    ExpandGroupMembers(gEntry, members, scheduleGuid, visitedGroups);
                }
            }
            else if (entry.SchemaClassName == "user" || entry.SchemaClassName.ToLower() == "inetorgperson" )
            {
                // Entries without a displayname property are skipped entirely, even when they have
                // a mail address.
                if (entry.Properties.Contains("displayname"))
                {
                    string displayName = "";
                    string email = "";
                    string countryCode = "";
                    string userName = "";
                    if (entry.Properties["displayName"].Count > 0)
                    {
                        displayName = GetString(entry.Properties["displayName"][0]);
                    }
                    if (entry.Properties.Contains("mail") && entry.Properties["mail"].Count > 0)
                    {
                        email = GetString(entry.Properties["mail"][0]);
                    }
                    if (entry.Properties.Contains("c") && entry.Properties["c"].Count > 0)
                    {
                        countryCode = GetString(entry.Properties["c"][0]);
                    }
                    if (entry.Properties.Contains("samaccountname") && entry.Properties["samaccountname"].Count > 0)
                    {
                        userName = GetString(entry.Properties["samaccountname"][0]);
                    }

                    // A user is added only with a non-empty display name and email, an email not
                    // already collected and a passing subscription check. The email comparison is
                    // exact and case-sensitive. Because && short-circuits, the subscription check
                    // with its database calls runs only for new users who have an email. Example:
                    // one person reached through two groups is added once, and the second visit
                    // stops at the email check.
                    if (!displayName.IsNullOrEmpty() && !email.IsNullOrEmpty() && !members.Any(m => m.Email == email) && 
                        CheckScheduleSubscriptions(scheduleGuid, SQLAdminController.GetSid(entry))
                       )
                    {
                        RepositoryUser member = new RepositoryUser();
                        member.DisplayName = displayName;
                        member.Email = email;
                        member.CountryID = countryCode;
                        member.UserName = userName;
                        member.SID = SQLAdminController.GetSid(entry);

                        members.Add(member);
                    }

                }
            }
        }

        /// <summary>
        /// Guid.Empty or a NoSubscription schedule includes every user. Otherwise the user's ID is
        /// looked up by SID, and their subscription status decides. A SID with no user row is
        /// included only for Opt_Out schedules. The schedule is loaded again on each call, and the
        /// cast throws InvalidCastException if it is not a ReportSchedule.
        /// </summary>
        private bool CheckScheduleSubscriptions(Guid scheduleGuid,string sid)
        {
            if (scheduleGuid != Guid.Empty)
            {
                ReportSchedule schedule = (ReportSchedule)GetSchedule(scheduleGuid);

                int nUserID = -1;

                if (schedule.SubscriptionType != SubscriptionType.NoSubscription)
                {
                    var table = this.ExecuteProcedure(_connectionString, "ap_Xl3_ValidateUserSID", new object[,] { { "@sid", sid }, { "fromservice", "Y" } });

                    if (table.Rows.Count > 0)
                    {
                        nUserID = (int)table.Rows[0]["nUserID"];
                        return IsSubscribed(nUserID, scheduleGuid, schedule.SubscriptionType);
                    }
                    else
                    {
                        // we should never get here as a user should always have a user ID before a schedule run
                        return schedule.SubscriptionType == SubscriptionType.Opt_Out;
                    }
                }
            }

            return true;
        }
        /// <summary>
        /// A status row decides directly: "Y" means subscribed, anything else means not subscribed.
        /// Without a row the default follows the type. Example: on an Opt_Out schedule, a user with
        /// no row is subscribed, while a row with "N" excludes them; any other type without a row
        /// excludes the user.
        /// </summary>
        private bool IsSubscribed(int nUserID,Guid scheduleGuid, SubscriptionType subType)
        {
            DataTable dt = ExecuteProcedure(_connectionString, "ap_Xl3_GetSubscriptionStatus",
                                            new object[,] { { "nWhoAmI", nUserID }, { "scheduleguid", scheduleGuid } });
            if (dt.Rows.Count > 0)
            {
                return GetString(dt.Rows[0]["cSubscribed"]) == "Y";
            }
            else
            {
                return subType == SubscriptionType.Opt_Out;
            }
        }

        private void GetDistributionListMembers(DistributionList list)
        {
            // Clearing first makes repeated calls replace the members rather than append to them.
            list.RepositoryMembers.Clear();
            DataTable table = ExecuteProcedure(_connectionString, "ap_XL3_GetDistributionListMembers",
                                               new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "uniqueid", list.Guid } });
            foreach (DataRow row in table.Rows)
            {
                RepositoryMember member = new RepositoryMember();
                // The direct casts require non-null values of exactly these types; a DBNull in any
                // column throws InvalidCastException.
                member.MemberType = (string) row["cMemberType"];
                member.MemberID = (int) row["nMemberID"];
                member.DisplayName = (string) row["cDisplayName"];

                list.RepositoryMembers.Add(member);
            }
        }
        private void GetDistributionListGroups(DistributionList list)
        {
            // Clears the groups first, then loads each one in full by the guid in its row, so one
            // list can trigger several group loads.
            list.Groups.Clear();
            DataTable table = ExecuteProcedure(_connectionString, "ap_XL3_GetDistributionListGroups",
                                               new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "uniqueid", list.Guid } });
            foreach (DataRow row in table.Rows)
            {
                DistributionGroup group = GetDistributionGroup(new Guid(row["uniqueid"].ToString()));
                list.Groups.Add(group);
            }
        }
        private DistributionGroup PopulateDistributionGroup(DataRow row)
        {
            DistributionGroup group = new DistributionGroup();
            group.Name = row["cName"].ToString();
            // The CultureInfo constructor throws CultureNotFoundException when cCulture is not a
            // recognised culture name.
            group.Locale = new CultureInfo(row["cCulture"].ToString());
            group.Guid = new Guid(row["uniqueID"].ToString());
            GetDistributionGroupRoles(group);
            GetDistributionGroupEmailMembers(group);
            GetDistributionGroupMembers(group);
            return group;
        }
        private void GetDistributionGroupMembers(DistributionGroup group)
        {

        }
        private void GetDistributionGroupEmailMembers(DistributionGroup group)
        {
            // Clears first, so reloading replaces the addresses instead of appending to them.
            group.Members.Clear();
            DataTable table = this.ExecuteProcedure(_connectionString, "ap_XL3_GetDistributionGroupEmailMembers",
                                                    new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "uniqueid", group.Guid } });
            foreach (DataRow row in table.Rows)
            {
                EmailAddress email = new EmailAddress();
                // The MailAddress constructor throws FormatException for a malformed address,
                // which stops the load of the whole group.
                email.Email = new MailAddress(row["cEmailAddress"].ToString(), row["cDisplayName"].ToString());
                group.Members.Add(email);
            }
        }
        private void GetDistributionGroupRoles(DistributionGroup group)
        {
            // Clears first so repeated loads replace the roles; each row adds its cRole value as a
            // plain string.
            group.Roles.Clear();

            DataTable table = this.ExecuteProcedure(_connectionString, "ap_XL3_GetDistributionGroupRoles",
                                                    new object[,] { { "nWhoAmI", _userIdentity.UserID }, { "uniqueid", group.Guid } });

            foreach (DataRow row in table.Rows)
            {
                group.Roles.Add(row["cRole"].ToString());
            }
        }
        #endregion
        #endregion
    }
}
