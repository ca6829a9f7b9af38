using System;
using System.Web;
using System.Web.UI;
using TalmeVio.Model;
using TalmeVio.Web.Mvc.Controller;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View;

namespace TalmeVio.Web.Site.WebControls
{
 public class PowerBIEmbeddedPage : Page
    {
        protected override void OnLoad(EventArgs e)
		{
			// When loaded from PowerBI we can't get a cookie against the origin so we store an indicator in the session.  
			// This allows us to create a session with previously authenticated user data and enough information to reconnect to 
			// the cube.
			this.Session["EmbeddedInPowerBI"] = true;
			
			
			// The application URL is inserted without escaping, while the session id is escaped as
			// a string literal.
			string initializeScript = "<script>baseurl = \"" + ApplicationUrl + "\";\n" + "sess = " + Session.SessionID.EscapeString(true) + ";\n</script>";
			ClientScript.RegisterClientScriptBlock(typeof(PowerBIEmbeddedPage), "xl3_pbiinit", initializeScript);
			EnableCorsAuth();
	        
	        base.OnLoad(e);
        }
    }
}
