namespace SolreNix.UserControl.Dialogs
{
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using TalmeVio.Web.Repository;
    using TalmeVio.Model;
    using TalmeVio.Web.Site.WebControls;

    /// <summary>
    /// Schedule Picker dialog.
    /// </summary>
    public partial class SchedulePickerDialog : Dialog
    {
    }
}
