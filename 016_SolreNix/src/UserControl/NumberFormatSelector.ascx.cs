/*
 * On each load, passes the category list, the preview button's value attribute and both symbol
 * lists to the inherited SetString.
 */
using System;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.WebControls;

namespace SolreNix.UserControl
{
	public partial class NumberFormatSelector : TalmeVio.Web.Site.WebControls.UserControl
	{
		protected void Page_Load(object sender, EventArgs e)
		{
			SetString(categories);
			SetString(previewbutton, "value");
			SetString(currency_symbol);
			SetString(accounting_symbol);
		}
	}
}
