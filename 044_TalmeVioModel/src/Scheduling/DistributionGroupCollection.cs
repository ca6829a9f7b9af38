/*
 * Distribution groups serialised as one collection, with lookup by Guid.
 */
namespace TalmeVio.Model.Scheduling
{
	using System;
	using System.Linq;
	using TalmeVio.Collections;
	using TalmeVio.Xml.Serialization;

	public class DistributionGroupCollection : SerialisableObjectCollection<DistributionGroup>, IGuidObjectCollection<DistributionGroup>
	{
		#region Constructor
		public DistributionGroupCollection() : base("distributiongroups") { }
		#endregion

		#region IGuidObjectCollection<DistributionGroup> Members

		public DistributionGroup this[Guid guid]
		{
			// Linear scan that returns the first group with a matching Guid, or null when none
			// matches; with duplicates the earlier one wins.
			get { return this.Where(dg => dg.Guid == guid).FirstOrDefault(); }
		}

		#endregion
	}
}
