/*
 * Presents several relational connections with identical settings as one editable object.
 * TryAddConnection admits a connection only when its authentication, connection string, credential
 * prompting, properties XML, resolver and type match the first connection held. Every getter reads
 * the first connection and falls back to a fixed default when none is left; every setter writes
 * all connections and raises PropertyChanged. Connection properties are edited through a cached
 * copy that is written back by its setter or by FlushConnectionPropertiesChanges.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;
using TalmeVio.Data;
using TalmeVio.ViewModel.BaseClasses;

namespace TalmeVio.BulkConnectionEditor
{
	public class MultipleRelationalConnectionViewModel : NotifyPropertyChangedBase
	{
		private SyncedDictionaryCollection<string, string>? _connectionProperties;
		private List<RelationalConnection> _connections = new List<RelationalConnection>();

		public MultipleRelationalConnectionViewModel(RelationalConnection connection)
		{
			this._connections.Add(connection);
		}

		public bool TryAddConnection(RelationalConnection? connection)
		{
			if (connection == null)
			{
				return false;
			}

			// The first connection stands for the whole group, so each compared field must equal
			// its value exactly.
			var example = ExampleConnection;
			if (example.AuthenticationType != connection.AuthenticationType)
			{
				return false;
			}

			if (example.ConnectionString.Value != connection.ConnectionString.Value)
			{
				return false;
			}

			if (example.PromptCredentials != connection.PromptCredentials)
			{
				return false;
			}

			if (example.Properties.Xml != connection.Properties.Xml)
			{
				return false;
			}

			if (example.ResolverType != connection.ResolverType)
			{
				return false;
			}

			if (example.Type != connection.Type)
			{
				return false;
			}

			this._connections.Add(connection);
			return true;
		}

		public bool TryRemoveConnection(RelationalConnection? connection)
		{
			if (connection == null)
			{
				return false;
			}

			// Every entry equal to the argument is removed; the properties cache is cleared so the
			// next read rebuilds it from whichever connection is now first.
			if (this._connections.RemoveAll(existingConnection => Equals(existingConnection, connection)) > 0)
			{
				this._connectionProperties = null;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Writes the cached collection to every connection; edits made inside that collection do
		/// not pass through the ConnectionProperties setter, so this is how they reach the
		/// connections.
		/// </summary>
		public void FlushConnectionPropertiesChanges()
		{
			this._connections.ForEach(connection => this.SetPropertiesOnConnection(connection, this.ConnectionProperties!));
		}

		private RelationalConnection? ExampleConnection => this._connections.FirstOrDefault();

		[Browsable(false)]
		public bool IsEmpty => _connections.Count == 0;

		[Browsable(false)]
		public string Caption => ExampleConnection == null ? "Empty" : ExampleConnection!.ConnectionString.Value;

		public AuthenticationTypes AuthenticationType
		{
			get => ExampleConnection?.AuthenticationType ?? AuthenticationTypes.Windows;
			set
			{
				// With no connections the test passes, the ForEach does nothing and
				// PropertyChanged is still raised.
				if ((ExampleConnection == null) || ((ExampleConnection?.AuthenticationType) != value))
				{
					this._connections.ForEach(connection => connection.AuthenticationType = value);
					this.OnPropertyChanged(nameof(AuthenticationType));
				}
			}
		}

		public bool PromptCredentials
		{
			get => ExampleConnection?.PromptCredentials ?? false;
			set
			{
				if ((ExampleConnection == null) || ((ExampleConnection?.PromptCredentials) != value))
				{
					this._connections.ForEach(connection => connection.PromptCredentials = value);
					this.OnPropertyChanged(nameof(PromptCredentials));
				}
			}
		}

		public ResolverTypes ResolverType
		{
			get => ExampleConnection?.ResolverType ?? ResolverTypes.None;
			set
			{
				if ((ExampleConnection == null) || ((ExampleConnection?.ResolverType) != value))
				{
					this._connections.ForEach(connection => connection.ResolverType = value);
					this.OnPropertyChanged(nameof(ResolverType));
				}
			}
		}

		public string? ConnectionString
		{
			get => ExampleConnection?.ConnectionString.Value;
			set
			{
				// Each connection gets its own StringVariable, and Caption is announced too
				// because it shows the connection string.
				if (ExampleConnection?.ConnectionString.Value != value)
				{
					this._connections.ForEach(connection => connection.ConnectionString = new StringVariable(value));
					this.OnPropertyChanged(nameof(ConnectionString));
					this.OnPropertyChanged(nameof(Caption));
				}
			}
		}

		public RelationalConnectionType Type
		{
			get => ExampleConnection?.Type ?? RelationalConnectionType.OleDB;
			set
			{
				if ((ExampleConnection == null) || ((ExampleConnection?.Type) != value))
				{
					this._connections.ForEach(connection => connection.Type = value);
					this.OnPropertyChanged(nameof(Type));
				}
			}
		}

		[Editor(typeof(ConnectionPropertiesControl), typeof(ConnectionPropertiesControl))]
		public SyncedDictionaryCollection<string, string>? ConnectionProperties
		{
			// Built once from a dictionary copy of the first connection's properties and reused
			// until a removal clears it or the setter replaces it.
			get => this._connectionProperties ?? (this._connectionProperties = new SyncedDictionaryCollection<string, string>(ExampleConnection?.Properties.ToDictionary(pair => pair.Key, pair => pair.Value)));
			set
			{
				// The setter stores value in the cache, so the getter returns the list just assigned.
				this._connectionProperties = value;
				this._connections.ForEach(connection => this.SetPropertiesOnConnection(connection, value!));
				this.OnPropertyChanged(nameof(ConnectionProperties));
			}
		}

		private void SetPropertiesOnConnection(RelationalConnection connection, SyncedDictionaryCollection<string, string> properties)
		{
			// Clearing first drops keys that were removed from the collection; entries with a null
			// key are skipped, and a repeated key keeps its last value.
			connection.Properties.Clear();
			foreach (var pair in properties.Where(pair => pair.Key != null).ToArray())
			{
				connection.Properties[pair.Key!] = pair.Value!;
			}
		}
	}
}
