/*
 * Turns the rows of a distribution list's populate query into distribution groups of email
 * recipients. FillDistributionList reads the string-typed columns of each row, maps ordinals 0, 1
 * and 2 to email, roles and locale, and keeps all string columns as named parameter values.
 * NormaliseGroupInfo splits a row holding several addresses into one entry per address.
 * GroupIsMatch folds entries with the same locale, roles and non-address parameters into one
 * DistributionGroup. Failures come back through the out error string instead of being thrown.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System;
using TalmeVio.Collections;
using TalmeVio.Model.Scheduling;

namespace TalmeVio.Controller.Scheduling
{
    public static class DistributionListController
    {
        /// <summary>
        /// Returns false with the exception text in error when connecting, querying or parsing an
        /// address throws; otherwise returns true, even if nothing was read.
        /// </summary>
        public static bool FillDistributionList(DistributionList list, out string error)
        {
            try
            {
                error = null;
                if (!list.UsesDatabaseQuery)
                    return true;

                var valueSet = new List<GroupInfo>();

                using (var conn = new SqlConnection(list.DatabaseConnection))
                {
                    var cmd = new SqlCommand(list.PopulateQuery, conn);
                    conn.Open();
                    var reader = cmd.ExecuteReader();
                    // An empty result leaves the existing groups in place.
                    if (!reader.HasRows)
                        return true;

                    var colIndices = GetValidColumnIndices(reader);

                    while (reader.Read())
                    {
                        var grp = new GroupInfo();
                        foreach (var col in colIndices)
                        {
                            if (reader.FieldCount < col.Index || reader.IsDBNull(col.Index))
                                continue;

                            var value = reader.GetString(col.Index);
                            // Only string columns at ordinals 0 to 2 fill the fixed fields; if the
                            // first column is not a string, Email stays empty and every row is
                            // dropped as invalid.
                            switch (col.Index)
                            {
                                case 0:
                                    grp.Email = value;
                                    break;
                                case 1:
                                    grp.Roles = value;
                                    break;
                                case 2:
                                    grp.Locale = value;
                                    break;
                            }
                            // Every string column, including those three, is also kept by column
                            // name so groups can be matched on it.
                            grp.ParameterValues[col.Name] = value;
                        }

                        if (!grp.IsValid)
                            continue;

                        valueSet.AddRange(NormaliseGroupInfo(grp));
                    }
                }

                // Groups are cleared only when at least one valid row was read, so a query that
                // yields no valid row keeps the old groups.
                if (valueSet.Any())
                {
                    list.Groups.Clear();
                    foreach (var newRecip in valueSet)
                    {
                        // Example: two rows that differ only in email share locale, roles and
                        // other parameters, so both land in one group with two members.
                        var grp = list.Groups.FirstOrDefault(g => GroupIsMatch(g, newRecip));
                        if (grp == null)
                        {
                            grp = new DistributionGroup();
                            grp.Roles.AddRange(GetRolesForGroupInfoRoles(newRecip.Roles));
                            grp.Locale = GetCultureForGroupInfoLocale(newRecip.Locale);
                            grp.ParameterValues = newRecip.ParameterValues;
                            list.Groups.Add(grp);
                        }

                        // An address that MailAddress cannot parse throws; the catch then returns
                        // false after Groups has already been cleared and partly refilled.
                        grp.Members.Add(new EmailAddress { Email = new System.Net.Mail.MailAddress(newRecip.Email) });
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.ToString();
                return false;
            }
        }

        private static IEnumerable<GroupInfo> NormaliseGroupInfo(GroupInfo group)
        {
            var splitEmails = group.Email.Split(new[] {';', ','}, StringSplitOptions.RemoveEmptyEntries);
            if (splitEmails.Length < 2)
            {
                yield return group;
                yield break;
            }

            var emailKeyName = "Email";

            // Reuses the key's actual casing, such as EMAIL, so each copy overwrites that entry
            // instead of adding a second one.
            foreach (var key in group.ParameterValues)
            {
                if (key.Key.Equals("Email", StringComparison.InvariantCultureIgnoreCase))
                {
                    emailKeyName = key.Key;
                    break;
                }
            }

            foreach (var email in splitEmails)
            {
                var parameterValues = new Dictionary<string, string>(group.ParameterValues);

                parameterValues[emailKeyName] = email;

                yield return new GroupInfo
                {
                    Email = email,
                    Roles = group.Roles,
                    Locale = group.Locale,
                    ParameterValues = parameterValues
                };
            }
        }

        struct ColumnInfo
        {
            public string Name;
            public int Index;
        }

        static List<ColumnInfo> GetValidColumnIndices(SqlDataReader reader)
        {
            var list = new List<ColumnInfo>();
            // GetSchemaTable returns one row per result column; only columns typed as string are
            // kept, so GetString is only called on string columns.
            foreach (DataRow row in reader.GetSchemaTable().Rows)
            {
                if ((Type) row["DataType"] == typeof (string))
                    list.Add(new ColumnInfo {Index = (int) row["ColumnOrdinal"], Name = (string) row["ColumnName"]});
            }

            return list;
        }

        class GroupInfo
        {
            public string Email;
            public string Roles;
            public string Locale;

            public bool IsValid
            {
                get { return !string.IsNullOrEmpty(Email); }
            }

            public Dictionary<string, string> ParameterValues = new Dictionary<string, string>();
        }
        /// <summary>
        /// Before comparing, this writes the current culture name into an empty locale and an empty
        /// string into null roles, which changes the GroupInfo passed in.
        /// </summary>
        static bool GroupIsMatch(DistributionGroup group, GroupInfo groupInfo)
        {
            if (string.IsNullOrEmpty(groupInfo.Locale))
                groupInfo.Locale = CultureInfo.CurrentCulture.Name;

            if ((group.Locale.Name != groupInfo.Locale))
                return false;

            if (groupInfo.Roles == null)
                groupInfo.Roles = "";

            if (group.Roles.Join(",") != groupInfo.Roles)
                return false;

            if (group.ParameterValues.Count != groupInfo.ParameterValues.Count)
                return false;

            foreach (var kvp in group.ParameterValues)
            {
                var k = kvp.Key;
                var v = kvp.Value;
                // These keys are skipped case-sensitively, so differing email values alone do not
                // keep recipients apart.
                if (k.Equals("Email") || k.Equals("Roles") || k.Equals("Locale"))
                    continue;

                if (!groupInfo.ParameterValues.TryGetValue(k, out string v2))
                    return false;

                if (v != v2)
                    return false;
            }
            return true;
        }

        static string[] GetRolesForGroupInfoRoles(string roles)
        {
            return string.IsNullOrEmpty(roles) ? new string[0] : roles.Split(',');
        }

        static CultureInfo GetCultureForGroupInfoLocale(string locale)
        {
            return string.IsNullOrEmpty(locale) ? CultureInfo.CurrentCulture : CultureInfo.CreateSpecificCulture(locale);
        }
    }
}
