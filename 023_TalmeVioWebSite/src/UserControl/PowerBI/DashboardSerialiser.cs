/*
 * Specialises DisplayObjectSerialiser for PowerBI dashboards, which render as a div with class
 * xl3-powerbi-dashboard and pbitype "dashboard".
 */
using System.Web.UI;
using System.Web.UI.HtmlControls;

using TalmeVio.Web.Mvc;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.Model.PowerBI;

namespace TalmeVio.Web.Site.UserControl.PowerBI
{
    public class DashboardSerialiser : DisplayObjectSerialiser<Dashboard>
    {
        public DashboardSerialiser(WebBook Book, int Zoom, Dashboard dispObj) : base(Book, Zoom, dispObj) { }
        protected override string DivCssClass { get { return "xl3-powerbi-dashboard"; } }
        protected override string PowerBIType { get { return "dashboard"; } }
    }
}
