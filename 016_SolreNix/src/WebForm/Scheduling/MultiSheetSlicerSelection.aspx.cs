/*
 * Loads the report named in the query string, passes its book to the options dialog, shows either
 * the old dialog or the new print page, and emits the base URL as script.
 */
using System;
using System.Web;
using TalmeVio.Repository;
using TalmeVio.Web.Mvc.View;

namespace SolreNix.WebForm.Scheduling
{
    public partial class MultiSheetSlicerSelection : TalmeVio.Web.Site.WebControls.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // bool.Parse throws unless "newui" is "true" or "false".
            bool showNewUI = bool.Parse(Request.QueryString["newui"]);
            olddialog.Visible = !showNewUI;
            multisheetprintpage.Visible = showNewUI;
            string path = Request.QueryString["path"];
            WebRenderer webRenderer = new WebRenderer(this);
            webRenderer.LoadReport(path, this, false);
            webRenderer.UpdatePasswords();
            MultisheetOptionsDialog.Book = webRenderer.Book;

            // Current base URL
            var script = "baseurl = \"" + ApplicationUrl + "\";\n";
            // The type and "wbInit" key keep this block registered once per page.
            ClientScript.RegisterClientScriptBlock(
                typeof(MultiSheetSlicerSelection),
                "wbInit",
                "<script>" + script + "</script>"
            );
        }
    }
} 
