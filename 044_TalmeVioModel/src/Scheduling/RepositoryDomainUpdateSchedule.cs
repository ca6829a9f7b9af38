namespace TalmeVio.Model.Scheduling
{
	using System;
	using System.Xml;

	/// <summary>
	/// Defines a schedule type that runs the domain membership update
	/// </summary>
	public class RepositoryDomainUpdateSchedule : Schedule
	{
		/// <summary>
		/// Initializes the object
		/// </summary>
		public RepositoryDomainUpdateSchedule(int frequencyInDays)
		{
			// RecurEvery is set before any call to Clear, so a later Clear may reset it to the
			// base default.
			RecurEvery = frequencyInDays;
		}

		/// <summary>
		/// Returns the type of schedule this object is
		/// </summary>
		public override ScheduleType GetScheduleType()
		{
			return ScheduleType.RepositoryDomainUpdateSchedule;
		}

		/// <summary>
		/// Gets the xml element name for this object (without any trailing XML)
		/// </summary>
		protected override string GetXmlElementName()
		{
			return "domainUpdate";
		}

		/// <summary>
		/// Writes nothing at all, not even a start element, so this schedule never appears in the
		/// saved XML.
		/// </summary>
		public override void WriteXml(XmlWriter writer)
		{
			// Don't do anything, this is a fixed schedule type
		}

		/// <summary>
		/// Kept empty because the fixed values are rebuilt by Clear rather than stored.
		/// </summary>
		protected override void WriteAdditionalXml(XmlWriter writer)
		{
			// Don't do anything, this is a fixed schedule type
		}

		/// <summary>
		/// Read complete list of items, from xml
		/// </summary>
		/// <param name="reader"></param>
		public override void ReadXml(XmlReader reader)
		{
			// Fixed schedule type, nothing to read
			reader.Skip();
		}

		/// <summary>
		/// Empty out the details of this, in preperatin to loading new values
		/// </summary>
		public override void Clear()
		{
			// Clear base
			base.Clear();

			// create schedule
			this.Name = Description = "Repository Domain Update";
			// Fixed values: daily recurrence, first and next run at midnight tomorrow by local
			// date.
			this.RecurrenceType = RecurrenceType.Daily;
			NextRunTime = FirstRunTime = DateTime.Today.AddDays(1);
		}
	}
}
