using System.Web.UI.HtmlControls;

namespace SolreNix.UserControl
{
	public partial class ReportParameterPicker
	{
		protected HtmlGenericControl parameters;
	}
}
