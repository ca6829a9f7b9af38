/*
 * Holds security groups, stores them as a security XML element, and works out each user's
 * permissions by merging those of every group that lists the user. GetUserPermissions builds that
 * merge once per user id and keeps it for later calls. ReadXml replaces the groups with those read
 * from XML.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Security
{
    public class SecurityConfiguration : SerialisableObject
    {
        /// <summary>
        /// Merged permissions per user id, filled lazily by GetUserPermissions.
        /// </summary>
        private Dictionary<string, Permissions> _userPermissions;
        internal GroupCollection Groups { get; private set; }

        public SecurityConfiguration()
        {
            Groups = new GroupCollection();
            _userPermissions = new Dictionary<string, Permissions>();
        }

        public Permissions GetUserPermissions(string userId)
        {
            if (!_userPermissions.TryGetValue(userId, out var permissions))
            {
                permissions = new Permissions();

                foreach (var group in Groups)
                {
                    if (group.Members.Contains(userId))
                    {
                        foreach (var connection in group.Permissions.Connections)
                        {
                            // Connections are matched by server, database and cube. A user in two
                            // groups that grant roles R1 and R2 on the same cube therefore gets
                            // one connection holding both roles.
                            var newConnection = permissions.Connections[connection.Server, connection.Database, connection.Cube];
                            if (newConnection is null)
                            {
                                newConnection = new Connection
                                {
                                    Server = connection.Server,
                                    Database = connection.Database,
                                    Cube = connection.Cube,
                                };
                                permissions.Connections.Add(newConnection);
                            }

                            foreach (var role in connection.Roles)
                            {
                                newConnection.Roles.Add(role);
                            }
                        }

                        // Folders of each group that lists the user are added in group order.
                        foreach (var folder in group.Permissions.Folders)
                        {
                            permissions.Folders.Add(folder);
                        }
                    }
                }

                _userPermissions[userId] = permissions;
            }

            return permissions;
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("security");
            {
                Groups.WriteXml(writer);
            }
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            // Groups is replaced before the node is checked, so earlier groups are dropped even if
            // the read throws.
            Groups = new GroupCollection();

            if (reader.LocalName != "security")
            {
                throw new Exception("Unexpected Node");
            }

            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();

            while (true)
            {
                switch (reader.LocalName)
                {
                    // This is the matching end tag of security, and stepping past it leaves the
                    // reader on the following node.
                    case "security":
                        reader.Read();
                        return;
                    case "groups":
                        Groups.ReadXml(reader);
                        continue;
                }

                // Unknown elements are skipped whole, including their children.
                reader.Skip();
            }
        }
    }
}
