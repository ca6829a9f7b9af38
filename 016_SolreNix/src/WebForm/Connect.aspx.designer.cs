namespace SolreNix.WebForm
{
	public partial class Connect
	{
		protected global::System.Web.UI.HtmlControls.HtmlForm form1;

		protected global::System.Web.UI.HtmlControls.HtmlGenericControl connectpage;

		protected global::System.Web.UI.HtmlControls.HtmlGenericControl formpage;

		protected global::SolreNix.UserControl.RecentConnectionSelector RecConSel;

		protected global::SolreNix.UserControl.ConnectionSelector ConSel;

		protected global::System.Web.UI.HtmlControls.HtmlInputHidden mode;

		protected global::System.Web.UI.HtmlControls.HtmlInputHidden connection;

		protected global::System.Web.UI.HtmlControls.HtmlInputHidden dpi;

		protected global::System.Web.UI.HtmlControls.HtmlInputHidden name;

		protected global::System.Web.UI.HtmlControls.HtmlInputHidden type;

		protected global::System.Web.UI.HtmlControls.HtmlInputHidden orient;

		protected global::System.Web.UI.WebControls.Button connect;
	}
}
