/*
 * Renders a simpler home page that lists the user's recent reports. Page_Load may first redirect
 * to the site-wide startup report. It then hands off to sqluserhome.aspx whenever the repository
 * handles recent reports. Otherwise it reads the recent list from RecentReports for the current
 * context, sorts it, and adds one tile per report through CreateReportItem, which calls GetButtons
 * for its links. Errors are logged and written to the response.
 */
using System;
using System.ComponentModel;
using System.Web;
using TalmeVio.Extensions;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Web;
using TalmeVio.Web.Core;
using TalmeVio.Web.Extensions;
using TalmeVio.Web.Licensing;
using TalmeVio.Web.Repository;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.Web.SpreadsheetFunctions;
using TalmeVio.Web.Site.Repository;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.UI;
using TalmeVio.Web.Security;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;

namespace SolreNix.WebForm
{
    public class UserHomePage : TalmeVio.Web.Site.WebControls.Page
    {


        protected HtmlForm Form1;

        protected HtmlGenericControl WelcomeMessage;
        protected HtmlGenericControl ReportDiv;

        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {

                // Kept in a variable because it is forwarded to sqluserhome.aspx below.
                string firstTimeIn = Request.QueryString["FirstTimeIn"];
             
                // Firstly if we are first time in and a startup report is set we navigate here....
                if (firstTimeIn == "Y")
                {
                    // Only the site-wide startup report from AppSettings is checked here.
                    string startUpReport = AppSettings.StartupReport;
                    if (!string.IsNullOrEmpty(startUpReport))
                    {
                        string rep = "ShowReport.aspx?rep=" + startUpReport;
                        Response.Redirect(rep, false);
                        Context.ApplicationInstance.CompleteRequest();
                        return;
                    }
                }

				Page.EnableViewState = false;

                // The display name comes from UserData here, whereas the SQL home page takes it
                // from the repository's user settings.
                WelcomeMessage.InnerText = GetString("Logged in as") + " " + UserData.DisplayName;

				if (new Repository().HandlesRecentReports()) {
				    // This redirect discards the welcome text set above. FirstTimeIn is forwarded
				    // so the target can still apply a startup report. A missing value yields
				    // 'FirstTimeIn=', which the target does not treat as a first visit.
				    Response.Redirect("sqluserhome.aspx?FirstTimeIn=" + firstTimeIn, false);
                    Context.ApplicationInstance.CompleteRequest();
    				return;
	            }

                TalmeVio.Web.Repository.File[] recentReports = RecentReports.GetRecentReports(Context);

                // An empty history shows a single 'No recent reports' entry with the item and who
                // classes, then stops.
                if (recentReports.Length == 0)
                {
                    HtmlGenericControl div = new HtmlGenericControl("div");
                        div.Attributes["class"] = "item who";
                    div.InnerText = GetString("No recent reports");
                    ReportDiv.Controls.Add(div);
                    return;
                }

                // history array needs to be added in chronological order.
                Array.Sort(recentReports);
                
                foreach (TalmeVio.Web.Repository.File f in recentReports)
                {
                    // Null entries are skipped rather than rendered.
                    if (f != null)
                    {
                        ReportDiv.Controls.Add(CreateReportItem(f));
                    }
                }


            }
            catch (Exception ex)
            {
                ExceptionHandler.LogAndWriteError(ex, Response);
            }
        }

