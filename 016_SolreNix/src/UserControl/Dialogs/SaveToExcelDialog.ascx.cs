namespace SolreNix.UserControl.Dialogs
{
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using TalmeVio.Model;
    using TalmeVio.Model.Excel;
    using TalmeVio.Site;
    using SolreNix.Core;
    using SolreNix.Mvc.Model;
    using SolreNix.Site.WebControls;
    using SolreNix.Mvc.View;
    using SolreNix.Auth;
    using System.Drawing.Imaging;
    using TalmeVio.Extensions;

    /// <summary>
    /// Save to excel dialog.
    /// </summary>
    public partial class SaveToExcelDialog : Dialog
    {
    }
}
