/*
 * A serialisable list of freestyle reports that can also be looked up by Guid.
 */
using System.Linq;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Freestyle
{
    public class FreestyleReportCollection : SerialisableObjectCollection<FreestyleReport>
    {
        public FreestyleReportCollection() : base("freestyleReports")
        {
        }

        /// <summary>
        /// Linear search that returns the first report with that Guid, or the default when none
        /// matches.
        /// </summary>
        public FreestyleReport this[System.Guid guid] => this.FirstOrDefault(x => x.Guid == guid);
    }
}
