/*
 * Reports the signed-in user for each connection type of a workbook as label/name pairs.
 * GetUserInfos takes the first connection of each type from both connection lists and asks the
 * data engine for that connection's user information. It skips any connection whose lookup throws
 * or returns no user name. GetLoggedOnUserNames replaces names marked as personal with a salted
 * SHA-256 hash and labels each pair by connection type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Model;

namespace TalmeVio.Controller;

public class LoggingController
{
    protected DataEngine _de;
    protected Workbook _workbook;
    
    public LoggingController(DataEngine de, Workbook workbook)
    {
        _de = de;
        _workbook = workbook;
    }

    private IEnumerable<(IConnection, UserInformation)> GetUserInfos()
    {
        // Grouping by Type and keeping the first connection of each group means each type is
        // queried once.
        var connections = _workbook.Connections.GroupBy(c => c.Type).Select(x => x.First()).Cast<IConnection>()
            .Concat(_workbook.RelationalConnections.GroupBy(c => c.Type).Select(x => x.First()));

        foreach (var conn in connections)
        {
            UserInformation userInfo;
            try
            {
                userInfo = _de.GetUserInformation(conn);
            }
            catch
            {
                userInfo = null;
            }

            if (userInfo?.UserName != null)
            {
                yield return (conn, userInfo);
            }
        }
    }

    public IEnumerable<(string, string)> GetLoggedOnUserNames(string salt)
    {
        foreach ((var conn, var userInfo) in GetUserInfos())
        {
            var userName = userInfo.UserName;
            if (userInfo.UserNameIsPii)
            {
                // The salt is appended before hashing, so the same name with a different salt
                // gives a different Base64 value.
                var valueToHash = userName + salt;
                var bytesToHash = System.Text.Encoding.UTF8.GetBytes(valueToHash);
                byte[] hash;

                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    hash = sha.ComputeHash(bytesToHash);
                }
                userName = Convert.ToBase64String(hash);
            }

            // The label is "User-Name-" followed by the connection's Type name.
            var connName = conn is Connection c ? c.Type.ToString() :
                           conn is RelationalConnection rc ? rc.Type.ToString() :
                           throw new NotImplementedException();
            yield return ("User-Name-" + connName, userName);
        }
    }
}
