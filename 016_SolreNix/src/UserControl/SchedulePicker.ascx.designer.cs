using System.Web.UI.HtmlControls;

namespace SolreNix.UserControl
{
	public partial class SchedulePicker
	{
		protected HtmlGenericControl container;
		protected HtmlGenericControl schedules;
	}
}
