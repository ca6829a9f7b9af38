namespace SolreNix.UserControl.Dialogs
{
    using TalmeVio.Web.Repository;
    using TalmeVio.Web.Site.WebControls;

    /// <summary>
    /// NumberFormat Selection dialog.
    /// </summary>
    public partial class NumberFormatDialog : Dialog
    {

    }
}
