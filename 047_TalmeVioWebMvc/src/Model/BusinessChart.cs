using System.Drawing;

using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model
{
    /// <summary>
    /// <see cref="BusinessChart"/> with render settings for web output.
    /// </summary>
    public class BusinessChart : TalmeVio.Model.BusinessChart, IFloatingWebObject
	{
		/// <summary>
		/// Creates the collection of <see cref="BusinessChartPart"/>s
		/// </summary>
		protected override TalmeVio.Model.BusinessChartPartCollection CreatePartsCollection()
		{
			// Returns the web part collection so that parts created through it are the web
			// BusinessChartPart with web charts.
			return new BusinessChartPartCollection();
		}

		public override IBusinessChartSeries CreateChartSeries(string name)
		{
			// Every series created for this chart is the web BusinessChartSeries.
			return new BusinessChartSeries(name);
		}

        /// <inheritdoc/>
        public int ZIndex { get; set; }

        /// <inheritdoc/>
        public RectangleF BoundingRectangle { get; set; }
    }
}
