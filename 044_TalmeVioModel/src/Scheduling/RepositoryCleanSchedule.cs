namespace TalmeVio.Model.Scheduling
{
	using System;
	using System.Xml;

	/// <summary>
	/// Defines a schedule type that runs cleaning of repository items
	/// </summary>
	public class RepositoryCleanSchedule : Schedule
	{
		/// <summary>
		/// Sets and gets the maximum age the cached previews will stay before being culled
		/// </summary>
		public int MaximumPreviewAge { get; set; }

		/// <summary>
		/// Initializes the object
		/// </summary>
		public RepositoryCleanSchedule(int frequencyInDays, int maximumPreviewAge)
		{
			// Set before any Clear call, so a later Clear resets MaximumPreviewAge to 5.
			RecurEvery = frequencyInDays;
			MaximumPreviewAge = maximumPreviewAge;
		}

		/// <summary>
		/// Returns the type of schedule this object is
		/// </summary>
		public override ScheduleType GetScheduleType()
		{
			return ScheduleType.RepositoryCleanSchedule;
		}

		/// <summary>
		/// Gets the xml element name for this object (without any trailing XML)
		/// </summary>
		protected override string GetXmlElementName()
		{
			return "repositoryClean";
		}

		#region XML Methods

		/// <summary>
		/// Writes nothing, so the frequency and preview age given to the constructor are not saved.
		/// </summary>
		public override void WriteXml(XmlWriter writer)
		{
			// Don't do anything, this is a fixed schedule type
		}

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
			this.Name = Description = "Repository Cleaning";
			this.RecurrenceType = RecurrenceType.Daily;
			NextRunTime = FirstRunTime = DateTime.Today.AddDays(1);
			// Default preview age restored when the schedule is cleared.
			MaximumPreviewAge = 5;
		}

		#endregion
	}
}
