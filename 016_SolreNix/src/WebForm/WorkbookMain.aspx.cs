/*
 * Prepares the workbook viewer by registering a script block that sets client globals: file path,
 * base URL, culture, feature flags and, for a new report, the request's query parameters. A 'tab'
 * query value reattaches to a workbook already held in OpenWorkbooks. Otherwise the report path
 * and toolbar flag come from Context.Items, set earlier in the request. Either path may add
 * toolbars to the form.
 */
using System;
using System.Text;
using System.Security;
using System.Security.Principal;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using GemBox.Spreadsheet;

using TalmeVio;
using TalmeVio.Data;
using TalmeVio.Web.Core;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.Mvc.Controller;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.Web.Site.MvcShim;
using TalmeVio.Web.Site.MvcShim.Controller;
using TalmeVio.Web.Security;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.Model;

using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Web.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using TalmeVio.Extensions;

namespace SolreNix.WebForm
{
	/// <summary>
	/// Implements the main browser app.
	/// </summary>
	public class WorkbookMain : TalmeVio.Web.Site.WebControls.Page
	{
		protected HtmlHead Head1;
		protected HtmlForm Form1;

		protected void Page_Load(object sender, EventArgs e)
		{
            // Need to detect if opened within the Main App Iframe container
            bool inMainApp;
            // A missing or unparsable inmainapp value counts as true, so only an explicit 'false'
            // marks the page as standalone.
            if (!Boolean.TryParse(Request.QueryString["inmainapp"], out inMainApp)) inMainApp = true;

			RegisterScriptLocalisables ();
			if (Request.QueryString ["tab"] != null) {
				// A malformed tab value makes the Guid constructor throw.
				Guid activetab = new Guid (Request.QueryString ["tab"]);
				string rep = Request.QueryString ["rep"];

				MvcWorkbook ExistingBook;
				// For an unknown id, ExistingBook stays null. The script is still registered and
				// only the toolbar is skipped.
				OpenWorkbooks.TryGetValue (activetab, out ExistingBook);

				// Both branches use the key 'wbInit', and they are exclusive, so one init block is
				// registered per request.
				ClientScript.RegisterClientScriptBlock(typeof(WorkbookMain), "wbInit", "<script>" + "existingtabid = " + activetab.ToString().EscapeString() + ";\n"
					+ GetCommonJsInit(rep, inMainApp) + "</script>");

				if (ExistingBook != null && ExistingBook.Book.WindowInfo.DisplayToolbar)
                    CreateToolbar();

			}
			else {
				StringBuilder initScript = new StringBuilder();

                string strRep = (string)Context.Items["Report"];

				initScript.Append("<script>" + GetCommonJsInit(strRep, inMainApp));
				WriteParameters(initScript, Request);
				initScript.Append("</script>");

				ClientScript.RegisterClientScriptBlock(typeof(WorkbookMain), "wbInit", initScript.ToString());


                // When present, the ToolBar item is unboxed as a bool. The data entry toolbar is
                // only added on this new-report path.
                if (Context.Items["ToolBar"] != null && (bool)Context.Items["ToolBar"])
                {
					CreateToolbar();
                    CreateDataEntryToolbar();
                }
			}

		}

        private void CreateDataEntryToolbar()
        {
            HtmlGenericControl div = new HtmlGenericControl("div");
            div.ID = "DataEntryToolbar";
            div.Attributes["class"] = "DataEntryDefaultClass";
            div.EnableViewState = false;
            Form.Controls.Add(div);
        }

        /// <summary>
        /// Appends one 'parameters[name] = value;' statement per query key. When a key has several
        /// values, the array of values is written; otherwise the single string is written, both
        /// through JavaScript.WriteObject.
        /// </summary>
        internal static void WriteParameters(StringBuilder sb, HttpRequest req) {
            if (req?.QueryString != null)
            {
                foreach (string name in req.QueryString.AllKeys)
                {
                    object queryStringValue;
                    if (TalmeVio.Web.Request.HasMultipleParameters(req, name))
                    {
                        queryStringValue = req.QueryString.GetValues(name);
                    }
                    else
                    {
                        queryStringValue = req.QueryString[name];
                    }
                    sb.Append("parameters[" + name.EscapeString() + "] = " + JavaScript.WriteObject(queryStringValue) + ";");
                }
            }
        }

        private string GetCommonJsInit(string strRep, bool InMainApp)
        {
            // Values from settings and from the request pass through EscapeString or
            // JavaScript.WriteObject. Booleans are lower-cased, so 'True' becomes the script
            // literal true.
            string iScript = "filepath = " + strRep.EscapeString() + ";\n"
                                                + "baseurl = \"" + ApplicationUrl + "\";\n"
                                                + "inMainApp = " + InMainApp.ToString().ToLower() + ";\n"
                                                + "keepAlive = " + AppSettings.KeepAlive.ToString().ToLower()+";\n"
                                                + "linkElXO = " + (AppSettings.LinkElementCrossOrigin.IsNullOrEmpty() ? "null" : AppSettings.LinkElementCrossOrigin.ToString().EscapeString()) + ";\n"
                                                + "locale = \""+ CurrentCulture.Name +"\";\n"
                                                + "newUI = " + AppSettings.UseNewPortal.ToString().ToLower() + ";\n"
                                                + "logoutOnExpiry = " + JavaScript.WriteObject(AppSettings.AuthenticationType == "Basic" && AppSettings.ForceInvalidBasicCredentialsOnExpiryError) + ";\n";

            // Optional globals are emitted only when set, so otherwise they stay undefined in the
            // script.
            if (!String.IsNullOrEmpty(Request.QueryString["embedded"]))
                iScript += "embedded = " + Request.QueryString["embedded"].EscapeString() + ";\n";

            if (!String.IsNullOrEmpty(AppSettings.SharePointServerUrl))
                iScript += "sharepointurl = " + AppSettings.SharePointServerUrl.EscapeString() + ";\n";

            if (!String.IsNullOrEmpty(AppSettings.ProgressBarUrl))
                iScript += "pbUrl = " + AppSettings.ProgressBarUrl.EscapeString() + ";\n";

            if (!String.IsNullOrEmpty(AppSettings.ProgressBarCss))
                iScript += "pbCss = " + AppSettings.ProgressBarCss.EscapeString() + ";\n";

            return iScript;
        }



	}
}
