using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.Web.Mvc.Model.Charting;

namespace TalmeVio.Web.Mvc.Model
{
	/// <summary>
	/// Chart part that creates charts for web output
	/// </summary>
	public class BusinessChartPart : TalmeVio.Model.BusinessChartPart
	{
		/// <summary>
		/// Initialises a new instance of the <see cref="BusinessChartPart"/> class.
		/// </summary>
		public BusinessChartPart(bool createChart)
			: base(createChart)
        {

        }

		/// <summary>
		/// Creates the <see cref="IChart"/> instance.
		/// </summary>
		/// <returns></returns>
		protected override TalmeVio.Model.Charting.Chart CreateChart()
		{
			// Web charts are always built around a ChartWithCulture instance.
			return new Charting.Chart(new Charting.ChartWithCulture());
		}
	}
}
