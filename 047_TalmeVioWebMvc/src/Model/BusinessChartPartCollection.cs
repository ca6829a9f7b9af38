using TalmeVio.Model;

namespace TalmeVio.Web.Mvc.Model
{
	/// <summary>
	/// Special collection to return <see cref="BusinessChartPart"/> items
	/// </summary>
	public class BusinessChartPartCollection : TalmeVio.Model.BusinessChartPartCollection
	{
        /// <inheritdoc/>
        public override TalmeVio.Model.BusinessChartPart CreatePart()
        {
            // Passes on the collection's CreateCharts flag, so parts create charts only when the
            // collection asks for it.
            return new BusinessChartPart(CreateCharts);
        }
	}
}
