using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using TalmeVio.Model;
#if (TalmeVio_VeraCode)
using VeracodeAttributes;
#endif

namespace TalmeVio.Repository.Admin
{
    public class SQLAdminController:IDisposable
    {       
        SqlConnection _conn;

        private bool? _isRoleBased;
        public static bool ValidateServer(string strServer)
        {
            using (GetConnection(strServer, null))
            { }
            return true;
        }

        public SqlConnection Connection
        {
            get { return _conn; }
        }

        public bool IsRoleBased
        {
            get {
                if (!_isRoleBased.HasValue)
                {
                    DataTable tblSystem = RunSQL("select * from Xl3System");
                    if (tblSystem.Rows.Count > 0)
                    {
                        _isRoleBased = (Convert.ToString(tblSystem.Rows[0]?["cIsRoleBased"]) == "Y");
                    }
                    else
                    {
                        _isRoleBased = false;
                    }
                }
                return _isRoleBased.Value;
            }
        }

        public string GetDomain()
        {
            var tblDomain = ExecuteProcedure("ap_XL3_GetDomain", new object[0, 0]);
            if (tblDomain.Rows.Count > 0 && tblDomain.Rows[0]["cDomain"] != null)
            {
                return tblDomain.Rows[0]["cDomain"].ToString();
            }
            return null;
        }

        public void UpdateDomain(string domain)
        {
            ExecuteProcedure("ap_XL3_UpdateDomain", new object[,]
            {
                {"cDomain", domain},
            });
        }

        public static Version GetDatabaseVersion(string strConnectionString) {
            try {
                using (var conn = GetConnection(strConnectionString)) {
                    DataTable tblResult = QueryTable.ExecuteProcedure(conn, "ap_XL3_GetDatabaseversion", new object[0, 0]);
                    if (tblResult.Rows.Count > 0) {
                        return new Version(tblResult.Rows[0]["cVersion"].ToString());
                    }
                }
            }
            catch (SqlException sqlEx) {
                // Handle the specified numbers
                if (sqlEx.Number == 4060) {
                    throw new Exception("Cannot connect to database, you must create a blank database and grant access to it.");
                } else if (sqlEx.Number != 2812) {
                    throw sqlEx; // All other exceptions are thrown
                }
            }
            return new Version(0, 0);
        }

        private static SqlConnection GetConnection(string strServer, string strDatabase, bool trustServerCertificate = false)
        {
            return GetConnection(GetConnectionString(strServer, strDatabase, trustServerCertificate));
        }

        static SqlConnection GetConnection(string strConnecstionString)
        {
            SqlConnection conn = new SqlConnection(strConnecstionString);
            {
                conn.Open();
            }
            return conn;
        }

        public static string GetConnectionString(string strServer, string strDatabase, bool trustServerCertificate = false)
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = strServer,
                IntegratedSecurity = true,
                TrustServerCertificate = trustServerCertificate
            };

