namespace SolreNix.UserControl
{
	public partial class NumberFormatPicker
	{
		protected global::System.Web.UI.HtmlControls.HtmlInputText formattext;
		protected global::System.Web.UI.HtmlControls.HtmlInputButton pickbutton;
	}
}
