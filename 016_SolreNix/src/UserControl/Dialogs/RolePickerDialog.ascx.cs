namespace SolreNix.UserControl.Dialogs
{
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using TalmeVio.Controller;
    using TalmeVio.Web.Core;
    using TalmeVio.Web.Repository;

    /// <summary>
    /// Role Picker dialog.
    /// </summary>
    public partial class RolePickerDialog : TalmeVio.Web.Site.WebControls.UserControl
    {
    }
}
