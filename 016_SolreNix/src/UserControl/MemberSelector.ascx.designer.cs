namespace SolreNix.UserControl
{
	public partial class MemberSelector
	{
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl container;
		protected global::System.Web.UI.HtmlControls.HtmlImage clearbutton;
		protected global::System.Web.UI.HtmlControls.HtmlImage exitfindbutton;
		protected global::System.Web.UI.HtmlControls.HtmlInputText findtext;
		protected global::System.Web.UI.HtmlControls.HtmlImage findbutton;
		protected global::System.Web.UI.HtmlControls.HtmlImage toggletree;
		protected global::System.Web.UI.HtmlControls.HtmlImage togglesingleselect;
		protected global::System.Web.UI.HtmlControls.HtmlImage findadvancedbutton;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl memsel;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl mst;
		protected global::SolreNix.UserControl.MemberTree tree;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl mft;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl sel;
		protected global::SolreNix.UserControl.MemberSelectionTypeMenu seltype;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl kpiparts;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl namedsetparts;
		protected global::System.Web.UI.HtmlControls.HtmlInputHidden options;
		protected global::System.Web.UI.HtmlControls.HtmlInputHidden initialselections;
	}
}
