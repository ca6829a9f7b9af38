namespace SolreNix.WebForm
{
    using System;
    using System.Text;
    using TalmeVio;
    using TalmeVio.Web.Licensing;
    using TalmeVio.Web.Site;
    using TalmeVio.Web.Site.WebControls;

    /// <summary>
    /// Page for opening and hosting an TalmeVio Workbook in a Frameless Environment
    /// </summary>
    public partial class iThing : Page
    {
        /// <summary>
        /// Handle the page's Load event
        /// </summary>
        /// <param name="sender">the sending control</param>
        /// <param name="e">the event arguments</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            // Without the iApp license, the catch writes an error and no script is registered.
            try
            {
                // Check that the iApp is available
                if (!LicenseCheck.HasiApp)
                {
                    throw new Exception("iApp disabled.");
                }

                var sb = new StringBuilder();
                var strRep = (string)this.Context.Items[@"Report"];

                // The parameters are appended before the closing tag, so they go into the same
                // script block as the common globals.
                sb.Append("<script>" + this.GetCommonJsInit(strRep));

                WorkbookMain.WriteParameters(sb, this.Request);

                sb.Append("</script>");

                this.ClientScript.RegisterClientScriptBlock(typeof(iThing), "wbInit", sb.ToString());
            }
            catch (Exception ex)
            {
                ExceptionHandler.LogAndWriteError(ex, this.Response);
            }
        }

        /// <summary>
        /// Get the common information about the workbook
        /// </summary>
        /// <param name="strRep">path of the Workbook</param>
        /// <returns>common javascript initialisation</returns>
        private string GetCommonJsInit(string strRep)
        {
            // keepAlive is lowercased into a script bool. sessionid and baseurl are written
            // between plain quotes, not through EscapeString.
            return "sessionid = \"" + this.Session.SessionID +
                "\";\nfilepath = " + strRep.EscapeString(true) +
                ";\nbaseurl = \"" + this.ApplicationUrl +
                "\";\nkeepAlive = " + TalmeVio.Web.Core.AppSettings.KeepAlive.ToString().ToLower() + ";\n";
        }
    }
}
