/*
 * Builds a signed-in user's home page of report tiles for one view at a time, such as 'recent' or
 * 'mine'. Page_Load first handles a one-off redirect to a startup report. It then applies any
 * bookmark add or delete from the query string, picks the active view from the posted hidden field
 * or the user's default, and asks the repository for that view's reports. Each report becomes a
 * tile through CreateReportItem, which calls GetButtons for the action links. GetButtons reads
 * _activeView, so it depends on Page_Load having set that field first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web;
using TalmeVio.Extensions;
using TalmeVio.Model;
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
    public class SQLUserHome : TalmeVio.Web.Site.WebControls.Page
    {
      
        /// <summary>
        /// Name of the view being shown. Page_Load sets it from the hidden field, the user's
        /// default or 'recent', and GetButtons reads it to choose between adding and deleting a
        /// bookmark.
        /// </summary>
        string _activeView;

        protected HtmlForm Form1;
        protected HtmlGenericControl WelcomeMessage;
        protected HtmlGenericControl viewTabs;
        protected HtmlGenericControl recent;
        protected HtmlGenericControl recentTab;
        protected HtmlGenericControl viewedTab;
        protected HtmlGenericControl popularTab;
        protected HtmlGenericControl favTab;
        protected HtmlGenericControl ReportDiv;
        /// <summary>
        /// Hidden input that carries the selected tab name. A posted value wins over the user's
        /// default view, and Page_Load writes the resolved name back into it.
        /// </summary>
        protected HtmlInputHidden activeView;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Any exception raised while loading is logged and written to the response by
            // ExceptionHandler instead of propagating.
            try
            {
              
                Repository repository = new Repository();

                TalmeVio.Repository.RepositoryUserSettings settings = repository.GetUserSettings();

                // Firstly if we are first time in and a startup report is set we navigate here....
                if (Request.QueryString["FirstTimeIn"] == "Y")
                {
                    // Check for override in user settings..
                    string startUpReport = settings.StartupReport;
                    // A user-level startup report overrides the site-wide one from AppSettings. If
                    // neither is set, the page renders normally.
                    if (string.IsNullOrEmpty(startUpReport))
                        startUpReport = AppSettings.StartupReport;

                    if (!string.IsNullOrEmpty(startUpReport))
                    {
                        string rep = "ShowReport.aspx?rep=" + startUpReport;
                        // Redirecting with endResponse false and then calling CompleteRequest ends
                        // the request without a thread abort. The return keeps the rest of
                        // Page_Load from running.
                        Response.Redirect(rep, false);
                        Context.ApplicationInstance.CompleteRequest();
                        return;
                    }
                }

                // View state is off, so the tab choice survives a postback only through the hidden
                // activeView field.
                Page.EnableViewState = false;

                // Bookmark links built in GetButtons come back here as ?bookmark=Y&add=path or
                // &delete=path. If both values are present, both are acted on, with the delete
                // first.
                if (!string.IsNullOrEmpty(Request.QueryString["bookmark"]))
                {
                    string remove = Request.QueryString["delete"];
                    string add = Request.QueryString["add"];
                    if (!string.IsNullOrEmpty(remove))
                        repository.DeleteBookmark(remove);
                    if (!string.IsNullOrEmpty(add))
                        repository.AddBookmark(add);
                }

                WelcomeMessage.InnerText = GetString("Logged in as") + " " + settings.DisplayName;

                //If the user has clicked on a tab we want to use this over the default, but the default is stored in the settings for the user, this is then parsed into the html
                _activeView = string.IsNullOrEmpty(activeView.Value) ? settings.DefaultView : activeView.Value;

                // With no posted tab and no user default, the page falls back to the 'recent'
                // view.
                if(string.IsNullOrEmpty(_activeView))
                    _activeView = "recent";

                activeView.Value = _activeView;

                recentTab.Attributes["title"] = GetString("homeviewrecent");
                viewedTab.Attributes["title"] = GetString("homeviewmost");
                popularTab.Attributes["title"] = GetString("homeviewpopular");
                favTab.Attributes["title"] = GetString("homeviewmine");


                // When the repository does not handle recent reports, nothing is added to
                // ReportDiv and the list stays empty.
                if (repository.HandlesRecentReports())
                {
                    string SuggestedReport;
                    List<File> reports = repository.GetHomeReports(_activeView, out SuggestedReport);

                    if (reports.Count == 0)
                    {
                        HtmlGenericControl div = new HtmlGenericControl("div");
                        div.Attributes["id"] = "NoReports";
                        // The message is built from two resources. For view 'mine', the 'No {0}
                        // reports' format is filled with the 'homeviewmine' string.
                        string tabName = string.Format(GetString("No {0} reports"), GetString("homeview" + _activeView));
                        div.InnerText = tabName;
                        ReportDiv.Controls.Add(div);
                        return;
                    }

                    foreach (File f in reports)
                    {
                        // Null entries in the returned list are skipped rather than rendered.
                        if (f != null)
                        {
                            ReportDiv.Controls.Add(CreateReportItem(f));
                        }
                    }

                    return;
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.LogAndWriteError(ex, Response);
            }
        }

        /// <summary>
        /// Builds one tile: a div of class item that holds a preview image, a menu element, and a
        /// contents area with the title and a details block (publisher, date, description,
        /// buttons). The path is stored twice as attributes, URL-encoded in 'path' and raw in
        /// 'path2'.
        /// </summary>
        public Control CreateReportItem(File rep)
        {
            HtmlGenericControl reportDiv = new HtmlGenericControl("div");
            reportDiv.Attributes["class"] = "item";
            reportDiv.Attributes["path"] = HttpUtility.UrlEncode(rep.Path);
            reportDiv.Attributes["path2"] = rep.Path;

            HtmlGenericControl hitArea = new HtmlGenericControl("div");
            hitArea.Attributes["class"] = "contents";

            HtmlGenericControl preview = null;
           
            preview = new HtmlGenericControl("img");
            // Preview bytes are embedded inline as a base64 PNG data URI. Reports without a
            // preview get the shared nopreview image.
            if (rep.Preview != null)
                preview.Attributes["src"] = "data:image/png;base64," + Convert.ToBase64String(rep.Preview);
            else
                preview.Attributes["src"] = Path.CombinePath("Images/nopreview.png");

            preview.Attributes["class"] = "preview";


            //Cut off the text
            string label = rep.GetName(CurrentCulture);

            // Names over 50 characters are cut to 47 characters plus '...', so the shown title is
            // at most 50 characters. For example, a 60-character name shows its first 47
            // characters and then the ellipsis.
            if (label.Length > 50)
                label = label.Substring(0, 47) + "...";


            HtmlGenericControl title = new HtmlGenericControl("div");
                title.Attributes["class"] = "title";
                title.InnerText = label;

            HtmlGenericControl menu = new HtmlGenericControl("div");
            menu.Attributes["class"] = "menu";
            menu.Attributes["title"] = "Details";

            HtmlGenericControl description = new HtmlGenericControl("div");
            description.Attributes["class"] = "description";

            // The tooltip holds the full name and the full description, joined by a newline. The
            // visible description is shortened separately below.
            string hovertext = rep.GetName(CurrentCulture);
            string desc = rep.Description;
            if (!string.IsNullOrEmpty(desc))
            {

                hovertext += "\n" + desc;

                // Same trimming as the title, but at 120 characters: a 200-character description
                // shows 117 characters plus '...'.
                if (desc.Length > 120)
                    desc = desc.Substring(0, 117) + "...";
                
                description.InnerText = desc;
            }
            // The tooltip is set even when there is no description, in which case it is just the
            // name.
            reportDiv.Attributes["title"] = hovertext;



            HtmlGenericControl details = new HtmlGenericControl("div");
            details.Attributes["class"] = "details";

            HtmlGenericControl udNames = new HtmlGenericControl("div");

            HtmlGenericControl pubBy = new HtmlGenericControl("div");
            pubBy.Attributes["class"] = "who";
            pubBy.InnerText = rep.PublishedBy;

            HtmlGenericControl pubDate = new HtmlGenericControl("div");
            pubDate.Attributes["class"] = "date";
            // The publication date uses the current culture's short date pattern, for example
            // M/d/yyyy under en-US.
            pubDate.InnerText = rep.DatePublished.ToString(CurrentCulture.DateTimeFormat.ShortDatePattern, CurrentCulture);

            HtmlGenericControl opts = new HtmlGenericControl("div");
            opts.Attributes["class"] = "opts";

            HtmlGenericControl buttons = GetButtons(rep);
            opts.Controls.Add(buttons);

            details.Controls.Add(pubBy);
            details.Controls.Add(pubDate);
            details.Controls.Add(description);
            details.Controls.Add(opts);

                if (preview != null)
                reportDiv.Controls.Add(preview);


                reportDiv.Controls.Add(menu);


            hitArea.Controls.Add(title);
            hitArea.Controls.Add(details);

            

            reportDiv.Controls.Add(hitArea);

            return reportDiv;
        }

        /// <summary>
        /// Returns a span of action links that depends on the file format. A Reporting Services
        /// link gets only an email link to the report on the Reporting Services server. Every other
        /// format gets email, parameters and bookmark links.
        /// </summary>
        private HtmlGenericControl GetButtons(File rep)
        {
            FileFormats format = FileFormat.GetFileFormat(rep.Path);

            HtmlGenericControl buttons = new HtmlGenericControl("span");
            if (format == FileFormats.ReportingServicesLink)
            {
                HtmlAnchor emailLink = new HtmlAnchor();
               
               
                    emailLink.Title = GetString("EmailLink");
                    // The mail body is the URL-encoded address of the report server's Report.aspx
                    // page for this item. The cast relies on files of the ReportingServicesLink
                    // format being ReportingServicesFile instances.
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
                    // The whole link, query string included, is URL-encoded as the mail body, and
                    // the report path inside it is encoded first so it stays intact once decoded.
                    emailLink.HRef = "mailto:?Body=" + HttpUtility.UrlEncode(applicationUrl + "?rep=" + HttpUtility.UrlEncode(rep.Path) + "&toolbar=true");

                    HtmlImage mailImg = new HtmlImage();
                    mailImg.Src = Path.CombinePath("Images/mail.png");

                    emailLink.Controls.Add(mailImg);

                    HtmlAnchor paramsLink = new HtmlAnchor();

                    paramsLink.Title = GetString("ViewReportParams");
                    // Opens the parameters page for this report, with the path encoded once as the
                    // rep query value.
                    paramsLink.HRef = Path.CombinePath("WebForm/ReportParameters.aspx") + "?rep=" + HttpUtility.UrlEncode(rep.Path);

                    HtmlImage paramsImg = new HtmlImage();
                    paramsImg.Src = Path.CombinePath("Images/filter.png");

                    paramsLink.Controls.Add(paramsImg);


                
                HtmlAnchor bookmarkLink = new HtmlAnchor();
               
                // In the 'mine' view the tiles are already bookmarks, so the link removes them; in
                // any other view it adds them. The op string also selects the title resource
                // (sqlbookmarkdelete or sqlbookmarkadd) and the icon (bookmarkdelete.png or
                // bookmarkadd.png).
                string op = _activeView == "mine" ? "delete" : "add";


                bookmarkLink.Title = GetString("sqlbookmark" + op);
                // The link reloads this page, where Page_Load applies the add or delete before
                // listing the reports.
                bookmarkLink.HRef = Path.CombinePath("WebForm/sqluserhome.aspx") + "?bookmark=Y&" + op + "=" + HttpUtility.UrlEncode(rep.Path);

                HtmlImage bookImg = new HtmlImage();
                bookImg.Src = Path.CombinePath("Images/bookmark" + op + ".png");

                bookmarkLink.Controls.Add(bookImg);


                buttons.Controls.Add(emailLink);
                buttons.Controls.Add(paramsLink);
                buttons.Controls.Add(bookmarkLink);
            }

            return buttons;
        }
        
    }
}
