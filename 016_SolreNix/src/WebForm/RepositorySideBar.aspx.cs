/*
 * Renders the report tree into RepTree. It fetches the repository folder layout filtered to
 * workbook extensions. It resolves the startup report, user setting first and then application
 * setting, to decide whether the bar starts hidden, and emits a script block with the base URL and
 * menu flags. When a Reporting Services URL is configured, that server's tree is merged in, and
 * any failure is logged and leaves it out. Finally the tree HTML is built with the display
 * settings.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using TalmeVio;
using TalmeVio.Model.IO;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Web;
using TalmeVio.Web.Core;
using TalmeVio.Web.Repository;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.Extensions;

namespace SolreNix.WebForm {
    /// <summary>
    /// Webform for rendering front end report tree.
    /// </summary>
    public partial class RepositorySideBar : TalmeVio.Web.Site.WebControls.Page {
        protected void Page_Load(object sender, EventArgs e) {
            // don't preserve the viewstate
            this.RepTree.EnableViewState = false;

            Repository rep = new Repository();
            // do HTML
            RepositoryRenderer bar = new RepositoryRenderer(rep, this.ApplicationUrl, this.LangID, CurrentCulture);
            // Each search pattern is "*." followed by a format's extension.
            string[] exts = new string[] { "*." + FileFormat.GetFileExtension(FileFormats.Workbook), "*." + FileFormat.GetFileExtension(FileFormats.WorkbookZip), "*." + FileFormat.GetFileExtension(FileFormats.Workbook) };
            Folder root = rep.GetRepositoryLayout(exts);

            // The user's own startup report wins, and an empty one falls back to the application
            // setting.
            string rptStartup = rep.GetUserSettings().StartupReport;
            if (string.IsNullOrEmpty(rptStartup))
                rptStartup = AppSettings.StartupReport;
            bool hideOnStartUp = false;
            // "Always" hides the bar, and "IfStartUpReport" hides it only when a startup report
            // was resolved above. Any other value leaves hideOnStartUp false.
            if (AppSettings.HideRepBarOnLoad == "Always" || (AppSettings.HideRepBarOnLoad == "IfStartUpReport" && string.IsNullOrEmpty(rptStartup) == false))
                hideOnStartUp = true;

            // Booleans are lower-cased so that True becomes the JavaScript literal true. The
            // hiderepbaronload line is emitted only when the setting is non-empty.
            this.ClientScript.RegisterClientScriptBlock(typeof(RepositorySideBar), "rsbInit", "<script>baseurl = \"" + this.ApplicationUrl + "\";\n"
                + "srv_FileMenu = " + AppSettings.RespositoryFileMenu.ToString().ToLower() + ";\n"
                + "srv_FoldMenu = " + AppSettings.RespositoryFolderMenu.ToString().ToLower() + ";\n"
                + (string.IsNullOrEmpty(AppSettings.HideRepBarOnLoad) ? "" : "hiderepbaronload = " + hideOnStartUp.ToString().ToLower() + ";\n ")
            + "</script>");

            // see if we have reporting services - merge it
            string rsUrl = AppSettings.ReportingServicesServerUrl;
            if (!string.IsNullOrEmpty(rsUrl)) {
                try {
                    // The reportingservicespath variable is registered only after the merge
                    // succeeds. On any failure the tree keeps just the repository layout.
                    Folder rsRoot = rep.GetReportingServicesLayout(rsUrl);

                    rep.MergeTrees(root, rsRoot);
                    ClientScript.RegisterClientScriptBlock(typeof(RepositorySideBar), "reportingservicespath", "<script>reportingservicespath = " + rsUrl.EscapeString(true) + "</script>");
                }
                catch (LoggedException lex) {
                    // don't include it, and log it
                    lex.LogException();
                }
                catch (Exception err) {
                    // don't include it, and log it
                    new LoggedException(err).LogException();
                }
            }

            RepositoryRenderer.TreeHmlSettings settings = new RepositoryRenderer.TreeHmlSettings(false, true, true);
            settings.ShowFilesBeforeFolder = AppSettings.ShowReportsBeforeFolders;
            settings.ShowReportNameInTooltip = AppSettings.ShowReportNameInTooltip;
            // now render using theme
            this.RepTree.InnerHtml = bar.GetRepositoryTreeHtml(settings, root);
        }
    }
}
