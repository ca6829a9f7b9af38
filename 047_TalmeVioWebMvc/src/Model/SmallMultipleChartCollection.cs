/*
 * Collection whose New override returns a web-layer SmallMultipleChart for each item.
 */
using System.Xml;

namespace TalmeVio.Web.Mvc.Model
{
    public class SmallMultipleChartCollection : global::TalmeVio.Model.SmallMultipleChartCollection
    {
        protected override global::TalmeVio.Model.SmallMultipleChart New(XmlReader reader)
        {
            return new SmallMultipleChart();
        }
    }
}
