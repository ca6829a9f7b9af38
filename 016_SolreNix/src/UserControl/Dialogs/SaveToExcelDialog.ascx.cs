namespace SolreNix.UserControl.Dialogs
{
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using TalmeVio.Model;
    using TalmeVio.Web.Core;
    using TalmeVio.Web.Mvc.Model;
    using TalmeVio.Web.Site.WebControls;
    using TalmeVio.Web.Mvc.View;
    using TalmeVio.Web.Auth;
    using System.Drawing.Imaging;
    using TalmeVio.Extensions;

    /// <summary>
    /// Save to excel dialog.
    /// </summary>
    public partial class SaveToExcelDialog : Dialog
    {
    }
}
