/*
 * Overrides the base collection's factory so that items it creates while reading XML are web-layer
 * Dashboard objects; the reader argument is ignored.
 */
using System.Xml;

namespace TalmeVio.Web.Mvc.Model.PowerBI
{
    public class DashboardCollection : TalmeVio.Model.PowerBI.DashboardCollection
    {
        protected override TalmeVio.Model.PowerBI.Dashboard New(XmlReader reader)
        {
            return new Dashboard();
        }
    }
}
