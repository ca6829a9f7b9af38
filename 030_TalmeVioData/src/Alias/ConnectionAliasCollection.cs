using System;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Data.Alias
{
    /// <summary>
    /// A linear list keyed on the connection's Id plus SessionID. RegisterAliases keeps at most one
    /// entry per matching pair.
    /// </summary>
    public class ConnectionAliasCollection : IConnectionAliasCollection
    {
        private List<Tuple<Connection,ConnectionAlias>> _aliases;

        public ConnectionAliasCollection()
        {
            _aliases = new List<Tuple<Connection, ConnectionAlias>>();
        }

        static bool ConnectionsMatch(Connection conn1, Connection conn2)
        {
            // Both values must match, so the same Id under a different session counts as a
            // separate connection.
            return conn1.Id == conn2.Id && conn1.SessionID == conn2.SessionID;
        }

        /// <summary>
        ///     Find the aliases for a given connection.  It's OK if they don't exist.
        /// </summary>
        /// <param name="conn">Connection to look for</param>
        /// <param name="ca">Aliases found</param>
        /// <returns>true if there are aliases for this connection</returns>
        public bool TryGetAliases(Connection conn, out ConnectionAlias ca)
        {
            if (_aliases.Count > 0)
            {
                foreach (var t in _aliases)
                {
                    if (ConnectionsMatch(t.Item1, conn))
                    {
                        ca = t.Item2;
                        return true;
                    }
                }
            }
            ca = null;
            return false;
        }

        /// <summary>
        ///     Find the aliases for a given connection and schema
        /// </summary>
        /// <param name="conn">Connection to look for</param>
        /// <param name="schema">Schema that is being looked at</param>
        /// <param name="sa">Aliases found</param>
        /// <returns>true if sa can be used, else false</returns>
        public bool TryGetAliases(Connection conn, Guid schema, out SchemaAlias sa)
        {
            ConnectionAlias ca;
            if (TryGetAliases(conn, out ca))
            {
                sa = ca.GetAliases(schema);
                // Returns false when the connection is registered but has no entry for this
                // schema.
                return sa != null;
            }
            sa = null;
            return false;
        }

        /// <summary>
        ///     Register aliases for a given connection
        /// </summary>
        /// <param name="conn">Connection to add aliases to</param>
        /// <param name="aliases">Aliases for this connection</param>
        public void RegisterAliases(Connection conn, ConnectionAlias aliases)
        {
            foreach (var t in _aliases)
            {
                if (ConnectionsMatch(t.Item1, conn))
                {
                    // A duplicate is rejected, not replaced. Call UnregisterAliases first to swap
                    // in new aliases.
                    throw new ArgumentException("Alias for connection already exists.");
                }
            }
            _aliases.Add(Tuple.Create(conn, aliases));
        }

        /// <summary>
        ///     Unregister aliases for a given connection
        /// </summary>
        /// <param name="conn">Connection to add aliases to</param>
        public void UnregisterAliases(Connection conn)
        {
            // Returns after the first match, which is the only one because registration rejects
            // duplicates.
            for (var i = _aliases.Count - 1; i >= 0; --i)
            {
                if (ConnectionsMatch(_aliases[i].Item1, conn))
                {
                    _aliases.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        ///     Return all connections in the collection
        /// </summary>
        public IEnumerable<Connection> Connections
        {
            get
            {
                // Evaluated lazily. Registering or unregistering while this is being enumerated
                // makes the list enumerator throw.
                return _aliases.Select(a => a.Item1);
            }
        }

        /// <summary>
        ///     Test to see if there are any aliases for this connection.
        /// </summary>
        /// <param name="conn">Connection to test for aliases</param>
        /// <returns>True if there are aliases</returns>
        public bool HasAliases(Connection conn)
        {
            ConnectionAlias ca;
            // A registered connection whose aliases are all empty still reports false.
            return TryGetAliases(conn, out ca) && ca.HasAliases();
        }

        /// <summary>
        ///     Test to see if there are any aliases for this connection and schema.
        /// </summary>
        /// <param name="conn">Connection to test for aliases</param>
        /// <param name="schema">Schema to test for aliases</param>
        /// <returns>True if there are aliases</returns>
        public bool HasAliases(Connection conn, Guid schema)
        {
            ConnectionAlias ca;
            return TryGetAliases(conn, out ca) && ca.HasAliases(schema);
        }
    }
}
