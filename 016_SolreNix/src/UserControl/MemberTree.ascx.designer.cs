namespace SolreNix.UserControl
{
	public partial class MemberTree
	{
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl mt;
		protected global::System.Web.UI.HtmlControls.HtmlInputHidden connection;
		protected global::System.Web.UI.HtmlControls.HtmlInputHidden options;
	}
}
