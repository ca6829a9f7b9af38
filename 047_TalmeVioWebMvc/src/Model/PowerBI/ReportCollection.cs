/*
 * Overrides the base collection's factory so that items it creates while reading XML are web-layer
 * Report objects; the reader argument is ignored.
 */
using System.Xml;

namespace TalmeVio.Web.Mvc.Model.PowerBI
{
    public class ReportCollection : TalmeVio.Model.PowerBI.ReportCollection
    {
        protected override TalmeVio.Model.PowerBI.Report New(XmlReader reader)
        {
            return new Report();
        }
    }
}
