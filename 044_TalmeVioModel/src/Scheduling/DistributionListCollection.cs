using System.Linq;

using TalmeVio.Collections;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Scheduling
{
    /// <summary>
    /// A collection of DistributionList.
    /// </summary>
    public class DistributionListCollection : SerialisableObjectCollection<DistributionList>, IGuidObjectCollection<DistributionList>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DistributionListCollection"/> class.
        /// </summary>
        public DistributionListCollection() : base("distributionlists")
        {
            // Nothing to do here.
        }

        /// <summary>
        /// Indexer to return a distribution list by it's Guid.
        /// </summary>
        /// <value>
        /// The <see cref="DistributionList" />.
        /// </value>
        /// <param name="guid">Guid.</param>
        /// <returns>Returns the DistributionList with the passed guid or null if not found.</returns>
        public DistributionList this[System.Guid guid] => this.FirstOrDefault(dg => dg.Guid == guid);

        /// <summary>
        /// Fills in the child distribution group objects so they are actually reference instead of just Guids.
        /// </summary>
        /// <param name="distributionGroups">The distribution groups collection containing the distribution groups.</param>
        public void SetupChildObjects(DistributionGroupCollection distributionGroups)
        {
            // Every list must be resolved against the same group collection after loading, before
            // its groups are used by Guid reference.
            foreach (var dl in this)
                dl.SetupGroups(distributionGroups);
        }
    }
}
