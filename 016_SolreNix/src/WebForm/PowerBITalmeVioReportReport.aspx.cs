/*
 * Declares the head and form controls of a page derived from PowerBIEmbeddedPage. Its load handler
 * does nothing, so any server-side behaviour comes from the base class.
 */
using TalmeVio.Web.Site.WebControls;

using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

namespace SolreNix.WebForm
{
    public class PowerBITalmeVioReportVisual : PowerBIEmbeddedPage
    {
        protected System.Web.UI.HtmlControls.HtmlHead Head1;
        protected System.Web.UI.HtmlControls.HtmlForm Form1;

        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
