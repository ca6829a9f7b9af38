/*
 * Presents a group of Connection objects that match on every compared setting as one editable
 * item. The first connection in the group acts as the example: getters read from it, and each
 * setter compares against it, then writes the new value to every connection in the group.
 * TryAddConnection admits a connection only if it equals the example on all fields and on its
 * Properties dictionary. The properties dictionary is edited through a cached copy that reaches
 * the connections only when FlushConnectionPropertiesChanges runs or the ConnectionProperties
 * setter is used. The constructor creates the group with one member. TryRemoveConnection can empty
 * it, after which getters return null, false or default values and Caption reads "Empty".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.ViewModel.BaseClasses;

namespace TalmeVio.BulkConnectionEditor
{
    /// <summary>
    /// Describes multiple connections used in the bulk connection editor.
    /// </summary>
    public class MultipleConnectionViewModel : NotifyPropertyChangedBase
    {
        /// <summary>
        /// Lazily built copy of the example's Properties. It is null until ConnectionProperties is
        /// first read, and reset whenever a connection is removed.
        /// </summary>
        private SyncedDictionaryCollection<string, string> _connectionProperties;
        /// <summary>
        /// Group members in insertion order; index 0 is the example connection.
        /// </summary>
        private List<Connection> _connections = new List<Connection>();

        /// <summary>
        /// The constructor's connection becomes the example that later candidates are compared
        /// against.
        /// </summary>
        public MultipleConnectionViewModel(Connection connection)
        {
            _connections.Add(connection);
        }

        /// <summary>
        /// Adds a connection to this view of multiple connections.
        /// </summary>
        /// <param name="connection">The connection to add.</param>
        /// <returns>True if the connection was added to this representation.</returns>
        public bool TryAddConnection(Connection connection)
        {
            if (connection == null) return false;

            // Check for equality between most members.
            Connection example = ExampleConnection;
            if (example.AuthenticationType != connection.AuthenticationType) return false;
            // Variable-wrapped fields are compared by their Value, so two separate StringVariable
            // instances holding the same text still match.
            if (example.Cube.Value != connection.Cube.Value) return false;
            if (example.Database.Value != connection.Database.Value) return false;
            if (example.NoDummyRelationalWriteback != connection.NoDummyRelationalWriteback) return false;
            if (example.TrackWritebackBatches != connection.TrackWritebackBatches) return false;
            // String != is ordinal and case-sensitive, so users "Admin" and "admin" end up in
            // different groups.
            if (example.Password != connection.Password) return false;
            if (example.RequiresPassword.Value != connection.RequiresPassword.Value) return false;
            if (example.ResolverType != connection.ResolverType) return false;
            if (example.SavePassword != connection.SavePassword) return false;
            if (example.Server.Value != connection.Server.Value) return false;
            if (example.Type != connection.Type) return false;
            if (example.UserID != connection.UserID) return false;
            if (example.WritebackSettingType != connection.WritebackSettingType) return false;
            if (example.WritebackSetting != connection.WritebackSetting) return false;
            if (example.WritebackConnectionId != connection.WritebackConnectionId) return false;
            if (example.WritebackType != connection.WritebackType) return false;

            // Check the connection property dictionary (same amount of keys and same values).
            if (example.Properties.Count != connection.Properties.Count) return false;
            foreach (KeyValuePair<string, string> item in ExampleConnection.Properties)
            {
                if (!connection.Properties.TryGetValue(item.Key, out string value) || value != item.Value)
                {
                    return false;
                }
            }

            // Can safely add. No differences.
            _connections.Add(connection);
            return true;
        }

        /// <summary>
        /// Remove a connection from the multiple connections view model.
        /// </summary>
        /// <param name="connection">The connection to remove.</param>
        /// <returns>True if the connection was a member of the multiple connections view model and was successfully removed.</returns>
        public bool TryRemoveConnection(Connection connection)
        {
            if (connection == null) return false;

            // Removes every entry equal to the connection under object.Equals and reports success
            // if at least one was removed.
            if (_connections.RemoveAll((existingConnection) => object.Equals(existingConnection, connection)) > 0)
            {
                // Dropping the cache makes the next read rebuild it from whichever connection is
                // now first; any dictionary edits not yet flushed are discarded with it.
                _connectionProperties = null; // Reset these so they up to date when added to a view of the dictionary.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Update the connection properties on each connection.
        /// </summary>
        public void FlushConnectionPropertiesChanges()
        {
            // Reading ConnectionProperties here builds the cache from the example if it is still
            // null, then copies it into every connection.
            _connections.ForEach((connection) => SetPropertiesOnConnection(connection, ConnectionProperties));
        }

        /// <summary>
        /// Null once the group is empty, which is why the getters below use ?. with fallbacks.
        /// </summary>
        private Connection ExampleConnection => _connections.FirstOrDefault();
        
        /// <summary>
        /// Browsable(false) hides this from a property grid.
        /// </summary>
        [Browsable(false)]
        public bool IsEmpty => _connections.Count == 0;

        [Browsable(false)]
        public string Caption
        {
            get
            {
                // Interpolates the Server, Database and Cube variable objects themselves rather
                // than their Value, so the text depends on their ToString; e.g. "srv -> db ->
                // cube".
                Connection exampleConnection = ExampleConnection;
                if (exampleConnection == null) return "Empty";
                return $"{exampleConnection.Server}" + " -> " +
                        $"{exampleConnection.Database}" + " -> " +
                        $"{exampleConnection.Cube}";
            }
        }

        public string Server
        {
            get
            {
                return ExampleConnection?.Server.Value;
            }
            set
            {
                // Only the example is compared; group members are equal on this field by
                // construction, so checking one is enough.
                if (ExampleConnection?.Server.Value != value)
                {
                    // Each connection gets its own new StringVariable instead of sharing a single
                    // instance.
                    _connections.ForEach((connection) => connection.Server = new StringVariable(value));
                    OnPropertyChanged();
                    // Caption is built from Server, so its change is raised as well; Database and
                    // Cube do the same.
                    OnPropertyChanged(nameof(Caption));
                }
            }
        }

        public string Database
        {
            get
            {
                return ExampleConnection?.Database.Value;
            }
            set
            {
                if (ExampleConnection?.Database.Value != value)
                {
                    _connections.ForEach((connection) => connection.Database = new StringVariable(value));
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(Caption));
                }
            }
        }

        public string Cube
        {
            get
            {
                return ExampleConnection?.Cube.Value;
            }
            set
            {
                if (ExampleConnection?.Cube.Value != value)
                {
                    _connections.ForEach((connection) => connection.Cube = new StringVariable(value));
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(Caption));
                }
            }
        }

        public AuthenticationTypes AuthenticationType
        {
            get
            {
                // Empty groups report the enum's default value.
                return ExampleConnection?.AuthenticationType ?? default;
            }
            set
            {
                if (ExampleConnection?.AuthenticationType != value)
                {
                    _connections.ForEach((connection) => connection.AuthenticationType = value);
                    OnPropertyChanged();
                }
            }
        }

        public bool NoDummyRelationalWriteback
        {
            get
            {
                return ExampleConnection?.NoDummyRelationalWriteback ?? false;
            }
            set
            {
                if (ExampleConnection?.NoDummyRelationalWriteback != value)
                {
                    _connections.ForEach((connection) => connection.NoDummyRelationalWriteback = value);
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Exposed under a different name from the field it maps to, TrackWritebackBatches.
        /// </summary>
        public bool FirePostWritebackEvent
        {
            get
            {
                return ExampleConnection?.TrackWritebackBatches ?? false;
            }
            set
            {
                if (ExampleConnection?.TrackWritebackBatches != value)
                {
                    _connections.ForEach((c) => c.TrackWritebackBatches = value);
                    OnPropertyChanged();
                }
            }
        }

        public string Password
        {
            get
            {
                // Returns null both when the group is empty and when the example has no password.
                return ExampleConnection?.Password;
            }
            set
            {
                if (ExampleConnection?.Password != value)
                {
                    _connections.ForEach((connection) => connection.Password = value);
                    OnPropertyChanged();
                }
            }
        }

        public bool RequiresPassword
        {
            get
            {
                return ExampleConnection?.RequiresPassword.Value ?? false;
            }
            set
            {
                if (ExampleConnection?.RequiresPassword.Value != value)
                {
                    // Wraps the bool in a new BoolVariable per connection, as Server does with
                    // StringVariable.
                    _connections.ForEach((connection) => connection.RequiresPassword = new BoolVariable(value));
                    OnPropertyChanged();
                }
            }
        }

        public ResolverTypes ResolverType
        {
            get
            {
                return ExampleConnection?.ResolverType ?? default;
            }
            set
            {
                if (ExampleConnection?.ResolverType != value)
                {
                    _connections.ForEach((connection) => connection.ResolverType = value);
                    OnPropertyChanged();
                }
            }
        }

        public bool SavePassword
        {
            get
            {
                return ExampleConnection?.SavePassword ?? false;
            }
            set
            {
                if (ExampleConnection?.SavePassword != value)
                {
                    _connections.ForEach((connection) => connection.SavePassword = value);
                    OnPropertyChanged();
                }
            }
        }

        public ConnectionType Type
        {
            get
            {
                return ExampleConnection?.Type ?? default;
            }
            set
            {
                if (ExampleConnection?.Type != value)
                {
                    _connections.ForEach((connection) => connection.Type = value);
                    OnPropertyChanged();
                }
            }
        }

        public string UserID
        {
            get
            {
                return ExampleConnection?.UserID;
            }
            set
            {
                // On an empty group the comparison is against null, so setting a non-null value
                // raises PropertyChanged even though no connection is updated.
                if (ExampleConnection?.UserID != value)
                {
                    _connections.ForEach((connection) => connection.UserID = value);
                    OnPropertyChanged();
                }
            }
        }

        public ConnectionWritebackSettingType WritebackSettingType
        {
            get
            {
                return ExampleConnection?.WritebackSettingType ?? default;
            }
            set
            {
                if (ExampleConnection?.WritebackSettingType != value)
                {
                    _connections.ForEach(
                        (connection) => connection.WritebackSettingType = value);
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Maps to the connection's WritebackSetting field.
        /// </summary>
        public string WritebackConnectionString
        {
            get
            {
                return ExampleConnection?.WritebackSetting;
            }
            set
            {
                if (ExampleConnection?.WritebackSetting != value)
                {
                    _connections.ForEach((connection) => connection.WritebackSetting = value);
                    OnPropertyChanged();
                }
            }
        }

        public int WritebackConnectionId
        {
            get
            {
                // Empty groups report 0.
                return ExampleConnection?.WritebackConnectionId ?? default;
            }
            set
            {
                if (ExampleConnection?.WritebackConnectionId != value)
                {
                    _connections.ForEach((connection) => connection.WritebackConnectionId = value);
                    OnPropertyChanged();
                }
            }
        }

        public ConnectionWritebackType WritebackType
        {
            get
            {
                return ExampleConnection?.WritebackType ?? default;
            }
            set
            {
                if (ExampleConnection?.WritebackType != value)
                {
                    // As with every setter here, PropertyChanged is raised only after all
                    // connections have been updated.
                    _connections.ForEach((connection) => connection.WritebackType = value);
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// This is a combined connection properties dictionary for all connections.
        /// It will capture a copy of the properties of the first connection.
        /// </summary>
        [Editor(typeof(ConnectionPropertiesControl), typeof(ConnectionPropertiesControl))]
        public SyncedDictionaryCollection<string, string> ConnectionProperties
        {
            get
            {
                // ToDictionary copies the example's entries, so edits to the cache do not touch
                // any connection until they are flushed.
                if (_connectionProperties == null)
                {
                    _connectionProperties = new SyncedDictionaryCollection<string, string>(ExampleConnection?.Properties.ToDictionary((pair) => pair.Key, (pair) => pair.Value));
                }
                return _connectionProperties;
            }
            set
            {
                // Writes the assigned dictionary to the connections and keeps it as the cached
                // copy, so the getter returns the assigned instance.
                _connectionProperties = value;
                // Every connection receives the same entries, keeping the group's members equal
                // for TryAddConnection.
                _connections.ForEach((connection) => SetPropertiesOnConnection(connection, value));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Replaces rather than merges: the connection's existing properties are cleared, then the
        /// non-null-key entries are copied in. Entries whose key is null are skipped. The ToArray
        /// snapshot is taken before any writes.
        /// </summary>
        private void SetPropertiesOnConnection(Connection connection, SyncedDictionaryCollection<string, string> properties)
        {
            connection.Properties.Clear();
            foreach (var item in properties.Where(x => x.Key != null).ToArray())
            {
                connection.Properties[item.Key] = item.Value;
            }
        }
    }
}
