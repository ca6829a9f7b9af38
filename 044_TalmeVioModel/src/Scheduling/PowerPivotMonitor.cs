namespace TalmeVio.Model.Scheduling
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.IO;
	using System.Xml;
	using TalmeVio.Collections;
	using TalmeVio.Xml.Serialization;

	/// <summary>
	/// A monitor that watches a location for pp files to be created, and then ccan take the necessary action to upload the Excel file to the server and ad it as a connection
	/// </summary>
	public class PowerPivotMonitor : MonitoredItem, IDisposable
	{
		#region Public Members

		/// <summary>
		/// The folder that this monitored also monitors
		/// </summary>
		public string Folder { get; private set; }
		/// <summary>
		/// Should subfolders be monitored for changes
		/// </summary>
		public bool IncludeSubfolders { get; private set; }
		/// <summary>
		/// The name of the server - if not provided then the local machine is the assumed servername
		/// </summary>
		public string Server { get; private set; }
		/// <summary>
		/// The location to upload to on the server, if this is different to that being monitored
		/// </summary>
		public string UploadShare { get; private set; }
		/// <summary>
		/// The 'local' path on the server that the UploadShare actually represents.
		/// </summary>
		/// <remarks>If not set, it will be assumed to be the same as <see cref="UploadShare"/></remarks>
		public string ServerLocalPath { get; private set; }

		/// <summary>
		/// Does this allow overwriting of connections on the server
		/// </summary>
		public bool AllowOverwrite { get; private set; }

		/// <summary>
		/// The roles that will be added to the connection on the server
		/// </summary>
		public ReadOnlyCollection<string> RoleMembers { get; private set; }
		/// <summary>
		/// The email address that will be notified of any issues with the upload
		/// </summary>
		public string NotificationEmailAddress { get; private set; }

		/// <summary>
		/// Type of item that this object represents
		/// </summary>
		public override MonitorType Type
		{
			get
			{
				return MonitorType.PowerPivotMonitor;
			}
		}

		#endregion

		#region Overrides

		/// <summary>
		/// Read complete list of items, from xml
		/// </summary>
		/// <param name="reader"></param>
		public override void ReadXml(XmlReader reader)
		{
			// Throws unless the reader is on a "powerPivot" start element.
			if (reader.LocalName != "powerPivot")
			{
				throw new System.Exception("Unexpected Node");
			}
			// Must be read before moving onto the attributes, because IsEmptyElement refers to the
			// element node.
			bool isEngineElement = reader.IsEmptyElement;
			while (reader.MoveToNextAttribute())
			{
				switch (reader.Name)
				{
					case "folder":
						Folder = reader.Value;
						break;
					case "includeSubfolders":
						this.IncludeSubfolders = SerialisableObject.IsTrue(reader.Value);
						break;
					case "server":
						Server = reader.Value;
						break;
					case "uploadShare":
						UploadShare = reader.Value;
						break;
					case "serverLocalPath":
						ServerLocalPath = reader.Value;
						break;
					case "roleMembers":
						// The value is split on ';' with empty entries kept, so "a;;b" gives three
						// roles and an empty attribute gives one empty role.
						RoleMembers = new ReadOnlyCollection<string>( reader.Value.Split(';'));
						break;
					case "notificationEmail":
						NotificationEmailAddress = reader.Value;
						break;
					case "allowOverwrite":
						AllowOverwrite = SerialisableObject.IsTrue(reader.Value);
						break;
				}
			}
			// An empty element has no end tag; one Read steps past it.
			if (isEngineElement)
			{
				reader.Read();
				return;
			}
			reader.Read();
			while (true)
			{
				// Any child elements are skipped until the closing "powerPivot" is reached.
				if (reader.LocalName == "powerPivot")
				{
					reader.Read();
					return;
				}
				else
				{
					ReadUnknownElement(reader);
				}
			}
		}

		/// <summary>
		/// Gets the xml element name for this object (without any trailing XML)
		/// </summary>
		protected override string GetXmlElementName()
		{
			return "powerPivot";
		}

		/// <summary>
		/// Writes this out to XML (Must not call Writer.WriteStartElement or WriteEndElement)
		/// </summary>
		protected override void WriteAdditionalXml(XmlWriter writer)
		{
			// Empty string settings are left out and read back as null, not as empty strings.
			if (!string.IsNullOrEmpty(Folder))
			{
				writer.WriteAttributeString("folder", Folder);
			}
			writer.WriteAttributeString("includeSubfolders", BoolToString(IncludeSubfolders));
			if (!string.IsNullOrEmpty(Server))
			{
				writer.WriteAttributeString("server", Server);
			}
			if (!string.IsNullOrEmpty(UploadShare))
			{
				writer.WriteAttributeString("uploadShare", UploadShare);
			}
			if (!string.IsNullOrEmpty(ServerLocalPath))
			{
				writer.WriteAttributeString("serverLocalPath", ServerLocalPath);
			}
			writer.WriteAttributeString("allowOverwrite", BoolToString(AllowOverwrite));
			if (RoleMembers != null)
			{
				// Joined with ';' so the split in ReadXml gives back the same list, unless a role
				// itself contains ';'.
				writer.WriteAttributeString("roleMembers", string.Join(";", RoleMembers));
			}
			if (!string.IsNullOrEmpty(NotificationEmailAddress))
			{
				writer.WriteAttributeString("notificationEmail", NotificationEmailAddress);
			}
		}

		/// <summary>
		/// Inits the monitoring
		/// </summary>
		public override void BeginMonitoring()
		{
			// Does nothing when a watcher already exists or the folder is missing, so calling it
			// twice never adds a second watcher.
			if (_watcher == null && Directory.Exists(this.Folder))
			{
				// Now setup a file watcher
				_watcher = new FileSystemWatcher(this.Folder);
				// Only files with this extension raise events.
				_watcher.Filter = "*.xl3ppconnection";
				_watcher.IncludeSubdirectories = this.IncludeSubfolders;
				_watcher.EnableRaisingEvents = true;
				// Both Created and Changed go through EnqueueEventTrigger, so one new file can be
				// queued twice; the list keeps each path only once.
				_watcher.Created += EnqueueEventTrigger;
				_watcher.Changed += EnqueueEventTrigger;
			}
		}

		/// <summary>
		/// Ends the monitoring
		/// </summary>
		public override void EndMonitoring()
		{
			// Any failure while disposing the watcher is swallowed so shutdown and Dispose always
			// continue.
			try
			{
				if (_watcher != null)
				{
					_watcher.Dispose();
					_watcher = null;
				}
			}
			catch
			{
				// Eat the exception
			}
		}

		public override int MonitorTriggerDelay
		{
			get
			{
				// Files are processed only after 10 seconds with no new event.
				return 10; // 10 seconds seems reasonable to wait before we start processing
			}
		}

		#endregion Overrides

		#region Private Memebers

		/// <summary>
		/// The system file watcher that detects change events
		/// </summary>
		private FileSystemWatcher _watcher;

		/// <summary>
		/// Gets the current changed files and resets the collection ready for new ones
		/// </summary>
		public List<string> GetChangedFiles()
		{
			lock (_changedFilesSyncObject)
			{
				// Hands the whole list to the caller and starts a new one; the result is null when
				// nothing has changed since the last call.
				List<string> tempFiles = _changedFiles;
				_changedFiles = null;
				return tempFiles;
			}
		}

		/// <summary>
		/// Sync object for changed file collection
		/// </summary>
		private object _changedFilesSyncObject = new object();
		/// <summary>
		/// List of the current detected changed files
		/// </summary>
		private List<string> _changedFiles;

		#endregion

		#region EventHandlers

		protected void EnqueueEventTrigger(object sender, FileSystemEventArgs e)
		{
			lock (_changedFilesSyncObject)
			{
				if (_changedFiles == null)
				{
					_changedFiles = new List<string>();
				}

				// Keeps each full path once, however many events that file raises.
				if (!(_changedFiles.Contains(e.FullPath)))
				{
					_changedFiles.Add(e.FullPath);
				}
			}
			// Called outside the changed-files lock; the timer has its own lock.
			EnqueueEventTrigger();
		}
		#endregion

		#region IDisposable

		public void Dispose()
		{
 			 EndMonitoring();
		}
		#endregion
	}
}
