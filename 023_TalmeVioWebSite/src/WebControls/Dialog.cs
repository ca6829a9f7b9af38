/*
 * Declares Dialog, a user control type with no members of its own.
 */
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace TalmeVio.Web.Site.WebControls
{
    /// <summary>
    /// With no overrides, it inherits all behaviour from UserControl unchanged.
    /// </summary>
    public class Dialog : UserControl
    {
    }
}
