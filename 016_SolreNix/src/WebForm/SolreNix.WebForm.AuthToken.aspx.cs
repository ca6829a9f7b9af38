/*
 * Finishes a sign-in redirect. An error in the query string is raised first. Next, JSON stored in
 * Session["TokenAppliesTo"] names the workbook tab and what the returned code is for. The code
 * from the query string then goes to a WebRenderer bound to that workbook: "Connection" updates a
 * connection token by connid, "AuthenticationRequest" updates an auth request token, and other
 * types do nothing. Every exception, such as a provider error, an empty session value or a closed
 * tab, is only logged, and the page writes no error.
 */
namespace SolreNix.WebForm
{
    using System;
    using Newtonsoft.Json;
    using TalmeVio;
    using TalmeVio.Model;
    using TalmeVio.Web;
    using TalmeVio.Web.Mvc.View;
    using TalmeVio.Web.Site;
    using TalmeVio.Web.Site.WebControls;
    using static SolreNix.WebForm.Auth;

    /// <summary>
    /// Page for completing authentication after redirect from server
    /// </summary>
    public partial class AuthToken : Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                this.CheckForError();

                var info = (string)this.Session["TokenAppliesTo"];

                if (info.IsNullOrEmpty())
                {
                    throw new Exception("TokenAppliesTo is empty");
                }

                // extract the information from the token appliesxo
                var infoObject = JsonConvert.DeserializeObject<TokenAppliesToInfo>(info);
                // Indexing the copy throws KeyNotFoundException when the tab is no longer open;
                // the catch below logs it like any other failure.
                var rep = new System.Collections.Generic.Dictionary<Guid, MvcWorkbook>(OpenWorkbooks)[new Guid(infoObject.tabid)];

                var webRenderer = new WebRenderer(this)
                {
                    Book = rep.Book
                };
                
                switch (infoObject.type)
                {
                    case "Connection":
                        {
                            var strAccessCode = Request.QueryString["code"];
                            webRenderer.UpdateConnectionToken(infoObject.connid, strAccessCode);
                        }
                        break;
                    case "AuthenticationRequest":
                        {
                            var strAccessCode = Request.QueryString["code"];
                            webRenderer.UpdateAuthRequestToken(infoObject.authrequest, strAccessCode);
                        }
                        break;
                    default:
                        // ignore
                        break;
                }
            }
            catch (Exception ex)
            {
                new LoggedException(ex).LogException();
            }
        }

        private void CheckForError()
        {
            string strError = Request.QueryString["error"];
            if (!strError.IsNullOrEmpty())
            {
                string strDescription = Request.QueryString["error_description"];
                // Example: error=access_denied with an error_description gives
                // Exception("access_denied"), whose inner exception holds the description.
                Exception ex = strDescription.IsNullOrEmpty() ? new Exception(strError) : new Exception(strError, new Exception(strDescription));
                throw ex;
            }
        }

        /// <summary>
        /// Fields are filled from the matching JSON properties; connid is read only for
        /// "Connection" and authrequest only for "AuthenticationRequest".
        /// </summary>
        private class TokenAppliesToInfo
        {
            public string type;
            public string tabid;
            public int connid;
            public string authrequest;
        }
    }
}
