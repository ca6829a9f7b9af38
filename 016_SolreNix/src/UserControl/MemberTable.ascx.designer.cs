namespace SolreNix.UserControl
{
	public partial class MemberTable
	{
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl mt;
		protected global::System.Web.UI.HtmlControls.HtmlInputHidden connection;
		protected global::System.Web.UI.HtmlControls.HtmlInputHidden table;
		protected global::System.Web.UI.HtmlControls.HtmlInputHidden column;
		protected global::System.Web.UI.HtmlControls.HtmlInputHidden columndef;
	}
}
