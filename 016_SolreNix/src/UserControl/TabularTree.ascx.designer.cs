using System.Web.UI.HtmlControls;

namespace SolreNix.UserControl
{
	public partial class TabularTree
	{
		protected HtmlGenericControl tt;
		protected HtmlInputHidden connection;
		protected HtmlInputHidden options;
	}
}
