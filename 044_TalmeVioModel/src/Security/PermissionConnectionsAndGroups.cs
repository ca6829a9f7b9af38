/*
 * Holds per-group security settings that are read from and written to XML. Each group element
 * carries a name, member names, folder names and a connections list, and each connection element
 * carries server, database and cube attributes plus role names. Reading walks a group's children
 * and hands the members, folders and connections elements to the matching collection readers, so a
 * group's Permissions is filled from inside the group element. Connection lookup goes through
 * ConnectionCollection, which matches the three names case-insensitively. For a best match it
 * falls back step by step to entries whose missing parts are stored as "*".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Security
{
    /// <summary>
    /// One server/database/cube combination and the roles granted for it. Roles uses the default
    /// HashSet comparer, so role names that differ only in case are kept as separate entries.
    /// </summary>
    class Connection : SerialisableObject
    {
        public Connection()
        {
            this.Roles = new HashSet<string>();
        }

        public String Server { get; set; }
        public String Database { get; set; }
        public String Cube { get; set; }
        public HashSet<String> Roles { get; private set; }

        #region ISerializeable

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("connection");
            writer.WriteAttributeString("server", this.Server);
            writer.WriteAttributeString("database", this.Database);
            // Attributes are written before the roles child, because an XmlWriter can no longer
            // add attributes to the element once a child has been started.
            writer.WriteAttributeString("cube", this.Cube);
            ((ICollection<string>)this.Roles).WriteXml(writer, "roles", "role", false);
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "connection")
            {
                throw new Exception("Unexpected Node");
            }
            // IsEmptyElement must be captured before MoveToNextAttribute, because once the reader
            // sits on an attribute node the property no longer describes the element.
            bool wasEmpty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "server":
                        this.Server=reader.Value;
                        break;
                    case "database":
                        this.Database=reader.Value;
                        break;
                    case "cube":
                        this.Cube=reader.Value;
                        break;
                }
            }
            // Missing or empty names become "*", the value GetBestMatch falls back to. A
            // connection element with no attributes at all therefore becomes the catch-all entry
            // found by the last lookup step.
            if (String.IsNullOrEmpty(this.Server)) this.Server = "*";
            if (String.IsNullOrEmpty(this.Database)) this.Database = "*";
            if (String.IsNullOrEmpty(this.Cube)) this.Cube = "*";
            if (wasEmpty)
            {
                reader.Read(); //move to next
            }
            else
            {
                // Reading past the attributes lands on the first child. The loop then runs until
                // it reaches the closing connection tag, so each branch must advance the reader;
                // the roles branch relies on the collection reader moving past the roles element.
                reader.Read();
                while (true)
                {
                    switch (reader.LocalName)
                    {
                        case "connection":
                            // jump out
                            reader.Read(); //move to element end
                            return;
                        case "roles":
                            ((ICollection<string>)this.Roles).ReadXml(reader, "roles", "role");
                            break;
                        default:
                            reader.Skip();
                            break;
                    }
                }
            }
        }

        #endregion
    }
    class ConnectionCollection : SerialisableObjectCollection<Connection>
    {
        internal ConnectionCollection():base("connections")
        {
        }

        /// <summary>
        /// Exact lookup: all three names must match under current-culture, case-insensitive
        /// comparison. "*" is compared literally with no pattern matching, and null is returned
        /// when nothing matches.
        /// </summary>
        public Connection this[string server, string database, string cube]
        {
            get
            {
                return this.FirstOrDefault(c => string.Equals(c.Server, server, StringComparison.CurrentCultureIgnoreCase) && string.Equals(c.Database, database, StringComparison.CurrentCultureIgnoreCase) && string.Equals(c.Cube, cube, StringComparison.CurrentCultureIgnoreCase));
            }
        }

        /// <summary>
        /// Tries ever broader entries in a fixed order: exact, then any cube, then any database and
        /// cube, then the full wildcard. For example, with entries ("srv","*","*") and
        /// ("*","*","*"), a request for ("SRV","Sales","Cube1") fails the first two lookups and
        /// returns the srv entry at the third. A wildcard server with a specific database is never
        /// tried. Returns null if even the "*,*,*" entry is absent.
        /// </summary>
        public Connection GetBestMatch(string server,string database,string cube)
        {
            Connection match = this[server,database,cube];
            if(match!=null)return match;
            match=this[server,database,"*"];
            if(match!=null)return match;
            match=this[server,"*","*"];
            if(match!=null)return match;
            match=this["*","*","*"];
            if(match!=null)return match;
            return null;
        }
    }

    /// <summary>
    /// A named group of members and the folders and connections they share. Members compares names
    /// case-insensitively under the current culture.
    /// </summary>
    class Group : SerialisableObject
    {
        public Group()
        {
            this.Members = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            this.Permissions = new Permissions();
        }

        public String Name { get; set; }
        public HashSet<String> Members { get; private set; }
        public Permissions Permissions { get; private set; }

        #region ISerializeable

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("group");
            writer.WriteAttributeString("name", this.Name);
            ((ICollection<string>)this.Members).WriteXml(writer, "members", "member", false);
            ((ICollection<string>)this.Permissions.Folders).WriteXml(writer, "folders", "folder", false);
            // The connection collection is constructed with the name "connections", which is the
            // child element name ReadXml below dispatches to it.
            this.Permissions.Connections.WriteXml(writer);
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "group")
            {
                throw new Exception("Unexpected Node");
            }
            bool wasEmpty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "name":
                        this.Name = reader.Value;
                        break;
                }
            }
            if (wasEmpty)
            {
                reader.Read(); // move to next
            }
            else
            {
                // Uses the same child loop as Connection.ReadXml: it runs until the closing group
                // tag, and unknown children are skipped whole. Members and folders read here go
                // into the case-insensitive sets this group already owns.
                reader.Read();
                while (true)
                {
                    switch (reader.LocalName)
                    {
                        case "group":
                            // jump out
                            reader.Read(); // move to element end
                            return;
                        case "members":
                            ((ICollection<string>)this.Members).ReadXml(reader, "members", "member");
                            break;
                        case "folders":
                            ((ICollection<string>)this.Permissions.Folders).ReadXml(reader, "folders", "folder");
                            break;
                        case "connections":
                            this.Permissions.Connections.ReadXml(reader);  
                            break;
                        default:
                            reader.Skip();
                            break;
                    }
                }
            }
        }

        #endregion
    }
    class GroupCollection :SerialisableObjectCollection<Group>
    {
        public GroupCollection():base("groups")
        {
        }

        /// <summary>
        /// Finds a group by exact, case-sensitive name, unlike the case-insensitive connection
        /// lookup. Returns null when no group matches, and the first group when names repeat.
        /// </summary>
        public Group this[string name]
        {
            get
            {
                return this.FirstOrDefault(g => g.Name == name);
            }
        }
    }
}
