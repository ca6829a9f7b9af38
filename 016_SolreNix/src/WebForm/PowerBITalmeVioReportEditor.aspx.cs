/*
 * Fills a report summary panel from query-string flags. When hasReport is 1, it loads the report
 * at path from a new Repository and shows the report's name in the current culture, a preview
 * image and one title div per parameter. Otherwise it shows a placeholder label.
 */
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.Web.Repository;
using TalmeVio.Web.Mvc.Controller;
using TalmeVio.Model;

// Disable "Missing XML comment" for controller actions-- 
#pragma warning disable 1591, 0105

namespace SolreNix.WebForm
{
    public class PowerBITalmeVioReportEditor : PowerBIEmbeddedPage
    {
        protected System.Web.UI.HtmlControls.HtmlHead Head1;
        protected System.Web.UI.HtmlControls.HtmlForm Form1;
        protected System.Web.UI.WebControls.Label reportLabel;
        protected System.Web.UI.HtmlControls.HtmlGenericControl ReportDiv;
        protected System.Web.UI.WebControls.Image reportImage;

        protected void Page_Load(object sender, EventArgs e)
        {
            var editMode = Context.Request["editMode"] == "1";
            var path = Context.Request["path"];
            var hasReport = Context.Request["hasReport"] == "1";
            var repository = new Repository();
            if (hasReport)
            {
                var report = repository.LoadReport(path);
                var parameters = repository.GetParameters(path);
                reportLabel.Text = report.GetName(CurrentCulture);

                // The preview bytes are embedded inline as a PNG data URI, so the browser makes no
                // separate image request. Without them, a static fallback image under the
                // application URL is used.
                if (report.Preview != null)
                {
                    reportImage.Attributes["src"] = "data:image/png;base64," + Convert.ToBase64String(report.Preview);
                }
                else
                {
                    reportImage.Attributes["src"] = ApplicationUrl + "/Images/nopreview.png";
                }

                // An empty parameter list still yields one title div, so the panel is never left
                // blank.
                if (parameters.Count == 0)
                {
                    AddParameter("No parameters");
                }
                foreach (var param in parameters)
                {
                    AddParameter(param.Name);
                }
            }
            else
            {
                reportLabel.Text = "(No report selected)";
            }
        }

        /// <summary>
        /// Appends a div with class title to ReportDiv. InnerText HTML-encodes the text, so
        /// parameter names are shown literally.
        /// </summary>
        void AddParameter(string text)
        {
            HtmlGenericControl heading = new HtmlGenericControl("div");
            heading.Attributes["class"] = "title";
            heading.InnerText = text;
            ReportDiv.Controls.Add(heading);
        }
    }
}
