/*
 * User control holding a parameter table; its load handler is empty, so the table stays as the
 * markup declares it.
 */
using TalmeVio.Extensions;
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using TalmeVio.Core;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Web.Site;

namespace SolreNix.UserControl.Dialogs
{
	public class ExecutableScriptParametersDialog : TalmeVio.Web.Site.WebControls.UserControl
	{
		protected HtmlTable parametertable;

		protected void Page_Load(object sender, EventArgs e)
		{
		}
	}
}
