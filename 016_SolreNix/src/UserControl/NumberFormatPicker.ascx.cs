/*
 * Exposes the format text box's value as Value, reading and writing it directly with no
 * conversion.
 */
using System.Web;

using TalmeVio.Web.Site.UserControl;
using TalmeVio.Web.Site.WebControls;

namespace SolreNix.UserControl
{
	public partial class NumberFormatPicker : TalmeVio.Web.Site.WebControls.UserControl
	{
		public string Value
		{
			get { return this.formattext.Value; }
			set { this.formattext.Value = value; }
		}
	}
}
