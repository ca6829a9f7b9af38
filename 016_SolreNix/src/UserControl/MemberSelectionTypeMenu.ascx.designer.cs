namespace SolreNix.UserControl
{
	public partial class MemberSelectionTypeMenu
	{
		protected global::System.Web.UI.HtmlControls.HtmlInputHidden connection;
		protected global::System.Web.UI.HtmlControls.HtmlInputHidden hierarchy;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl seltypes;
	}
}
