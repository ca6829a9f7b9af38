/*
 * Role administration goes through SQL stored procedures, and every call passes the current user's
 * ID as nWhoAmI. Saving a role turns its true/false flags into "Y"/"N" strings and sends its
 * members as a table parameter. Reading roles does the reverse, and the property names match the
 * ones the save reads, so a loaded role can be edited and saved again. The comment-tag lookup
 * takes groups first and falls back to roles when the mode allows it.
 */
namespace TalmeVio.Repository
{
    using System;
    using System.Collections.Generic;
    using System.Data;

    using Microsoft.Data.SqlClient;

    public partial class SQLRepositoryController : RepositoryController
    {
        /// <summary>
        /// The dynamic casts throw at runtime if the role or any member lacks a property or holds a
        /// value of the wrong type, and nothing is written in that case.
        /// </summary>
        public override void AdminAddOrUpdateRole(dynamic role, List<object> members)
        {
            // Each member row keeps the order sid, path, description for CreateParameterTable.
            List<Tuple<string, string, string>> memberRows = new List<Tuple<string, string, string>>();

            foreach (dynamic d in members)
            {
                memberRows.Add(new Tuple<string, string, string>((string)d.sid, (string)d.path, (string)d.description));
            }

            // Each flag maps true to "Y" and false to "N", so allowscheduling = true is sent as
            // "Y".
            ExecuteProcedure("Role.adm_AddOrUpdateRole", new object[,] {
                { "nWhoAmI", _userIdentity.UserID },
                { "nRoleID", (int)role.id },
                { "cName", (string)role.name },
                { "cAllowSystemDashboards", ((bool)role.allowsystemdashboards) ? "Y" : "N" },
                { "cStartupReport", (string)role.startupreport },
                { "cCommentLevel", (string)role.commentlevel },
                { "callowscheduling", ((bool)role.allowscheduling) ? "Y" : "N" },
                { "callowschedulingadmin", ((bool)role.allowschedulingadmin) ? "Y" : "N" },
                { "callowimportexport", ((bool)role.allowimportexport) ? "Y" : "N" },
                { "callowsubscriptions", ((bool)role.allowsubscriptions) ? "Y" : "N" },
                { "callowtagging", ((bool)role.allowtagging) ? "Y" : "N" },
                { "callowwebadmin", ((bool)role.allowwebadmin) ? "Y" : "N" },
                { "calloweditemplates", ((bool)role.alloweditemplates) ? "Y" : "N" },
                { "members", CreateParameterTable(memberRows) },
            });
        }

        public override List<Tuple<int, string, string>> GetAdminRoleMembers(int roleid)
        {
            DataTable results = ExecuteProcedure("Role.adm_GetRoleMembers", new object[,] {
                { "nWhoAmI", _userIdentity.UserID },
                { "nRoleID", roleid },
            });

            List<Tuple<int, string, string>> ret = new List<Tuple<int, string, string>>();

            foreach (DataRow row in results.Rows)
            {
                // Each row becomes (member ID, sid, path), and the member description is not
                // returned.
                ret.Add(new Tuple<int, string, string>(
                    GetInt(row["nMemberID"]),
                    GetString(row["cSid"]),
                    GetString(row["cPath"])
                    ));
            }

            return ret;
        }

        public override List<object> GetAdminRoles()
        {
            DataTable results = ExecuteProcedure("Role.adm_GetRoles", new object[,] {
                { "nWhoAmI", _userIdentity.UserID },
            });

            List<object> ret = new List<object>();

            foreach (DataRow row in results.Rows)
            {
                // name is read from cDescription, while a save sends it as cName.
                ret.Add(new
                {
                    id = GetInt(row["nRoleID"]),
                    name = GetString(row["cDescription"]),
                    allowsystemdashboards = IsTrue(row["cAllowSystemDashboards"]),
                    startupreport = GetString(row["cStartupReport"]),
                    allowscheduling = IsTrue(row["cAllowScheduling"]),
                    allowschedulingadmin = IsTrue(row["cAllowSchedulingAdmin"]),
                    allowimportexport = IsTrue(row["cAllowImportExport"]),
                    commentlevel = GetString(row["cCommentLevel"]),
                    allowsubscriptions = IsTrue(row["cAllowSubscriptions"]),
                    allowtagging = IsTrue(row["cAllowTagging"]),
                    allowwebadmin = IsTrue(row["cAllowWebAdmin"]),
                    alloweditemplates = IsTrue(row["cAllowEditTemplates"]),
                });
            }

            return ret;
        }

        private List<RepositoryUser> GetAvailableCommentTagUsers()
        {
            List<RepositoryUser> groups = GetAvailableGroupCommentTags();

            // Roles are used only in role-based mode when no groups are found, so zero groups in
            // any other mode gives an empty list.
            if (SqlRepositoryMode == SqlMode.RoleBased && groups.Count == 0)
            {
                return GetAvailableRoleCommentTags();
            }

            return groups;
        }

        public override Dictionary<string, string> GetAvailableCommentTags()
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();

            List<RepositoryUser> users = GetAvailableCommentTagUsers();

            foreach (RepositoryUser user in users)
            {
                // Assigning through the indexer means a repeated user name keeps its last display
                // name instead of throwing.
                ret[user.UserName] = user.DisplayName;
            }

            return ret;
        }
    }
}
