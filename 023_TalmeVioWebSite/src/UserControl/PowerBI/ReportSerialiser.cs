/*
 * Specialises DisplayObjectSerialiser for PowerBI reports, which render as a div with class
 * xl3-powerbi-report and pbitype "report".
 */
using System.Web.UI;
using System.Web.UI.HtmlControls;

using TalmeVio.Web.Mvc;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.Model.PowerBI;

namespace TalmeVio.Web.Site.UserControl.PowerBI
{
    public class ReportSerialiser : DisplayObjectSerialiser<Report>
    {
        public ReportSerialiser(WebBook Book, int Zoom, Report dispObj) : base(Book, Zoom, dispObj) { }
        protected override string DivCssClass { get { return "xl3-powerbi-report"; } }
        protected override string PowerBIType { get { return "report"; } }
    }
}
