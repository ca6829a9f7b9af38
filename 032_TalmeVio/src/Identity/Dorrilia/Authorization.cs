using System;
using System.Collections.Generic;
using TalmeVio.Environments;

namespace TalmeVio.Identity.Dorrilia
{
    public class AuthZMeta
    {
        public string schema;
    }

    public class AuthZRolesResponse
    {
        public AuthZMeta meta;
        public AuthZRoleResponse[] response;
    }

    public class AuthZUserRolesResponse
    {
        public AuthZMeta meta;
        public AuthZAssignedRoleResponse[] response;
    }

    public class AuthZRoleResponseBase
    {
        public Int64 id;
        public string description;
        public string name;
        public string displayName;
        public string type;
    }
    
    public class AuthZRoleResponse : AuthZRoleResponseBase
    {
        // 'available_roles', 'assigned_roles', 'user_admin'
        public string category;
        public MembershipConstraints[] membershipConstraints;
    }

    public class AuthZAssignedRoleResponse : AuthZRoleResponseBase
    {
        // Was explicitly assigned to the user.
        public Int64 assigned;
    }

    public class MembershipConstraints
    {
        // 'SPECIFIC_WORKSPACE' or 'ALL_WORKSPACES'
        public string roleScope;

        // 'WORKSPACE'
        public string resourceType;
    }

    public class AuthorizeRequest
    {
        public AuthorizeRequestItem[] authorizeRequests;
    }

    public class AuthorizeRequestItem
    {
        public int index;
        public string resourceType;
        public string operation;
    }

    public class AuthorizeResponse
    {
        public AuthZMeta meta;
        public AuthorizeResponseItem[] response;
        public AuthorizeResponseResponseSummary responseSummary;
    }

    public class AuthorizeResponseItem
    {
        public int index;
        public int result;
        public AuthorizeScope scope;
    }

    public class AuthorizeResponseResponseSummary
    {
        public StatusCodeCount authorizationResultCounts;
        public StatusCodeIndices authorizationResultIndices;
    }

    public class StatusCodeCount : Dictionary<int, int>
    {
    }

    public class StatusCodeIndices : Dictionary<int, List<int>>
    {
    }

    public class AuthorizeScope
    {
        public string accessType;
        public string resourceType;
    }
}
