/*
 * Makes the base chart collection create this namespace's chart type by overriding its item
 * factory.
 */
using System.Xml;

namespace TalmeVio.Excel.Model
{
    public class SmallMultipleChartCollection : TalmeVio.Model.SmallMultipleChartCollection
    {
        protected override TalmeVio.Model.SmallMultipleChart New(XmlReader reader)
        {
            // Ignores the reader; each call yields a fresh chart.
            return new SmallMultipleChart();
        }


        public SmallMultipleChartCollection() : base() { }
    }
}