            if (!string.IsNullOrEmpty(strDatabase))
            {
                builder.InitialCatalog = strDatabase;
            }
            return builder.ToString();
        }

        public SQLAdminController(string strServer, string strDatabase, bool trustServerCertificate = false)
        {
            _conn = GetConnection(strServer, strDatabase, trustServerCertificate);
        }

        public SQLAdminController(string strConnectionString)
        {
            _conn = GetConnection(strConnectionString);
        }
        public bool RunActiveDirectoryUpdate(string strDomain)
        {
            List<RepositoryGroup> groups = null;
            List<RepositoryUser> users = null;
            var success = RunActiveDirectoryUpdate(strDomain, false, out groups, out users);
            if (success && groups != null && groups.Count > 0 && users != null && users.Count > 0)
            {
                QueryTable.ExecuteProcedure(_conn, "adm_PurgeGroupsUsers", new object[,]{
                    {"users", GetTable(users.Select(u=>u.SID))},
                    {"groups", GetTable(groups.Select(g=>g.SID))},
                });
            }

            QueryTable.ExecuteProcedure(_conn, "ap_XL3_RebuildUserToGroups", new object[,]{
                { "nWhoAmI", -1 }
            });
            QueryTable.ExecuteProcedure(_conn, "ap_XL3_RebuildFolderStructure", new object[,]{
                { "nWhoAmI", -1 }
            });

            return success;
        }

        DataTable GetTable(IEnumerable<string> values)
        {
            var genericDT = new DataTable();
            genericDT.Columns.Add("cValue", typeof(string));
            foreach (var value in values)
            {
                genericDT.Rows.Add(value);
            }

            return genericDT;
        }


        public bool RunActiveDirectoryUpdate(string strDomain, bool preview, out List<RepositoryGroup> groups, out List<RepositoryUser> users)
        {
            groups = new List<RepositoryGroup>();
            users = new List<RepositoryUser>();
            foreach (var domain in strDomain.Split(';'))
            {
                List<RepositoryGroup> mygroups;
                List<RepositoryUser> myusers;
                if (!DoActiveDirectoryUpdate(domain, preview, out mygroups, out myusers))
                {
                    return false;
                }
                groups.AddRange(mygroups);
                users.AddRange(myusers);
            }

            return true;

        }

        bool DoActiveDirectoryUpdate(string domainfilter, bool preview, out List<RepositoryGroup> groups, out List<RepositoryUser> users)
        {
            var parts = domainfilter.Split('~');
            var strDomain = parts[0];
            var strFilter = parts.Length > 1 ? parts[1] : "";

            // start updating 
            LogMessage("Start active directory update for domain " + strDomain, true);

            // Get the local users/customers and groups and assign permissions
            users = null;
            groups = GetADGroups(strDomain, strFilter);
            if (groups == null)
            {
                LogMessage("Invalid domain/query " + strDomain, true);
                return false;
            }
            LogMessage("Found " + groups.Count + " groups", true);
            // Add new users and get the user ids
            users = GetADUsers(strDomain, string.IsNullOrEmpty(strFilter)?null:groups);
            LogMessage("Found " + users.Count + " users", true);

            if (strFilter.ToLower() == "domainusers")
            {
                var ctx = new PrincipalContext(ContextType.Domain, null);
                foreach (var group in groups)
                {
                    foreach(var mem in group.Members)
                    {
                        if (!users.Exists(user => user.SID == mem))
                        {
                            RepositoryUser user = new RepositoryUser();
                            user.SID = mem;
                            user.DisplayName = mem;
                            try
                            {
                                var principal = UserPrincipal.FindByIdentity(ctx, IdentityType.Sid, mem);
                                if (principal != null)
                                {
                                    user.DisplayName = principal.DisplayName;
                                    user.Email = principal.EmailAddress;
                                    user.UserName = principal.SamAccountName;
                                    users.Add(user);
                                }
                            }
                            catch
                            { }
                        }
                    }
                }
            }

            if (users != null && groups != null && !preview)
            {
                var domainusergroup  = groups.FirstOrDefault(g => g.SID.StartsWith("S-1-5-21-") && g.SID.EndsWith("-513") && g.Members.Count==0);
                if (domainusergroup != null)
                {
                    domainusergroup.Members.AddRange(users.Select(u => u.SID));
                }

                FixupPrimaryGroups(groups, users);

                // Add users to database
                foreach (var objSurveyUsers in users)
                {
                    var locale = GetLocale(objSurveyUsers.CountryID);
                    LogMessage("Processing user " + objSurveyUsers.UserName, false);
                    ExecuteProcedure("ap_XL3_AddUser", new object[,]{
                        {"SID", objSurveyUsers.SID},
                        {"domain", strDomain},
                        {"userid", objSurveyUsers.UserName},
                        {"displayname", objSurveyUsers.DisplayName},
                        {"adlocale", locale},
                        {"email", objSurveyUsers.Email},
                        {"otherfields", GetOtherFields(objSurveyUsers)}
                    });
                }
                // Add groups and group members to database
                foreach (var objSurveyGroup in groups)
                {
                    List<KeyValuePair<string, int>> activemembers = new List<KeyValuePair<string, int>>();
                    LogMessage("Processing group " + objSurveyGroup.Name, false);
                    ExecuteProcedure("ap_XL3_AddGroup", new object[,]{
                        {"SID", objSurveyGroup.SID},
                        {"domain", strDomain},
                        {"name", objSurveyGroup.Name}
                    });

                    var nGroupID = -1;
                    foreach (var sid in objSurveyGroup.Members)
                    {
                        var dtMemberID = ExecuteProcedure("ap_Xl3_AddGroupMember", new object[,]{
                            {"groupSID", objSurveyGroup.SID},
                            {"memberSID", sid},
                            {"automatic", "Y"}
                        });
                        if (dtMemberID.Rows.Count > 0)
                        {
                            DataRow drMemberID = dtMemberID.Rows[0];
                            activemembers.Add(new KeyValuePair<string, int>(drMemberID["cMemberType"].ToString(), (int)drMemberID["nMemberID"]));
                            if (nGroupID == -1)
                            {
                                nGroupID = (int)drMemberID["nGroupID"];
                            }
                        }
                    }

                    // Remove members not in this update
                    var tblVals = new DataTable();

                    tblVals.Columns.Add("cValue", typeof(char));
                    tblVals.Columns.Add("nValue", typeof(int));

                    foreach (var kv in activemembers)
                    {
                        tblVals.Rows.Add(kv.Key, kv.Value);
                    }

                    ExecuteProcedure("ap_XL3_DeleteGroupMembers", new object[,]{
                        {"activemembers", tblVals},
                        {"ngroupid", nGroupID}
                    });
                }
                ExecuteProcedure("ap_XL3_RebuildFolderStructure", new object[,]{
                { "nWhoAmI", -1 }});
            }
            LogMessage("Finished active directory update", true);

            return true;
        }

        DataTable GetOtherFields(RepositoryUser user)
        {
            var table = new DataTable();
            table.Columns.Add("nValue", typeof(int));
            table.Columns.Add("cValue", typeof(string));
            foreach (var other in user.OtherFields)
            {
                var row = table.NewRow();
                row["nValue"] = other.Item1;
                row["cValue"] = other.Item2;
                table.Rows.Add(row);
            }
            return table;
        }


        internal static string GetLocale(string countryCode)
        {
            if (!string.IsNullOrEmpty(countryCode))
            {
                var langs = new string[] { "en", "fr", "es", "de", "ar", "zh", "nl" };

                foreach (var lang in langs)
                {
                    CultureInfo ci = null;
                    try
                    {
                        ci = new CultureInfo(lang + "-" + countryCode);
                    }
                    catch  // bwould fail if country/lang combo does not exist. only need first one that works
                    { }
                    if (ci != null)
                    {
                        return ci.Name;
                    }
                }

                // just return the first cutlure that matches the country code
                var cultures = CultureInfo.GetCultures(CultureTypes.SpecificCultures);
                foreach (var culture in cultures)
                {
                    var region = new RegionInfo(culture.LCID);
                    if (region.TwoLetterISORegionName == countryCode)
                    {
                        return culture.Name;
                    }
                }

            }
            return "";
        }

        void LogMessage(string strMessage, bool isSummary)
        {
            ExecuteProcedure("ap_XL3_LogActiveDirectory", new object[,]{
            { "cMessage", strMessage },
            { "cIsSummary", isSummary?"Y":"N" }});
        }


        public DataTable ExecuteProcedure(string procName, object[,] parameters)
        {
            return QueryTable.ExecuteProcedure(_conn, procName, parameters);
        }

        public DataTable RunSQL(string strSQL)
        {
            return QueryTable.ExecuteSql(_conn, strSQL);
        }

        public static bool UpdateSQLMode(string connstring, bool isrolebased)
        {
            string s = isrolebased?"Y":"N";
            var tblResult = QueryTable.ExecuteSql(connstring, $"[Role].[ap_XL3_SetRoleBased] '{s}'", null);
            if (tblResult.Rows.Count > 0)
            {
                return tblResult.Rows[0][0]?.ToString()=="Y";
            }

            return false;
        }

        public static void SetEmbeddedScheduleUser(string connstring)
        {
            QueryTable.ExecuteSql(connstring, "update XL3System set nscheduleuserid = -1", new object[0, 0]);
            // re-import groups to rebuild folder security
            QueryTable.ExecuteProcedure(connstring, "ap_XL3_RebuildFolderStructure", new object[,]{
                { "nWhoAmI", -1 }
            });
        }

        public static void CreateScheduleFormsUser(string connstring, string user)
        {
            // There are 3 options here
            // 1 - an internal repository user -done
            // 2- an integrated security user - done
            // 3 - a new named user - that will be integrated security

            // the SP works out which one on the fly
            var tblUser = QueryTable.ExecuteProcedure(connstring, "ap_XL3_ValidateUserSID", new object[,]{
                    {"sid", user},
                    {"fromservice", "Y"}
                }
                );

            int nUserID = 0;
            if (tblUser.Rows.Count == 0)
            {
                QueryTable.ExecuteProcedure(connstring, "ap_XL3_AddUser", new object[,]{
                    {"sid", user},
                    {"domain", "Y"},
                    {"userid", user},
                    {"displayname", user},
                    {"email", ""},
                    {"adlocale", ""},
                    {"otherfields", SQLRepositoryController.CreateParameterTable(new List<Tuple<int, string>>())}
                });
                // now we know it is there it should get
                tblUser = QueryTable.ExecuteProcedure(connstring, "ap_XL3_ValidateUserSID", new object[,]{
                    {"sid", user},
                    {"fromservice", "Y"}
                }
                );
            }
            nUserID = SQLRepositoryController.GetInt(tblUser.Rows[0]["nUserID"]);
            QueryTable.ExecuteSql(connstring, "update XL3System set nscheduleuserid = " + nUserID, new object[0, 0]);


        }

        public void Dispose()
        {
            if (_conn != null)
            {
                _conn.Dispose();
                _conn = null;
            }
        }

        List<RepositoryUser> GetLocalUsers(DirectoryEntry local)
        {
            List<RepositoryUser> users = new List<RepositoryUser>();
            foreach (DirectoryEntry child in local.Children)
            {
                if (child.SchemaClassName == "User")
                {
                    RepositoryUser user = new RepositoryUser();
                    user.DisplayName = child.Name;
                    user.SID = GetSid(child);
                    user.UserName = child.Name;
                    if (child.Properties["mail"] != null && child.Properties["mail"].Count > 0)
                    {
                        user.Email = child.Properties["mail"][0].ToString();
                    }
                    users.Add(user);
                }
            }

            return users;
        }


        List<RepositoryGroup> GetLocalGroups(DirectoryEntry local)
        {
            List<RepositoryGroup> groups = new List<RepositoryGroup>();
            foreach (DirectoryEntry child in local.Children)
            {
                if (child.SchemaClassName == "Group")
                {
                    RepositoryGroup group = new RepositoryGroup();
                    group.Name = child.Name;
                    group.SID = GetSid(child);


                    var members = child.Invoke("Members");
                    foreach (var member in (System.Collections.IEnumerable)members)
                    {
                        DirectoryEntry x = new DirectoryEntry(member);
                        group.Members.Add(GetSid(x));

                    }
                    groups.Add(group);

                }
            }

            return groups;

        }

        List<RepositoryGroup> GetADGroups(string strDomain, string strFilter)
        {
            Dictionary<string, string> pathToSid = new Dictionary<string, string>();
            try
            {
                List<RepositoryGroup> groups = new List<RepositoryGroup>();
                string strPrefix;
                var entry = GetDomainRoot(strDomain, out strPrefix);
                // local entries dont work with the searcher
                if (entry.Path.StartsWith("winnt://", StringComparison.InvariantCultureIgnoreCase))
                {
                    return GetLocalGroups(entry);
                }

                using (DirectorySearcher mysearch = new DirectorySearcher(entry))
                {
                    mysearch.Filter = "(&(objectClass=Group)" + (string.IsNullOrEmpty(strFilter) || strFilter.ToLower() == "domainusers" ? "" : strFilter) + ")";
                    mysearch.PropertiesToLoad.Add("displayname");
                    mysearch.PropertiesToLoad.Add("objectSid");
                    mysearch.PageSize = 1000;
                    using (SearchResultCollection results = mysearch.FindAll())
                    {
                        if (results != null)
                        {
                            for (int counter = 0; counter < results.Count; counter++)
                            {
                                SearchResult sr = results[counter];
                                DirectoryEntry objGroup = sr.GetDirectoryEntry();
                                RepositoryGroup group = new RepositoryGroup();
                                groups.Add(group);
                                group.Name = objGroup.Properties["name"].Value.ToString();
                                var sid = new SecurityIdentifier((byte[])sr.Properties["objectSid"][0], 0);
                                group.SID = sid.ToString();
                                var members = GetGroupMembers(objGroup);
                                foreach (var member in members)
                                {
                                    ProcessGroupMember(pathToSid, strPrefix, group, member);
                                }
                            }
                        }
                    }

                }

                return groups;
            }
            catch (Exception)
            {
                return null;
            }

        }

        internal static IEnumerable<object> GetGroupMembers(DirectoryEntry group)
        {
            var blnCont = true;
            int from = 0;

            while (blnCont)
            {
                var to = from + 1000 - 1;
                //The range function  takes the range in the format from-to.
                //This allows you to get users in any range of index numbers.
                //member;range=0-99
                //member;range=100-199
                //member;range=200-299
                var v1 = string.Format("member;range={0}-{1}", from, to);

                string[] properties = new[] { v1 };
                //the scope to query - we want to search for the immediate child and that is represented by "Base"
                var scope = System.DirectoryServices.SearchScope.Base;

                var filter = "(objectClass=*)";
                
               
                
                

                using (var searcher = new DirectorySearcher(group, filter, properties, scope))
                {
                    SearchResultCollection results = null;

                    try
                    {
                        results = searcher.FindAll();

                        int count = results.Count;


                    }
                    catch
                    {
                        results = null;
                    }

                    if (results == null || results.Count == 0)
                    {
                        blnCont = false;
                    }
                    else
                    {
                        foreach (SearchResult result in results)
                        {

                            ResultPropertyCollection membersProperties = result.Properties;

                            //will be <groupname>;range=0-99 or similar for "member" attribute property name
                            //and this will be the key for the collection containing the members
                            var membersPropertyName = membersProperties.PropertyNames
                                                         .OfType<string>()
                                                        .Where(n => n.StartsWith("member;")); ;

                            if(membersPropertyName.Count() == 0)
                            {
                                blnCont = false;
                            }

                            foreach (string propertyName in membersPropertyName)
                            {
                                var members = membersProperties[propertyName];
                                foreach (string member in members)
                                {
                                    yield return member;
                                }
                            }
                        }
                    }
                }

                from = from + 1000;
            }
        }




        private static void ProcessGroupMember(Dictionary<string, string> pathToSid, string strPrefix, RepositoryGroup group, object member)
        {
            try
            {
                string strPath = member.ToString();
                if (pathToSid.ContainsKey(strPath))
                {
                    group.Members.Add(pathToSid[strPath]);
                }
                else
                {
                    // find the member to get the SID
                    var entry = new DirectoryEntry(strPrefix + strPath);
                    if (entry.SchemaClassName == "user" || entry.SchemaClassName == "group" || entry.SchemaClassName.ToLower() == "inetorgperson")
                    {
                        var sid = new SecurityIdentifier((byte[])entry.Properties["objectSid"][0], 0);
                        string memberSid = sid.ToString();
                        group.Members.Add(memberSid);
                        pathToSid.Add(strPath, memberSid);
                    }
                }
            }
            catch
            {
                // some foreign users dont seem to be available in the LDAP structure, so we need to ignore them.
            }
        }
        List<RepositoryUser> GetADUsers(string strDomain, List<RepositoryGroup> filtergroups)
        {
            try
            {
                List<Tuple<int, string>> otherfields = new List<Tuple<int, string>>();
                foreach (DataRow dr in ExecuteProcedure("ap_XL3_GetUserFields", new object[,]{
                    {"nWhoAmI", -1}
                }).Rows)
                {
                    otherfields.Add(
                        new Tuple<int, string>
                        (
                        (int)dr["nFieldID"],
                        dr["cActiveDirectoryField"].ToString()
                        )
                        );
                }



                List<RepositoryUser> users = new List<RepositoryUser>();
                string strPrefix;

                var entry = GetDomainRoot(strDomain, out strPrefix);
                // local entries dont work with the searcher
                if (entry.Path.StartsWith("winnt://", StringComparison.InvariantCultureIgnoreCase))
                {
                    return GetLocalUsers(entry);
                }

                var mysearch = new DirectorySearcher(entry);
                mysearch.Filter = "(&(objectclass=user)(objectcategory=person))";
                mysearch.PropertiesToLoad.Add("samaccountname");
                mysearch.PropertiesToLoad.Add("mail");
                mysearch.PropertiesToLoad.Add("usergroup");
                mysearch.PropertiesToLoad.Add("displayname");
                mysearch.PropertiesToLoad.Add("objectSid");
                mysearch.PropertiesToLoad.Add("primaryGroupID");
                mysearch.PropertiesToLoad.Add("c");
                mysearch.PropertiesToLoad.AddRange(otherfields.Select(tup => tup.Item2).ToArray());
                mysearch.PageSize = 1000;

                using (SearchResultCollection results = mysearch.FindAll())
                {
                    if (results != null)
                    {
                        for (int counter = 0; counter < results.Count; counter++)
                        {
                            SearchResult sr = results[counter];
                            string username = (string)sr.Properties["samaccountname"][0];
                            if (sr.Properties.Contains("samaccountname"))
                            {
                                RepositoryUser objSurveyUsers = new RepositoryUser();
                                objSurveyUsers.SID = GetSid(sr);
                                var allowed = true;
                                if (filtergroups != null)
                                {
                                    allowed = filtergroups.Exists(group => group.Members.Exists(mem => mem == objSurveyUsers.SID));
                                }
                                if (allowed)
                                {
                                    if (sr.Properties.Contains("mail"))
                                    {
                                        objSurveyUsers.Email = (string)sr.Properties["mail"][0];

                                    }
                                    else
                                    {
                                        objSurveyUsers.Email = "";
                                    }

                                    objSurveyUsers.UserName = (string)sr.Properties["samaccountname"][0];

                                    if (sr.Properties.Contains("displayname"))
                                    {
                                        objSurveyUsers.DisplayName = (string)sr.Properties["displayname"][0];
                                    }
                                    else
                                    {
                                        objSurveyUsers.DisplayName = objSurveyUsers.UserName;
                                    }

                                    if (sr.Properties["c"].Count > 0)
                                    {
                                        objSurveyUsers.CountryID = (string)sr.Properties["c"][0];
                                    }


                                    if (sr.Properties.Contains("primaryGroupID"))
                                    {
                                        objSurveyUsers.PrimaryGroupId = (int)sr.Properties["primaryGroupID"][0];
                                    }

                                    foreach (var tuple in otherfields)
                                    {
                                        if (sr.Properties.Contains(tuple.Item2))
                                        {
                                            var values = sr.Properties[tuple.Item2];
                                            if (values != null && values.Count > 0)
                                            {
                                                objSurveyUsers.OtherFields.Add(new Tuple<int, string>(tuple.Item1, values[0]?.ToString()));
                                            }
                                        }
                                    }

                                    users.Add(objSurveyUsers);
                                }


                            }
                        }
                    }
                }
                return users;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void FixupPrimaryGroups(List<RepositoryGroup> groups, List<RepositoryUser> users)
        {
            var dict = new Dictionary<string, RepositoryGroup>();
            foreach (var user in users)
            {
                var groupSid = user.ConstructPrimaryGroupSid();
                if (groupSid != null)
                {
                    RepositoryGroup group;
                    if (!dict.TryGetValue(groupSid, out group))
                    {
                        foreach (var g in groups)
                        {
                            if (g.SID == groupSid)
                            {
                                group = g;
                                dict[groupSid] = g;
                            }
                        }
                    }
                    if (group != null && !group.Members.Contains(user.SID))
                    {
                        // Add to the members of the primary group
                        group.Members.Add(user.SID);
                    }
                }
            }
        }

        public static string GetSid(SearchResult result)
        {
            var sid = new SecurityIdentifier((byte[])result.Properties["objectSid"][0], 0);
            return sid.ToString();
        }

        public static string GetSid(DirectoryEntry result)
        {
            var sid = new SecurityIdentifier((byte[])result.Properties["objectSid"][0], 0);
            return sid.ToString();
        }

        internal static DirectoryEntry GetDomainRoot(string strDomain, out string strPrefix)
        {
            strPrefix = "LDAP://";
            string strLDAPPath;
            // special keyword to map to local computer.
            if (strDomain.ToLower() == "localhost")
            {
                strLDAPPath = $"WinNT://{Environment.MachineName},computer";
                strPrefix = "WINNT://";
            }
            else if (strDomain.StartsWith("ldap://", StringComparison.InvariantCultureIgnoreCase))
            {
                strLDAPPath = strDomain;
                strPrefix = "LDAP://";
            }
            else if (strDomain.StartsWith("winnt://", StringComparison.InvariantCultureIgnoreCase))
            {
                strLDAPPath = strDomain;
                strPrefix = "WINNT://";
            }
            else if (strDomain.StartsWith("gc://", StringComparison.InvariantCultureIgnoreCase))
            {
                strLDAPPath = strDomain;
                strPrefix = "GC://";
            }
            else
            {
                string[] strDomainParts = strDomain.Split('.');
                strLDAPPath = "LDAP://DC=" + strDomainParts.Join(",DC=");

            }


            var theRoot = new DirectoryEntry(strLDAPPath);
            return theRoot;
        }

        public static void UpdateProvider(string connstring, bool useProvider)
        {
            QueryTable.ExecuteSql(connstring, "update XL3System set cUseAuthProvider='" + (useProvider ? "Y" : "N") + "'", null);
        }
    }
}
