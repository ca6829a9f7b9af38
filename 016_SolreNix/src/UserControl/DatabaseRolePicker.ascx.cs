/*
 * Code-behind with an empty Page_Load, so no server-side code here fills the roles container.
 */
using System;
using TalmeVio.Data;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.WebControls;

namespace SolreNix.UserControl
{
    public partial class DatabaseRolePicker : System.Web.UI.UserControl
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
