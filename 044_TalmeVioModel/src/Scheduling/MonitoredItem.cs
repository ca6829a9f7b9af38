namespace TalmeVio.Model.Scheduling
{
	using System;
	using System.Timers;
	using System.Xml;
	using TalmeVio.Xml.Serialization;

	/// <summary>
	/// Represents an iimported connection or view  that will be monitored for changes and need some process done for each one
	/// </summary>
	public abstract class MonitoredItem : SerialisableObject
	{
		#region Nested Declarations

		/// <summary>
		/// Types of monitors we can have
		/// </summary>
		public enum MonitorType
		{
			/// <summary>
			/// Only one monitor kind exists; MonitoredItemCollection.New must change along with
			/// this list.
			/// </summary>
			PowerPivotMonitor,
		}

		#endregion

		#region Public Members

		/// <summary>
		/// Inits the monitoring
		/// </summary>
		public abstract void BeginMonitoring();
		/// <summary>
		/// Ends the monitoring
		/// </summary>
		public abstract void EndMonitoring();

		/// <summary>
		/// The type of object this represents
		/// </summary>
		public abstract MonitorType Type { get; }

		/// <summary>
		/// Allows derived types to advise a delay to be used before reporting that the monitored item has been triggered
		/// </summary>
		public virtual int MonitorTriggerDelay
		{
			get
			{
				// Zero means the trigger timer is created with no wait at all.
				return 0;
			}
		}

		/// <summary>
		/// Event to indicate something was detected
		/// </summary>
		public event EventHandler MonitorTriggered;

		/// <summary>
		/// Called when the metered change period has expired, and requires the reading complete event to be fired
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		protected virtual void OnMonitorTriggered(object sender, EventArgs e)
		{
			// Copied to a local so a handler removed on another thread between the check and the
			// call does not give a null call.
			EventHandler handler = this.MonitorTriggered;
			if (handler != null)
			{
				handler(this, e);
			}
		}

		#endregion

		#region Private Memebers

		/// <summary>
		/// Sync object for eveny trigger timer creation
		/// </summary>
		private object _eventTriggerSyncObject = new object();
		/// <summary>
		/// The timer used to wait until files stop changing
		/// </summary>
		private Timer _eventTriggerTimer;

		/// <summary>
		/// Start a tietim to trigger after a nominated delay, waiting for any new events to be triggered
		/// </summary>
		protected void EnqueueEventTrigger()
		{
			lock (_eventTriggerSyncObject)
			{
				// Create the timer if it doesn't already exist - we use the timer to check if there is anything to do
				if (_eventTriggerTimer == null)
				{
					// Delay is in seconds; PowerPivotMonitor's 10 gives a 10000 ms interval. The
					// delay is read only once, when the timer is first made.
					_eventTriggerTimer = new Timer(this.MonitorTriggerDelay * 1000); // wait nominated no of seconds
					// Fires once per burst of events; the next event starts it again.
					_eventTriggerTimer.AutoReset = false; // only trigger once
					_eventTriggerTimer.Elapsed += OnMonitorTriggered;
				}
				else
				{
					// Stop followed by Start restarts the full interval, so the event fires only
					// once the delay has passed with no new event.
					_eventTriggerTimer.Stop();// We have added a new file, so better wait for more
				}
				_eventTriggerTimer.Start();
			}
		}

		#endregion

		/// <summary>
		/// Skips the current element and all subfields in the reader
		/// </summary>
		protected void ReadUnknownElement(XmlReader reader)
		{
			// Recover by just ignoring.
			reader.Skip();
		}

		/// <summary>
		/// Gets the xml element name for this object (without any trailing XML)
		/// </summary>
		protected abstract string GetXmlElementName();

		/// <summary>
		/// Writes this out to XML (Must not call Wrtier.WriteStartElement or WriteEndElement)
		/// </summary>
		protected abstract void WriteAdditionalXml(XmlWriter writer);

		#region IXmlSerializable Members

		public override void WriteXml(XmlWriter writer)
		{
			// Derived types write only attributes or child content; the element wrapper is always
			// added here.
			writer.WriteStartElement(GetXmlElementName());
			WriteAdditionalXml(writer);
			writer.WriteEndElement();
		}

		#endregion
	}
}
