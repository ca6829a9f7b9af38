/*
 * Deserialises a mixed list of immediate-run items, choosing the concrete type from each element's
 * name, with lookup by Guid.
 */
namespace TalmeVio.Model.Scheduling
{
	using System;
	using System.Linq;
	using System.Xml;
	using TalmeVio.Collections;
	using TalmeVio.Xml.Serialization;

	public class ImmediateRunCollection : SerialisableAbstractObjectCollection<ImmediateRunItem>, IGuidObjectCollection<ImmediateRunItem>
	{
		public ImmediateRunCollection() : base("immediateRun")
		{
		}

		protected override ImmediateRunItem New(XmlReader reader)
		{
			// scheduleItem and emailItem are the only accepted names; any other name throws an
			// XmlException that quotes the element.
			switch (reader.LocalName)
			{
				case "scheduleItem":
					return new ScheduleImmediateRunItem();
				case "emailItem":
					return new EmailImmediateRunItem();
				default:
					throw new XmlException("The element '" + reader.LocalName + "' was not valid for the current XML position.");
			}
		}

		#region IGuidObjectCollection<ImmediateRunItem> Members

		/// <summary>
		/// Implemented explicitly, so it is reachable only through an IGuidObjectCollection
		/// reference. It returns the first match or null.
		/// </summary>
		ImmediateRunItem IGuidObjectCollection<ImmediateRunItem>.this[Guid Guid]
		{
			get { return this.Where(s => s.Guid == Guid).FirstOrDefault(); }
		}
		#endregion
	}
}
