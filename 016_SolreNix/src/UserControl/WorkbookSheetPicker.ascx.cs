using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace SolreNix.UserControl
{
	public partial class WorkbookSheetPicker : System.Web.UI.UserControl
	{
	}
}
