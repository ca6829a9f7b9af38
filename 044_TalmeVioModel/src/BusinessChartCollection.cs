using System;
using TalmeVio.Xml.Serialization;
using System.Linq;

namespace TalmeVio.Model
{
    /// <summary>
    /// Base class of different types of chart collections.
    /// </summary>
    public abstract class BusinessChartCollection : SerialisableAbstractObjectCollection<BusinessChart>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BusinessChartCollection"/> class.
        /// </summary>
        public BusinessChartCollection() : base("businesscharts")
        {
        }

        /// <summary>
        /// Gets the chart with the specified unique identifier.
        /// </summary>
        /// <value>
        /// The <see cref="BusinessChart"/>.
        /// </value>
        /// <param name="guid">The unique identifier.</param>
        /// <returns>The chart, or <c>null</c> if none has the identifier.</returns>
        public BusinessChart this[Guid guid]
        {
            // Linear search that returns the first match, so if two charts share a Guid the later
            // ones cannot be reached this way.
            get { return this.FirstOrDefault(bc => bc.Guid == guid); }
        }
    }
}
