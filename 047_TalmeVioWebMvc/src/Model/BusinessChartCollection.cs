using TalmeVio.Model;

using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model
{
	/// <summary>
	/// Collection override to return a <see cref="BusinessChart"/>
	/// </summary>
	public class BusinessChartCollection : TalmeVio.Model.BusinessChartCollection
	{
        /// <inheritdoc/>
        protected override TalmeVio.Model.BusinessChart New(XmlReader reader)
        {
            // The reader is not inspected; every chart loaded from XML becomes the web
            // BusinessChart.
            return new BusinessChart();
        }
	}
}
