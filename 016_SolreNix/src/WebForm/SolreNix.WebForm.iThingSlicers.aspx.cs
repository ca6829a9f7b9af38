namespace SolreNix.WebForm
{
    using System;
    using System.Text;
    using TalmeVio.Web.Licensing;
    using TalmeVio.Web.Site;
    using TalmeVio.Web.Site.WebControls;

    /// <summary>
    /// Page for opening and hosting an TalmeVio Workbook in a Frameless Environment
    /// </summary>
    public partial class iThingSlicers : Page
    {
        /// <summary>
        /// Handle the page's Load event
        /// </summary>
        /// <param name="sender">the sending control</param>
        /// <param name="e">the event arguments</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                // Check that the iApp is available
                if (!LicenseCheck.HasiApp)
                {
                    throw new Exception("iApp disabled.");
                }

                // A missing or malformed guid throws here and is written as an error.
                // Round-tripping through Guid puts the value into canonical form before it reaches
                // the script.
                Guid guid = new Guid(Request.QueryString["guid"]);

                var sb = new StringBuilder();
                var strRep = (string)this.Context.Items[@"Report"];

                sb.Append("<script>");

                sb.AppendLine("guid = \"" + guid.ToString() + "\";");
                sb.AppendLine("baseurl = \"" + this.ApplicationUrl + "\";");

                sb.Append("</script>");

                this.ClientScript.RegisterClientScriptBlock(typeof(iThing), "wbInit", sb.ToString());
            }
            catch (Exception ex)
            {
                ExceptionHandler.LogAndWriteError(ex, this.Response);
            }
        }
    }
}
