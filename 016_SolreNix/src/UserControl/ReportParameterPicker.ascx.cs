using TalmeVio.Model.Scheduling;
using System.Web.UI;
using TalmeVio.View.Tabular;
using System.Web.UI.HtmlControls;

namespace SolreNix.UserControl
{
	public partial class ReportParameterPicker : System.Web.UI.UserControl
	{
	}
}
