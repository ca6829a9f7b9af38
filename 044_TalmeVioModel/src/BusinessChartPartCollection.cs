using System;
using System.Linq;
using TalmeVio.Xml.Serialization;
using System.Xml;

namespace TalmeVio.Model
{
    /// <summary>
    /// Collection of <see cref="BusinessChartPart"/>s.
    /// </summary>
    public abstract class BusinessChartPartCollection : SerialisableAbstractObjectCollection<BusinessChartPart>
    {
        /// <summary>
        /// Creates the part.
        /// </summary>
        /// <returns>The new part.</returns>
        public abstract BusinessChartPart CreatePart();

        /// <summary>
        /// Initializes a new instance of the <see cref="BusinessChartPartCollection"/> class.
        /// </summary>
        public BusinessChartPartCollection() : base("businesschartparts")
        {
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="BusinessChartPartCollection"/> creates charts.
        /// </summary>
        /// <value>
        ///   <c>true</c> if create charts; otherwise, <c>false</c>.
        /// </value>
        internal protected bool CreateCharts { get; set; }

        /// <summary>
        /// Gets the chart part with the specified unique identifier.
        /// </summary>
        /// <value>
        /// The <see cref="BusinessChartPart"/>.
        /// </value>
        /// <param name="guid">The unique identifier.</param>
        /// <returns>The chart part, or <c>null</c> if none has the identifier.</returns>
        public BusinessChartPart this[Guid guid]
        {
            // Linear search that returns the first part with the Guid, or null; duplicate Guids
            // hide the later parts.
            get { return this.FirstOrDefault(bpc => bpc.Guid == guid); }
        }

        /// <summary>
        /// Called when a new chart part needs to be instantiated.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <returns>The new part.</returns>
        protected override BusinessChartPart New(XmlReader reader)
        {
            // The reader is not used here. Every element gets a part of the kind CreatePart makes,
            // and the part then loads its own content from the reader.
            return CreatePart();
        }
    }
}
