/*
 * Lists role names for a connection, with two flags choosing server roles and database roles.
 */
namespace TalmeVio.Data.Access
{
    using System.Collections.Generic;

    public interface IServerAccessor
    {
        List<string> GetRoles(Connection Conn, bool IncludeServerRoles, bool IncludeDatabaseRoles);
    }
}
