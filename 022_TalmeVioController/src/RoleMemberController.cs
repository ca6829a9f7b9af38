/*
 * Searches the domain for groups whose name matches the search term and returns one anonymous
 * object per match, carrying its SID, display name and user principal name.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using System.Threading.Tasks;
using TalmeVio.Resources;

namespace TalmeVio.Controller
{
    public class RoleMemberController
    {
        public RoleMemberController()
        { }

        public async Task<List<Object>> GroupSearch(string searchTerm)
        {
            var results = new List<Object>();
            using (var ctx = new PrincipalContext(ContextType.Domain))
            {
                // The search term is set as the name on an empty group that serves as the
                // query-by-example filter for the searcher.
                var groupPrincipals = new GroupPrincipal(ctx);
                groupPrincipals.Name = searchTerm;
                using (var searcher = new PrincipalSearcher(groupPrincipals))
                using (var principals = searcher.FindAll())
                {
                    foreach (var principal in principals)
                    {
                        results.Add(new { Sid = principal.Sid, DisplayName = principal.DisplayName, AccountName = principal.UserPrincipalName });
                        principal.Dispose();
                    }
                }
            }

            return results;
        }

    }
}
