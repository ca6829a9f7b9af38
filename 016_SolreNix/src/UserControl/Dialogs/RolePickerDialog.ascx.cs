namespace SolreNix.UserControl.Dialogs
{
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using TalmeVio.Controller;
    using SolreNix.Core;
    using SolreNix.Repository;

    /// <summary>
    /// Role Picker dialog.
    /// </summary>
    public partial class RolePickerDialog : SolreNix.Site.WebControls.UserControl
    {
    }
}
