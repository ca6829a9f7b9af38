/*
 * Prepares the top banner page. Page_Load hides the toolbar buttons that permissions, licence or
 * settings rule out and sets the brand image. It then registers a script giving the client baseurl
 * and, if configured, customHelpUrl, and a second script listing toolbar buttons supplied by
 * installed extensions. Errors at any of these steps are logged and written to the response, not
 * thrown.
 */
namespace SolreNix.WebForm
{
    using System;
    using System.Text;
    using TalmeVio;
    using TalmeVio.Extensions.UI;
    using TalmeVio.Web;
    using TalmeVio.Web.Core;
    using TalmeVio.Web.Licensing;
    using TalmeVio.Web.Security;
    using TalmeVio.Web.Site;
    using TalmeVio.Web.Site.Extensions;
    using TalmeVio.Web.Site.WebControls;

    /// <summary>
    /// Page for displaying the banner along the top of the screen
    /// </summary>
    public partial class Banner : Page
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
                //AdHoc Button
                if (!Permissions.IsAllowed("adhoc") || AppSettings.DisableAdhocGrids)
                {
                    // Hidden when the user lacks "adhoc" permission or ad hoc grids are disabled
                    // in settings.
                    this.AdHocButton.Visible = false;
                }

                //Schedular Button
                if (!LicenseCheck.HasScheduling || !Permissions.IsAllowed("scheduling") || !string.IsNullOrEmpty(AppSettings.SQLRepositoryConnectionString))
                {
                    // Needs the scheduling licence and permission, and is also hidden whenever
                    // SQLRepositoryConnectionString is set.
                    this.ScheduleButton.Visible = false;
                }
                //AnalyticsBook Button
                if (!LicenseCheck.HasAnalytics || !Permissions.IsAllowed("adhoc") || AppSettings.DisableAnalyticBooks)
                {
                    // Analytic books reuse the "adhoc" permission, together with the analytics
                    // licence and the DisableAnalyticBooks setting.
                    this.AnalyticsButton.Visible = false;
                }
                // Help Button
                if (AppSettings.DisableHelpButton)
                {
                    this.HelpButton.Visible = false;
                }
                RegisterBodyStyle();

                string dataValidationOnLoad = "";

                // customHelpUrl is assigned only when the setting is non-empty, so the client
                // variable is otherwise left alone.
                this.ClientScript.RegisterClientScriptBlock(
                    typeof(Banner),
                    "Banner_Page_Load",
                    "<script>baseurl = \"" + this.ApplicationUrl + "\";\n" + (string.IsNullOrEmpty(AppSettings.CustomHelpUrl) ? "" : ("customHelpUrl = \"" + AppSettings.CustomHelpUrl + "\";\n")) + dataValidationOnLoad + "</script>");

                // Extension buttons go in a separate block under their own key, so both blocks are
                // emitted.
                this.RegisterExtensionsUI();
            }
            catch (Exception ex)
            {
                ExceptionHandler.LogAndWriteError(ex, this.Response);
            }
        }

        /// <summary>
        /// Adds custon Button UI for each extension to the toolbar
        /// </summary>
        private void RegisterExtensionsUI()
        {
            // sb stays null until the first button, so no script is registered when no extension
            // supplies buttons.
            StringBuilder sb = null;
            string comma = "";

            foreach (var extensionInfo in AssemblyLoader.InstalledExtensions)
            {
                // Extensions with no UI object, or with a null button list, are skipped.
                var ui = extensionInfo.Item1.CreateUIExtension();
                if (ui == null)
                {
                    continue;
                }

                var buttonList = ui.GetToolbarButtons();
                if (buttonList == null)
                {
                    continue;
                }

                foreach (Button bt in buttonList)
                {
                    if (sb == null)
                    {
                        sb = new StringBuilder("var extensionUIs = [");
                    }

                    // Each button becomes an object with type "toolbarbutton", the extension Guid,
                    // and escaped name, caption and imageUrl. comma is empty before the first
                    // entry and "," after it, so two buttons give var extensionUIs =
                    // [{...},{...}];
                    sb.Append(comma + "{\"type\":\"toolbarbutton\",\"extensionGuid\":\"" + extensionInfo.Item2.ToString() + "\",\"name\":" + bt.Name.EscapeString(true) + ",\"caption\":" + bt.Caption.EscapeString(true) + ",\"imageUrl\":" + bt.ImageUrl.EscapeString(true) + "}");
                    comma = ",";
                }
            }

            if (sb != null)
            {
                sb.Append("];");
                this.ClientScript.RegisterClientScriptBlock(
                    typeof(Banner),
                    "Banner_Page_RegisterExtensionsUI",
                    "<script>" + sb.ToString() + "</script>");
            }
        }

        /// <summary>
        /// BrandImage is shown, with the URL as its source, only when backgroundUrl is non-empty;
        /// otherwise it is hidden.
        /// </summary>
        protected void RegisterBodyStyle()
        {
            string backgroundUrl = null;
            if (string.IsNullOrEmpty(backgroundUrl))
            {
                this.BrandImage.Visible = false;
            }
            else
            {
                this.BrandImage.Visible = true;
                this.BrandImage.ImageUrl = backgroundUrl;
            }
        }
    }
}
