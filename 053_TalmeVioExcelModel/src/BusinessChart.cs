/*
 * Supplies the Excel-specific types that the shared business-chart model builds through its
 * factory overrides: charts make Excel part collections and series, collections make Excel charts,
 * and parts make Excel charts wrapped around ChartWithCulture.
 */
namespace TalmeVio.Excel.Model
{
    public class BusinessChart : TalmeVio.Model.BusinessChart
    {
        protected override TalmeVio.Model.BusinessChartPartCollection CreatePartsCollection()
        {
            return new BusinessChartPartCollection();
        }

		public override TalmeVio.Model.IBusinessChartSeries CreateChartSeries(string name)
        {
            return new BusinessChartSeries(name);
        }
    }

    public class BusinessChartCollection : TalmeVio.Model.BusinessChartCollection
    {
        /// <summary>
        /// The reader is not consulted; the returned chart starts empty and the base collection
        /// fills it.
        /// </summary>
        protected override TalmeVio.Model.BusinessChart New(System.Xml.XmlReader reader)
        {
            return new BusinessChart();
        }
    }

    public class BusinessChartPart : TalmeVio.Model.BusinessChartPart
    {
        public BusinessChartPart(bool createChart)
            : base(createChart)
        {
        }
        protected override TalmeVio.Model.Charting.Chart CreateChart()
        {
            // Each part gets its own chart object with its own ChartWithCulture.
            return new Excel.Model.Charting.Chart(new Excel.Model.Charting.ChartWithCulture());
        }
        
    }

    public class BusinessChartPartCollection : TalmeVio.Model.BusinessChartPartCollection
    {
        public override TalmeVio.Model.BusinessChartPart CreatePart()
        {
            // CreateCharts comes from the base collection and decides whether the new part builds
            // a chart.
            return new BusinessChartPart(CreateCharts);
        }
    }
}
