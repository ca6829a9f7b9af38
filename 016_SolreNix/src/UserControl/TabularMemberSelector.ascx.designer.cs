using System.Web.UI.HtmlControls;

namespace SolreNix.UserControl
{
	public partial class TabularMemberSelector
	{
		protected HtmlGenericControl container;
		protected HtmlImage clearbutton;
		protected HtmlImage exitfindbutton;
		protected HtmlInputText findtext;
		protected HtmlImage findbutton;
		protected HtmlGenericControl memsel;
		protected HtmlGenericControl mst;
		protected MemberTable table;
		protected HtmlGenericControl mft;
		protected HtmlGenericControl sel;
		protected HtmlInputHidden options;
		protected HtmlInputHidden initialselections;
	}
}
