/*
 * Collects dashboard items under the dashboarditems element; the Guid indexer returns the first
 * item with that Guid, or null when there is none.
 */
using System;
using System.Linq;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
	public class DashboardItemCollection :SerialisableObjectCollection<DashboardItem>
	{
		#region Constructor

		public DashboardItemCollection() : base("dashboarditems") { }

		#endregion //Constructor

		#region Properties
		public DashboardItem this[Guid guid]
		{
			get
			{
				return this.FirstOrDefault(di => di.Guid == guid);
			}
		}

		#endregion //Properties
	}
}
