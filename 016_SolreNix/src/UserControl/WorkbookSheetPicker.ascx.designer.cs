using System.Web.UI.HtmlControls;

namespace SolreNix.UserControl
{
	public partial class WorkbookSheetPicker
	{
		protected HtmlSelect worksheets;
	}
}
