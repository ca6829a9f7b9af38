namespace SolreNix.UserControl.Dialogs
{
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using SolreNix.Repository;
    using TalmeVio.Model;
    using SolreNix.Site.WebControls;

    /// <summary>
    /// Schedule Picker dialog.
    /// </summary>
    public partial class SchedulePickerDialog : Dialog
    {
    }
}
