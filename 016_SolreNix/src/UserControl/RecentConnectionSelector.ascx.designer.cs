using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace SolreNix.UserControl
{
	public partial class RecentConnectionSelector
	{
		protected HtmlGenericControl container;
		protected Table connections;
		protected HtmlInputButton select;
	}
}
