namespace SolreNix.UserControl
{
	public partial class MemberSelectionTypeSelector
	{
		protected global::System.Web.UI.HtmlControls.HtmlInputText desc;
		protected global::System.Web.UI.HtmlControls.HtmlImage ddbutton;
		protected global::System.Web.UI.HtmlControls.HtmlInputHidden seltype;
		protected global::System.Web.UI.HtmlControls.HtmlInputHidden offset;
		protected global::System.Web.UI.HtmlControls.HtmlInputHidden caption;
		protected global::SolreNix.UserControl.MemberSelectionTypeMenu seltypemenu;
	}
}
