/*
 * On load, registers a script block that sets the client variable baseurl to a fixed address.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using TalmeVio.Web.Site.WebControls;

namespace SolreNix.WebForm {
    public partial class ExcelMap : TalmeVio.Web.Site.WebControls.Page {
        protected void Page_Load(object sender, EventArgs e) {
            // The type plus the "mapInit" key registers the block only once per page.
            ClientScript.RegisterClientScriptBlock(typeof(ExcelMap), "mapInit", "<script>baseurl = \"" + "https://maps.example" + "\";\n" + "</script>");
        }
    }
}
