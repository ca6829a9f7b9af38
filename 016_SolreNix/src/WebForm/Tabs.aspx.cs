/*
 * Code-behind for a page that does no server-side work on load and only exposes its form control.
 */
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Security;
using TalmeVio.Web.Core;
using TalmeVio.Web.Extensions;
using TalmeVio.Web.Repository;
using TalmeVio.Web.Site.WebControls;

namespace SolreNix.WebForm
{
	public class Tabs : TalmeVio.Web.Site.WebControls.Page
	{
		protected HtmlForm Form1;
		protected void Page_Load (object sender, EventArgs e)
		{
		}
	}
}
