namespace TalmeVio.Model.Scheduling
{
	using System.Xml;
	using TalmeVio.Xml.Serialization;

	/// <summary>
	/// Collection of monitored items, that we can monitor
	/// </summary>
	public class MonitoredItemCollection : SerialisableAbstractObjectCollection<MonitoredItem>
	{
		/// <summary>
		/// Inits a collection setting the root element name
		/// </summary>
		public MonitoredItemCollection() : base("monitor") { }

		/// <summary>
		/// Create a new instance of the correct type, from the current element type in the xml reader
		/// </summary>
		/// <param name="reader">Reader to read values from</param>
		/// <returns>New instance with the required type</returns>
		protected override MonitoredItem New(XmlReader reader)
		{
			// "powerPivot" is the only monitor element this collection can create; any other name
			// throws an XmlException.
			if (reader.LocalName == "powerPivot")
			{
				return new PowerPivotMonitor();
			}
			throw new XmlException("The element '" + reader.LocalName + "' was not valid for the current XML position.");
		}
	}
}
