/*
 * Holds a dashboard item's configs under dashboarditemconfigs. TryGetConfig finds the first config
 * with the given target ID, or returns false with a null config.
 */
using System.Linq;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
	public class DashboardItemConfigCollection :SerialisableObjectCollection<DashboardItemConfig>
	{
		#region Constructor

		public DashboardItemConfigCollection() : base("dashboarditemconfigs") { }

		#endregion //Constructor

		#region Methods

		public bool TryGetConfig(int targetID,out DashboardItemConfig config)
		{
			config = this.FirstOrDefault(c => c.TargetID == targetID);
			return (config != null);
		}

		#endregion //Methods
	}


}