        /// <summary>
        /// Builds a tile whose hit area holds the full title and an options block, followed by an
        /// optional description, then the publisher and date. Unlike the SQL home tile, nothing is
        /// truncated and there is no preview image. The description div is only created when the
        /// report has a description.
        /// </summary>
        public Control CreateReportItem(File rep)
        {
 
            HtmlGenericControl reportDiv = new HtmlGenericControl("div");
                reportDiv.Attributes["class"] = "item";
                reportDiv.Attributes["path"] = HttpUtility.UrlEncode(rep.Path);
                reportDiv.Attributes["path2"] = rep.Path;

            HtmlGenericControl hitArea = new HtmlGenericControl("div");

                HtmlGenericControl title = new HtmlGenericControl("div");
                    title.Attributes["class"] = "title";
                    title.InnerText = rep.GetName(CurrentCulture);

                HtmlGenericControl opts = new HtmlGenericControl("div");
                opts.Attributes["class"] = "opts";


                HtmlGenericControl span = new HtmlGenericControl("span");
                // The '...' text sits before the buttons span inside the options block.
                span.InnerText = "...";

                HtmlGenericControl buttons = GetButtons(rep);
                opts.Controls.Add(span);
                opts.Controls.Add(buttons);

                hitArea.Controls.Add(title);
                hitArea.Controls.Add(opts);

                HtmlGenericControl description = null;
                if(!string.IsNullOrEmpty(rep.Description))
                {
                    description = new HtmlGenericControl("div");
                    description.Attributes["class"] = "description";
                    description.InnerText = rep.Description;
                    
                }

                HtmlGenericControl details = new HtmlGenericControl("div");

                HtmlGenericControl pubBy = new HtmlGenericControl("div");
                pubBy.Attributes["class"] = "who";
                pubBy.InnerText = rep.PublishedBy;

                HtmlGenericControl pubDate = new HtmlGenericControl("div");
                pubDate.Attributes["class"] = "date";
                // The date uses the current culture's short date pattern.
                pubDate.InnerText = rep.DatePublished.ToString(CurrentCulture.DateTimeFormat.ShortDatePattern, CurrentCulture);

                details.Controls.Add(pubBy);
                details.Controls.Add(pubDate);


            reportDiv.Controls.Add(hitArea);
            if(description != null)
                reportDiv.Controls.Add(description);

            reportDiv.Controls.Add(details);

            return reportDiv;
        }

        /// <summary>
        /// Builds the same links as the SQL home page but with no bookmark link. The span starts
        /// hidden.
        /// </summary>
        private HtmlGenericControl GetButtons(File rep)
        {
            FileFormats format = FileFormat.GetFileFormat(rep.Path);
            
            HtmlGenericControl buttons = new HtmlGenericControl("span");
            // The span renders with display:none, so its links stay invisible until that style
            // changes.
            buttons.Style["display"] = "none";
            if (format == FileFormats.ReportingServicesLink)
            {
                HtmlAnchor emailLink = new HtmlAnchor();


                emailLink.Title = GetString("EmailLink");
                emailLink.HRef = "mailto:?Body=" + HttpUtility.UrlEncode(AppSettings.ReportingServicesUrl + "/Pages/Report.aspx?ItemPath=" +
                 ((ReportingServicesFile)rep).ReportingServicesPath);

                HtmlImage img = new HtmlImage();
                img.Src = Path.CombinePath("Images/mail.png");

                emailLink.Controls.Add(img);



                buttons.Controls.Add(emailLink);



            }
            else
            {
                String applicationUrl = Path.CombinePath(ApplicationUrl, "/WebForm/ShowReport.aspx");

                HtmlAnchor emailLink = new HtmlAnchor();

                emailLink.Title = GetString("EmailLink");
                // Example: the path '/a b' becomes rep=%2fa+b inside the link. The outer encoding
                // then turns that into rep%3d%252fa%2bb in the mail body.
                emailLink.HRef = "mailto:?Body=" + HttpUtility.UrlEncode(applicationUrl + "?rep=" + HttpUtility.UrlEncode(rep.Path) + "&toolbar=true");

                HtmlImage mailImg = new HtmlImage();
                mailImg.Src = Path.CombinePath("Images/mail.png");

                emailLink.Controls.Add(mailImg);

                HtmlAnchor paramsLink = new HtmlAnchor();

                paramsLink.Title = GetString("ViewReportParams");
                paramsLink.HRef = Path.CombinePath("WebForm/ReportParameters.aspx") + "?rep=" + HttpUtility.UrlEncode(rep.Path);

                HtmlImage paramsImg = new HtmlImage();
                // This page uses parameters.gif, where the SQL home page uses filter.png.
                paramsImg.Src = Path.CombinePath("Images/parameters.gif");

                paramsLink.Controls.Add(paramsImg);



                buttons.Controls.Add(emailLink);
                buttons.Controls.Add(paramsLink);
            }

            return buttons;
        }
    }

}
