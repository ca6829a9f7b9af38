using System.Web.UI.HtmlControls;

namespace SolreNix.UserControl
{
	public partial class TabularHierarchyMemberSelector
	{
		protected HtmlGenericControl container;
		protected HtmlImage clearbutton;
		protected HtmlImage exitfindbutton;
		protected HtmlInputText findtext;
		protected HtmlImage findbutton;
		protected HtmlImage toggletree;
		protected HtmlGenericControl memsel;
		protected HtmlGenericControl mst;
		protected TabularTree tree;
		protected HtmlGenericControl mft;
		protected HtmlGenericControl sel;
		protected HtmlInputHidden options;
		protected HtmlInputHidden initialselections;
	}
}
